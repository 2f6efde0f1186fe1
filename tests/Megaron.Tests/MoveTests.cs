/*
 * Drives a MegaronHost scene through scripted key presses, aim, mouse moves and frame steps. It
 * then checks the Megaron's teleport targeting, the T map, tank driving and passengers through
 * skill stocks, body and model transforms, spawned effects, playing sounds and the texts the GUI
 * drew. Most tests build a fresh host in a using declaration, so it is disposed when the test
 * ends. MoveRuleTests calls the placement evaluator, the input gate and the motor collision filter
 * directly, to pin down the rules those moves rest on.
 */
using System;
using System.IO;
using System.Linq;
using Megaron.Example;
using Megaron.RoR2Mod.Runtime1310;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Megaron.Tests.Seen;

namespace Megaron.Tests
{
    // Shift targeting, the T map, driving and passengers, driven as the example drives them.
    public class MoveTests
    {
        /// <summary>
        /// Single throws unless exactly one GenericSkill on the body carries that def name, so a
        /// renamed or duplicated skill fails here rather than returning some other skill's stock.
        /// </summary>
        static int Stock(MegaronHost h, string skill) => h.Body.GetComponents<GenericSkill>().Single(s => s.skillDef.skillName == skill).stock;
        /// <summary>
        /// Hull heading in degrees, read from the model base transform; Unity reports euler angles
        /// in [0, 360), so a right turn of 90 degrees reads as 90.
        /// </summary>
        static float Yaw(MegaronHost h) => h.Body.modelLocator.modelBaseTransform.eulerAngles.y;
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
        /// <summary>
        /// Passes only when the two points are closer than the given distance, 5 cm by default.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float within = 0.05f) => Assert.True(Vector3.Distance(expected, actual) < within, $"{actual} is not near {expected}");

        [Fact]
        public void ShiftTargetingTeleportsWhereTheCircleShows()
        {
            using var host = new MegaronHost();
            var body = host.Body;
            // Aiming just below the horizon puts the aim point far enough out that placement
            // rejects it, as the red circle and the out-of-range message show.
            host.Aim(new Vector3(0f, -0.01f, 1f));
            host.Press("Shift");
            host.Frames(2);
            var circle = Object.FindObjectsOfType<LineRenderer>().Single(l => l.transform.parent.name == "Megaron Teleport Circle");
            Assert.Equal(Color.red, circle.startColor);
            // Confirming while the circle is red leaves the body at the origin and spends no
            // stock.
            host.Press("Shift");
            host.Frames(1);
            Assert.Equal(Vector3.zero, Flat(body.transform.position));
            Assert.Equal(1, Stock(host, "MegaronTeleport"));
            // The rejection message is still shown 171 frames after the failed confirm and is gone
            // 15 frames later, which brackets how long it stays up.
            host.Frames(170);
            Assert.Contains("Teleport destination out of range.", Hud());
            host.Frames(15);
            Assert.DoesNotContain("Teleport destination out of range.", Hud());

            // Reopening targeting shows the TELEPORT header; Escape cancels it, hides the circle
            // and still spends no stock.
            host.Press("Shift");
            Assert.Contains(Hud(), t => t.StartsWith("TELEPORT  •"));
            host.Press("Escape");
            Assert.DoesNotContain(Hud(), t => t.StartsWith("TELEPORT  •"));
            Assert.False(circle.enabled);
            Assert.Equal(1, Stock(host, "MegaronTeleport"));

            host.Aim(new Vector3(0f, -0.1f, 1f));
            host.Frames(1);
            host.Press("Shift");
            host.Frames(10);
            var ray = body.inputBank.GetAimRay();
            // Intersects the aim ray with the plane y = 0, because stepping ray.origin.y /
            // -ray.direction.y along the direction cancels the height: an origin 5 m up with a
            // direction y of -0.1 meets the ground 50 direction lengths out.
            var ground = ray.origin + ray.direction * (ray.origin.y / -ray.direction.y);
            Assert.True(circle.enabled);
            Assert.Equal(Color.green, circle.startColor);
            // The circle is centred 0.3 m above that ground point.
            Near(ground + Vector3.up * 0.3f, MegaronHost.Centre(circle));
            // Primary fire is held back while targeting, so no shell appears.
            host.Press("M1");
            host.Frames(5);
            Assert.Empty(Object.FindObjectsOfType<MegaronShell>());
            // Confirming a green target moves the body onto the ground point, grounds it and
            // spends the single charge.
            host.Press("Shift");
            host.Frames(30);
            Near(Flat(ground), Flat(body.transform.position));
            Assert.True(body.characterMotor.isGrounded);
            Assert.Equal(0, Stock(host, "MegaronTeleport"));
            // One bolt stays at the departure point and one appears at the destination; sorting by
            // z puts the origin first, because the destination lies ahead in +z.
            var bolts = Object.FindObjectsOfType<MegaronLightningTeleportFx>().Select(f => Flat(f.transform.position)).OrderBy(p => p.z).ToArray();
            Assert.Equal(2, bolts.Length);
            Near(Vector3.zero, bolts[0]);
            Near(Flat(ground), bolts[1]);
            Assert.True(Playing("Teleport"));
        }

