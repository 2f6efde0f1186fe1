// Stand-in for the Unity engine (UnityEngine): Input, KeyCode, Cursor and Screen, driven by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    // A key is down in the frame at whose start the host holds it and at the last frame's start did not.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static float pendingScroll;

        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); } // host
        public static void SetMousePosition(Vector2 position) => mousePosition = position; // host: pixels, origin bottom left
        public static void Scroll(float delta) => pendingScroll += delta; // host: wheel movement for the next frame

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
        public static bool GetMouseButton(int button) => now.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        internal static void BeginFrame()
        {
            (before, now) = (now, before);
            now.Clear();
            now.UnionWith(held);
            mouseScrollDelta = new Vector2(0f, pendingScroll);
            pendingScroll = 0f;
        }

        internal static void Reset()
        {
            held.Clear(); now.Clear(); before.Clear();
            pendingScroll = 0f; mouseScrollDelta = default; mousePosition = default;
        }
    }

    public enum CursorLockMode { None }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
