using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Drives the hull: tank steering through the motor filter's drive hook, the hull pose on the
    /// model base after each motor step, and the engine loops. The body root never turns; only the
    /// model base carries the hull's yaw and tilt.
    /// </summary>
    public sealed class MegaronBodyDriver : MonoBehaviour
    {
        /// <summary>
        /// Easing rate (per second) of the cached corner heights: each step moves them TiltEase ×
        /// deltaTime of the way toward the new sample.
        /// </summary>
        private const float TiltEase = 8f;
        private CharacterBody body;
        private ModelLocator locator;
        private MegaronVisualRig rig;
        private float yaw, turning, speed, drivingFor;
        private readonly float[] corners = new float[4];
        private bool grounded;
        private MegaronAudioVoice idle, drive, churn, yawLoop;

        internal MegaronVisualRig Rig
        {
            get { if (!rig && locator && locator.modelTransform) rig = locator.modelTransform.GetComponentInChildren<MegaronVisualRig>(); return rig; }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            locator = GetComponent<ModelLocator>();
            if (locator && locator.modelBaseTransform) yaw = locator.modelBaseTransform.eulerAngles.y;
        }

        internal void ResetGrounding() { grounded = false; }

        /// <summary>
        /// The hull turns toward the move direction at the turn rate. With tank steering, a move
        /// more than 90° off the hull turns the tail toward it and reverses instead, and the hull
        /// drives only along itself at the cosine of what is left to turn, so a sideways move
        /// first turns in place. Without it, the motor's own sliding velocity is kept.
        /// </summary>
        internal void Drive(ref Vector3 velocity, float deltaTime)
        {
            Vector3 move = body.characterMotor ? body.characterMotor.moveDirection : Vector3.zero;
            move.y = 0f;
            float amount = Mathf.Clamp01(move.magnitude), before = yaw;
            bool tank = MegaronConfig.TankSteering.Value;
            if (amount > .01f)
            {
                float target = Mathf.Atan2(move.x, move.z) * Mathf.Rad2Deg, sign = 1f;
                if (tank && Mathf.Abs(Mathf.DeltaAngle(yaw, target)) > 90f) { target += 180f; sign = -1f; }
                float step = MegaronConfig.TankTurnRate.Value * deltaTime;
                yaw = Mathf.Repeat(yaw + Mathf.Clamp(Mathf.DeltaAngle(yaw, target), -step, step), 360f);
                if (tank)
                {
                    float along = Mathf.Max(0f, Mathf.Cos(Mathf.DeltaAngle(yaw, target) * Mathf.Deg2Rad)) * amount * sign * body.moveSpeed;
                    Vector3 hull = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * along;
                    velocity = new Vector3(hull.x, velocity.y, hull.z);
                }
            }
            turning = deltaTime > 0f ? Mathf.Abs(Mathf.DeltaAngle(before, yaw)) / deltaTime : 0f;
        }

        /// <summary>
        /// Ground is sampled under the four hull corners from a body height above the centre down
        /// to three body heights. A corner with no ground keeps its last height; after
        /// ResetGrounding the next samples are taken as they are, without easing.
        /// </summary>
        internal void Pose(float deltaTime)
        {
            Transform pivot = locator ? locator.modelBaseTransform : null;
            if (!pivot) return;
            Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
            float height = MegaronConfig.Height, halfWidth = MegaronConfig.Width * .5f, halfLength = MegaronConfig.Length * .5f;
            float ease = grounded ? Mathf.Clamp01(TiltEase * deltaTime) : 1f;
            for (int i = 0; i < 4; i++)
            {
                // Corners 0 and 1 are the front left and right, 2 and 3 the rear.
                Vector3 corner = MegaronConfig.FootprintOffset + new Vector3(i % 2 == 0 ? -halfWidth : halfWidth, 0f, i < 2 ? halfLength : -halfLength);
                Vector3 from = transform.position + heading * corner + Vector3.up * height;
                float y = Physics.Raycast(from, Vector3.down, out RaycastHit ground, height * 4f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? ground.point.y :
                    grounded ? corners[i] : pivot.position.y;
                corners[i] = Mathf.Lerp(corners[i], y, ease);
            }
            grounded = true;
            float tilt = MegaronConfig.SlopeTilt.Value;
            float pitch = -Mathf.Atan2((corners[0] + corners[1] - corners[2] - corners[3]) * .5f, halfLength * 2f) * Mathf.Rad2Deg * tilt;
            float roll = Mathf.Atan2((corners[1] + corners[3] - corners[0] - corners[2]) * .5f, halfWidth * 2f) * Mathf.Rad2Deg * tilt;
            pivot.rotation = Quaternion.Euler(pitch, yaw, roll);
            Vector3 flat = body.characterMotor ? body.characterMotor.velocity : Vector3.zero; flat.y = 0f;
            speed = body.moveSpeed > 0f ? Mathf.Clamp01(flat.magnitude / body.moveSpeed) : 0f;
        }

        /// <summary>
        /// Idle always runs, quieter at speed; the drive loop runs while moving and the churn loop
        /// joins after the warm-up; the yaw loop follows the share of the turn rate in use.
        /// </summary>
        private void Update()
        {
            bool moving = speed > .05f;
            drivingFor = moving ? drivingFor + Time.deltaTime : 0f;
            float turn = Mathf.Clamp01(turning / Mathf.Max(1f, MegaronConfig.TankTurnRate.Value));
            Loop(ref idle, "EngineIdle", true, 1f - .4f * speed);
            Loop(ref drive, "EngineDrive", moving, .35f + .65f * speed);
            Loop(ref churn, "EngineChurn", moving && drivingFor >= MegaronFeatures.Data.engineWarmup, speed);
            Loop(ref yawLoop, "TankYaw", turn > .05f, turn);
        }

        private void Loop(ref MegaronAudioVoice voice, string cue, bool on, float volume)
        {
            if (!on) { if (voice) voice.Release(); voice = null; return; }
            if (!voice) voice = MegaronAudio.Play(cue, transform.position, true, transform, volume);
            if (voice) voice.Volume = volume;
        }

        private void Silence()
        {
            Loop(ref idle, null, false, 0f); Loop(ref drive, null, false, 0f); Loop(ref churn, null, false, 0f); Loop(ref yawLoop, null, false, 0f);
            turning = speed = drivingFor = 0f;
        }

        private void OnDisable() { Silence(); }

        private void OnDestroy() { Silence(); }
    }
}
