// Stand-in for the game (RoR2): the character motor, facing, teleports, camera parameters, models, skins, layers, interaction and chests.
using System;
using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // The controller of its KinematicCharacterMotor: walks at the body's move speed along moveDirection, falls when off the ground.
    public class CharacterMotor : MonoBehaviour, ICharacterController
    {
        const float gravity = -30f;
        public Vector3 moveDirection, velocity, rootMotion, lastVelocity;
        public float stepOffset = 0.5f;
        public KinematicCharacterMotor Motor { get; private set; }
        CharacterBody body;
        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            SetupCharacterMotor(GetComponent<KinematicCharacterMotor>());
        }

        public void SetupCharacterMotor(KinematicCharacterMotor motor)
        {
            Motor = motor;
            if (motor) motor.CharacterController = this;
        }

        // The body root keeps its rotation; the model base is what turns.
        public void UpdateRotation(ref Quaternion currentRotation, float deltaTime) { }

        public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            lastVelocity = velocity;
            // Horizontal velocity jumps straight to the target speed each step, with no
            // acceleration; the game's motor accelerates toward it.
            var move = Vector3.ClampMagnitude(new Vector3(moveDirection.x, 0f, moveDirection.z), 1f) * (body ? body.moveSpeed : 0f);
            velocity = new Vector3(move.x, isGrounded ? 0f : velocity.y + gravity * deltaTime, move.z);
            currentVelocity = velocity + (deltaTime > 0f ? rootMotion / deltaTime : Vector3.zero);
            rootMotion = Vector3.zero;
        }

        public void BeforeCharacterUpdate(float deltaTime) { }
        public void PostGroundingUpdate(float deltaTime) => velocity = Motor.BaseVelocity;
        public void AfterCharacterUpdate(float deltaTime) { }
        public bool IsColliderValidForCollisions(Collider coll) => coll && !coll.transform.IsChildOf(transform);
        public void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport) { }
        public void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport) { }
        public void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport) { }
        public void OnDiscreteCollisionDetected(Collider hitCollider) { }
    }

    // Turns the model base toward the body's move input.
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public float turnSpeed = 720f;

        void FixedUpdate()
        {
            var input = GetComponent<InputBankTest>();
            if (!targetTransform || !input) return;
            var move = input.moveVector;
            if (move.x * move.x + move.z * move.z < 0.01f) return;
            float yaw = Mathf.MoveTowardsAngle(targetTransform.eulerAngles.y, Mathf.Atan2(move.x, move.z) * Mathf.Rad2Deg, turnSpeed * Time.fixedDeltaTime);
            targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    public static class TeleportHelper
    {
        // Puts the body's centre (its transform, the motor capsule's centre) at the position and stops it.
        public static void TeleportBody(CharacterBody body, Vector3 targetPosition)
        {
            var motor = body.characterMotor;
            if (motor && motor.Motor) { motor.Motor.SetPosition(targetPosition); motor.Motor.BaseVelocity = Vector3.zero; motor.velocity = Vector3.zero; }
            else body.transform.position = targetPosition;
        }
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        public bool dontRaycastToPivot;
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data;
    }

    public struct CharacterCameraParamsData
    {
        public CameraParam<Vector3> idealLocalCameraPos;
        public CameraParam<float> pivotVerticalOffset, minPitch, maxPitch;
    }

    public struct CameraParam<T>
    {
        public T value;
        public bool isOverridden;
        public CameraParam(T value) { this.value = value; isOverridden = false; }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool dontDetatchFromParent = true, autoUpdateModelTransform = true, normalizeToFloor;
    }

    // Shows each listed renderer with its default material.
    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();

        void Start() => Apply(baseRendererInfos);

        internal static void Apply(IEnumerable<RendererInfo> infos)
        {
            foreach (var info in infos) if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
        }

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
        public struct KeyAssetRuleGroup { }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public Sprite icon;
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
    }

    // Applies the first skin: its renderer entries (named on the skin's root object) become this model's, found by the same child path.
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();

        void Start()
        {
            var skin = skins.FirstOrDefault(s => s);
            var model = GetComponent<CharacterModel>();
            if (!skin || !skin.rootObject || !model) return;
            var infos = skin.rendererInfos.Select(i => { i.renderer = Counterpart(skin.rootObject.transform, i.renderer); return i; }).Where(i => i.renderer).ToArray();
            model.baseRendererInfos = infos;
            CharacterModel.Apply(infos);
        }

        Renderer Counterpart(Transform root, Renderer renderer)
        {
            if (!renderer) return null;
            var path = new Stack<int>();
            for (var t = renderer.transform; t != root; t = t.parent)
            {
                if (!t.parent) return null;
                path.Push(Enumerable.Range(0, t.parent.childCount).First(i => t.parent.GetChild(i) == t));
            }
            var here = transform;
            foreach (int index in path) { if (index >= here.childCount) return null; here = here.GetChild(index); }
            return here.GetComponent<Renderer>();
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    // Layers of this world: static ground is on world; hurtboxes on entityPrecise; what only characters stand on on collideWithCharacterHullOnly.
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex collideWithCharacterHullOnly = new LayerIndex { intVal = 12 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 13 };
    }

    // On a fresh interact press (server side), uses the nearest available purchasable within reach of the body's capsule.
    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 3f;

        void FixedUpdate()
        {
            var input = GetComponent<InputBankTest>();
            var health = GetComponent<HealthComponent>();
            if (!NetworkServer.active || !input || !input.interact.justPressed || health && !health.alive) return;
            var target = FindObjectsOfType<PurchaseInteraction>().Where(p => p.available).OrderBy(Distance).FirstOrDefault();
            if (target && Distance(target) <= maxInteractionDistance) target.OnInteractionBegin(this);
        }

        float Distance(PurchaseInteraction target)
        {
            var capsule = GetComponent<CapsuleCollider>();
            var at = target.transform.position;
            return Vector3.Distance(capsule ? capsule.Closest(at) : transform.position, at);
        }
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true;
        public string displayNameToken;

        /// <summary>
        /// No cost is checked or charged here, unlike the game, where a purchase takes its price
        /// from the activator before it goes through.
        /// </summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (!available) return;
            available = false;
            var chest = GetComponent<ChestBehavior>();
            if (chest) chest.Open();
            Chat.AddMessage($"{activator.name} opened {name}.");
        }
    }

    public class ChestBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public bool isChestOpened;
        /// <summary>
        /// Opening only sets the flag; nothing is rolled from dropTable and no item drops, unlike
        /// the game's chest.
        /// </summary>
        public void Open() => isChestOpened = true;
    }

    public abstract class PickupDropTable : ScriptableObject { }

    public class BasicPickupDropTable : PickupDropTable
    {
        public float tier1Weight, tier2Weight, tier3Weight, bossWeight, lunarEquipmentWeight, lunarItemWeight, lunarCombinedWeight,
            equipmentWeight, voidTier1Weight, voidTier2Weight, voidTier3Weight, voidBossWeight;
    }
}