        [Fact]
        public void MapZoomsPansPicksAndHoldsCombatUntilRelease()
        {
            using var host = new MegaronHost();
            var body = host.Body;
            host.Press("T");
            Assert.True(Cursor.visible);
            Assert.Contains("Megaron teleport map", Hud());
            // While the map is open, neither M1 nor V spends a stock, so both stay at 1.
            host.Press("M1");
            host.Press("V");
            host.Frames(2);
            Assert.Equal(1, Stock(host, "MegaronHeavyCannon"));
            Assert.Equal(1, Stock(host, "MegaronMegaLaser"));
            // Mouse0 is still held as the map closes, so M1 afterwards fires nothing: combat input
            // stays blocked until that button is released.
            host.Hold("Mouse0");
            host.Press("Escape");
            Assert.False(Cursor.visible);
            Assert.DoesNotContain("Megaron teleport map", Hud());
            host.Frames(2);
            host.Press("M1");
            host.Frames(2);
            Assert.Empty(Object.FindObjectsOfType<MegaronShell>());
            // After the release, the next M1 fires exactly one shell; the teleport stock is still
            // 1 because the map closed without a pick.
            host.Release("Mouse0");
            host.Frames(1);
            host.Press("M1");
            host.Frames(2);
            Assert.Single(Object.FindObjectsOfType<MegaronShell>());
            Assert.Equal(1, Stock(host, "MegaronTeleport"));

            // At zoom 1.25 a map pixel is 500 / 1.25 * 2 / 720 m; dragging 100 pixels right and up moves the view the other way.
            host.Press("T");
            // One scroll step gives the zoom of 1.25 used in the pixel size above.
            host.Scroll(1f);
            host.Frames(1);
            // A right-button drag pans the map by the 100-pixel mouse movement on each axis.
            host.Hold("Mouse1");
            host.Mouse(900f, 500f);
            host.Frames(1);
            host.Mouse(1000f, 600f);
            host.Frames(1);
            host.Release("Mouse1");
            host.Mouse(960f, 400f);
            host.Press("Mouse0");
            Assert.Contains("Teleport destination clear.", Hud());
            host.Press("Return");
            host.Frames(2);
            // 800 / 720 is about 1.11 m per pixel. The expected point fits a map centred on pixel
            // (960, 540): the pick is 0 px across and 140 px below that centre, and the pan adds
            // -100 px on each axis, giving -100 px in x and -240 px in z.
            float metres = 800f / 720f;
            Near(new Vector3(-100f * metres, 0f, -240f * metres), Flat(body.transform.position));
            Assert.InRange(Sounds("EngineIdle").Single().HeardVolume, 0.2f, 1f);
            Assert.Equal(0, Stock(host, "MegaronTeleport"));
            Assert.DoesNotContain("Megaron teleport map", Hud());
        }

