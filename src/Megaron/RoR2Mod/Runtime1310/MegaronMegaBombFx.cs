/*
 * Spawns the Mega Bomb visual and sound once per core id, or once per owner and cast pair, and
 * tracks what it spawned so a scene reset can destroy it. When the config option is on and the
 * recorded effect is ready, it uses the recorded effect; otherwise it uses the bundle effect
 * loaded through the bridge, with a terrain wall and a playback component. Initialize must run
 * first, and ResetScene clears both duplicate guards. Shutdown also disposes the bridge. Nothing
 * loads or spawns when the graphics device is Null.
 */
using BepInEx.Logging; using System; using System.IO; using System.Collections.Generic; using UnityEngine; using UnityEngine.AddressableAssets; using UnityEngine.ResourceManagement.AsyncOperations;
namespace Megaron.RoR2Mod.Runtime1310 {
    internal static class MegaronMegaBombFx {
        internal const string BundleName = "tu1megabomb_vfx";
        /// <summary>
        /// Core ids that already have an effect. A failed Add blocks a second spawn for the same id
        /// until ResetScene clears the set.
        /// </summary>
        static readonly HashSet<uint> spawned = new HashSet<uint>();
        /// <summary>
        /// Tuple compares by value, so a repeated owner and cast pair is caught even when it
        /// arrives as a new Tuple instance.
        /// </summary>
        static readonly HashSet<Tuple<uint, uint>> weaponSpawned = new HashSet<Tuple<uint, uint>>();
        static readonly List<MegaronMegaBombPlayback> active = new List<MegaronMegaBombPlayback>();
        static readonly List<GameObject> recordedActive = new List<GameObject>();
        static TU1MegaBombModBridge bridge;
        internal static void Initialize(string pluginFolder) {
            // Shutdown runs first, so calling this again destroys earlier effects and disposes the
            // earlier bridge before loading a new one.
            Shutdown();
            // With no graphics device there is nothing to render, so neither effect is loaded and
            // bridge stays null.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            MegaronRecordedMegaBomb.Initialize(pluginFolder);
            // If the bundle fails to load, bridge stays null and the recorded effect can still
            // serve every spawn alone.
            try { bridge = new TU1MegaBombModBridge(Path.Combine(pluginFolder, BundleName)); MegaronPlugin.Log.LogInfo("Megaron Mega Bomb v13 loaded: 2x overall visuals, terrain-following white wall, supplied nuke audio."); }
            catch (Exception ex) { MegaronPlugin.Log.LogError("Megaron Mega Bomb bundle unavailable; core damage/countdown remain active. Install the complete built update: " + ex); }
        }
        /// <summary>
        /// The id is added to spawned last, so it is only marked once every other check has passed.
        /// A core of 0 is never shown, and the death effect gets the red tint.
        /// </summary>
        internal static void Spawn(uint core, Vector3 position, Transform parent) { if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (bridge == null && !MegaronRecordedMegaBomb.Ready) || core == 0u || !spawned.Add(core)) return; SpawnEffect(position, parent, true); }
        internal static void SpawnWeapon(uint owner, uint cast, Vector3 position) {
            // Only a cast of 0 is rejected; an owner of 0 is accepted. The weapon effect has no
            // parent and uses the blue tint.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (bridge == null && !MegaronRecordedMegaBomb.Ready) ||
                cast == 0u || !weaponSpawned.Add(Tuple.Create(owner, cast))) return;
            SpawnEffect(position, null, false);
        }
        static void SpawnEffect(Vector3 position, Transform parent, bool death) {
            // The recorded effect is tried first. If it throws or returns no object, the code
            // falls through to the bundle effect.
            if (MegaronConfig.RecordedMegaBomb.Value && MegaronRecordedMegaBomb.Ready) {
                try {
                    var g = MegaronRecordedMegaBomb.Spawn(position, death
                        ? new Color(1f, 0f, 0f) : new Color(0f, 0f, 1f));
                    // worldPositionStays true keeps the spawn position. A null parent leaves the
                    // object at the scene root.
                    if (g) { g.transform.SetParent(parent, true);
                        g.AddComponent<MegaronRecordedMegaBombAudio>(); recordedActive.Add(g); return; }
                } catch (Exception ex) { MegaronPlugin.Log.LogError(
                    "Recorded Mega Bomb failed, using the previous effect: " + ex); }
            }
            TU1MegaBombEffect effect = null;
            // If any step here throws, the partly built effect is destroyed, so no half-set-up
            // object is left, and the error is logged.
            try {
                effect = bridge.Spawn(position, 0f, 2f);
                effect.transform.SetParent(parent, true);
                effect.gameObject.AddComponent<MegaronTerrainWall>().Begin();
                var pb = effect.gameObject.AddComponent<MegaronMegaBombPlayback>(); pb.Begin(effect); active.Add(pb);
            } catch (Exception ex) { if (effect) UnityEngine.Object.Destroy(effect.gameObject); MegaronPlugin.Log.LogError("Megaron Mega Bomb v13 visual failed; core gameplay continues: " + ex); }
        }
        internal static void ResetScene() {
            // Unity's bool check skips entries that were already destroyed elsewhere.
            foreach (var b in active) if (b) UnityEngine.Object.Destroy(b.gameObject);
            foreach (var g in recordedActive) if (g) UnityEngine.Object.Destroy(g);
            recordedActive.Clear();
            active.Clear(); spawned.Clear(); weaponSpawned.Clear();
        }
        /// <summary>
        /// The bridge is set to null after disposal, so the checks in Spawn and SpawnWeapon treat
        /// the bundle effect as unavailable.
        /// </summary>
        internal static void Shutdown() { ResetScene(); bridge?.Dispose(); bridge = null; }
    }
    /// <summary>
    /// Plays the mod's own cues in place of the bundle's sounds, keeps the effect volume in step
    /// with the settings every frame, and starts the wall cue once, when the effect's timer reaches
    /// its wall delay.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class MegaronMegaBombPlayback : MonoBehaviour {
        TU1MegaBombEffect effect; MegaronAudioVoice nuke, wall; bool wallPlayed;
        internal void Begin(TU1MegaBombEffect value) {
            effect = value;
            // Passing true also mutes sources on inactive children, so only the cues played here
            // are heard.
            foreach (var source in effect.GetComponentsInChildren<AudioSource>(true)) source.mute = true;
            RefreshVolume();
            nuke = MegaronAudio.Play("CoreMegaBomb", transform.position, false, null, 1f, true, 1f, 0f);
        }
        void RefreshVolume() {
            // The result is clamped to 0..1. For example, a gain of 1.2 times a cue gain of 1.5
            // gives 1.8, which becomes 1.
            if (effect) effect.effectsVolume = Mathf.Clamp01(
                MegaronAudioLevels.Gain(false) * MegaronConfig.CueGain("CoreMegaBomb"));
        }
        void Update() {
            if (!effect) return;
            RefreshVolume();
            // wallPlayed is set before Play, so the wall cue is requested only once, whether or
            // not Play returns a voice.
            if (!wallPlayed && effect.Elapsed >= effect.blastWallSoundDelay) {
                wallPlayed = true;
                wall = MegaronAudio.Play("CoreMegaBombWall", transform.position, false, null, 1f, true, 1f, 0f);
            }
        }
        /// <summary>
        /// Both voices are released when the object is disabled, which also happens before it is
        /// destroyed.
        /// </summary>
        void OnDisable() { if (nuke) nuke.Release(); if (wall) wall.Release(); }
    }
    /// <summary>
    /// The recorded effect has no timer of its own, so this component times the wall cue itself,
    /// with a fixed 0.07 s delay after Start.
    /// </summary>
    public sealed class MegaronRecordedMegaBombAudio : MonoBehaviour {
        MegaronAudioVoice nuke, wall; float t; bool wallPlayed;
        void Start() { nuke = MegaronAudio.Play("CoreMegaBomb", transform.position, false, null, 1f, true, 1f, 0f); }
        /// <summary>
        /// If Play gives no voice it is tried again next frame; a wall voice that has ended is not
        /// played again.
        /// </summary>
        void Update() { t += Time.deltaTime; if (!wallPlayed && t >= 0.07f)
                wallPlayed = wall = MegaronAudio.Play("CoreMegaBombWall", transform.position, false, null, 1f, true, 1f, 0f); }
        /// <summary>
        /// Both voices are released when the object is disabled or destroyed.
        /// </summary>
        void OnDisable() { if (nuke) nuke.Release(); if (wall) wall.Release(); }
    }
}
