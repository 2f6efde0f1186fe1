/*
 * Checks the pure rules under the meltdown and its effects, through static usings: warning tiers,
 * damage and blast tests, the meltdown clock's events, growth-unit arithmetic, the chest radar's
 * legendary test, WAV decoding to 48 kHz stereo and the Mega Bomb plan's end. Wav writes a small
 * file to a temporary path, and Read decodes it and deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using Megaron.Example;
using Megaron.RoR2Mod.Runtime1310;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Megaron.RoR2Mod.Runtime1310.MegaronCoreEvents;
using static Megaron.RoR2Mod.Runtime1310.MegaronCoreRules;
using static TU1MegaBombPlan;

namespace Megaron.Tests;

// The rules the meltdown, growth, radar, audio and Mega Bomb rest on.
public class CoreRuleTests
{
    [Fact]
    public void CoreRules()
    {
        // Warning tiers have no hysteresis; a fraction that is not finite keeps the previous tier.
        Assert.Equal(MegaronCoreWarning.Healthy, Warning(MegaronCoreWarning.Critical, .21f));
        Assert.Equal(MegaronCoreWarning.Smoke, Warning(MegaronCoreWarning.Healthy, .2f));
        Assert.Equal(MegaronCoreWarning.Critical, Warning(MegaronCoreWarning.Healthy, .1f));
        Assert.Equal(MegaronCoreWarning.Smoke, Warning(MegaronCoreWarning.Smoke, float.NaN));
        Assert.Equal(1000f, Damage(2f));
        // Damage is capped at float.MaxValue / 1024, and a negative input gives zero.
        Assert.Equal(float.MaxValue / 1024f, Damage(float.MaxValue));
        Assert.Equal(0f, Damage(-1f));
        // The sphere's boundary is inside.
        Assert.True(InBlast(150f, 200f, 0f));
        Assert.False(InBlast(0f, 0f, 250.01f));
        // From 100 m out it is 250 − 100 = 150 m to the edge, plus 0.1 m.
        Assert.Equal(150.1f, DistanceToSafety(0f, 100f, 0f), 3);
        Assert.Equal(0f, DistanceToSafety(0f, 0f, 300f));
        // An infinite coordinate gives NaN rather than a distance.
        Assert.True(float.IsNaN(DistanceToSafety(float.NegativeInfinity, 0f, 0f)));
    }

    [Fact]
    public void CoreClock()
    {
        // One 60 s step with a 4 s voice crosses every mark at once and reports all three flags.
        Assert.Equal(Voice | Blast | Complete, new MegaronCoreClock(4f).Advance(60f));
        var clock = new MegaronCoreClock(4f);
        // A NaN step is ignored and the age stays 0.
        Assert.Equal(None, clock.Advance(float.NaN));
        Assert.Equal(0f, clock.Age);
        Assert.Equal(None, clock.Advance(49.9f));
        Assert.Equal(Voice, clock.Advance(.1f));
        // Blast comes 4 s after Voice, at 54 s, and Complete at 57 s.
        Assert.Equal(Blast, clock.Advance(4f));
        Assert.Equal(Complete, clock.Advance(3f));
        Assert.Equal(None, clock.Advance(10f));
        // Age stops at 57 s: once complete, later steps neither add to it nor report events.
        Assert.Equal(57f, clock.Age, 3);
    }

    [Fact]
    public void EliteRules()
    {
        // Adding saturates at int.MaxValue instead of overflowing.
        Assert.Equal(int.MaxValue, MegaronEliteRules.Add(int.MaxValue - 1, MegaronEliteRules.HitUnits));
        // A negative count is treated as zero, and a negative addition leaves the count unchanged.
        Assert.Equal(5, MegaronEliteRules.Add(-3, 5));
        Assert.Equal(7, MegaronEliteRules.Add(7, -2));
        Assert.Equal((1f, 0f), (MegaronEliteRules.Multiplier(-5), MegaronEliteRules.CritPoints(-5)));
    }

    [Fact]
    public void CoreMessagesRefused()
    {
        using var host = new MegaronHost();
        // Each message gets a fresh sequence and core id, so only the edit decides whether it is
        // shown; the first message uses sequence 1001.
        uint sequence = 1000, core = 100;
        // Whether a countdown message, edited, reaches the effects (a danger zone appears).
        bool Shown(Action<MegaronCoreMessage> edit)
        {
            var message = new MegaronCoreMessage { Kind = MegaronCoreKind.Countdown, Scene = SceneManager.GetActiveScene().name,
                Sequence = ++sequence, Core = ++core, Scale = 1f, Age = 1f };
            edit(message);
            int before = UnityEngine.Object.FindObjectsOfType<MegaronCoreDangerZone>().Length;
            message.OnReceived();
            return UnityEngine.Object.FindObjectsOfType<MegaronCoreDangerZone>().Length > before;
        }
        Assert.True(Shown(m => { }));
        Assert.False(Shown(m => m.Scene = "otherstage"));
        // Sequence 1001 was already used by the first message, so it is refused as a replay.
        Assert.False(Shown(m => m.Sequence = 1001));
    }

    [Fact]
    public void LegendaryChests()
    {
        ChestBehavior Chest(string name, float tier3 = 0f, float tier2 = 0f, string token = null)
        {
            var chest = new GameObject(name).AddComponent<ChestBehavior>();
            if (token != null) chest.gameObject.AddComponent<PurchaseInteraction>().displayNameToken = token;
            var table = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            table.tier2Weight = tier2; table.tier3Weight = tier3;
            chest.dropTable = table;
            return chest;
        }
        Assert.True(MegaronChestRadar.Legendary(Chest("GoldChest(Clone)")));
        Assert.True(MegaronChestRadar.Legendary(Chest("Chest", token: "LEGENDARYCHEST_NAME")));
        // A plain name with only a tier-3 weight counts; any tier-2 weight or no weights at all
        // does not.
        Assert.True(MegaronChestRadar.Legendary(Chest("Chest1", tier3: 1f)));
        Assert.False(MegaronChestRadar.Legendary(Chest("Chest1", tier3: 1f, tier2: .2f)));
        Assert.False(MegaronChestRadar.Legendary(Chest("Chest1")));
    }

    // A WAV file of the format (1 PCM, 3 float) with an unknown chunk before its format.
    static string Wav(short format, short channels, int rate, short bits, byte[] data)
    {
        // A unique temporary name, so tests never read each other's files.
        string path = Path.Combine(Path.GetTempPath(), "megaron-test-" + Guid.NewGuid().ToString("N") + ".wav");
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size of 48 + data counts "WAVE" (4), the LIST chunk (12), the fmt chunk (24)
        // and the data header (8).
        w.Write("RIFF"u8); w.Write(48 + data.Length); w.Write("WAVE"u8);
        // The reader has to skip this unknown LIST chunk to find the format chunk.
        w.Write("LIST"u8); w.Write(4); w.Write("INFO"u8);
        w.Write("fmt "u8); w.Write(16); w.Write(format); w.Write(channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return path;
    }

    static PcmAudioBackend.Clip Read(string path)
    {
        // The file is deleted even when reading throws.
        try { return PcmAudioBackend.Clip.Read(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void WavFilesBecome48kHzStereo()
    {
        // 16-bit mono at 44.1 kHz: a ramp over 0.1 s keeps its length and its value at each moment (no pitch change).
        var ramp = Read(Wav(1, 1, 44100, 16, Enumerable.Range(0, 4410).SelectMany(n => BitConverter.GetBytes((short)(n * 4))).ToArray()));
        Assert.Equal(.1f, ramp.Length, 4);
        // 0.1 s at 48 kHz is 4800 frames, each with two channels.
        Assert.Equal(9600, ramp.Samples.Length);
        // Index 4802 is the left value of output frame 2401, which maps back to input position
        // 2401 × 44100 / 48000 ≈ 2205.9, scaled by 4 and by 1 / 32768.
        Assert.Equal(2401 * 44100 / 48000.0 * 4 / 32768, ramp.Samples[4802], 5);
        Assert.Equal(ramp.Samples[4802], ramp.Samples[4803]);
        // 24-bit stereo at 48 kHz: left −0.25, right 0.5.
        var stereo = Read(Wav(1, 2, 48000, 24, new byte[] { 0, 0, 0xE0, 0, 0, 0x40, 0, 0, 0xE0, 0, 0, 0x40 }));
        Assert.Equal(new[] { -.25f, .5f, -.25f, .5f }, stereo.Samples);
        // 32-bit float mono at 48 kHz.
        var floats = Read(Wav(3, 1, 48000, 32, BitConverter.GetBytes(.75f)));
        // One float sample becomes one stereo frame, copied to both channels.
        Assert.Equal(new[] { .75f, .75f }, floats.Samples);
        Assert.Equal(1f / 48000f, floats.Length, 6);
    }

    [Fact]
    public void MegaBombPlanEndsWithNothingVisible()
    {
        var middle = Sample(10f, 1.2f, 30f);
        Assert.True(middle.CoreAlpha > 0f && middle.GroundAlpha > 0f && middle.Fade > 0f);
        // Both the start of the last 0.2 s and the end time itself must show nothing.
        foreach (float time in new[] { 27.6f, 27.757235f })
        {
            var f = Sample(time, 1.2f, 30f);
            Assert.All(new[] { f.BlueAlpha, f.GroundAlpha, f.CapAlpha, f.LowerAlpha, f.UpperAlpha, f.CoreAlpha, f.RayAlpha, f.Fade, f.Flash },
                a => Assert.Equal(0f, a));
            for (int i = 0; i < 10; i++)
                Assert.Equal(0f, BlueWave(i, time).Alpha + PressureDisk(i % 4, time).Alpha + BodyPulse(i % 8, time).Alpha);
            // Every particle slot of every system is checked, up to its capacity.
            for (int s = 0; s < Capacities.Length; s++)
                for (int i = 0; i < Capacities[s]; i++) Assert.Equal(0f, SampleParticle(s, i, time, 7).Color.a);
        }
    }
}
