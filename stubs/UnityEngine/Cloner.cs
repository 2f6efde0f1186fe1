// Stand-in for the Unity engine (UnityEngine): Instantiate, a field-by-field deep clone of a hierarchy or asset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    // References into the source hierarchy are remapped to their clones; other Unity objects (assets, outside objects) stay
    // shared; arrays, lists, dictionaries, structs and [Serializable] plain objects are copied with their contents.
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly HashSet<string> bookkeeping = new HashSet<string> { "m_Destroyed", "m_Dying", "m_Info", "m_Awoken", "m_Enabled", "m_Started", "m_Persistent" };
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> plainCache = new Dictionary<Type, bool>();

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, (Vector3 pos, Quaternion rot)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(new RefEq());
            var source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source is null)
            {
                var asset = (Object)FormatterServices.GetUninitializedObject(original.GetType());
                map[original] = asset;
                Copy(original, asset, map);
                asset.m_Name = original.m_Name + "(Clone)";
                World.Objects.Add(asset);
                return asset;
            }
            var gos = source.GetComponentsInChildren<Transform>(true).Select(t => t.m_GameObject).ToList();
            foreach (var go in gos)
            {
                map[go] = new GameObject(true);
                foreach (var c in go.m_Components) map[c] = FormatterServices.GetUninitializedObject(c.GetType());
            }
            foreach (var go in gos)
            {
                Copy(go, map[go], map);
                foreach (var c in go.m_Components) Copy(c, map[c], map);
            }
            foreach (var go in gos)
            {
                World.GameObjects.Add((GameObject)map[go]);
                foreach (var c in go.m_Components) World.Register((Component)map[c]);
            }
            var root = (GameObject)map[source];
            root.m_Name += "(Clone)";
            var rt = root.m_Transform;
            rt.m_Parent = null;
            var src = source.m_Transform;
            if (pose is var (p, r)) rt.SetPositionAndRotation(p, r);
            else if (parent is null || worldSpace) rt.SetPositionAndRotation(src.position, src.rotation);
            if (parent is object) rt.SetParent(parent, worldSpace);
            else World.Refresh(root);
            return (Object)map[original];
        }

        static void Copy(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field is copied, private and unserialized ones included (a
            // Dictionary, a delegate, a field without SerializeField). Only the listed bookkeeping
            // fields are skipped. Unity's Instantiate copies only the fields it serializes, so in
            // Unity those other fields start in the clone with the values a newly constructed
            // object gets.
            foreach (var f in FieldsOf(from.GetType())) f.SetValue(to, Value(f.GetValue(from), map));
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                list.AddRange(t.GetFields(Fields).Where(f => !(t.Assembly == typeof(Object).Assembly && t.Namespace == "UnityEngine" && bookkeeping.Contains(f.Name))));
            return fieldCache[type] = list.ToArray();
        }

        static object Value(object v, Dictionary<object, object> map)
        {
            if (v is null) return null;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || v is decimal) return v;
            if (map.TryGetValue(v, out var mapped)) return mapped;
            if (v is Object || v is Delegate || v is Type || v is MemberInfo) return v;
            if (type.IsValueType)
            {
                if (Plain(type)) return v;
                var box = FormatterServices.GetUninitializedObject(type);
                Copy(v, box, map);
                return box;
            }
            if (v is Array a)
            {
                var copy = Array.CreateInstance(type.GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(Value(a.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
            {
                var copy = Activator.CreateInstance(type);
                map[v] = copy;
                if (v is IDictionary d) foreach (DictionaryEntry e in d) ((IDictionary)copy)[Value(e.Key, map)] = Value(e.Value, map);
                else foreach (var item in (IList)v) ((IList)copy).Add(Value(item, map));
                return copy;
            }
            if (type.IsSerializable && type.Assembly != typeof(object).Assembly)
            {
                var copy = FormatterServices.GetUninitializedObject(type);
                map[v] = copy;
                Copy(v, copy, map);
                return copy;
            }
            return v;
        }

        static bool Plain(Type type)
        {
            if (plainCache.TryGetValue(type, out var plain)) return plain;
            plainCache[type] = true;
            plain = FieldsOf(type).All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType.IsValueType && Plain(f.FieldType));
            return plainCache[type] = plain;
        }

        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
