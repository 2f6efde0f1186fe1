// The host's part: what the mod loader and the game do around the plug-in, driven by the example's commands and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace Megaron.Example
{
    /// <summary>
    /// Owns one game session. The constructor loads the plug-in and spawns the player. The input
    /// methods set controller buttons or engine keys, Frames advances the loop and reports GUI
    /// changes, Status and Options render text, and Dispose ends the session.
    /// </summary>
    public sealed class MegaronHost : IDisposable
    {
        /// <summary>
        /// The constructor looks this name up in SurvivorCatalog and throws if no survivor has it.
        /// </summary>
        public const string SurvivorName = "TankUniversalMegaron";
        /// <summary>
        /// Matched without case, so "m1" and "M1" both reach skill1; Key parses any name not in
        /// this map as a KeyCode.
        /// </summary>
        static readonly Dictionary<string, string> Buttons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { ["M1"] = "skill1", ["M2"] = "skill2", ["Shift"] = "skill3", ["R"] = "skill4", ["E"] = "interact" };
        readonly string configFolder;
        /// <summary>
        /// True only when the constructor made the folder itself; Dispose deletes the folder only
        /// then, so a folder passed in by the caller is left in place.
        /// </summary>
        readonly bool ownConfig;
        /// <summary>
        /// The GUI kind-and-text strings seen on the previous frame, which ReportGui compares
        /// against the current frame.
        /// </summary>
        HashSet<string> guiShown = new HashSet<string>();

        public PluginInfo Plugin { get; }
        public CharacterMaster Player { get; }
        /// <summary>
        /// Null until Spawn("rider") runs; a later rider spawn replaces it, and Controller throws
        /// if a rider is asked for while this is null.
        /// </summary>
        public CharacterMaster Rider { get; private set; }
        /// <summary>
        /// Null once the master is gone or has no body; Health and Status check this before
        /// touching the body.
        /// </summary>
        public CharacterBody Body => Player ? Player.GetBody() : null;

        // Loads the plug-in, builds content, starts a run on a flat stage and spawns the survivor. pluginFolder
        // holds Megaron.dll and its data files; configFolder holds the .cfg files (a fresh temporary folder,
        // removed on Dispose, when not given).
        public MegaronHost(string pluginFolder = null, string configFolder = null)
        {
            pluginFolder ??= AppContext.BaseDirectory;
            ownConfig = configFolder == null;
            // The "N" format gives 32 hex digits without hyphens, so each session gets its own
            // folder name.
            this.configFolder = configFolder ?? Path.Combine(Path.GetTempPath(), "megaron-config-" + Guid.NewGuid().ToString("N"));
            // Resetting the loop before anything is created matches Dispose, which resets it at
            // the end.
            StandInLoop.Reset();
            // Logs every server-side hit: victim, amount to one decimal, a crit mark, the attacker
            // when there is one, and the victim's health after the hit.
            GlobalEventManager.onServerDamageDealt += r => Console.WriteLine($"[Damage] {r.victim.name} took {r.damageDealt:F1}" +
                $"{(r.damageInfo.crit ? " (crit)" : "")}{(r.attacker ? " from " + r.attacker.name : "")}, health {r.victim.health:F1}/{r.victim.fullHealth:F1}");
            // Set before LoadPlugin so the plug-in's .cfg files are written to and read from
            // configFolder.
            Chainloader.ConfigPath = this.configFolder;
            Plugin = Chainloader.LoadPlugin(Path.Combine(pluginFolder, "Megaron.dll")) ?? throw new InvalidOperationException("The plug-in did not load.");
            // Content is loaded after the plug-in, ahead of the SurvivorCatalog lookup below.
            ContentManager.LoadContent();
            StandInGame.StartRun("teststage");
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(4000f, 1f, 4000f);
            // A 1 m thick box centred at y -0.5 has its top face at y 0, where the player spawns
            // at Vector3.zero.
            box.center = new Vector3(0f, -0.5f, 0f);
            var survivor = SurvivorCatalog.FindSurvivorDef(SurvivorName) ?? throw new InvalidOperationException("The survivor is not in the catalog.");
            Player = StandInGame.SpawnPlayer(survivor.bodyPrefab, Vector3.zero);
            // One frame runs before returning, so the first command finds the spawned player
            // already stepped once.
            Frames(1);
        }

        /// <summary>
        /// Each frame advances a fixed 1/60 s, about 0.0167 s; a count of zero or less does
        /// nothing. The GUI is reported after every frame, so text drawn for a single frame still
        /// prints.
        /// </summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                StandInLoop.Frame(1f / 60f);
                ReportGui();
            }
        }

        // M1 M2 Shift R E are the player's buttons; any other name is a KeyCode (keys and mouse buttons).
        public void Press(string key, bool rider = false) { Hold(key, rider); Frames(1); Release(key, rider); }
        /// <summary>
        /// Keeps the key down across any number of Frames calls until Release; Press holds it for
        /// exactly one frame.
        /// </summary>
        public void Hold(string key, bool rider = false) => Key(key, true, rider);
        public void Release(string key, bool rider = false) => Key(key, false, rider);

        void Key(string key, bool down, bool rider)
        {
            // Named buttons go to the player's controller, or to the rider's when rider is set.
            if (Buttons.TryGetValue(key, out var button)) Controller(rider).SetButton(button, down);
            else
            {
                // Parsing ignores case; an unknown name throws ArgumentException, which Program
                // reports as a bad command.
                var code = (KeyCode)Enum.Parse(typeof(KeyCode), key, true);
                Input.SetKey(code, down);
                // A left click also reaches the GUI at the cursor (GUI points start at the top left).
                if (code == KeyCode.Mouse0 && down) GUI.Click(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
            }
        }

        /// <summary>
        /// Throws when a rider is requested but none has been spawned.
        /// </summary>
        PlayerCharacterMasterController Controller(bool rider) =>
            (rider ? Rider ?? throw new InvalidOperationException("No rider: spawn one first.") : Player).playerCharacterMasterController;

        /// <summary>
        /// x and z become horizontal move input; y is always 0.
        /// </summary>
        public void Move(float x, float z, bool rider = false) => Controller(rider).moveInput = new Vector3(x, 0f, z);
        /// <summary>
        /// Normalized, so only the direction counts; a zero vector stays zero.
        /// </summary>
        public void Aim(Vector3 direction, bool rider = false) => Controller(rider).aimInput = direction.normalized;
        /// <summary>
        /// Uses Input's screen coordinates counted from the bottom left; Key flips y for GUI
        /// clicks, so with a 1080-pixel screen a mouse at y 1000 clicks GUI point y 80.
        /// </summary>
        public void Mouse(float x, float y) => Input.SetMousePosition(new Vector2(x, y));
        public void Scroll(float delta) => Input.Scroll(delta);

        // monster, flyer (at the level), chest, goldchest or rider at the position (a body stands with its feet there); the new object.
        public GameObject Spawn(string kind, Vector3 position, float level = 1f)
        {
            // Kinds match without case.
            switch (kind.ToLowerInvariant())
            {
                case "monster": return Monster("CharacterBodies/LemurianBody", position, level);
                case "flyer": return Monster("CharacterBodies/WispBody", position, level);
                case "chest": return StandInGame.SpawnObject(Prefab("NetworkedObjects/Chest1"), position);
                case "goldchest": return StandInGame.SpawnObject(Prefab("NetworkedObjects/GoldChest"), position);
                // The rider also becomes Rider, replacing any earlier one, so rider commands drive
                // it.
                case "rider": Rider = StandInGame.SpawnPlayer(Prefab("CharacterBodies/CommandoBody"), position); return Rider.GetBodyObject();
                default: throw new ArgumentException("Unknown kind " + kind);
            }
        }

        /// <summary>
        /// The level is set before RecalculateStats so the returned body's stats already reflect
        /// it.
        /// </summary>
        static GameObject Monster(string path, Vector3 position, float level)
        {
            var body = StandInGame.SpawnBody(Prefab(path), position, TeamIndex.Monster);
            body.level = level;
            body.RecalculateStats();
            return body.gameObject;
        }

        static GameObject Prefab(string path) => LegacyResourcesAPI.Load<GameObject>("Prefabs/" + path);

        // A world-layer slab, 80 m square and 1 m thick, its top face through the position, rising toward +Z by angle degrees.
        public GameObject SpawnRamp(Vector3 position, float angle)
        {
            var ramp = new GameObject("Ramp") { layer = LayerIndex.world.intVal };
            ramp.transform.position = position;
            // A rotation of -angle about X lifts the +Z side: at 30 degrees, a point 10 m out
            // along the top face sits 5 m up and 8.66 m forward.
            ramp.transform.rotation = Quaternion.Euler(-angle, 0f, 0f);
            var box = ramp.AddComponent<BoxCollider>();
            box.size = new Vector3(80f, 1f, 80f);
            // The centre at -0.5 puts the box's 1 m thickness below the position, so the top face
            // passes through it.
            box.center = new Vector3(0f, -0.5f, 0f);
            return ramp;
        }

        // Brings the Megaron to fraction of its full health: a monster's hit (through its armor, never negative) lowers it, healing raises it.
        public void Health(float fraction)
        {
            var health = Body ? Body.healthComponent : throw new InvalidOperationException("The Megaron body is gone.");
            // factor is the share of a hit left after armor: with armor 20 it is 100/120, about
            // 0.833. A fraction above 1 or below 0 is clamped.
            float target = Mathf.Clamp01(fraction) * health.fullHealth, factor = 100f / (100f + Body.armor);
            if (target > health.health) { health.Heal(target - health.health); return; }
            // The first living monster body, if any, is named as the attacker, so the damage log
            // shows a source; with none, the hit has no attacker.
            var monster = CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive);
            // The gap is divided by factor so armor brings it back to the gap: health 500, target
            // 300 and armor 20 give 240 damage, which lands as 200. A target of 0 asks for a
            // thousand times full health.
            float damage = target <= 0f ? health.fullHealth * 1000f / factor : (health.health - target) / factor;
            // When the target equals current health the damage is 0 and no hit is made.
            if (damage > 0f) health.TakeDamage(new DamageInfo { attacker = monster ? monster.gameObject : null, damage = damage, position = Body.corePosition });
        }

        // Changes the plug-in's config entry SECTION/KEY while running, as the options page does (SettingChanged fires).
        public string Set(string sectionAndKey, string value)
        {
            // The split is at the first slash, so the key itself may contain further slashes; with
            // no slash the setting is reported as missing.
            int slash = sectionAndKey.IndexOf('/');
            var entry = slash < 0 ? null : Plugin.Instance.Config[sectionAndKey.Substring(0, slash), sectionAndKey.Substring(slash + 1)];
            if (entry == null) throw new ArgumentException("No setting " + sectionAndKey);
            entry.SetSerializedValue(value);
            // Reads the value back from the entry, so the line shows what the entry holds after
            // the set, not the text given.
            return $"{sectionAndKey} = {entry.GetSerializedValue()}";
        }

        public string Options()
        {
            var text = new StringBuilder();
            foreach (var page in ModSettingsManager.Pages.Values)
            {
                // The icon is shown as its texture name and sprite rect size, or "none".
                var icon = page.Icon ? $"{page.Icon.texture.name} {page.Icon.rect.width}x{page.Icon.rect.height}" : "none";
                text.AppendLine($"Options page {page.Name} ({page.Guid}): {page.Description}").AppendLine($"  icon: {icon}");
                foreach (var option in page.Options)
                {
                    var d = option.Entry.Definition;
                    // Slider values are formatted with the option's own FormatString in invariant
                    // culture; for example, a FormatString of "{0:0}%" with value 75 gives "75%".
                    var range = option.Config is SliderConfig s ? $" [{s.min}..{s.max} \"{string.Format(CultureInfo.InvariantCulture, s.FormatString, option.Entry.BoxedValue)}\"]"
                        : option.Config is IntSliderConfig i ? $" [{i.min}..{i.max}]" : "";
                    text.AppendLine($"  {option.GetType().Name} {d.Section}/{d.Key} = {option.Entry.GetSerializedValue()}{range}{(option.Config.restartRequired ? " (restart required)" : "")}");
                }
            }
            return text.ToString();
        }

        public string Status()
        {
            var text = new StringBuilder($"Status at {Time.time:F2} s (frame {Time.frameCount}){(Cursor.visible ? ", cursor shown" : "")}\n");
            var run = Run.instance;
            // The run line is "none", "on" or "over (game over)", plus "held open" when any master
            // has preventGameOver set.
            text.AppendLine($"  run {(run ? (run.isGameOver ? "over (game over)" : "on") : "none")}" +
                $"{(UnityEngine.Object.FindObjectsOfType<CharacterMaster>().Any(m => m.preventGameOver) ? ", held open" : "")}");
            foreach (var b in CharacterBody.readOnlyInstancesList.Where(b => b))
            {
                // Checks every buff index from 0 to buffCount - 1 and keeps only those with a
                // count above zero, written as "name xN".
                var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => (def: BuffCatalog.GetBuffDef((BuffIndex)i), n: b.GetBuffCount((BuffIndex)i)))
                    .Where(x => x.n > 0).Select(x => $"{x.def.name} x{x.n}");
                text.AppendLine($"  body {b.name} team {(b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None)} at {b.transform.position}" +
                    $"{(b.characterMotor ? (!b.characterMotor.Motor.enabled ? " motor held" : b.characterMotor.isGrounded ? " grounded" : " airborne") + $" feet at {Feet(b)}" : "")} " +
                    $"rotation {(b.modelLocator && b.modelLocator.modelBaseTransform ? b.modelLocator.modelBaseTransform : b.transform).eulerAngles} level {b.level} " +
                    $"health {b.healthComponent.health:F1}/{b.healthComponent.fullHealth:F1} damage {b.damage:F2} speed {b.moveSpeed:F4} crit {b.crit:F1} buffs [{string.Join(", ", buffs)}]");
            }
            if (Body)
            {
                // The first descendant named "TurretYaw" is treated as the turret; its forward
                // direction is printed when found.
                var turret = Body.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "TurretYaw");
                // Only slots that have a skillDef are listed, each as name and stock/maxStock.
                text.AppendLine($"  skills [{string.Join(", ", Body.GetComponents<GenericSkill>().Where(s => s.skillDef).Select(s => $"{s.skillDef.skillName} {s.stock}/{s.maxStock}"))}]" +
                    (turret ? $" turret facing {turret.forward}" : ""));
            }
            foreach (var c in UnityEngine.Object.FindObjectsOfType<ChestBehavior>())
                text.AppendLine($"  chest {c.name} at {c.transform.position} {(c.isChestOpened ? "opened" : "closed")}");
            var camera = Body ? Body.GetComponent<CameraTargetParams>() : null;
            // Printed only when the body has camera parameters; the main camera's position is
            // added when there is one.
            if (camera && camera.cameraParams) text.AppendLine($"  camera {camera.cameraParams.name} ideal position {camera.cameraParams.data.idealLocalCameraPos.value}" +
                (Camera.main ? $" view at {Camera.main.transform.position}" : ""));
            foreach (var fx in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(IsEffect))
            {
                var visuals = new List<Component>();
                Visuals(fx.transform, visuals);
                // A particle system counts as shown while it has live particles, a renderer while
                // it is enabled, and a light while it is enabled. The Light cast holds because
                // Visuals collects only these three kinds.
                var shown = visuals.Where(c => c is ParticleSystem p ? p.particleCount > 0 : c is Renderer r ? r.enabled : ((Light)c).enabled).ToList();
                // Particle counts are joined with "+", as in "particles 12+3". The lines part adds
                // the first line's start colour and centre. Null parts are dropped, and renderers
                // of other kinds count as shown but get no part of their own.
                var parts = new[] { shown.OfType<ParticleSystem>().Any() ? "particles " + string.Join("+", shown.OfType<ParticleSystem>().Select(p => p.particleCount)) : null,
                    shown.OfType<LineRenderer>().FirstOrDefault() is LineRenderer l ? $"{Count<LineRenderer>(shown, "lines")} (first {l.startColor} around {Centre(l)})" : null, Count<MeshRenderer>(shown, "meshes"), Count<Light>(shown, "lights") }.Where(p => p != null);
                // An object with no visuals at all prints nothing; one whose visuals are all
                // hidden prints "nothing shown".
                if (visuals.Count > 0) text.AppendLine($"  effect {fx.name} at {fx.transform.position}: {(shown.Count > 0 ? string.Join(", ", parts) : "nothing shown")}");
            }
            foreach (var s in AudioSource.Playing) text.AppendLine($"  sound {(s.clip ? s.clip.name : "?")} on {s.name} volume {s.volume:F3} heard {s.HeardVolume:F3}{(s.loop ? " loop" : "")}");
            foreach (var g in GUI.LastFrame) text.AppendLine("  gui " + g);
            return text.ToString();
        }

        // An effect: an object outside the bodies that carries a behaviour of the plug-in, or a root holding lines, and has particles, lines, meshes or lights.
        bool IsEffect(GameObject g) => !g.GetComponentInParent<CharacterBody>() && (g.GetComponents<MonoBehaviour>().Any(m => m.GetType().Assembly == Plugin.Instance.GetType().Assembly) ||
            !g.transform.parent && g.GetComponentInChildren<LineRenderer>(true));

        /// <summary>
        /// The mean of the line's points: (0,0,0) and (2,0,0) give (1,0,0). Dividing by at least 1
        /// makes a line with no points return zero.
        /// </summary>
        public static Vector3 Centre(LineRenderer l) => Enumerable.Range(0, l.positionCount).Aggregate(Vector3.zero, (sum, i) => sum + l.GetPosition(i)) / Mathf.Max(1, l.positionCount);

        // The particle systems, renderers and lights under t, leaving out inactive objects and effects nested in it.
        void Visuals(Transform t, List<Component> visuals)
        {
            // ParticleSystemRenderer is left out, so a particle system is judged by its particle
            // count and not also counted as a renderer.
            visuals.AddRange(t.GetComponents<Component>().Where(c => c is ParticleSystem || c is Renderer && !(c is ParticleSystemRenderer) || c is Light));
            // An inactive child is skipped along with its whole subtree; a nested effect gets its
            // own line from Status.
            foreach (Transform child in t) if (child.gameObject.activeSelf && !IsEffect(child.gameObject)) Visuals(child, visuals);
        }

        /// <summary>
        /// Returns null when there is none, so the part drops out, and "meshes 2" when there are
        /// two.
        /// </summary>
        static string Count<T>(List<Component> shown, string kind) => shown.OfType<T>().Any() ? $"{kind} {shown.OfType<T>().Count()}" : null;

        /// <summary>
        /// Expects a CapsuleCollider on the body. The bottom is the capsule centre lowered by half
        /// its height, in world space: centre (0,1,0) and height 2 give the body's local origin.
        /// </summary>
        static Vector3 Feet(CharacterBody b)
        {
            var capsule = b.GetComponent<CapsuleCollider>();
            return b.transform.TransformPoint(capsule.center - Vector3.up * (capsule.height * 0.5f));
        }

        // Prints the texts the GUI starts or stops drawing.
        void ReportGui()
        {
            // Only items with text count; identical kind-and-text pairs collapse into one entry,
            // so two equal labels print once.
            var shown = new HashSet<string>(GUI.LastFrame.Where(g => !string.IsNullOrEmpty(g.Text)).Select(g => $"{g.Kind} \"{g.Text}\""));
            foreach (var s in shown.Except(guiShown)) Console.WriteLine("[GUI+] " + s);
            foreach (var s in guiShown.Except(shown)) Console.WriteLine("[GUI-] " + s);
            // Becomes the baseline for the next frame's comparison.
            guiShown = shown;
        }

        // The game closes: every object is destroyed (the plug-in's OnDestroy runs).
        // Quitting; what the mod's engine messages threw during the session (already printed) fails the end of it.
        public void Dispose()
        {
            // The errors are copied before Reset runs and thrown only after the config folder is
            // removed, so a failing session still cleans up.
            var errors = StandInLoop.Errors.ToList();
            StandInLoop.Reset();
            if (ownConfig && Directory.Exists(configFolder)) Directory.Delete(configFolder, true);
            if (errors.Count > 0) throw new AggregateException("Engine messages threw during the session.", errors);
        }
    }
}
