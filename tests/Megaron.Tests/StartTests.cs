/*
 * Checks what a fresh MegaronHost starts with: the survivor's four skill slots and extra laser
 * skill, the two Gorgons buffs, full 7500 health on the ground, the options page text, and how the
 * camera's ideal position follows its settings.
 */
using System;
using System.Linq;
using Megaron.Example;
using Megaron.RoR2Mod.Runtime1310;
using RoR2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // the stand-in world is global

namespace Megaron.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAndSurvivorContent()
        {
            using var host = new MegaronHost();
            host.Frames(10);
            var body = host.Body;
            var slots = body.skillLocator;
            // Slots are compared in primary, secondary, utility, special order.
            Assert.Equal(new[] { "MegaronHeavyCannon", "MegaronTripleCannon", "MegaronTeleport", "MegaronStormArray" },
                new[] { slots.primary, slots.secondary, slots.utility, slots.special }.Select(s => s.skillDef.skillName));
            Assert.IsType<MegaronTeleportSkillDef>(slots.utility.skillDef);
            // The laser is an extra GenericSkill outside the four slots; it is found by the slot's
            // own skillName and checked against its def name.
            Assert.Equal("MegaronMegaLaser", body.GetComponents<GenericSkill>().Single(s => s.skillName == "MegaronMegaLaser").skillDef.skillName);
            // Reads every buff by index from 0 to buffCount - 1, so both Gorgons buffs must be
            // registered in the catalog.
            var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name);
            Assert.Contains("MegaronGorgonsEliteGrowth", buffs);
            Assert.Contains("MegaronGorgonsElitePower", buffs);
            Assert.Equal(7500f, body.maxHealth);
            Assert.Equal(7500f, body.healthComponent.health);
            Assert.True(body.characterMotor.isGrounded);
        }

        // One page (a different mod id would split it) with the icon and each option MegaronOptions.Register adds, once.
        [Fact]
        public void OptionsPageListsEveryOption()
        {
            using var host = new MegaronHost();
            var lines = host.Options().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "Options page Tank Universal Megaron (com.cysalia.tankuniversal.megaron): Radar, sound and camera zoom settings apply locally. " +
                "Void pursuit settings are controlled by the host.", "  icon: MegaronPortrait.png 64x64" }, lines[..2]);
            // The header and icon take the first two lines, so 24 lines with 22 distinct names
            // after them means 22 option lines, each name listed once.
            Assert.Equal(22, lines[2..].Select(l => l.Split(" = ")[0]).Distinct().Count());
            Assert.Equal(24, lines.Length);
            Assert.Contains("  SliderOption Camera/Distance (m) = 68 [20..160 \"68 m\"]", lines);
            Assert.Equal("  CheckBoxOption Passengers/Enabled = true (restart required)", Assert.Single(lines, l => l.EndsWith("(restart required)")));
        }

        [Fact]
        public void CameraIdealPositionFollowsTheCameraSettings()
        {
            using var host = new MegaronHost();
            // The z part scales with the distance setting alone, since 75.70 / 68 and 111.32 / 100
            // both give about 1.113; y also changes once the height is set to 10.
            Assert.Contains("camera MegaronCamera ideal position (0.00, 4.45, -75.70)", host.Status());
            host.Set("Camera/Distance (m)", "100");
            host.Set("Camera/Height (m)", "10");
            Assert.Contains("camera MegaronCamera ideal position (0.00, 11.13, -111.32)", host.Status());
        }
    }
}
