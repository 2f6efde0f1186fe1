using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310 {
/// <summary>
/// The Unity AudioSource output needs a listener. The scene's own is used when it has one;
/// otherwise one is added on a persistent object, which MegaronAudioRuntime keeps at the view
/// camera.
/// </summary>
internal static class MegaronUnityListener {
    internal static AudioListener Added;

    internal static void Ensure() {
        if (Added || Object.FindObjectsOfType<AudioListener>().Length > 0) return;
        GameObject go = new GameObject("Megaron Audio Listener");
        Object.DontDestroyOnLoad(go);
        Added = go.AddComponent<AudioListener>();
    }

    /// <summary>
    /// Removes only the listener Ensure added; safe when it added none.
    /// </summary>
    internal static void Shutdown() {
        if (Added) Object.Destroy(Added.gameObject);
        Added = null;
    }
}
}
