/*
 * Drives a hosted Megaron body through its four attacks and checks the results by counting damage
 * reports rather than reading health. The constructor subscribes to the server damage event, so
 * every hit records its victim, amount and game time in `hits`. `Taken` filters that list per
 * victim, and `Effects` counts root visuals by name. Each test spawns targets, aims, presses a
 * button and advances frames, then checks damage, effect counts and playing sounds. The last two
 * tests send network requests and effect messages directly to see which are refused. xUnit builds
 * a new instance for each test, so each test gets its own host and hit list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Megaron.Example;
using Megaron.RoR2Mod.Runtime1310;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Megaron.Tests.Seen;

namespace Megaron.Tests
{
    // M1, M2, R and V from the player's buttons, then the rules they rest on. The gun is 8.13 m up, so a level aim
    // passes over a monster on the ground: the aims below point at the monster.
    public class AttackTests : IDisposable
    {
        readonly MegaronHost host = new MegaronHost();
        /// <summary>
        /// Entries are kept in the order the reports arrived, with Time.time at each report; the
        /// triple-cannon test reads those times to measure the spacing between rounds.
        /// </summary>
        readonly List<(GameObject victim, float damage, float time)> hits = new List<(GameObject, float, float)>();

        /// <summary>
        /// Subscribing here, before any test body runs, means the spawns and shots in every test
        /// are recorded from the first frame.
        /// </summary>
        public AttackTests() => GlobalEventManager.onServerDamageDealt += r => hits.Add((r.victim.gameObject, r.damageDealt, Time.time));
        public void Dispose() => host.Dispose();

        /// <summary>
        /// Damages come back in arrival order; a victim that was never hit gives an empty array,
        /// which is what Assert.Empty checks.
        /// </summary>
        float[] Taken(GameObject victim) => hits.Where(h => h.victim == victim).Select(h => h.damage).ToArray();
        /// <summary>
        /// Only parentless objects with the exact name are counted, so the child parts of one
        /// effect never add to the count.
        /// </summary>
        static Transform[] Effects(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent && t.name == name).ToArray();

        [Fact]
        public void HeavyCannonHitsEachEnemyInTheBlastOnceButNotBehindCover()
        {
            var target = host.Spawn("monster", new Vector3(0, 0, 60), 40); // 1016 health: it outlives one shell
            var beside = host.Spawn("monster", new Vector3(6, 0, 60));
            var covered = host.Spawn("monster", new Vector3(0, 0, 66));
            host.SpawnRamp(new Vector3(0, 0, 63), 90); // a wall between the blast and `covered`, 7 m from it
            // The aim falls 0.115 m per metre forward: over 60 m that is about 6.9 m, taking the
            // shell from the 8.13 m gun height to roughly 1.2 m above the ground at the monsters.
            host.Aim(new Vector3(0, -0.115f, 1));
            host.Press("M1");
            // The second press comes during the cooldown, so the single shell visual below shows
            // it fired nothing.
            host.Press("M1"); // still cooling down
            host.Frames(30);
            Assert.Single(Effects("Megaron Shell Visual"));
            Assert.True(Playing("TankFire") && new[] { "Explosion1", "Explosion2", "Explosion3" }.Any(Playing)); // by the shell's effect id
            // The target and the monster 6 m beside it each take one 750 hit from the one blast;
            // the covered one takes none because the ramp blocks the blast.
            Assert.Equal(new[] { 750f }, Taken(target));
            Assert.Equal(new[] { 750f }, Taken(beside));
            Assert.Empty(Taken(covered));
            // Seventy frames after the first shot the cooldown has passed, so this press fires,
            // and the target, which survived the first shell, is hit a second time.
            host.Frames(40);
            host.Press("M1");
            host.Frames(30);
            Assert.Equal(2, Taken(target).Length);
        }

        [Fact]
        public void TripleCannonFiresThreeRoundsAtItsSpacing()
        {
            var target = host.Spawn("monster", new Vector3(0, 0, 60), 99); // 2432 health: it outlives three
            host.Aim(new Vector3(0, -0.115f, 1));
            host.Press("M2");
            host.Frames(80);
            Assert.Equal(3, Taken(target).Length);
            // Traced: 750 + 750 × 1.0004 + 750 × 1.0004² ≈ 750 + 750.3 + 750.6 ≈ 2250.9.
            Assert.InRange(Taken(target).Sum(), 2250f, 2252f); // each hit grows the next by 0.04 %
            // The target is the only victim here, so hits[0] to hits[2] are the three rounds,
            // about 0.5 s apart.
            Assert.InRange(hits[1].time - hits[0].time, 0.48f, 0.52f);
            Assert.InRange(hits[2].time - hits[1].time, 0.48f, 0.52f);
            // With zero spacing, all three shells exist straight after the press, before any frame
            // runs, and the earlier shells are already gone because the count is exactly three.
            host.Set("Cannon/RoundSpacing", "0");
            host.Frames(180); // the 4 s cooldown
            host.Press("M2");
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<MegaronShell>().Length);
        }

        [Fact]
        public void StormArrayStrikesEachEnemyWithin200MetresOnce()
        {
            var near = host.Spawn("monster", new Vector3(0, 0, 150), 40);
            var pair = host.Spawn("monster", new Vector3(4, 0, 150), 40); // inside both blasts, and both outlive one
            var flyer = host.Spawn("flyer", new Vector3(60, 40, 60));
            var edge = host.Spawn("monster", new Vector3(0, 0, 196));
            var outside = host.Spawn("monster", new Vector3(0, 0, 203)); // inside edge's blast, beyond 200 m
            var far = host.Spawn("monster", new Vector3(0, 0, 260));
            host.Press("R");
            // At 85 frames the storm array is still charging and shows its single charge effect;
            // eight frames later the charge is gone and the strike has fired.
            host.Frames(85);
            Assert.Single(Effects("Megaron three spike charge"));
            host.Frames(8);
            Assert.Empty(Effects("Megaron three spike charge"));
            Assert.True(Playing("AntiAirDry"));
            // One lightning effect per target in range: near, pair, flyer and edge.
            Assert.Equal(4, Effects("Megaron tracking lightning").Length);
            host.Frames(40);
            // Each target takes 750 once, even though near and pair each lie inside the other's
            // blast.
            foreach (var struck in new[] { near, pair, flyer, edge }) Assert.Equal(new[] { 750f }, Taken(struck));
            Assert.Empty(Taken(outside));
            Assert.Empty(Taken(far));
        }

        [Fact]
        public void MegaLaserChargesFiresFromTheBarrelAndRecharges()
        {
            const string ready = "V  •  MEGA LASER  •  READY", charging = "V  •  MEGA LASER  •  CHARGING / RECHARGING";
            Assert.Contains(ready, Hud());
            var target = host.Spawn("monster", new Vector3(0, 0, 120));
            var beyond = host.Spawn("monster", new Vector3(0, 0, 400));
            // This aim falls 0.06 m per metre: over 120 m about 7.2 m, bringing the beam from the
            // 8.13 m gun height to the target.
            host.Aim(new Vector3(0, -0.06f, 1));
            host.Press("V");
            // After 145 frames the laser is still charging and nothing has been hit; ten frames
            // later it has fired.
            host.Frames(145);
            Assert.Single(Effects("Megaron gun laser charge"));
            Assert.Empty(hits);
            host.Frames(10);
            Assert.Empty(Effects("Megaron gun laser charge"));
            Assert.Equal(new[] { 375000f }, Taken(target));
            // The monster 400 m down the same line takes nothing.
            Assert.Empty(Taken(beyond));
            var beam = Effects("Megaron Mega Bomb laser").Single().GetComponentInChildren<LineRenderer>();
            Assert.InRange(Vector3.Distance(beam.GetPosition(0), host.Body.GetComponent<MegaronBodyDriver>().Rig.barrelFace.position), 0f, 1.5f); // the gun recoils as it fires
            Assert.Contains(charging, Hud());
            MegaronLaserInput.FindSlot(host.Body).rechargeStopwatch = 89.8f; // skips to near the end of the 90 s cooldown
            // Six frames leave it still recharging; twelve more use up the 0.2 s that remain, and
            // the HUD reads ready again.
            host.Frames(6);
            Assert.Contains(charging, Hud());
            host.Frames(12);
            Assert.Contains(ready, Hud());
        }

        [Fact]
        public void RoundsFallDueByAgeAndNeverPastTheTotal()
        {
            // Due counts how many of three rounds RoundDue releases at a given age: n rises while
            // round n is due, and the total of 3 caps it.
            static int Due(float age, float spacing) { int n = 0; while (MegaronRules.RoundDue(age, n, 3, spacing)) n++; return n; }
            Assert.Equal(3, Due(0f, 0f));
            // At 0.49 s with 0.5 s spacing, only round 0 is due.
            Assert.Equal(1, Due(0.49f, 0.5f));
            // An age just under 0.5 s already releases the second round, so RoundDue accepts a
            // small tolerance below each round's time.
            Assert.Equal(2, Due(0.499995f, 0.5f));
            // At 1.2 s all three rounds are due; the total stops a fourth.
            Assert.Equal(3, Due(1.2f, 0.5f));
        }

        [Fact]
        public void SkillRequestsAreRefusedWhenRepeatedStaleForeignOrMalformed()
        {
            host.Frames(10);
            var body = host.Body;
            var runtime = body.GetComponent<MegaronSkillRuntime>();
            // Every request must carry the runtime's private token, read here through reflection.
            var token = (ulong)typeof(MegaronSkillRuntime).GetField("token", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(runtime);
            // A laser charge under 0.25 s is refused and its stock given back; one of 0.25 s charges.
            var laser = MegaronLaserInput.FindSlot(body);
            // Zeroing the stock shows whether a refused charge gives its stock back.
            laser.stock = 0;
            MegaronSkillRuntime.Begin(body, MegaronCastKind.MegaLaser, 0.2f, Vector3.forward);
            host.Frames(1);
            Assert.Equal(1, laser.stock);
            Assert.Empty(Effects("Megaron gun laser charge"));
            laser.stock = 0;
            // Begin returns the charge's id, which Cancel uses below so this charge never fires
            // during the requests.
            uint charge = MegaronSkillRuntime.Begin(body, MegaronCastKind.MegaLaser, 0.25f, Vector3.forward);
            host.Frames(1);
            Assert.Equal(0, laser.stock);
            Assert.Single(Effects("Megaron gun laser charge"));
            MegaronSkillRuntime.Cancel(body, charge);
            // Requests through the R2API stand-in, as a client sends them.
            int Fired(uint sequence, ulong wrongToken = 0, uint otherStage = 0, float aimY = 0)
            {
                var scope = MegaronCastScope.Current;
                scope.Stage += otherStage;
                // The shell count is compared straight after Send with no frame in between, so the
                // request is handled during Send.
                int before = UnityEngine.Object.FindObjectsOfType<MegaronShell>().Length;
                new MegaronSkillRequest { Owner = body.GetComponent<NetworkIdentity>().netId.Value, Sequence = sequence, Token = token + wrongToken,
                    Scope = scope, Kind = MegaronCastKind.Primary, Aim = new Vector3(0, aimY, 1) }.Send(NetworkDestination.Server);
                return UnityEngine.Object.FindObjectsOfType<MegaronShell>().Length - before;
            }
            Assert.Equal(1, Fired(10));
            // The same sequence again is refused as a replay.
            Assert.Equal(0, Fired(10));
            Assert.Equal(0, Fired(11, wrongToken: 1));
            Assert.Equal(0, Fired(12, otherStage: 1));
            Assert.Equal(0, Fired(13, aimY: float.NaN));
            // The refused sequences 11 to 13 do not block sequence 14, which fires.
            Assert.Equal(1, Fired(14));
        }

        [Fact]
        public void FxMessagesArriveOnceAndOnlyInTheirScope()
        {
            var at = new Vector3(10, 2, 30);
            void Send(uint id, uint otherStage = 0)
            {
                var scope = MegaronCastScope.Current;
                scope.Stage += otherStage;
                new MegaronFxMessage { Scope = scope, Kind = MegaronFxKind.StormImpact, Id = id, Position = at, Size = 8 }.Send(NetworkDestination.Clients);
            }
            Send(900);
            // A repeated id is shown once.
            Send(900);
            Send(901, otherStage: 1);
            Assert.Equal(new[] { at }, Effects("Megaron tracking impact").Select(t => t.position));
            // Sending 901 in the current scope shows it, so its earlier refusal did not mark 901
            // as seen.
            Send(901);
            Assert.Equal(2, Effects("Megaron tracking impact").Length);
        }
    }
}