        [Fact]
        public void TankDrivesAlongItsHullTurnsAndTilts()
        {
            using var host = new MegaronHost();
            var body = host.Body;
            host.SpawnRamp(new Vector3(0f, 0f, 60f), 15f);
            // Driving ahead for 120 frames plays the drive loop; the churn loop joins only after
            // 30 more frames, and x stays exactly 0 throughout.
            host.Move(0f, 1f);
            host.Frames(120);
            Assert.True(Playing("EngineDrive"));
            Assert.False(Playing("EngineChurn"));
            host.Frames(30);
            Assert.True(Playing("EngineChurn"));
            Assert.Equal(0f, body.transform.position.x);
            Assert.InRange(body.transform.position.z, 20f, 26f);
            float z = body.transform.position.z;
            // Reversing keeps the heading at 0 instead of turning the hull around, and backs it up
            // 4 to 5 m in 30 frames.
            host.Move(0f, -1f);
            host.Frames(30);
            Assert.Equal(0f, Yaw(host));
            Assert.InRange(body.transform.position.z, z - 5f, z - 4f);
            // The turret follows the aim within one frame, while the hull still faces +z.
            host.Aim(new Vector3(1f, 0f, 0f));
            host.Frames(1);
            Near(Vector3.right, body.GetComponentInChildren<MegaronVisualRig>().turretYaw.forward);

            // A sideways move turns the hull: after a 30-frame start it gains 35 degrees per 30
            // frames with the yaw sound playing, then holds at 90 with the sound stopped and
            // drives 4.5 to 5.5 m along +x per 30 frames.
            host.Move(1f, 0f);
            host.Frames(30);
            float yaw = Yaw(host);
            host.Frames(30);
            Assert.Equal(35f, Yaw(host) - yaw, 1);
            Assert.True(Playing("TankYaw"));
            host.Frames(30);
            Assert.Equal(90f, Yaw(host), 1);
            Assert.False(Playing("TankYaw"));
            float x = body.transform.position.x;
            host.Frames(30);
            Assert.InRange(body.transform.position.x - x, 4.5f, 5.5f);

            // Without tank steering the hull still turns, but the body slides along the move at once.
            host.Set("Tank handling/Tank Universal steering", "false");
            // The hull faces +x here, yet a forward move keeps x fixed to two decimals and gains
            // 4.5 to 5.5 m in z within 30 frames.
            host.Move(0f, 1f);
            host.Frames(1);
            x = body.transform.position.x; z = body.transform.position.z;
            host.Frames(30);
            Assert.Equal(x, body.transform.position.x, 2);
            Assert.InRange(body.transform.position.z - z, 4.5f, 5.5f);

            // After 300 more frames the body is on the 15-degree ramp: the capsule bottom sits 1
            // to 15 m up, and the model pitch reads 345, that is -15 degrees.
            host.Frames(300);
            Assert.InRange(body.transform.position.y - body.characterMotor.Motor.CapsuleHeight * 0.5f, 1f, 15f);
            Assert.Equal(345f, body.modelLocator.modelBaseTransform.eulerAngles.x, 0);
            // A tilt strength of 0 levels the model within two frames.
            host.Set("Tank handling/Slope tilt strength", "0");
            host.Frames(2);
            Assert.Equal(0f, body.modelLocator.modelBaseTransform.eulerAngles.x, 1);
        }

        [Fact]
        public void RidersSitRideTeleportLeaveAndStandOnTheDeck()
        {
            // A unique temporary folder keeps this test's saved settings apart from other runs;
            // the finally block deletes it even when an assertion fails.
            string config = Path.Combine(Path.GetTempPath(), "megaron-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var host = new MegaronHost(configFolder: config))
                {
                    var body = host.Body;
                    var rider = host.Spawn("rider", new Vector3(8f, 10f, 8f)).GetComponent<CharacterBody>();
                    host.Frames(30);
                    // E seats the settled rider 0.9 m above PassengerSeat1 and turns its own motor
                    // off.
                    host.Press("E", true);
                    host.Frames(1);
                    var seat = body.GetComponentsInChildren<Transform>().Single(t => t.name == "PassengerSeat1");
                    Near(seat.position + Vector3.up * 0.9f, rider.transform.position);
                    Assert.False(rider.characterMotor.Motor.enabled);
                    host.Move(0f, 1f);
                    host.Frames(60);
                    host.Move(0f, 0f);
                    host.Frames(2);
                    // Both driving and a teleport of more than 80 m carry the seated rider along
                    // with the seat.
                    Assert.True(body.transform.position.z > 9f);
                    Near(seat.position + Vector3.up * 0.9f, rider.transform.position);
                    host.Aim(new Vector3(0f, -0.1f, 1f));
                    host.Press("Shift");
                    host.Frames(2);
                    host.Press("Shift");
                    host.Frames(2);
                    Assert.True(body.transform.position.z > 80f);
                    Near(seat.position + Vector3.up * 0.9f, rider.transform.position);
                    // A second E unseats the rider: 30 frames later its motor is back on, its
                    // centre is 0.9 m above the ground, and it stands 13 to 16 m to the +x side of
                    // the hull.
                    host.Press("E", true);
                    host.Frames(30);
                    Assert.True(rider.characterMotor.Motor.enabled && rider.characterMotor.isGrounded);
                    Assert.Equal(0f, rider.transform.position.y - 0.9f, 2);
                    Assert.InRange(rider.transform.position.x - body.transform.position.x, 13f, 16f);

                    // One standing on the deck is carried as the hull drives and turns; turning passengers off waits for a restart.
                    host.Set("Passengers/Enabled", "false");
                    var standing = host.Spawn("rider", body.transform.position + new Vector3(3f, 4f, -4f)).GetComponent<CharacterBody>();
                    host.Frames(30);
                    // Stores the standing rider's offset in the hull's own frame. After a turn of
                    // more than 80 degrees, that offset rotated by the new hull rotation must land
                    // within 0.3 m of the rider, so the rider turned with the hull instead of
                    // staying put in world space.
                    var offset = Quaternion.Inverse(body.modelLocator.modelBaseTransform.rotation) * (standing.transform.position - body.transform.position);
                    host.Move(1f, 0f);
                    host.Frames(120);
                    Assert.True(Yaw(host) > 80f);
                    Near(body.modelLocator.modelBaseTransform.rotation * offset, standing.transform.position - body.transform.position, 0.3f);
                }
                // A new host over the same folder reads the saved Passengers/Enabled = false, so E
                // no longer seats the rider, which stays grounded with its motor on.
                using (var host = new MegaronHost(configFolder: config))
                {
                    var rider = host.Spawn("rider", new Vector3(8f, 10f, 8f)).GetComponent<CharacterBody>();
                    host.Frames(60);
                    host.Press("E", true);
                    host.Frames(1);
                    Assert.True(rider.characterMotor.Motor.enabled);
                    Assert.Equal(0f, rider.transform.position.y - 0.9f, 2);
                }
            }
            finally { Directory.Delete(config, true); }
        }
    }

