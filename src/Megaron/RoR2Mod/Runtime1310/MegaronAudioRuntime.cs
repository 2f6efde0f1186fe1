using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310 {
/// <summary>
/// Lives on the persistent audio object. Each frame, after the camera has moved, it puts the
/// listener that MegaronUnityListener added at the view camera.
/// </summary>
internal sealed class MegaronAudioRuntime : MonoBehaviour {
    private void LateUpdate() {
        AudioListener listener = MegaronUnityListener.Added;
        Camera view = MegaronFx.ViewCamera;
        if (listener && view) listener.transform.SetPositionAndRotation(view.transform.position, view.transform.rotation);
    }
}
}
