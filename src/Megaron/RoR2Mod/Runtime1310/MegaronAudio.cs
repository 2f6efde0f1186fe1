/*
 * Loads a fixed set of WAV cues and plays them as voice objects, using PcmAudioBackend when it
 * starts and Unity AudioSources otherwise. Initialize first resets through Shutdown and skips
 * setup when there is no graphics device. It then creates a persistent runtime object and reads
 * every cue file. Play makes one GameObject with a MegaronAudioVoice per sound, capped at 64 live
 * voices, and records it so Shutdown can destroy it along with the clips and backend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310 {
internal static class MegaronAudio {
    private static readonly Dictionary<string, PcmAudioBackend.Clip> Pcm = new Dictionary<string, PcmAudioBackend.Clip>();
    private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
    private static readonly List<MegaronAudioVoice> Voices = new List<MegaronAudioVoice>();
    /// <summary>
    /// True when PcmAudioBackend started; only then are Unity clips left unbuilt.
    /// </summary>
    private static bool native;
    private static GameObject runtime;

    /// <summary>
    /// Safe to call again, since it reloads from scratch. A missing cue file throws
    /// FileNotFoundException, leaving earlier cues loaded. With a null graphics device no runtime
    /// exists, so Play returns null.
    /// </summary>
    internal static void Initialize(string root) {
        Shutdown();
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        native = PcmAudioBackend.Start();
        runtime = new GameObject("Megaron Audio Runtime");
        UnityEngine.Object.DontDestroyOnLoad(runtime);
        runtime.AddComponent<MegaronAudioRuntime>();
        string[] cueNames = {
            "TankFire", "Explosion1", "Explosion2", "Explosion3", "Teleport",
            "EngineIdle", "ShellWhistle", "EngineDrive", "EngineChurn", "TankYaw", "AntiAirDry", "AntiAirEcho",
            "CoreAlarm", "CoreDetonate", "CoreExplosion", "CoreMegaBomb", "CoreMegaBombWall" };
        foreach (string c in cueNames) {
            string path = Path.Combine(root, "Audio", c + ".wav");
            if (!File.Exists(path)) throw new FileNotFoundException("Missing Megaron sound", path);
            PcmAudioBackend.Clip clip = PcmAudioBackend.Clip.Read(path);
            Pcm[c] = clip;
            if (!native) {
                // Samples are treated as interleaved stereo, so the frame count is half the sample
                // count. For example, 96000 samples give 48000 frames at the backend rate.
                AudioClip unityClip = AudioClip.Create("Megaron_" + c, clip.Samples.Length / 2, 2, PcmAudioBackend.Rate, false);
                unityClip.SetData(clip.Samples, 0);
                Clips[c] = unityClip;
            }
        }
        MegaronPlugin.Log.LogInfo("Megaron audio: 17 cues; output=" +
            (native ? "Windows PCM" : "Unity AudioSource") +
            ". Shell impacts use explode_big1-3 only. Supplied whistle and echo retain original pitch and channel layout.");
    }

    /// <summary>
    /// Returns null for an unknown cue, before Initialize, or when no voice slot can be freed.
    /// </summary>
    internal static MegaronAudioVoice Play(
        string cue, Vector3 point, bool loop = false, Transform follow = null,
        float volume = 1f, bool mapWide = false, float initialAudibility = 1f,
        float startSeconds = 0f) {
        PcmAudioBackend.Clip pcm;
        if (!Pcm.TryGetValue(cue, out pcm) || !runtime) return null;
        // Destroyed voices are pruned first, so the cap counts only live ones.
        Voices.RemoveAll(v => !v);
        // At 64 voices only "Core" cues may play, by evicting a voice that is neither an engine
        // sound nor a Core cue.
        if (Voices.Count >= 64) {
            if (!cue.StartsWith("Core", StringComparison.Ordinal)) return null;
            MegaronAudioVoice replaceable = Voices.Find(v => v && !v.Engine && !v.Cue.StartsWith("Core", StringComparison.Ordinal));
            if (!replaceable) return null;
            Voices.Remove(replaceable);
            UnityEngine.Object.Destroy(replaceable.gameObject);
        }
        // The start is clamped to the range from 0 to length minus 1 ms. For example, a 2 s clip
        // asked to start at 5 starts at 1.999, giving Life 0.001.
        startSeconds = Mathf.Clamp(startSeconds, 0f, Mathf.Max(0f, pcm.Length - .001f));
        GameObject go = new GameObject("Megaron Sound " + cue);
        UnityEngine.Object.DontDestroyOnLoad(go); go.transform.position = point;
        MegaronAudioVoice voice = go.AddComponent<MegaronAudioVoice>();
        voice.Follow = follow; voice.Following = follow; voice.Loop = loop;
        // Engine voices are protected from eviction, flagged to the backend and limited to 120
        // units of range under Unity audio.
        voice.Engine = cue.StartsWith("Engine", StringComparison.Ordinal) || cue == "TankYaw";
        voice.MapWide = mapWide; voice.Cue = cue;
        voice.SetInitialAudibility(initialAudibility);
        voice.Volume = volume;
        voice.Life = pcm.Length - startSeconds;
        if (native) {
            // Volume is scaled by initial audibility clamped to 0–1 and by the per-cue gain from
            // configuration.
            voice.Native = PcmAudioBackend.Play(
                pcm, volume * Mathf.Clamp01(initialAudibility) * MegaronConfig.CueGain(cue),
                startSeconds, loop, voice.Engine);
        } else {
            AudioClip c;
            if (Clips.TryGetValue(cue, out c)) {
                MegaronUnityListener.Ensure();
                AudioSource s = go.AddComponent<AudioSource>(); voice.Source = s; s.playOnAwake = false; s.clip = c; s.loop = loop;
                // Map-wide sounds are only partly spatial, and rolloff is linear from 12 units.
                // The source starts at volume zero, and nothing in Play raises it.
                s.spatialBlend = mapWide ? .25f : 1f; s.dopplerLevel = 0f;
                s.minDistance = 12f; s.maxDistance = mapWide ? 5000f : (voice.Engine ? 120f : 600f);
                s.rolloffMode = AudioRolloffMode.Linear; s.volume = 0f; s.time = startSeconds; s.Play();
            }
        }
        Voices.Add(voice);
        return voice;
    }

    /// <summary>
    /// Voices go first, then clips, PCM data and the backend, then the runtime object and the
    /// listener.
    /// </summary>
    internal static void Shutdown() {
        foreach (MegaronAudioVoice v in Voices) if (v) UnityEngine.Object.Destroy(v.gameObject);
        Voices.Clear();
        foreach (AudioClip c in Clips.Values) if (c) UnityEngine.Object.Destroy(c);
        Clips.Clear();
        Pcm.Clear(); PcmAudioBackend.Shutdown();
        if (runtime) UnityEngine.Object.Destroy(runtime);
        runtime = null;
        MegaronUnityListener.Shutdown();
    }
}
}
