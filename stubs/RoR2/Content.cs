// Stand-in for the game (RoR2, RoR2.ContentManagement): content packs, their providers and the catalogs filled from them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

    public class ContentLoadArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float fraction) => progress = Mathf.Clamp01(fraction);
    }

    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public class FinalizeAsyncArgs : ContentLoadArgs { }
    public class GetContentPackAsyncArgs : ContentLoadArgs { public ContentPack output = new ContentPack(); }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets ?? throw new ArgumentNullException(nameof(newAssets)));
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs { get; } = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs { get; } = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<BuffDef> buffDefs { get; } = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<Skills.SkillDef> skillDefs { get; } = new NamedAssetCollection<Skills.SkillDef>();
        public NamedAssetCollection<Skills.SkillFamily> skillFamilies { get; } = new NamedAssetCollection<Skills.SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes { get; } = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
        }
    }

    public static class ContentManager
    {
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        static ContentManager() => StandInLoop.Resetting += () => collectContentPackProviders = null;

        // host: collects the providers, runs each one's LoadStaticContent, then GenerateContentPack, then Finalize
        // (every coroutine to its end), and fills the catalogs. A provider whose step throws is dropped, as the game does.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new Dictionary<IContentPackProvider, ContentPack>();
            foreach (var p in providers.ToArray()) if (!Step(p, "LoadStaticContentAsync", () => p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()))) providers.Remove(p);
            foreach (var p in providers.ToArray())
            {
                var args = new GetContentPackAsyncArgs();
                if (Step(p, "GenerateContentPackAsync", () => p.GenerateContentPackAsync(args))) packs[p] = args.output; else providers.Remove(p);
            }
            foreach (var p in providers) if (Step(p, "FinalizeAsync", () => p.FinalizeAsync(new FinalizeAsyncArgs()))) Register(packs[p]);
        }

        static bool Step(IContentPackProvider provider, string step, Func<IEnumerator> coroutine)
        {
            try { Run(coroutine()); return true; }
            catch (Exception e) { Console.WriteLine($"[Error] Content pack {provider.identifier}: {step} failed: {e.Message}"); return false; }
        }

        static void Run(IEnumerator routine)
        {
            while (routine.MoveNext()) if (routine.Current is IEnumerator inner) Run(inner);
        }

        /// <summary>
        /// Only buffs and survivors reach a catalog; body prefabs, skill defs, skill families and
        /// entity state types stay in the pack alone, while the game catalogs every content type it
        /// loads.
        /// </summary>
        static void Register(ContentPack pack)
        {
            BuffCatalog.Register(pack.buffDefs);
            SurvivorCatalog.survivors.AddRange(pack.survivorDefs);
        }
    }
}

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public bool canStack, isDebuff, isHidden;
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef Immune => BuffCatalog.immune;
        }
    }

    // Buff indices are given in registration order; the game's own buffs come first.
    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        static BuffDef immuneDef;
        public static int buffCount { get { Init(); return defs.Count; } }
        internal static BuffDef immune { get { Init(); return immuneDef; } }
        static BuffCatalog() => StandInLoop.Resetting += () => { defs.Clear(); immuneDef = null; };

        /// <summary>
        /// The only built-in buff is Immune, at index 0, so every registered buff gets a lower
        /// index than it would in the game, which has many buffs of its own.
        /// </summary>
        static void Init()
        {
            if (immuneDef) return;
            defs.Clear();
            immuneDef = ScriptableObject.CreateInstance<BuffDef>();
            immuneDef.name = "bdImmune";
            immuneDef.buffIndex = 0;
            defs.Add(immuneDef);
        }

        internal static void Register(IEnumerable<BuffDef> buffDefs)
        {
            Init();
            foreach (var def in buffDefs) { def.buffIndex = (BuffIndex)defs.Count; defs.Add(def); }
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffCount ? defs[(int)buffIndex] : null; // host
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        static SurvivorCatalog() => StandInLoop.Resetting += survivors.Clear;
        public static SurvivorDef FindSurvivorDef(string cachedName) => survivors.FirstOrDefault(s => s && s.cachedName == cachedName); // host
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;

            /// <summary>
            /// isFolder and parent are dropped here; the game's node keeps both and joins its
            /// parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; }
        }
    }

    public static class LegacyShaderAPI
    {
        public static Shader Find(string path) => Shader.Find(path);
    }
}

// Imported by the mod; nothing in them is used.
namespace RoR2.Achievements { internal static class Namespace { } }
namespace RoR2.Networking { internal static class Namespace { } }
namespace RoR2.Projectile { internal static class Namespace { } }
namespace RoR2.UI { internal static class Namespace { } }
namespace HG { internal static class Namespace { } }
