using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BlockRacers.Tests
{
    /// <summary>A worn headset with two controllers, as the player's -xr switch gives, read by the game's own code.</summary>
    public class HeadsetTests : Scene, IDisposable
    {
        public HeadsetTests()
        {
            TypedXr.Worn = true;
        }

        void IDisposable.Dispose()
        {
            TypedXr.Worn = false;
            Dispose();
        }

        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Host.Step(1f / 60f);
        }

        [Fact]
        public void PlayOfflineTriggeredOnTheVrMenuOpensAnOfflineRoom()
        {
            Play(3);
            var game = Host.Find<GarageGame>();

            Trigger(game, "Play offline");

            Assert.Equal(GarageGame.Phase.Lobby, game.State);
            Assert.Equal(GarageGame.Mode.Offline, game.Net);

            // Facing the garage wall, X opens the menu in front of it: a click on the menu leaves the
            // yellow swatch behind it alone.
            TypedXr.Do("xr head 0.09 1.6 0 180 0");
            Frames(1);
            TypedXr.Do("xr press left primary");
            Frames(2);
            Trigger(game, "Back to the game");
            Assert.Equal(-1, PlayerPrefs.GetInt("BlockRacers.Color", -1));
        }

        [Fact]
        public void RefreshOnTheVrRoomListFetchesItAgain()
        {
            int port = OnlineTests.FreePort();
            PlayerPrefs.SetString("BlockRacers.JoinAddress", "127.0.0.1:" + port);
            Play(3);
            var master = new GameObject("Master").AddComponent<OnlineTests.RecordingMaster>();
            master.Begin(port);
            var game = Host.Find<GarageGame>();
            Transform origin = game.XrOrigin.transform;
            bool Shows(string text) => origin.GetComponentsInChildren<Text>().Any(t => t.text.StartsWith(text));

            Trigger(game, "Browse rooms");
            OnlineTests.Until(() => Shows("No rooms open"));
            // Ann makes a room on the master meanwhile.
            MasterClient.Ask("127.0.0.1", port, "CREATE|Ann|3|1|4|3|2|0|7|6", 5000, 1);
            OnlineTests.Until(() => master.Switches != null);
            string code = master.Arg("-code");
            OnlineTests.Report(port, code + "|Ann|1|3|1|1|4|3|2|0");
            Trigger(game, "Refresh");
            OnlineTests.Until(() => Shows(code + "  Ann  1/8"));
        }

        // Point the right hand at a button from 30 cm in front of its panel and pull the trigger.
        static void Trigger(GarageGame game, string label)
        {
            Transform origin = game.XrOrigin.transform;
            Image button = origin.GetComponentsInChildren<Image>().Single(i => i.name == "Button " + label);
            RectTransform rect = button.rectTransform;
            Vector3 at = origin.InverseTransformPoint(rect.parent.TransformPoint(rect.anchoredPosition));
            Vector3 facing = origin.InverseTransformDirection(rect.parent.forward);
            Vector3 hand = at - facing * 0.3f;
            float yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
            TypedXr.Do(FormattableString.Invariant($"xr hand right {hand.x} {hand.y} {hand.z} {yaw} 0"));
            Frames(1);
            TypedXr.Do("xr press right trigger");
            Frames(2);
        }

        [Fact]
        public void TheRightTriggerPlacesTheBlockWhereTheControllerPoints()
        {
            Host.Start();
            var builder = new GameObject("Builder").AddComponent<BlockBuilder>();
            builder.UsingXR = true;
            builder.RightController = new GameObject("Right Controller").transform;
            // Straight down at the pad.
            builder.RightController.SetPositionAndRotation(new Vector3(0.6f, 1f, 0.3f), Quaternion.Euler(90f, 0f, 0f));
            Frames(1);

            TypedXr.Do("xr press right trigger");
            Frames(2);

            Assert.Equal(1, builder.Design.Count);
            Assert.Equal(new Vector3Int(2, 0, 1), builder.Design.blocks[0].min);
        }

        [Fact]
        public void TheTriggersDriveUntilTheGrabbedWheelTakesOver()
        {
            Host.Start();
            // Seated as TakeSeat does it: the car reads the input and the cockpit feeds it.
            VehicleBody car = VehicleBody.Spawn(VehicleDesign.Starter(), Vector3.zero, Quaternion.identity);
            car.Locked = true;
            var input = new VehicleInput();
            car.UsePlayerInput(input);
            // The hands ride in the car, as the seated XR origin does.
            Transform left = new GameObject("Left Controller").transform, right = new GameObject("Right Controller").transform;
            left.SetParent(car.transform, false);
            right.SetParent(car.transform, false);
            VrCockpit.Create(car, input, left, right);
            Transform wheel = car.SteeringWheel;

            // Wheel and levers off: the right trigger is the gas.
            TypedXr.Do("xr press right trigger 0.1");
            Frames(1);
            Assert.Equal(1f, car.Pedal);
            Frames(10);

            // On, the right hand grips the rim at three o'clock and sweeps down to six: a quarter turn
            // clockwise as the driver sees it is three quarters of right lock.
            VrCockpit.Physical = true;
            right.position = wheel.position + wheel.right * 0.2f;
            Vector3 six = wheel.position - wheel.up * 0.2f;
            TypedXr.Do("xr press right grip 0.1");
            Frames(1);
            right.position = six;
            Frames(2);
            Assert.Equal(0.75f, car.SteerInput, 3);

            // The car turning under the still hand turns the wheel no further.
            car.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
            Frames(2);
            Assert.Equal(0.75f, car.SteerInput, 3);

            // Let go, the wheel centres itself and the trigger no longer drives.
            TypedXr.Do("xr press right trigger 1");
            Frames(30);
            Assert.Equal(0f, car.SteerInput);
            Assert.Equal(0f, car.Pedal);
        }
    }
}
