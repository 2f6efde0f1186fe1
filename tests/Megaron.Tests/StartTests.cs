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
            Assert.Equal("com.cysalia.tankuniversal.megaron", host.Plugin.Metadata.GUID);
            var survivor = SurvivorCatalog.FindSurvivorDef(MegaronHost.SurvivorName);
            Assert.Same(survivor.bodyPrefab, BodyCatalog.FindBodyPrefab(survivor.bodyPrefab.name));
            host.Frames(10);
            var body = host.Body;
            var slots = body.skillLocator;
            Assert.Equal(new[] { "MegaronHeavyCannon", "MegaronTripleCannon", "MegaronTeleport", "MegaronStormArray" },
                new[] { slots.primary, slots.secondary, slots.utility, slots.special }.Select(s => s.skillDef.skillName));
            Assert.IsType<MegaronTeleportSkillDef>(slots.utility.skillDef);
            Assert.Equal("MegaronMegaLaser", body.GetComponents<GenericSkill>().Single(s => s.skillName == "MegaronMegaLaser").skillDef.skillName);
            var buffs = Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name);
            Assert.Contains("MegaronGorgonsEliteGrowth", buffs);
            Assert.Contains("MegaronGorgonsElitePower", buffs);
            Assert.Equal(7500f, body.maxHealth);
            Assert.Equal(7500f, body.healthComponent.health);
            Assert.True(body.characterMotor.isGrounded);
        }
    }
}
