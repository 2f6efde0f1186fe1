/*
 * Runs whole-game scenarios, each on its own MegaronHost released by `using`: health warnings,
 * meltdown, growth from kills, the chest radar, sound levels and the Mega Bomb visuals. Results
 * are read from live components, playing sounds, HUD text, GUI draw records and the captured
 * console. Detonate, shared by the two Mega Bomb tests, chooses the visual, sets the core volume,
 * fires V and waits for the effect to appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Megaron.Example;
using Megaron.RoR2Mod.Runtime1310;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Megaron.Tests.Seen;

namespace Megaron.Tests;

// Health warnings, meltdown, growth, radar, sound levels and the Mega Bomb, driven as the example drives them.
public class CoreJobTests
{
    static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();
    static CharacterBody Body(GameObject go) => go.GetComponent<CharacterBody>();

    [Fact]
    public void HealthWarningsFollowHealth()
    {
        using var host = new MegaronHost();
        // A 15 % health fraction lies between the 0.2 smoke and 0.1 critical limits, so it gives
        // the smoke tier: one particle system and no alarm.
        host.Health(0.15f);
        host.Frames(30);
        var warning = All<MegaronCoreWarningFx>().Single();
        // The warning is placed more than 5 m above the body.
        Assert.True(warning.transform.position.y > host.Body.transform.position.y + 5f);
        Assert.True(warning.GetComponentsInChildren<ParticleSystem>().Single().particleCount > 0);
        Assert.Empty(Sounds("CoreAlarm"));
        // At 5 % the tier is critical: two particle systems, six lines and a looping alarm.
        host.Health(0.05f);
        host.Frames(30);
        Assert.Equal(2, warning.GetComponentsInChildren<ParticleSystem>().Count(p => p.particleCount > 0));
        Assert.Equal(6, warning.GetComponentsInChildren<LineRenderer>().Count(l => l.enabled));
        Assert.True(Sounds("CoreAlarm").Single().loop);
        host.Health(1f);
        // After full health returns and 150 frames pass, the warning object is destroyed and the
        // alarm has stopped.
        host.Frames(150);
        Assert.Empty(All<MegaronCoreWarningFx>());
        Assert.Empty(Sounds("CoreAlarm"));
    }

    [Fact]
    public void MeltdownHoldsTheRunAndBlastsOnce()
    {
        // Console output is captured so the meltdown log can be checked; the finally block puts
        // the previous writer back even if an assert fails.
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            using var host = new MegaronHost();
            var near = Body(host.Spawn("monster", new Vector3(0f, 0f, 100f)));
            var far = Body(host.Spawn("monster", new Vector3(0f, 0f, 300f)));
            var rider = Body(host.Spawn("rider", new Vector3(0f, 0f, 20f)));
            var body = host.Body;
            host.Health(0f);
            host.Frames(60);
            Assert.Contains("Megaron meltdown 1: 50 s countdown, voice 4 s, blast damage=375000, radius=250 m.", log.ToString());
            var hud = Hud();
            // After 60 frames of the 50 s countdown, the HUD shows 49 s.
            Assert.Contains("CORE MELTDOWN — 49 s  |  250 m BLAST  |  FRIENDLY FIRE", hud);
            Assert.Contains(hud, t => t.EndsWith("EVACUATE — 230 m TO SAFETY  |  FOLLOW GREEN BEAM"));
            Assert.Equal(10, All<MegaronCoreDangerZone>().Single().GetComponentsInChildren<LineRenderer>().Count(l => l.enabled));
            Assert.Single(All<MegaronCoreEngineFx>());
            // While the core counts down, the player's preventGameOver holds the run open.
            Assert.True(host.Player.preventGameOver);
            MegaronCoreManager.BeginDeath(body); // a second death message for the same core changes nothing
            // After 2950 more frames the detonation sound plays but the blast has not yet been
            // applied, so the monster 100 m away is still alive.
            host.Frames(2950);
            Assert.Single(All<MegaronCoreDangerZone>());
            Assert.Single(Sounds("CoreDetonate"));
            Assert.True(near.healthComponent.alive);
            host.Frames(240);
            // The blast kills the monster at 100 m and the ally at 20 m, since friendly fire is
            // on, and spares the one at 300 m, outside 250 m.
            Assert.Equal((false, false, true), (near.healthComponent.alive, rider.healthComponent.alive, far.healthComponent.alive));
            // Unity's bool test is false for a destroyed object: the Megaron body is gone.
            Assert.False(body);
            Assert.Single(All<TU1MegaBombEffect>());
            // The game over stays held just after the blast; 200 frames later it is released and
            // the run ends.
            Assert.Equal((true, false), (host.Player.preventGameOver, Run.instance.isGameOver));
            host.Frames(200);
            Assert.Equal((false, true), (host.Player.preventGameOver, Run.instance.isGameOver));
            // The two targets are the near monster and the ally; the blast is logged once.
            Assert.Single(log.ToString().Split('\n'), l => l.Contains("detonated once: 2 targets within 250 m"));
            Assert.DoesNotContain("Megaron meltdown 2", log.ToString());
        }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void GrowthFromHitsAndKillsOnEnemiesOnly()
    {
        using var host = new MegaronHost();
        var monster = Body(host.Spawn("monster", new Vector3(0f, 0f, 60f), 40f));
        var body = host.Body;
        (int, int) Units() => (body.GetBuffCount(MegaronEliteGrowth.PowerBuff.buffIndex), body.GetBuffCount(MegaronEliteGrowth.GrowthBuff.buffIndex));
        foreach (var victim in new[] { body, Body(host.Spawn("rider", new Vector3(30f, 0f, 0f))) })
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, damage = 10f });
        host.Frames(2);
        Assert.Equal((0, 0), Units());
        // The aim runs from the aim ray's origin to the monster's core, so the shell hits whatever
        // the distance.
        host.Aim(monster.corePosition - body.inputBank.GetAimRay().origin);
        host.Press("M1");
        host.Frames(60);
        Assert.True(monster.healthComponent.alive && monster.healthComponent.health < monster.maxHealth);
        Assert.Equal((4, 1), Units());
        host.Press("M1");
        host.Frames(60);
        Assert.False(monster.healthComponent.alive);
        Assert.Equal((13, 4), Units());
        // Thirteen power units give a factor of 1.0013, which is 0.01 % per unit, matching the
        // 0.04 % from four units in the triple-cannon test.
        Assert.Equal(7500f * 1.0013f, body.maxHealth, 2);
        Assert.Equal(750f * 1.0013f, body.damage, 3);
        Assert.Equal(10f * 1.0013f, body.moveSpeed, 4);
        Assert.Equal(0.4f, body.crit, 4);
    }

    [Fact]
    public void RadarShowsChestsInRangeAndTurnsOff()
    {
        using var host = new MegaronHost();
        host.Spawn("chest", new Vector3(40f, 0f, 40f));
        host.Spawn("goldchest", new Vector3(-60f, 0f, 20f));
        host.Spawn("chest", new Vector3(0f, 0f, 400f));
        host.Frames(70);
        var frame = GUI.LastFrame.Single(g => g.Text == "RADAR 250 m").Rect;
        // The radar frame is 220 px wide, 16 px from the right edge of the 1920 px screen and 16
        // px from the top.
        Assert.Equal((1920f - 16f, 16f, 220f), (frame.xMax, frame.y, frame.width));
        var dots = GUI.LastFrame.Where(g => g.Kind == "Texture").ToArray();
        // The dots are drawn in this order: the chest in yellow, the gold chest in orange, then
        // the body's own colour. The chest 400 m away is outside the 250 m range and draws
        // nothing.
        Assert.Equal(new[] { new Color(1f, .92f, .1f), new Color(1f, .5f, 0f), host.Body.bodyColor }, dots.Select(d => d.Color));
        // 110 pixels cover 250 m: the chest 40 m east and 40 m north is 17.6 pixels right of and above the centre.
        Assert.Equal(frame.center.x + 17.6f, dots[0].Rect.center.x, 3);
        // Screen y grows downward, so the point 40 m north is 17.6 px above the centre.
        Assert.Equal(frame.center.y - 17.6f, dots[0].Rect.center.y, 3);
        // The player's own marker is 36 px wide and sits at the frame's centre.
        Assert.Equal((36f, frame.center), (dots[2].Rect.width, dots[2].Rect.center));
        host.Set("Radar/Enabled", "false");
        host.Frames(1);
        Assert.DoesNotContain(GUI.LastFrame, g => g.Text == "RADAR 250 m" || g.Kind == "Texture");
    }

    [Fact]
    public void SoundLevelsApplyToPlayingAndNewCues()
    {
        using var host = new MegaronHost();
        // Driving forward for 200 frames starts all three engine loops.
        host.Move(0f, 1f);
        host.Frames(200);
        var engine = new[] { "EngineIdle", "EngineDrive", "EngineChurn" }.Select(c => Sounds(c).Single()).ToArray();
        Assert.All(engine, s => Assert.True(s.loop && s.volume > 0f));
        host.Set("Audio/Engine volume (%)", "0");
        host.Frames(1);
        // The new engine level reaches sources that are already playing within one frame.
        Assert.All(engine, s => Assert.Equal(0f, s.volume));
        // The base level is lowered so that the doubled level stays within a source's 0..1 volume.
        host.Set("Audio/EffectsVolume", "0.25");
        host.Press("M1");
        host.Frames(5);
        Assert.Equal(0.25f, Sounds("TankFire").Single().volume, 4);
        host.Set("Audio/Effects volume (%)", "200");
        // The 60 frames let the cannon cool down before the second shot.
        host.Frames(60);
        host.Press("M1");
        host.Frames(5);
        // Every TankFire source reads 0.5, that is the 0.25 base doubled by 200 %.
        Assert.All(Sounds("TankFire"), s => Assert.Equal(0.5f, s.volume, 4));
    }

    // A V laser detonation with the Mega Bomb chosen; its sounds at the core level of 50 %.
    static TU1MegaBombEffect Detonate(MegaronHost host, bool recorded)
    {
        host.Set("Visuals/Recorded Tank Universal Mega Bomb", recorded.ToString());
        host.Set("Audio/Core alarm and explosion volume (%)", "50");
        host.Aim(new Vector3(0f, -0.1f, 1f));
        host.Press("V");
        // The loop waits at most 300 single frames and stops at the first frame where the effect
        // exists.
        for (int i = 0; i < 300 && All<TU1MegaBombEffect>().Length == 0; i++) host.Frames(1);
        host.Frames(2);
        // The core alarm and explosion level of 50 % gives the Mega Bomb sound a volume of 0.5.
        Assert.Equal(0.5f, Sounds("CoreMegaBomb").Single().volume, 4);
        return All<TU1MegaBombEffect>().Single();
    }

    [Fact]
    public void RecordedMegaBombEndsByItself()
    {
        using var host = new MegaronHost();
        var effect = Detonate(host, true);
        Assert.Equal("Megaron Recorded Mega Bomb", effect.name);
        // At 10 frames a second, to keep the test short: the last frame that shows it is within 0.1 s of its end.
        float elapsed = 0f;
        var walls = new HashSet<AudioSource>();
        // The effect destroys itself, which ends the loop; Elapsed is read before each 0.1 s step,
        // so the last value is that of the last frame that showed it.
        while (effect) { elapsed = effect.Elapsed; walls.UnionWith(Sounds("CoreMegaBombWall")); StandInLoop.Frame(0.1f); }
        Assert.InRange(elapsed, 27.65f, 27.76f);
        // One wall sound source for the whole effect: the wall sound was never started a second
        // time.
        Assert.Single(walls);
    }

    [Fact]
    public void BundleMegaBombWallFollowsTheTerrain()
    {
        using var host = new MegaronHost();
        // A flat slab raised to 5 m beside the blast.
        host.SpawnRamp(new Vector3(60f, 5f, 80f), 0f);
        var effect = Detonate(host, false);
        Assert.Equal(("TU1_MegaBomb_VisualsOnly(Clone)", 0.5f), (effect.name, effect.effectsVolume));
        host.Frames(200);
        // The white wall's foot lies on the ground and on the raised slab beside the blast.
        var wave = effect.transform.Find("Subtype5_A/Continuous_White_Wave");
        // The world height of each vertex of the wave mesh.
        var feet = wave.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => wave.TransformPoint(v).y).ToArray();
        Assert.Contains(feet, y => Math.Abs(y) < 0.01f);
        Assert.Contains(feet, y => Math.Abs(y - 5f) < 0.01f);
    }
}
