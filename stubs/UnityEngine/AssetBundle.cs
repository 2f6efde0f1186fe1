// Stand-in for the Unity engine (UnityEngine): asset bundles, read from the stand-in's text bundle file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    // The file: a line "asset <path>" starts a GameObject asset; each following line "<child/path> <Component>…" adds
    // that child (and any missing parts of its path) with those components. Blank lines are skipped.
    public sealed class AssetBundle : Object
    {
        // The components a line can name. The bundle's particle systems are script-driven: no emission and no play on awake.
        static readonly Dictionary<string, Action<GameObject>> Kinds = new Dictionary<string, Action<GameObject>>
        {
            ["MeshFilter"] = go => go.AddComponent<MeshFilter>(),
            ["MeshRenderer"] = go => go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial,
            ["ParticleSystem"] = go => { var ps = go.AddComponent<ParticleSystem>(); ps.main.playOnAwake = ps.emission.enabled = false; },
            ["Light"] = go => go.AddComponent<Light>(),
            ["AudioSource"] = go => go.AddComponent<AudioSource>(),
        };
        Dictionary<string, List<string[]>> m_Assets;
        readonly Dictionary<string, GameObject> m_Loaded = new Dictionary<string, GameObject>();
        GameObject m_Holder;

        AssetBundle() { }

        // null when the file cannot be read or is not such a text bundle.
        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException) { return null; }
            var assets = new Dictionary<string, List<string[]>>();
            List<string[]> current = null;
            foreach (var line in lines)
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "asset" && words.Length == 2) assets[words[1]] = current = new List<string[]>();
                else if (current != null && words.Skip(1).All(Kinds.ContainsKey)) current.Add(words);
                else return null;
            }
            return assets.Count == 0 ? null : new AssetBundle { m_Name = Path.GetFileName(path), m_Assets = assets };
        }

        // Builds the prefab once, inert: its root sits under an inactive holder, so nothing on it wakes until instantiated.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (m_Assets == null || !m_Assets.TryGetValue(name, out var nodes) || !typeof(T).IsAssignableFrom(typeof(GameObject))) return null;
            if (m_Loaded.TryGetValue(name, out var built) && built) return built as T;
            if (!m_Holder) m_Holder = World.InertHolder(m_Name + " (loaded assets)");
            var root = new GameObject(Path.GetFileNameWithoutExtension(name));
            root.transform.SetParent(m_Holder.transform, false);
            foreach (var node in nodes)
            {
                var t = root.transform;
                foreach (var part in node[0].Split('/'))
                {
                    var next = t.Find(part);
                    if (!next) { next = new GameObject(part).transform; next.SetParent(t, false); }
                    t = next;
                }
                foreach (var kind in node.Skip(1)) Kinds[kind](t.gameObject);
            }
            return (m_Loaded[name] = root) as T;
        }

        // true destroys the prefabs built from the bundle; false leaves them (and their instances) alive. The bundle is gone either way.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects && m_Holder) DestroyImmediate(m_Holder);
            m_Assets = null;
            m_Loaded.Clear();
            DestroyImmediate(this);
        }
    }
}
