using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310 {
/// <summary>
/// One playing cue, made by MegaronAudio.Play. Each frame it moves with Follow and sets its output
/// volume to Volume × audibility × MegaronAudioLevels.Gain(Engine) × MegaronConfig.CueGain(Cue).
/// A voice that is not looping destroys itself after Life seconds; a looping one lives until
/// Release, or until the transform it follows is destroyed.
/// </summary>
internal sealed class MegaronAudioVoice : MonoBehaviour {
    // The AudioSource path's Linear rolloff: full volume within 12, silent at 120 for engines and
    // 600 for the rest. Map-wide voices do not fall off.
    private const float Near = 12f;
    internal Transform Follow;
    internal bool Following, Loop, Engine, MapWide;
    internal string Cue;
    internal float Volume, Life;
    internal PcmAudioBackend.Voice Native;
    internal AudioSource Source;
    private float audibility, age;

    internal void SetInitialAudibility(float value) { audibility = Mathf.Clamp01(value); }

    /// <summary>
    /// Audio runs in real time, so the age uses unscaled time like the sources do.
    /// </summary>
    private void LateUpdate() {
        if (Following && !Follow) { Release(); return; }
        if (Follow) transform.position = Follow.position;
        age += Time.unscaledDeltaTime;
        if (!Loop && age >= Life) { Release(); return; }
        float level = Volume * audibility * MegaronAudioLevels.Gain(Engine) * MegaronConfig.CueGain(Cue);
        if (Source) Source.volume = level;
        if (Native != null) Native.Volume = level * Falloff();
    }

    /// <summary>
    /// The native output has no 3D sound, so the distance to the view camera is applied here.
    /// </summary>
    private float Falloff() {
        Camera view = MegaronFx.ViewCamera;
        if (MapWide || !view) return 1f;
        float far = Engine ? 120f : 600f;
        return Mathf.Clamp01((far - Vector3.Distance(transform.position, view.transform.position)) / (far - Near));
    }

    /// <summary>
    /// Stops the output and destroys the voice. A second call, or a call on a voice that is
    /// already gone, only stops what is still playing.
    /// </summary>
    internal void Release() {
        Stop();
        if (this) Destroy(gameObject);
    }

    // A voice destroyed from outside (eviction, shutdown) must not leave its native sound playing.
    private void OnDestroy() { Stop(); }

    private void Stop() {
        if (Native != null) Native.Stop();
        Native = null;
        if (Source) Source.Stop();
    }
}
}
