// Stand-in for the Unity engine (UnityEngine): the frame loop, engine messages, Time and the registry of live objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInLoop
    {
        public static event Action Resetting; // host/stand-ins: clear static state when the world is reset
        public static List<Exception> Errors { get; } = new List<Exception>(); // host: exceptions thrown by engine messages

        // Pending Starts also run before each fixed step, so that no FixedUpdate comes before a behaviour's Start.
        public static void Frame(float deltaTime) // host: one frame
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            while (Time.NextFixedStep())
            {
                World.RunStarts();
                World.Run(m => m.FixedUpdate);
            }
            Time.EndFixed();
            World.RunStarts();
            World.Run(m => m.Update);
            World.Run(m => m.LateUpdate);
            GUI.BeginFrame();
            // OnGUI runs once per frame in this stub, whereas Unity calls OnGUI once for each GUI
            // event it handles, so usually several times a frame (at least a layout and a repaint
            // pass).
            World.Run(m => m.OnGUI);
            GUI.EndFrame();
            World.FlushDestroys();
        }

        public static void Reset() // host: destroy everything, reset time and input, then raise Resetting
        {
            foreach (var go in World.GameObjects.Where(g => g && g.transform.m_Parent is null).ToArray()) World.DestroyNow(go);
            foreach (var o in World.Objects.ToArray()) World.DestroyNow(o);
            World.Clear();
            Time.Reset();
            Input.Reset();
            GUI.Reset();
            Cursor.visible = false; Cursor.lockState = CursorLockMode.None;
            SceneManagement.SceneManager.Reset();
            SystemInfo.graphicsDeviceType = Rendering.GraphicsDeviceType.Direct3D11;
            EventSystems.EventSystem.current = null;
            Errors.Clear();
            Resetting?.Invoke();
        }

        internal static void Call(Action<Component> message, Component c)
        {
            if (message == null) return;
            try { message(c); }
            catch (Exception e) { Errors.Add(e); Console.Error.WriteLine($"[Exception] {c.GetType().Name}: {e}"); }
        }
    }

    // The live objects of the stand-in world; the other stand-in areas enumerate these (the whole stand-in is one assembly).
    internal static class World
    {
        internal static readonly HashSet<Object> Objects = new HashSet<Object>();
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<(Object obj, double due)> Pending = new List<(Object, double)>();
        internal static GameObject Constructing;
        // Kept until the components change: in frame order, and by type for the queries.
        static Component[] sorted;
        static readonly Dictionary<Type, Component[]> ofType = new Dictionary<Type, Component[]>();

        internal static Component[] OfType(Type type)
        {
            if (!ofType.TryGetValue(type, out var all)) ofType[type] = all = Components.Where(type.IsInstanceOfType).ToArray();
            return all;
        }

        // The enabled live components of type T on active GameObjects.
        internal static IEnumerable<T> All<T>() where T : class =>
            OfType(typeof(T)).Where(c => c && c.m_GameObject.activeInHierarchy && c.IsOn).OfType<T>();

        internal static void Register(Component c)
        {
            c.m_Info = Messages.Of(c.GetType());
            Objects.Add(c);
            Components.Add(c);
            Changed();
        }

        // A root that stays inactive and across scenes: prefabs kept under it never wake.
        internal static GameObject InertHolder(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            return go;
        }

        // Brings one component's Awake/OnEnable/OnDisable state in line with its object's activity.
        internal static void Sync(Component c)
        {
            if (c.m_Destroyed || c.m_Dying) return;
            bool active = c.m_GameObject.activeInHierarchy;
            if (active && !c.m_Awoken) { c.m_Awoken = true; StandInLoop.Call(c.m_Info.Awake, c); if (c.m_Destroyed) return; active = c.m_GameObject.activeInHierarchy; }
            bool on = active && c.IsOn;
            if (on == c.m_Enabled) return;
            c.m_Enabled = on;
            StandInLoop.Call(on ? c.m_Info.OnEnable : c.m_Info.OnDisable, c);
        }

        internal static void Refresh(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray()) Sync(c);
            foreach (var child in go.m_Transform.m_Children.ToArray()) Refresh(child.m_GameObject);
        }

        static Component[] Sorted() => sorted ??= Components.OrderBy(c => c.m_Info.Order).ToArray();

        static bool Live(Component c) => !c.m_Destroyed && c.m_Awoken && c.IsOn && c.m_GameObject.activeInHierarchy;

        internal static void RunStarts()
        {
            foreach (var c in Sorted())
                if (!c.m_Started && Live(c)) { c.m_Started = true; StandInLoop.Call(c.m_Info.Start, c); }
        }

        internal static void Run(Func<Messages.Info, Action<Component>> pick)
        {
            foreach (var c in Sorted())
            {
                var m = pick(c.m_Info);
                if (m != null && c.m_Started && Live(c)) StandInLoop.Call(m, c);
            }
        }

        internal static void FlushDestroys()
        {
            while (true)
            {
                var due = Pending.Where(p => p.due <= Time.timeAsDouble).ToArray();
                if (due.Length == 0) return;
                Pending.RemoveAll(p => p.due <= Time.timeAsDouble);
                foreach (var p in due) DestroyNow(p.obj);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (!o || o.m_Dying) return;
            if (o is Transform t) { DestroyNow(t.m_GameObject); return; }
            if (o is GameObject go)
            {
                var all = go.GetComponentsInChildren<Component>(true);
                foreach (var c in all) c.m_Dying = c.m_GameObject.m_Dying = true;
                foreach (var c in all) if (c.m_Enabled) { c.m_Enabled = false; StandInLoop.Call(c.m_Info.OnDisable, c); }
                foreach (var c in all) if (c.m_Awoken) StandInLoop.Call(c.m_Info.OnDestroy, c);
                go.m_Transform.Detach();
                foreach (var c in all) Kill(c);
                foreach (var g in all.OfType<Transform>()) { g.m_GameObject.m_Destroyed = true; GameObjects.Remove(g.m_GameObject); Objects.Remove(g.m_GameObject); }
            }
            else if (o is Component c)
            {
                c.m_Dying = true;
                if (c.m_Enabled) { c.m_Enabled = false; StandInLoop.Call(c.m_Info.OnDisable, c); }
                if (c.m_Awoken) StandInLoop.Call(c.m_Info.OnDestroy, c);
                c.m_GameObject.m_Components.Remove(c);
                Kill(c);
            }
            else { o.m_Destroyed = true; Objects.Remove(o); }
        }

        static void Kill(Component c)
        {
            c.m_Destroyed = true;
            Objects.Remove(c);
            Components.Remove(c);
            Changed();
        }

        internal static void Clear()
        {
            Objects.Clear(); GameObjects.Clear(); Components.Clear(); Pending.Clear();
            Changed();
        }

        static void Changed() { sorted = null; ofType.Clear(); }
    }

    internal static class Messages
    {
        internal sealed class Info
        {
            internal Action<Component> Awake, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnEnable, OnDisable, OnDestroy;
            internal int Order;
            internal bool DisallowMultiple;
        }

        static readonly Dictionary<Type, Info> cache = new Dictionary<Type, Info>();

        internal static Info Of(Type type)
        {
            if (cache.TryGetValue(type, out var info)) return info;
            info = new Info
            {
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                DisallowMultiple = type.GetCustomAttribute<DisallowMultipleComponent>(true) != null,
            };
            foreach (var f in typeof(Info).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(Action<Component>)))
                f.SetValue(info, Find(type, f.Name));
            return cache[type] = info;
        }

        static Action<Component> Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                    return (Action<Component>)typeof(Messages).GetMethod(nameof(Bind), BindingFlags.Static | BindingFlags.NonPublic)
                        .MakeGenericMethod(t).Invoke(null, new object[] { m });
            }
            return null;
        }

        static Action<Component> Bind<T>(MethodInfo m) where T : Component
        {
            // A method that returns a value is invoked here and its result dropped, so an
            // IEnumerator Start never runs any of its body, whereas Unity starts an IEnumerator
            // Start as a coroutine.
            if (m.ReturnType != typeof(void)) return c => m.Invoke(c, null);
            var d = (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), m);
            return c => d((T)c);
        }
    }

    public static class Time
    {
        static double now, fixedNow, unscaled;
        static bool inFixed;
        static float frameDelta;

        public static float time => (float)timeAsDouble;
        internal static double timeAsDouble => inFixed ? fixedNow : now;
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)unscaled;
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaled += dt;
            deltaTime = frameDelta = dt * timeScale;
            now += frameDelta;
        }

        // Fixed steps catch up with the frame's scaled time; inside them time and deltaTime are the fixed ones.
        internal static bool NextFixedStep()
        {
            // Unity limits a frame's time step to Time.maximumDeltaTime (a third of a second by
            // default), but this stub has no such limit, so Frame(1f) with fixedDeltaTime 0.02
            // runs 50 fixed steps in that one frame.
            if (fixedNow + fixedDeltaTime > now + 1e-6) return false;
            fixedNow += fixedDeltaTime;
            inFixed = true;
            deltaTime = fixedDeltaTime;
            return true;
        }

        internal static void EndFixed() { inFixed = false; deltaTime = frameDelta; }

        internal static void Reset()
        {
            now = fixedNow = unscaled = 0; inFixed = false;
            deltaTime = unscaledDeltaTime = frameDelta = 0f;
            fixedDeltaTime = 0.02f; frameCount = 0; timeScale = 1f;
        }
    }
}
