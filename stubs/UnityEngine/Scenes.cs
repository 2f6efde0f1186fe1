// Stand-in for the Unity engine (UnityEngine): scenes, SystemInfo, rendering enums, UI and event-system types.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;
        static int handles;

        public static Scene GetActiveScene() => active;

        // host: unloads the current scene (every root GameObject not kept by DontDestroyOnLoad) and makes a new one active.
        public static void LoadScene(string sceneName)
        {
            foreach (var go in World.GameObjects.ToArray())
                if (go && go.transform.parent is null && !go.m_Persistent) World.DestroyNow(go);
            active = new Scene { name = sceneName, handle = ++handles };
        }

        internal static void Reset() { active = default; handles = 0; }
    }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11; // host may set Null
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
    public enum RenderQueue { Transparent = 3000 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets { public static class AddressablesPlaceholder { } }
namespace UnityEngine.ResourceManagement.AsyncOperations { public static class AsyncOperationsPlaceholder { } }

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; }
    }
}

namespace UnityEngine.UI { public class InputField : MonoBehaviour { } }
