using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

namespace BlockRacers.Tests
{
    /// <summary>The keyboard and the mouse as the player's typed commands, read by the game's own code.</summary>
    public class PlayByHandTests : Scene
    {
        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Host.Step(1f / 60f);
        }

        [Fact]
        public void VehicleInputReadsTheKeyboard()
        {
            Host.Start();
            var input = new VehicleInput();
            TypedInput.Do("key w 0.1");
            Frames(1);
            // Actions read nothing until enabled.
            Assert.Equal(0f, input.Pedal);
            input.Enable();
            Assert.Equal(1f, input.Pedal);
            // Throttle and brake held together cancel.
            TypedInput.Do("key s 0.1");
            Frames(1);
            Assert.Equal(0f, input.Pedal);
            Frames(10);

            // A and D through one composite, cancelling when both are held; the arrows through the other.
            TypedInput.Do("key a 0.1");
            Frames(1);
            Assert.Equal(-1f, input.Steer);
            TypedInput.Do("key d 0.1");
            Frames(1);
            Assert.Equal(0f, input.Steer);
            Frames(10);
            TypedInput.Do("key rightArrow 0.1");
            Frames(1);
            Assert.Equal(1f, input.Steer);

            // Touch adds to the keys, and the sum is clamped.
            input.SetTouch(0.5f, -0.25f, false, false);
            Assert.Equal(0.75f, input.Steer);
            TypedInput.Do("key upArrow 0.1");
            Frames(1);
            Assert.Equal(1f, input.Pedal);

            // Space holds the handbrake; R resets once, in the frame it goes down.
            TypedInput.Do("key space 0.1");
            TypedInput.Do("key r 0.1");
            Frames(1);
            Assert.True(input.Handbrake);
            Assert.True(input.ResetPressed);
            Frames(1);
            Assert.False(input.ResetPressed);
        }

        [Fact]
        public void PlayOfflineClickedOpensAnOfflineRoom()
        {
            Play(3);
            var game = Host.Find<GarageGame>();

            Assert.Null(TypedInput.Do("click Play offline"));
            Frames(2);

            Assert.Equal(GarageGame.Phase.Lobby, game.State);
            Assert.Equal(GarageGame.Mode.Offline, game.Net);
        }

        [Fact]
        public void BackLeavesTheRoomListWhileTheServerNeverAnswers()
        {
            using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            PlayerPrefs.SetString("BlockRacers.JoinAddress", "127.0.0.1:" + ((IPEndPoint)silent.Client.LocalEndPoint).Port);
            Play(3);
            TypedInput.Do("click Browse rooms");
            Frames(3);
            Assert.Contains("Looking for rooms", TypedInput.Do("screen"));

            Assert.Null(TypedInput.Do("click Back"));
            Frames(2);
            Assert.Contains("button \"Browse rooms\"", TypedInput.Do("screen"));
        }

        [Fact]
        public void AfterPlayOfflineTheViewSettlesOverThePad()
        {
            Play(3);
            var game = Host.Find<GarageGame>();
            TypedInput.Do("click Play offline");
            Frames(120);

            var cam = game.DesktopCamera.GetComponent<Camera>();
            var ray = cam.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
            Assert.True(Physics.Raycast(ray.origin, ray.direction, out var hit, 100f, ~0, QueryTriggerInteraction.Ignore));
            Assert.Equal("Build pad", hit.collider.name);
        }

        [Fact]
        public void MouseClickOnASwatchPicksThatColor()
        {
            Play(3);
            var game = Host.Find<GarageGame>();
            TypedInput.Do("click Play offline");
            Frames(2);
            PlayerSlot bot = game.Slots[0];
            int mine = game.Local.ColorIndex;

            // Bot 1's swatch, the first under "Your color": `screen` prints it at 1680,528 24x24.
            Assert.Null(TypedInput.Do("click 1692 540"));
            Frames(2);

            Assert.Equal(0, game.Local.ColorIndex);
            Assert.Equal(mine, bot.ColorIndex);
            Assert.Equal(0, PlayerPrefs.GetInt("BlockRacers.Color"));
        }
    }
}
