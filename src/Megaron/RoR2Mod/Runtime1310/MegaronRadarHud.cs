using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// The chest radar on every local HUD while a living Megaron is present, whoever plays it: a
    /// north-up square at the top right, centred on the local player's body.
    /// </summary>
    public sealed class MegaronRadarHud : MonoBehaviour
    {
        private const float Margin = 16f, ChestDot = 7f;
        private static readonly Color ChestColor = new Color(1f, .92f, .1f), LegendaryColor = new Color(1f, .5f, 0f);
        private bool active;
        private float nextRefresh;

        private void Update()
        {
            active = MegaronConfig.RadarEnabled.Value && Run.instance && AnyLivingMegaron();
            // Off, the next activation refreshes at once instead of showing old contacts.
            if (!active) { nextRefresh = 0f; return; }
            if (Time.time < nextRefresh) return;
            nextRefresh = Time.time + 1f;
            MegaronChestRadar.Refresh();
        }

        private static bool AnyLivingMegaron()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (IsLivingMegaron(body)) return true;
            return false;
        }

        private static bool IsLivingMegaron(CharacterBody body) =>
            body && body.GetComponent<MegaronCoreMonitor>() && body.healthComponent && body.healthComponent.alive;

        private void OnGUI()
        {
            if (!active) return;
            CharacterBody center = null;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user != null && user.cachedBody) { center = user.cachedBody; break; }
            if (!center) return;
            float diameter = MegaronFeatures.Data.radarDiameter, range = MegaronFeatures.Data.radarRange;
            var frame = new Rect(Screen.width - Margin - diameter, Margin, diameter, diameter);
            GUI.Box(frame, "RADAR " + range + " m");
            Color previous = GUI.color;
            foreach (MegaronChestContact contact in MegaronChestRadar.Contacts)
                if (contact.Chest) Dot(frame, center.transform.position, contact.Chest.transform.position, range, ChestDot,
                    contact.Legendary ? LegendaryColor : ChestColor);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (IsLivingMegaron(body)) Dot(frame, center.transform.position, body.transform.position, range,
                    MegaronConfig.RadarTankMarker.Value, body.bodyColor);
            GUI.color = previous;
        }

        /// <summary>
        /// World X goes right and world Z up; anything beyond the range is left out.
        /// </summary>
        private static void Dot(Rect frame, Vector3 center, Vector3 position, float range, float size, Color color)
        {
            var offset = new Vector2(position.x - center.x, position.z - center.z);
            if (offset.magnitude > range) return;
            float scale = frame.width * .5f / range;
            GUI.color = color;
            GUI.DrawTexture(new Rect(frame.center.x + offset.x * scale - size * .5f,
                frame.center.y - offset.y * scale - size * .5f, size, size), Texture2D.whiteTexture);
        }
    }
}
