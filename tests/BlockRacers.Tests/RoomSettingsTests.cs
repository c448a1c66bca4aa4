/*
 * Checks that RoomSettings reads its JSON from a player prefs key and forces each field into
 * range, that Save followed by Load gives back equal settings, and that SetModule keeps at least
 * one module bit set. The Scene base class gives each test its own empty prefs folder.
 */
using UnityEngine;
using Xunit;

namespace BlockRacers.Tests
{
    public class RoomSettingsTests : Scene
    {
        [Fact]
        public void LoadClampsEverySetting()
        {
            // Each value is out of range, either too high (Bots, DirtLevel, BuildMinutes) or zero,
            // so every clamp is exercised.
            PlayerPrefs.SetString("BlockRacers.RoomSettings",
                "{\"Bots\":20,\"DirtLevel\":9,\"PowerCores\":0,\"BuildMinutes\":99,\"Laps\":0,\"Modules\":0,\"ModuleCount\":0}");

            var s = RoomSettings.Load();

            Assert.Equal(7, s.Bots);
            Assert.Equal(CourseGenerator.DirtLevels.Length - 1, s.DirtLevel);
            Assert.Equal(1, s.PowerCores);
            Assert.Equal(10, s.BuildMinutes);
            Assert.Equal(1, s.Laps);
            // A mask with no module in it falls back to every module.
            Assert.Equal(CourseModules.AllMask, s.Modules);
            Assert.Equal(4, s.ModuleCount);
        }

        [Fact]
        public void SaveAndLoadRoundTripThroughPlayerPrefs()
        {
            var s = new RoomSettings { Bots = 3, DirtLevel = 0, PowerCores = 6, BuildMinutes = 2, Laps = 5, Modules = 0b101, ModuleCount = 9 };
            s.Save();

            var loaded = RoomSettings.Load();

            // Comparing the serialized JSON checks every serialized field in one assert.
            Assert.Equal(JsonUtility.ToJson(s), JsonUtility.ToJson(loaded));
            Assert.Equal(0b101, loaded.Modules);
        }

        [Fact]
        public void SetModuleRefusesToClearTheLastModule()
        {
            var s = new RoomSettings { Modules = 0b100 };

            // Bit 2 is the only bit set, so clearing it is refused. Once bit 0 is set, bit 2 can
            // be cleared, which leaves 0b001.
            s.SetModule(2, false);
            Assert.Equal(0b100, s.Modules);

            s.SetModule(0, true);
            s.SetModule(2, false);
            Assert.Equal(0b001, s.Modules);
        }
    }
}