    // The rules the moves rest on.
    public class MoveRuleTests
    {
        [Fact]
        public void PlacementCodes()
        {
            using var host = new MegaronHost();
            MegaronPlacementCode Code(Vector3 p) => MegaronTeleportPlacement.Evaluate(host.Body, p).Code;
            // Each point isolates one rejection code: NaN gives an invalid point, and 501 m ahead
            // is out of range while 100 m fits, so the limit lies between them.
            Assert.Equal(MegaronPlacementCode.InvalidPoint, Code(new Vector3(float.NaN, 0f, 0f)));
            Assert.Equal(MegaronPlacementCode.OutOfRange, Code(new Vector3(0f, 0f, 501f)));
            // 60 m above the ground at 100 m ahead finds no ground.
            Assert.Equal(MegaronPlacementCode.NoGround, Code(new Vector3(0f, 60f, 100f)));
            // A ramp at 90 degrees stands as a wall at x = 100, and a point 2 m from its base is
            // blocked.
            host.SpawnRamp(new Vector3(100f, 0f, 0f), 90f);
            Assert.Equal(MegaronPlacementCode.Blocked, Code(new Vector3(100f, 0f, 2f)));
            var fit = MegaronTeleportPlacement.Evaluate(host.Body, new Vector3(0f, 0f, 100f));
            Assert.True(fit.Fits);
            // The fitted position keeps x and z and sets y to half the hull height.
            Assert.Equal(new Vector3(0f, MegaronConfig.Height * 0.5f, 100f), fit.Position);
        }

        [Fact]
        public void InputGateHoldsThroughTheClosingFrameAndUntilALaterRelease()
        {
            // Before Open the gate blocks nothing. After Close at frame 10 it still blocks that
            // frame with no button down. It keeps blocking at frame 11 while a button is held, and
            // it lets input through at frame 12, the first later frame seen with the buttons up.
            var gate = new MegaronInputGate();
            Assert.False(gate.Blocked(1));
            gate.Open();
            Assert.True(gate.Blocked(2));
            gate.Close(10);
            gate.ObserveButtons(10, false);
            Assert.True(gate.Blocked(10));
            gate.ObserveButtons(11, true);
            Assert.True(gate.Blocked(11));
            gate.ObserveButtons(12, false);
            Assert.False(gate.Blocked(12));
        }

        [Fact]
        public void MotorFilterRejectsTheTanksOwnColliders()
        {
            using var host = new MegaronHost();
            var rider = host.Spawn("rider", new Vector3(30f, 0f, 0f));
            host.Frames(2);
            // The tank's motor uses the filter as its controller. The filter must reject every
            // collider of the body, including hurtbox colliders, and every collider of each deck
            // surface, while it still accepts the rider 30 m away and the Ground box.
            var filter = Assert.IsType<MegaronMotorCollisionFilter>(host.Body.characterMotor.Motor.CharacterController);
            var decks = Object.FindObjectsOfType<MegaronDeckSurface>();
            Assert.NotEmpty(decks);
            var own = host.Body.GetComponentsInChildren<Collider>().Concat(decks.SelectMany(d => d.GetComponentsInChildren<Collider>())).ToArray();
            Assert.Contains(own, c => c.GetComponent<HurtBox>());
            Assert.All(own, c => Assert.False(filter.IsColliderValidForCollisions(c)));
            Assert.True(filter.IsColliderValidForCollisions(rider.GetComponent<CapsuleCollider>()));
            Assert.True(filter.IsColliderValidForCollisions(Object.FindObjectsOfType<BoxCollider>().Single(b => b.name == "Ground")));
        }
    }
}
