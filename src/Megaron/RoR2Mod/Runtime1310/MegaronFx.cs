/*
 * Turns received effect messages into visuals and sounds on this machine. Receive switches on the
 * message kind, spawns GameObjects through New, and records long-lived visuals in registries keyed
 * by owner or by effect id, so that a later stop, impact, cancel or expire message can find and
 * end what an earlier one started. Prepare builds the shared glow material and octahedron mesh on
 * demand, and the Shape, Tint and Line helpers use them. Every object made through New is tracked,
 * so ClearTransient can destroy them all and empty the registries together; Shutdown also releases
 * the shared assets. MegaronBurstFx is a puff burst that destroys itself.
 */
using BepInEx.Logging;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// Every static field here outlives a single effect, so ClearTransient and Shutdown are the
    /// only places that reset them together.
    /// </summary>
    internal static class MegaronFx
    {
        internal static Material Glow;
        internal static Mesh Octahedron;
        /// <summary>
        /// Keyed by effect id, so the matching Impact or Expire message can end the right shell
        /// even when one owner has many shells in flight.
        /// </summary>
        private static readonly Dictionary<uint, MegaronFlyingFx> Flying = new Dictionary<uint, MegaronFlyingFx>();
        /// <summary>
        /// Keyed by owner network id, so each owner has at most one storm charge or laser charge
        /// visual, and a new charge replaces the old one.
        /// </summary>
        private static readonly Dictionary<uint, MegaronStormVisual> Charging = new Dictionary<uint, MegaronStormVisual>();
        private static readonly Dictionary<uint, MegaronStormBolt> StormBolts = new Dictionary<uint, MegaronStormBolt>();
        private static readonly Dictionary<uint, MegaronLaserVisual> LaserCharges = new Dictionary<uint, MegaronLaserVisual>();
        private static readonly List<GameObject> Active = new List<GameObject>();
        private static Camera cached;
        // Refresh at most once per frame; scan all cameras when Main misses.
        private static int cameraFrame = -1;
        private static Camera[] cameras = new Camera[8];
        /// <summary>
        /// The camera effects should use. Camera.main wins when present. Otherwise it picks the
        /// enabled camera with the highest depth that renders to the screen, meaning it has no
        /// targetTexture. If none qualifies, it returns whatever Camera.main gave, which may be
        /// null.
        /// </summary>
        internal static Camera ViewCamera
        {
            get
            {
                if (cameraFrame == Time.frameCount) return cached;
                cameraFrame = Time.frameCount;
                cached = Camera.main;
                if (cached) return cached;
                // The array only grows, to the next power of two. For example, 9 cameras make it
                // 16 long, so later frames with up to 16 cameras reuse it.
                if (Camera.allCamerasCount > cameras.Length)
                    cameras = new Camera[Mathf.NextPowerOfTwo(Camera.allCamerasCount)]; // one bounded array-size event, no collection churn
                int count = Camera.GetAllCameras(cameras);
                float best = float.NegativeInfinity;
                for (int i = 0; i < count; i++)
                {
                    Camera candidate = cameras[i];
                    // The search starts from negative infinity, so any qualifying camera beats no
                    // camera. On equal depth the first one found is kept.
                    if (candidate && candidate.enabled && !candidate.targetTexture && candidate.depth > best)
                    {
                        cached = candidate;
                        best = cached.depth;
                    }
                }
                return cached;
            }
        }
        /// <summary>
        /// Idempotent and cheap once built: when both shared assets exist, it only makes sure the
        /// sprite and shell-mesh caches are ready. Receive calls it before spawning any visual that
        /// may need them.
        /// </summary>
        internal static void Prepare()
        {
            if (Glow && Octahedron)
            {
                MegaronFxSprites.Ensure();
                MegaronShellProfile.EnsureMesh();
                return;
            }
            // Reached when the mesh is missing but a material survives. The old material is
            // destroyed so it is not leaked when the new one replaces it.
            if (Glow) UnityEngine.Object.Destroy(Glow);
            Glow = MegaronFxMaterials.Create("Megaron FX Glow", Texture2D.whiteTexture,
                3000, true);

            Vector3[] points = { Vector3.up, Vector3.right, Vector3.forward, Vector3.left, Vector3.back, Vector3.down };
            // Eight triangles, four around the top point (index 0) and four around the bottom
            // point (index 5), each listing three of the six points.
            int[] source = { 0,2,1, 0,3,2, 0,4,3, 0,1,4, 5,1,2, 5,2,3, 5,3,4, 5,4,1 };
            Vector3[] v = new Vector3[source.Length];
            int[] t = new int[source.Length];
            Color[] c = new Color[source.Length];
            // Each triangle gets its own three vertices instead of sharing the six points. With 24
            // vertices, RecalculateNormals gives every face a flat normal, which is what makes the
            // shape look faceted. The factor 0.5 makes the shape one unit across.
            for (int i = 0; i < source.Length; i++) { v[i] = points[source[i]] * 0.5f; t[i] = i; c[i] = Color.white; }
            Octahedron = new Mesh { name = "Megaron Angular Blast", vertices = v, triangles = t, colors = c };
            Octahedron.RecalculateNormals(); Octahedron.RecalculateBounds();
            MegaronFxSprites.Ensure();
            MegaronShellProfile.EnsureMesh();
            MegaronPlugin.Log.LogInfo("Megaron FX ready: shader=" + Glow.shader.name + ", shell/charge/lightning/impact textures loaded.");
        }
        /// <summary>
        /// Kinds that need no shared assets are handled before Prepare. Every other kind goes
        /// through Prepare and then one branch below. The owner is looked up by network id and may
        /// be null, for example when the actor has already despawned here.
        /// </summary>
        internal static void Receive(MegaronFxMessage m)
        {
            GameObject owner = FindActor(m.Owner);
            if (m.Kind == MegaronFxKind.MegaLaserDetonate)
            {
                MegaronMegaBombFx.SpawnWeapon(m.Owner, m.Id, m.Position);
                return;
            }
            // ShellFire does not return here. After the sound and rig recoil it falls through past
            // Prepare to the later ShellFire branch, which spawns the shell and muzzle visuals.
            if (m.Kind == MegaronFxKind.ShellFire)
            {
                MegaronAudio.Play("TankFire", m.Position, false, null, 1f, false, 1f, 0f);
                MegaronBodyDriver driver = owner ? owner.GetComponent<MegaronBodyDriver>() : null;
                if (driver && driver.Rig) driver.Rig.FireVisualRecoil();
            }
            // Only the machine with authority over the owner reacts, so one rejection updates one
            // player's teleport map.
            if (m.Kind == MegaronFxKind.TeleportRejected)
            {
                NetworkIdentity identity = owner ? owner.GetComponent<NetworkIdentity>() : null;
                if (identity && identity.hasAuthority)
                {
                    SkillLocator locator = owner.GetComponent<SkillLocator>();
                    // The utility stock is given back only when this process is not the server.
                    if (!NetworkServer.active && locator && locator.utility) locator.utility.AddOneStock();
                    // For this kind, Size carries the rejection code as a float. It is rounded and
                    // narrowed to a byte before being cast to the code enum.
                    MegaronPlacement failure = new MegaronPlacement { Code = (MegaronPlacementCode)(byte)Mathf.RoundToInt(m.Size) };
                    MegaronTeleportMap map = owner.GetComponent<MegaronTeleportMap>();
                    if (map) map.Rejected(failure.Message);
                }
                return;
            }
            Prepare();
            if (m.Kind == MegaronFxKind.LaserCharge || m.Kind == MegaronFxKind.LaserStop || m.Kind == MegaronFxKind.LaserFire)
            {
                MegaronLaserVisual previous;
                // Every laser kind first removes the owner's current charge visual, so stopping,
                // firing or recharging never leaves an old charge glowing.
                if (LaserCharges.TryGetValue(m.Owner, out previous) && previous) UnityEngine.Object.Destroy(previous.gameObject);
                LaserCharges.Remove(m.Owner);
                // A charge visual is only created when the owner object exists here, because it
                // attaches to that owner.
                if (m.Kind == MegaronFxKind.LaserCharge && owner)
                {
                    MegaronLaserVisual chargeVisual = New("Megaron gun laser charge").AddComponent<MegaronLaserVisual>();
                    chargeVisual.Charge(owner, m.Life);
                    LaserCharges[m.Owner] = chargeVisual;
                }
                if (m.Kind == MegaronFxKind.LaserFire)
                {
                    New("Megaron Mega Bomb laser").AddComponent<MegaronLaserVisual>()
                        .Fire(m.Position, m.End, m.Life);
                    MegaronBodyDriver driver = owner ? owner.GetComponent<MegaronBodyDriver>() : null;
                    if (driver && driver.Rig) driver.Rig.FireVisualRecoil();
                }
                return;
            }
            // The previous charge for this owner is destroyed before its entry is overwritten. If
            // no rig is found, the old entry stays in the dictionary but points to a destroyed
            // object, which the `&& previous` checks treat as absent.
            if (m.Kind == MegaronFxKind.StormCharge)
            {
                MegaronStormVisual previous;
                if (Charging.TryGetValue(m.Owner, out previous) && previous)
                    UnityEngine.Object.Destroy(previous.gameObject);
                MegaronBodyDriver driver = owner ? owner.GetComponent<MegaronBodyDriver>() : null;
                if (driver && driver.Rig)
                {
                    MegaronFxSprites.Ensure();
                    MegaronStormVisual visual = New("Megaron three spike charge")
                        .AddComponent<MegaronStormVisual>();
                    visual.Begin(MegaronFeatures.Spikes(driver.Rig.transform), m.Life, Glow,
                        MegaronFxSprites.Cloud);
                    Charging[m.Owner] = visual;
                }
                return;
            }
            if (m.Kind == MegaronFxKind.StormStop || m.Kind == MegaronFxKind.StormDetonate)
            {
                MegaronStormVisual visual;
                if (Charging.TryGetValue(m.Owner, out visual) && visual)
                    UnityEngine.Object.Destroy(visual.gameObject);
                Charging.Remove(m.Owner);
                // The ClearAntiAir config picks which of two sounds plays. Only a detonation plays
                // one; a plain stop is silent.
                if (m.Kind == MegaronFxKind.StormDetonate)
                    MegaronAudio.Play(MegaronConfig.ClearAntiAir.Value ? "AntiAirDry" : "AntiAirEcho",
                        m.Position, false, null, 1f, true, 1f, 0f);
                return;
            }
            if (m.Kind == MegaronFxKind.StormDischarge)
            {
                New("Megaron storm teleport-strength discharge")
                    .AddComponent<MegaronLightningTeleportFx>().Begin(m.Position, m.Size, m.Id);
                return;
            }
            // The bolt is keyed by its effect id, so StormImpact or StormCancel with the same id
            // can end it.
            if (m.Kind == MegaronFxKind.StormLaunch)
            {
                MegaronFxSprites.Ensure();
                MegaronStormBolt bolt = New("Megaron tracking lightning")
                    .AddComponent<MegaronStormBolt>();
                bolt.BeginFlight(m.Position, m.End, m.Id, m.Size, Glow, MegaronFxSprites.Cloud,
                    m.Life, MegaronFeatures.Data.antiAirFlareMeters,
                    MegaronFxPlan.Data.teleportMainBoltWidth, MegaronFxPlan.Data.teleportBranchCount,
                    MegaronFxPlan.Data.teleportPulseRate, MegaronFxPlan.Data.teleportIntensityPulses,
                    MegaronFxSprites.Halo);
                MegaronBodyDriver driver = owner ? owner.GetComponent<MegaronBodyDriver>() : null;
                Transform tip = null;
                if (driver && driver.Rig)
                    tip = MegaronFeatures.Spikes(driver.Rig.transform)[Mathf.Min(2, m.Emitter)];
                GameObject targetObject = FindActor(m.Target);
                CharacterBody target = targetObject ? targetObject.GetComponent<CharacterBody>() : null;
                Vector3 last = m.End;
                // Both endpoints are re-read every time the bolt asks. The start follows the spike
                // tip, or falls back to the sent position once the tip is gone. The end tracks the
                // target's core position while the target exists and then keeps the last seen
                // point, starting from End.
                bolt.Follow(() => tip ? tip.position : m.Position, () =>
                {
                    if (target) last = target.corePosition;
                    return last;
                });
                StormBolts[m.Id] = bolt;
                return;
            }
            // A missing or already destroyed bolt is tolerated, so a cancel that arrives after the
            // bolt ended does nothing but clear the entry.
            if (m.Kind == MegaronFxKind.StormImpact || m.Kind == MegaronFxKind.StormCancel)
            {
                MegaronStormBolt bolt;
                if (StormBolts.TryGetValue(m.Id, out bolt) && bolt) bolt.Cancel();
                StormBolts.Remove(m.Id);
                if (m.Kind == MegaronFxKind.StormImpact)
                {
                    MegaronFxSprites.Ensure();
                    New("Megaron tracking impact").AddComponent<MegaronStormImpact>()
                        .Begin(m.Position, m.Size, MegaronFxSprites.Cloud);
                }
                return;
            }
            if (m.Kind == MegaronFxKind.ShellFire)
            {
                // At most 64 shells are tracked in flight. Beyond that, the shell, flash and smoke
                // visuals are all skipped, while the sound and recoil above have already played.
                if (Flying.Count >= 64) return;
                MegaronBodyDriver driver = owner ? owner.GetComponent<MegaronBodyDriver>() : null;
                // Without a rig or muzzle, the shell's up direction defaults to world up.
                Vector3 muzzleUp = driver && driver.Rig && driver.Rig.muzzle ? driver.Rig.muzzle.up : Vector3.up;
                MegaronFlyingFx flying = New("Megaron Shell Visual").AddComponent<MegaronFlyingFx>();
                flying.Begin(m, muzzleUp);
                Flying[m.Id] = flying;
                Transform face = driver && driver.Rig
                    ? MegaronVisualRig.Find(driver.Rig.transform, "BarrelFace") : null;
                // For ShellFire, End is treated as a direction, not a point. It is normalized here
                // and not used as a target position.
                Vector3 direction = m.End.normalized;
                // The flash and smoke start half a shell length behind Position. For example, a
                // shell 2 units long puts them 1 unit back along the direction.
                Vector3 tail = m.Position - direction *
                    (MegaronShellProfile.Length * 0.5f);
                New("Megaron Muzzle Flash").AddComponent<MegaronShellImpactFx>()
                    .Begin(tail, direction, MegaronShellProfile.Width * 1.6f, false, m.Id, true);
                New("Megaron muzzle smoke").AddComponent<MegaronMuzzleSmokeFx>()
                    .Begin(tail, direction, MegaronShellProfile.Width, face);
                return;
            }
            if (m.Kind == MegaronFxKind.Impact || m.Kind == MegaronFxKind.Expire)
            {
                MegaronFlyingFx flying;
                // Entries are removed even if the visual was already destroyed. EndFlight only
                // runs on a live visual.
                if (Flying.TryGetValue(m.Id, out flying))
                {
                    if (flying) flying.EndFlight(m.Position);
                    Flying.Remove(m.Id);
                }
                if (m.Kind == MegaronFxKind.Impact)
                {
                    New("Megaron Heavy Impact").AddComponent<MegaronShellImpactFx>()
                        .Begin(m.Position, m.End, m.Size * 1.15f, m.Emitter == 1, m.Id, false);
                    // The sound cycles through three numbered explosion names by id: ids 1, 2, 3
                    // and 4 give 1, 2, 3 and 1. Id 0 wraps under unsigned arithmetic, and (0 - 1)
                    // % 3 is 0, so it also gives 1.
                    MegaronAudio.Play("Explosion" + ((m.Id - 1u) % 3u + 1u), m.Position,
                        false, null, 1f, false, 1f, 0f);
                }
            }
            else if (m.Kind == MegaronFxKind.Teleport)
            {
                // Departure gets seed Id*2 and arrival gets Id*2+1, so the two ends of one
                // teleport use different seeds, and seeds from different ids do not collide unless
                // the multiplication overflows.
                New("Megaron Lightning Departure").AddComponent<MegaronLightningTeleportFx>()
                    .Begin(m.Position, m.Size, m.Id * 2);
                New("Megaron Lightning Arrival").AddComponent<MegaronLightningTeleportFx>()
                    .Begin(m.End, m.Size, m.Id * 2 + 1);
                MegaronAudio.Play("Teleport", m.Position, false, owner ? owner.transform : null,
                    1f, false, 1f, 0f);
            }
        }
        /// <summary>
        /// Every transient effect object should be created here so ClearTransient can find it. Each
        /// call first prunes entries that Unity has already destroyed, which keeps the list from
        /// growing with finished effects.
        /// </summary>
        internal static GameObject New(string name)
        {
            Active.RemoveAll(x => !x);
            GameObject go = new GameObject(name);
            Active.Add(go);
            return go;
        }

        /// <summary>
        /// Returns null for id 0, which Broadcast sends when the owner had no NetworkIdentity. On a
        /// server it looks in the server's object table first, then in the client scene.
        /// </summary>
        private static GameObject FindActor(uint id)
        {
            if (id == 0) return null;
            NetworkInstanceId actor = new NetworkInstanceId(id);
            GameObject local = NetworkServer.active ? NetworkServer.FindLocalObject(actor) : null;
            return local ? local : ClientScene.FindLocalObject(actor);
        }

        /// <summary>
        /// Adds a child carrying the shared octahedron and glow material with shadows off. The
        /// color goes through a property block, so it is set on this renderer only and the shared
        /// material is left alone. Prepare must have run, or the mesh and material are null.
        /// </summary>
        internal static MeshRenderer Shape(Transform parent, Color color)
        {
            GameObject go = new GameObject("Angular Energy");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Octahedron;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Glow;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Tint(r, color);
            return r;
        }
        /// <summary>
        /// Writes the same color under four property names because the material may come from any
        /// of the shaders MegaronFxMaterials falls back between, and each reads a different one. A
        /// fresh block replaces any properties set earlier on the renderer.
        /// </summary>
        internal static void Tint(Renderer r, Color color)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_Color", color);
            block.SetColor("_TintColor", color);
            block.SetColor("_EmColor", color);
            block.SetColor("_EmissionColor", color);
            r.SetPropertyBlock(block);
        }
        /// <summary>
        /// Returns a 16-point world-space line that tapers from width to zero. The caller must fill
        /// in all 16 positions, or the unset points stay at the origin.
        /// </summary>
        internal static LineRenderer Line(Transform parent, float width, Color start, Color end)
        {
            GameObject go = new GameObject("Shell Trail");
            go.transform.SetParent(parent, false);
            LineRenderer l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = Glow; l.useWorldSpace = true; l.startWidth = width; l.endWidth = 0;
            l.startColor = start; l.endColor = end; l.positionCount = 16; l.numCapVertices = 2;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return l;
        }
        /// <summary>
        /// Only drops the registry entry. It does not destroy the visual, so an Impact or Expire
        /// that arrives later finds nothing to end.
        /// </summary>
        internal static void EndFlying(uint id) { Flying.Remove(id); }
        /// <summary>
        /// Destroys every tracked object and empties every registry, resets the message
        /// de-duplication and mega bomb state, and forces ViewCamera to look again next frame. The
        /// shared material and mesh are kept.
        /// </summary>
        internal static void ClearTransient()
        {
            foreach (GameObject go in Active) if (go) UnityEngine.Object.Destroy(go);
            Active.Clear(); Flying.Clear(); Charging.Clear(); StormBolts.Clear();
            LaserCharges.Clear(); MegaronFxMessage.Reset(); MegaronMegaBombFx.ResetScene();
            cached = null; cameraFrame = -1;
        }
        /// <summary>
        /// After this, Glow and Octahedron are null until the next Prepare rebuilds them.
        /// </summary>
        internal static void Shutdown()
        {
            ClearTransient();
            if (Glow) UnityEngine.Object.Destroy(Glow);
            if (Octahedron) UnityEngine.Object.Destroy(Octahedron);
            Glow = null; Octahedron = null; MegaronFxSprites.Shutdown();
            MegaronShellProfile.Shutdown();
        }
    }

    /// <summary>
    /// Spreads count octahedron puffs outward from a point. They grow, drift upward, shift from
    /// white toward red, fade out, and the object destroys itself after the given duration.
    /// </summary>
    public sealed class MegaronBurstFx : MonoBehaviour
    {
        private MeshRenderer[] puffs;
        private Vector3[] directions;
        private float age, life, radius;
        internal void Begin(Vector3 point, float duration, float size, int count)
        {
            transform.position = point; life = duration; radius = size;
            puffs = new MeshRenderer[count]; directions = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Each puff turns a further 2.399963 radians around the vertical axis, so the
                // puffs spread around the circle without lining up.
                float angle = i * 2.399963f;
                // The height of each direction is 0.2 plus 0.8 times (i*7 mod 13)/13. For example,
                // i = 1 gives 0.2 + 0.8*7/13, about 0.63. This scatters heights between 0.2 and
                // just under 1.
                directions[i] = new Vector3(Mathf.Cos(angle), .2f + .8f * ((i * 7 % 13) / 13f), Mathf.Sin(angle));
                puffs[i] = MegaronFx.Shape(transform, Color.white);
                puffs[i].transform.localRotation = Quaternion.Euler(i * 33, i * 51, i * 17);
            }
        }
        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life) { Destroy(gameObject); return; }
            float phase = age / life;
            // Growth is the square root of phase*3, capped at 1. Puffs are fully grown by a third
            // of the lifetime; for example, phase 0.12 gives the square root of 0.36, which is
            // 0.6.
            float growth = Mathf.Pow(Mathf.Clamp01(phase * 3), .5f);
            for (int i = 0; i < puffs.Length; i++)
            {
                puffs[i].transform.localPosition = directions[i] * radius * growth * .7f + Vector3.up * phase * radius * .35f;
                // Sizes cycle by index through 0.28, 0.40 and 0.52 of the radius.
                puffs[i].transform.localScale = Vector3.one * radius * (.28f + .12f * (i % 3)) * growth;
                Color color = Color.Lerp(Color.white, new Color(1f, .035f, .12f, 1f), Mathf.Clamp01(phase * 2.5f));
                // Alpha is (1 - phase)*1.4 capped at 1. It stays opaque until phase is about 0.29,
                // then fades to zero at the end of the lifetime. The color reaches full red at
                // phase 0.4.
                color.a = Mathf.Clamp01((1 - phase) * 1.4f); MegaronFx.Tint(puffs[i], color);
            }
        }
    }
}
