/*
 * Holds one asset bundle and its effect prefab, and turns a checked position, volume and scale
 * into a playing TU1MegaBombEffect. The constructor validates and loads both, releasing the bundle
 * if the prefab cannot be found; Spawn needs the prefab, and Dispose clears it and unloads the
 * bundle.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Loads the visuals-only Mega Bomb prefab from a built asset bundle and spawns
/// effect instances at a detonation position. The caller supplies position,
/// scale and audio volume, and owns every instance it spawns.
/// </summary>
public sealed class TU1MegaBombModBridge : IDisposable
{
    public const string PrefabAssetPath =
        "Assets/TU1MegaBomb/Prefabs/TU1_MegaBomb_VisualsOnly.prefab";

    AssetBundle bundle;
    GameObject prefab;

    public TU1MegaBombModBridge(string bundlePath)
    {
        if (string.IsNullOrEmpty(bundlePath))
            throw new ArgumentException(
                "Supply the built Mega Bomb bundle path.", nameof(bundlePath));
        if (!File.Exists(bundlePath))
            throw new FileNotFoundException(
                "Build and install tu1megabomb_vfx first.", bundlePath);

        bundle = AssetBundle.LoadFromFile(bundlePath);
        if (bundle == null)
            throw new InvalidOperationException(
                "Could not load the Mega Bomb bundle. Check the game/editor "
                + "version and target platform.");

        prefab = bundle.LoadAsset<GameObject>(PrefabAssetPath);
        if (prefab == null)
        {
            // Unloading with true also frees anything already loaded from the bundle before the
            // constructor throws.
            bundle.Unload(true);
            bundle = null;
            throw new InvalidOperationException(
                "The visuals-only Mega Bomb prefab is missing. Rebuild with the "
                + "included Unity menu.");
        }
    }

    public TU1MegaBombEffect Spawn(
        Vector3 detonationPosition,
        float effectsVolume,
        float effectScale = 1f)
    {
        // A cleared prefab means Dispose has run.
        if (prefab == null)
            throw new ObjectDisposedException(nameof(TU1MegaBombModBridge));
        if (float.IsNaN(effectScale) || float.IsInfinity(effectScale) || effectScale <= 0f)
            throw new ArgumentOutOfRangeException(nameof(effectScale));
        if (float.IsNaN(effectsVolume) || float.IsInfinity(effectsVolume))
            throw new ArgumentOutOfRangeException(nameof(effectsVolume));

        GameObject instance = UnityEngine.Object.Instantiate(
            prefab, detonationPosition, Quaternion.identity);
        instance.transform.localScale = Vector3.one * effectScale;
        // AddComponent runs Awake at once on an active instance, so Play below finds the cached
        // children.
        var effect = instance.AddComponent<TU1MegaBombEffect>();
        effect.playOnStart = false;
        effect.destroyWhenComplete = true;
        // Volume is clamped to 0 to 1; scale must be finite and positive.
        effect.effectsVolume = Mathf.Clamp01(effectsVolume);
        effect.Play();
        return effect;
    }

    public void Dispose()
    {
        prefab = null;
        if (bundle != null)
        {
            // Unloading with false keeps effects that are already spawned intact while releasing
            // the bundle.
            bundle.Unload(false);
            bundle = null;
        }
    }
}
