using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Xunit;

namespace BlockRacers.Tests
{
    /// <summary>The game on a phone: fingers as the player's typed touches, read by the touch controls and the touch builder.</summary>
    public class PhoneTests : Scene, IDisposable
    {
        readonly GarageGame game;
        readonly List<string> log = new List<string>();

        public PhoneTests()
        {
            Application.isMobilePlatform = true;
            Debug.Logged += Note;
            Play(3);
            game = Host.Find<GarageGame>();
            TypedInput.Do("click Play offline");
            Frames(2);
        }

        // Scene's Dispose clears the world; then the player is a desktop again.
        void IDisposable.Dispose()
        {
            Debug.Logged -= Note;
            Dispose();
            Application.isMobilePlatform = false;
        }

        void Note(LogType type, string line) => log.Add(line);

        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Host.Step(1f / 60f);
        }

        /// <summary>A finger down or moved at a point in Unity's bottom-left screen pixels, for a frame.</summary>
        static void Touch(int finger, Vector2 at)
        {
            Assert.Null(TypedInput.Do(string.Format(CultureInfo.InvariantCulture, "touch {0} {1} {2}", finger, at.x, Screen.height - at.y)));
            Frames(1);
        }

        static void Release(int finger)
        {
            Assert.Null(TypedInput.Do("release " + finger));
            Frames(1);
        }

        [Fact]
        public void DriveSeatsThePlayerAndTheSteeringPadAndGasDriveTheCar()
        {
            var touch = Host.Find<TouchControls>();
            // The Drive / Back to the garage button runs along the top, just over the hint.
            Vector2 seat = new Vector2(touch.Hint.center.x, touch.Hint.yMax + 20f);
            Touch(1, seat);
            Release(1);
            VehicleBody car = game.Local.Car;
            Assert.True(car != null);

            Touch(2, touch.SteerPad.center);
            Touch(3, touch.Gas.center);
            Assert.Equal(1f, car.Pedal);
            Assert.Equal(0f, car.SteerInput);

            // Measured from where the thumb landed: on the 440-wide pad 95 pixels to the right is half lock.
            Touch(2, touch.SteerPad.center + new Vector2(95f, 0f));
            Assert.Equal(0.5f, car.SteerInput, 3);

            Release(3);
            Release(2);
            Assert.Equal(0f, car.Pedal);
            Assert.Equal(0f, car.SteerInput);

            Touch(1, seat);
            Assert.False(game.Driving);
        }

        [Fact]
        public void ABlockDraggedFromThePaletteLandsOnTheStarterCar()
        {
            var builder = Host.Find<BlockBuilder>();
            // With no saved design a phone starts with a car that drives.
            int parts = builder.Design.Count;
            builder.Design.Validate(out bool drivable);
            Assert.True(drivable);
            // The camera settles on the garage first.
            Frames(60);

            // The first tile, the box, tops the first of the panel's three columns; IMGUI counts y down.
            Rect panel = builder.MenuRect;
            Vector2 tile = new Vector2(panel.x + panel.width / 6f, Screen.height - (panel.y + panel.height * 0.09f));
            // The top of the body, beside the engine, in sight from the front where the camera settles.
            Vector3 top = builder.DesktopCamera.WorldToScreenPoint(builder.transform.TransformPoint(new Vector3(-0.6f, 0.5f, 1f)));

            Touch(1, tile);
            Touch(1, new Vector2(top.x, top.y));
            Release(1);
            // The builder runs before the touch builder, so it takes the finger's lift a frame later.
            Frames(1);

            Assert.Equal("Placed Box", builder.Status);
            Assert.Equal(parts + 1, builder.Design.Count);
            // Joined to the seat through the body, so the car still drives.
            builder.Design.Validate(out drivable);
            Assert.True(drivable);
        }

        [Fact]
        public void DiagnosticsLogTheDeviceAndTheCameras()
        {
            Assert.Contains(log, line => line.StartsWith("[diag] start:") && line.Contains("screen 1920x1080"));
            Assert.Contains(log, line => line.StartsWith("[diag] t ") && line.Contains("cameras: [Desktop camera depth 0"));
        }
    }
}
