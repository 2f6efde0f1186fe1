// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true, m_Persistent;
        internal Transform m_Transform;

        public GameObject(string name)
        {
            m_Name = name;
            World.GameObjects.Add(this);
            AddComponent(typeof(Transform));
        }

        internal GameObject(bool clone) { }

        public Transform transform => m_Transform;
        /// <summary>
        /// layer takes any int in this stub, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (m_Transform.m_Parent is null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            World.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (m_Destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            var info = Messages.Of(type);
            if (info.DisallowMultiple && m_Components.Any(c => c.GetType() == type)) return null;
            World.Constructing = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { World.Constructing = null; }
            c.m_GameObject = this;
            if (c is Transform t && m_Transform is null) m_Transform = t;
            m_Components.Add(c);
            World.Register(c);
            if (activeInHierarchy) World.Sync(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.m_Components.Where(c => !c.m_Destroyed).OfType<T>());
            foreach (var child in go.m_Transform.m_Children) Collect(child.m_GameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = m_Transform; t is object; t = t.m_Parent)
                if (t.m_GameObject.activeInHierarchy && t.m_GameObject.GetComponent(typeof(T)) is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal Messages.Info m_Info;
        internal bool m_Awoken, m_Enabled, m_Started;

        public Component() { m_GameObject = World.Constructing; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.m_Transform;
        internal virtual bool IsOn => true;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_On = true;

        public bool enabled
        {
            get => m_On;
            set { if (m_On == value) return; m_On = value; if (!m_Destroyed && m_GameObject.activeInHierarchy) World.Sync(this); }
        }

        public bool isActiveAndEnabled => m_On && !m_Destroyed && m_GameObject.activeInHierarchy;
        internal override bool IsOn => m_On;
    }

    public class MonoBehaviour : Behaviour { }
}
