/*
 * Drives cars on the lot's ground by stepping the host in fixed slices and checks what the physics
 * gives back: speed, heading, grounded wheels, spring compression, hits on walls and on other
 * cars, locked and proxy-driven cars, the drive test's report, and the keys and dash of a test
 * drive. Lot and StarterOnTheLot build the ground and settle a starter car on it, and Run advances
 * game time. Time only moves through Host.Step, so each assertion reads the state after a known
 * amount of simulated time.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BlockRacers.Tests
{
    /// <summary>Cars driven on the build lot's ground, as the stand-in's physics moves them.</summary>
    public class DriveTests : Scene
    {
        /// <summary>The lot's ground as Startup makes it.</summary>
        static void Lot()
        {
            Host.Start();
            Startup.BuildLot();
        }

        /// <summary>The starter car on the lot, settled on its wheels.</summary>
        static VehicleBody StarterOnTheLot(Vector3 position, float yaw = 0f)
        {
            // The ground goes in first, so a car spawned 0.05 m up drops onto it.
            Lot();
            VehicleBody car = VehicleBody.Spawn(VehicleDesign.Starter(), position, Quaternion.Euler(0f, yaw, 0f));
            // One second lets the suspension settle, so callers start from rest with the wheels
            // down.
            Run(1f);
            return car;
        }

        static void Run(float seconds)
        {
            // Fixed 0.05 s steps, about seconds / 0.05 of them, so 20 for one second; the float
            // counter can round that by one.
            for (float t = 0f; t < seconds; t += 0.05f) Host.Step(0.05f);
        }

        [Fact]
        public void StarterCarDrivesTurnsRightBrakesReversesAndStopsOnTheHandbrake()
        {
            VehicleBody car = StarterOnTheLot(new Vector3(0f, 0.05f, 0f));
            // Settled on its wheels: all four touch the ground, and wheel 0 reports the lot's
            // concrete.
            Assert.Equal(4, car.GroundedWheels);
            Assert.Equal(SurfaceType.Concrete, car.Wheels[0].Surface);

            car.Pedal = 1f;
            Run(3f);
            Assert.True(car.SpeedKmh > 40f, "speed " + car.SpeedKmh);
            // Three seconds at full pedal from rest must pass 40 km/h while staying within half a
            // metre of the straight line along +z.
            Assert.True(car.transform.position.z > 20f && Mathf.Abs(car.transform.position.x) < 0.5f);

            car.SteerInput = 1f;
            Run(1f);
            float heading = car.transform.eulerAngles.y;
            // Full right lock for a second swings the yaw to between 20 and 120 degrees and
            // carries the car to positive x, to the right of its line along +z in Unity's
            // left-handed frame.
            Assert.True(heading > 20f && heading < 120f, "heading " + heading);
            Assert.True(car.transform.position.x > 1f);

            car.SteerInput = 0f;
            car.Pedal = -1f;
            float before = car.SpeedKmh;
            Run(1f);
            // A negative pedal while moving forward brakes: at least 20 km/h lost in one second.
            Assert.True(car.SpeedKmh < before - 20f, before + " then " + car.SpeedKmh);
            // Slow enough, the same pedal backs the car up.
            Run(4f);
            // A negative SpeedKmh means moving backwards, here faster than 5 km/h.
            Assert.True(car.SpeedKmh < -5f, "speed " + car.SpeedKmh);

            car.Pedal = 0f;
            car.Handbrake = true;
            Run(4f);
            // With the pedal released and the handbrake on, four seconds bring the reversing car
            // to within 1 km/h of standstill.
            Assert.True(Mathf.Abs(car.SpeedKmh) < 1f, "speed " + car.SpeedKmh);
        }

        [Fact]
        public void StarterCarDrivenStraightAt45DegreesKeepsItsWheelsDownWithoutRockingAndItsSpeed()
        {
            // Spawned at 45 degrees of yaw, so forward runs diagonally across the ground's axes.
            VehicleBody car = StarterOnTheLot(new Vector3(0f, 0.05f, 0f), 45f);
            car.Pedal = 1f;
            // 150 steps of 0.02 s make three seconds, checked at every step rather than only at
            // the end.
            for (int step = 0; step < 150; step++)
            {
                Host.Step(0.02f);
                Assert.Equal(4, car.GroundedWheels);
                // The angular velocity's component along the car's forward axis is its roll rate;
                // 0.05 rad/s or more counts as rocking.
                Assert.True(Mathf.Abs(Vector3.Dot(car.Body.angularVelocity, car.transform.forward)) < 0.05f, "roll rate at step " + step);
            }
            // Heading 0 makes about 72 km/h in the 3 s.
            Assert.True(car.SpeedKmh > 69f, "speed " + car.SpeedKmh);
        }

        [Fact]
        public void RearWheelsLockedByTheHandbrakeSlideOutUnderPowerAtFullLock()
        {
            // Starts 40 m back along -z to leave room for a second at full pedal and then the
            // slide.
            VehicleBody car = StarterOnTheLot(new Vector3(0f, 0.05f, -40f));
            car.Pedal = 1f;
            Run(1f);
            // As -park leaves it once it has been by its spot: the handbrake on, full lock, the pedal at 0.8.
            car.Handbrake = true;
            car.SteerInput = 1f;
            car.Pedal = 0.8f;
            Run(3f);
            // The body's velocity at wheel 0's position, projected on the car's right axis, is the
            // sideways slip in m/s; a car rolling straight would give about zero.
            float slide = Vector3.Dot(car.Body.GetPointVelocity(car.Wheels[0].transform.position), car.transform.right);
            Assert.True(Mathf.Abs(slide) > 0.4f, "rear wheels slide sideways at " + slide + " m/s");
        }

        [Fact]
        public void WheelsHeldBySuspensionBlocksRideOnSprings()
        {
            // The starter with its rear wheels moved out onto a suspension block each.
            VehicleDesign design = VehicleDesign.Starter();
            // Count is read on every pass, so the appended suspension blocks are visited too;
            // their type fails the road-wheel check and they are skipped.
            for (int i = 0; i < design.Count; i++)
            {
                BlockData b = design.blocks[i];
                if (b.type != BlockType.RoadWheel || b.min.z != -5) continue;
                // The sign of min.x picks the side, so a wheel at x 0 counts as the left one.
                int side = b.min.x > 0 ? 1 : -1;
                b.min.x += side;
                // The wheel moves one step outward and Replace writes it back into slot i; a
                // one-cube suspension block then fills the gap, at x 3 on the right or x -4 on the
                // left.
                design.Replace(i, b);
                design.Add(BlockData.Create(BlockType.Suspension, new Vector3Int(side > 0 ? 3 : -4, 1, -4), Vector3Int.one, 0));
            }
            // The changed design must still validate as drivable before it is spawned.
            design.Validate(out bool drivable);
            Assert.True(drivable);

            Lot();
            VehicleBody car = VehicleBody.Spawn(design, new Vector3(0f, 0.05f, 0f), Quaternion.identity);
            Run(1.5f);
            Assert.Equal(4, car.GroundedWheels);
            // Only the two moved wheels hang on suspension blocks, so there are two springs, and
            // after 1.5 s each carries the car at 3 to 10 cm of compression.
            Assert.Equal(2, car.SpringCount);
            for (int i = 0; i < 2; i++) Assert.InRange(car.SpringCompression(i), 0.03f, 0.1f);
        }

        [Fact]
        public void LockedCarStaysPut()
        {
            VehicleBody car = StarterOnTheLot(new Vector3(0f, 0.05f, 0f));
            Vector3 where = car.transform.position;
            // Locked overrides full pedal and steer: after two seconds the position must equal the
            // start exactly, so not even settling moves the car.
            car.Locked = true;
            car.Pedal = 1f;
            car.SteerInput = 1f;
            Run(2f);
            Assert.Equal(where, car.transform.position);

            // Unlocked with the inputs still held, the car drives off more than a metre further
            // along +z in one second.
            car.Locked = false;
            Run(1f);
            Assert.True(car.transform.position.z > where.z + 1f);
        }

        [Fact]
        public void DriveTestLogsItsReportWithARowASecondAndNoFlip()
        {
            Lot();
            var logged = new List<string>();
            // Every log line is captured through Debug.Logged while the drive test runs, and the
            // handler is removed afterwards so later logging doesn't feed this list.
            System.Action<LogType, string> log = (type, text) => logged.Add(text);
            Debug.Logged += log;
            DriveTest test = DriveTest.Run(VehicleDesign.Starter(), new Vector3(0f, 0.05f, -60f), 0f);
            // At most 250 steps of 0.1 s, so 25 s of game time for the drive test to finish on its
            // own.
            for (int i = 0; i < 250 && !test.Done; i++) Host.Step(0.1f);
            Debug.Logged -= log;

            Assert.True(test.Done);
            string[] lines = test.Report.Trim().Split('\n');
            // 24 report lines, the first at 1.0 s, one a second as the test's name says, and a
            // last line recording no flip.
            Assert.Equal(24, lines.Length);
            Assert.StartsWith("1.0s accelerate: ", lines[0]);
            Assert.Contains("wheels 4/4", lines[0]);
            Assert.EndsWith("flipped False", lines[^1].Trim());
            // The report also reaches the log under the [DriveTest] prefix.
            Assert.Contains(logged, text => text.StartsWith("[DriveTest]"));
        }

        [Fact]
        public void ImpactProbeLogsTheCarHittingAWall()
        {
            VehicleBody car = StarterOnTheLot(new Vector3(0f, 0.05f, 0f));
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Wall";
            wall.transform.position = new Vector3(0f, 1f, 20f);
            // The cube is 8 m wide, 2 m tall and 1 m deep and centred at z 20, so the face toward
            // the car is at z 19.5.
            wall.transform.localScale = new Vector3(8f, 2f, 1f);
            ImpactProbe probe = car.gameObject.AddComponent<ImpactProbe>();

            car.Pedal = 1f;
            Run(4f);

            Assert.True(probe.Hits >= 1);
            Assert.Contains("hit Wall rel=", probe.Report());
            // Running into it under power must record at least one hit with an impulse above 1000.
            Assert.True(probe.MaxImpulse > 1000f);
            // Stopped at the wall's face, not through it.
            Assert.True(car.transform.position.z < 19.5f && car.transform.position.z > 16f, "at " + car.transform.position);
        }

        [Fact]
        public void CarDrivenFastIntoAWallFlushWithTheGroundMeetsItsFaceAndStaysUpright()
        {
            VehicleBody car = StarterOnTheLot(new Vector3(0f, 0.05f, 0f));
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The wall stands 50 m ahead, so the car reaches it faster than the wall at 20 m in
            // the test above.
            wall.transform.position = new Vector3(0f, 1f, 50f);
            wall.transform.localScale = new Vector3(8f, 2f, 1f);
            ImpactProbe probe = car.gameObject.AddComponent<ImpactProbe>();

            car.Pedal = 1f;
            // Steps of 0.02 s, up to 6 s, stop at the first recorded hit, so LastNormal belongs to
            // that first contact.
            for (int i = 0; i < 300 && probe.Hits == 0; i++) Host.Step(0.02f);
            // A normal within 1 degree of -z means the car met the flat face, not its top edge or
            // a corner.
            Assert.True(Vector3.Angle(probe.LastNormal, -Vector3.forward) < 1f, "normal " + probe.LastNormal);
            car.Pedal = 0f;
            Run(2f);
            // After two seconds of coasting the car is still upright, with the up vector's y above
            // 0.95 (a tilt of about 18 degrees at most), and still in front of the face at 49.5.
            Assert.True(car.transform.up.y > 0.95f && car.transform.position.z < 49.5f, "up " + car.transform.up + " at " + car.transform.position);
        }

        [Fact]
        public void CarsPassThroughEachOtherOnlyWhileCollisionsAreOff()
        {
            VehicleBody car = StarterOnTheLot(new Vector3(0f, 0.05f, 0f));
            // A second starter stands 12 m ahead, locked so it stays where it is.
            VehicleBody parked = VehicleBody.Spawn(VehicleDesign.Starter(), new Vector3(0f, 0.05f, 12f), Quaternion.identity);
            parked.Locked = true;
            ImpactProbe probe = car.gameObject.AddComponent<ImpactProbe>();

            // With car-to-car collisions off, the moving car drives through the parked one to
            // beyond z 20 with no contact.
            VehicleBody.SetCarCollisions(false);
            car.Pedal = 1f;
            Run(3f);
            Assert.True(car.transform.position.z > 20f);
            Assert.Equal(0, probe.Hits);

            VehicleBody.SetCarCollisions(true);
            // PlaceOn puts the car back at the start facing +z for a second run with collisions
            // on, and now it hits the parked car and stays short of z 10.
            car.PlaceOn(new Vector3(0f, 0.05f, 0f), Vector3.forward);
            Run(3f);
            Assert.True(probe.Hits >= 1);
            Assert.True(car.transform.position.z < 10f, "at " + car.transform.position);
        }

        [Fact]
        public void ProxyShowsTheReceivedPosesATenthOfASecondBehind()
        {
            Host.Start();
            // Spawned with no ground under it; while the proxy drives the car, gravity must not
            // move it.
            VehicleBody car = VehicleBody.Spawn(VehicleDesign.Starter(), Vector3.zero, Quaternion.identity);
            CarProxy proxy = car.MakeProxy();
            Quaternion turned = Quaternion.Euler(0f, 90f, 0f);
            double sent = 0.0;
            for (int frame = 0; frame < 60; frame++)
            {
                Host.Step(1f / 60f);
                // The sender's clock runs two seconds behind ours; the car drives along x at 10 m/s.
                sent = Time.timeAsDouble - 2.0;
                proxy.Push(new CarState { Position = new Vector3((float)sent * 10f, 0f, 0f), Rotation = turned, Velocity = new Vector3(10f, 0f, 0f), Time = sent });
            }
            Host.Step(1f / 60f);

            // The proxy shows the sender's time minus 0.1 s; at 10 m/s that is 1 m behind the
            // newest pose, matched to within 0.2 m.
            float expected = (float)(Time.timeAsDouble - 2.0 - 0.1) * 10f;
            Assert.InRange(car.transform.position.x, expected - 0.2f, expected + 0.2f);
            Assert.True(Vector3.Angle(car.transform.forward, Vector3.right) < 1f);
            Assert.Equal(10f, proxy.Speed, 2);
            // Speed comes from the poses' velocity, and ClockOffset recovers the two seconds
            // between the clocks.
            Assert.Equal(2f, proxy.ClockOffset, 2);
            Assert.Equal(60, proxy.Received);
            // All 60 poses were received, but at most 10 stay buffered.
            Assert.True(proxy.BufferCount <= 10);

            // A pose older than one already taken is dropped. With no newer pose the car waits at the last one,
            // and gravity never moves it.
            proxy.Push(new CarState { Position = Vector3.zero, Rotation = turned, Time = sent - 0.5 });
            // The stale pose counts as dropped instead of entering the buffer.
            Assert.Equal(1, proxy.Dropped);
            for (int frame = 0; frame < 30; frame++) Host.Step(1f / 60f);
            // After half a second with no newer pose, the car sits exactly at the last pose that
            // was taken.
            Assert.Equal(new Vector3((float)sent * 10f, 0f, 0f), car.transform.position);
        }

        [Fact]
        public void TestDriveSeatsThePlayerTheKeysDriveAndCShowsTheSeatViewWithTheDash()
        {
            Play(3);
            var game = Host.Find<GarageGame>();
            TypedInput.Do("click Play offline");
            Run(0.1f);
            // The starter goes into the builder before the toggle, so the drive spawns that
            // design.
            game.Builder.UseDesign(VehicleDesign.Starter());
            // What Tab does in the lobby.
            game.ToggleBuildDrive();
            // The car the desktop camera follows is how the test finds the car just spawned.
            VehicleBody car = game.DesktopCamera.Follow;
            Assert.NotNull(car);
            Run(1.5f);

            Vector3 start = car.transform.position;
            // Holding w for 1.5 s must move the car more than 3 m along its own forward axis.
            TypedInput.Do("key w 1.5");
            Run(1.5f);
            Assert.True(Vector3.Dot(car.transform.position - start, car.transform.forward) > 3f);

            TypedInput.Do("key c");
            Run(0.1f);
            Assert.True(game.DesktopCamera.FirstPerson);
            Assert.True(car.Dash.gameObject.activeSelf);
            string speed = car.Dash.GetComponentsInChildren<TextMesh>().Select(t => t.text).Single(t => t.EndsWith("km/h"));
            // The dash's single readout ending in km/h must not show 0 right after driving.
            Assert.NotEqual("0\nkm/h", speed);

            int resets = 0;
            // ResetOverride replaces the reset with a counter, so the r key's effect shows as
            // exactly one call.
            car.ResetOverride = c => resets++;
            TypedInput.Do("key r");
            Run(0.1f);
            Assert.Equal(1, resets);
        }
    }
}
