/*
 * Steps a fresh MegaronHost in seconds of 60 frames each and counts living Void-team bodies, to
 * check when pursuit patrols appear, where they land and that the living cap holds.
 */
using System.Collections.Generic;
using System.Linq;
using Megaron.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Megaron.Tests
{
    public class VoidPursuitTests
    {
        /// <summary>
        /// The b check skips destroyed bodies before their team and health are read.
        /// </summary>
        static CharacterBody[] Hunters() => CharacterBody.readOnlyInstancesList
            .Where(b => b && b.teamComponent.teamIndex == TeamIndex.Void && b.healthComponent.alive).ToArray();

        [Fact]
        public void OpeningPatrolNearTheMegaron()
        {
            using var host = new MegaronHost();
            // None by 14 s; by 16 s the opening patrol of three stands 10 to 40 m from the
            // Megaron, on the ground.
            host.Frames(14 * 60);
            Assert.Empty(Hunters());
            host.Frames(2 * 60);
            var hunters = Hunters();
            Assert.Equal(3, hunters.Length);
            Assert.All(hunters, h => Assert.InRange(Vector3.Distance(h.transform.position, host.Body.transform.position), 10f, 40f));
            Assert.All(hunters, h => Assert.True(h.characterMotor.isGrounded));
        }

        [Fact]
        public void LivingHuntersNeverExceedTheCap()
        {
            using var host = new MegaronHost();
            host.Set("Void pursuit/Maximum living hunters", "2");
            host.Set("Void pursuit/Opening delay (s)", "5");
            host.Set("Void pursuit/Patrol interval (s)", "15");
            host.Set("Void pursuit/Patrol chance (%)", "100");
            var seen = new HashSet<CharacterBody>();
            // Patrols at 5, 20, 35 and 50 s; one hunter dies after each, so each later patrol has room for one.
            for (int second = 1; second <= 52; second++)
            {
                host.Frames(60);
                var hunters = Hunters();
                Assert.True(hunters.Length <= 2);
                seen.UnionWith(hunters);
                if (second % 15 == 7) hunters[0].healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
            }
            // With a cap of 2, the first patrol adds 2 and each later patrol adds 1 after the
            // kills at 7, 22 and 37 s. The kill at 52 s comes after the last count, so 2 + 1 + 1 +
            // 1 = 5.
            Assert.Equal(5, seen.Count);
        }
    }
}
