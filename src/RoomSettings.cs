using System;
using UnityEngine;

namespace BlockRacers
{
    // The room the host has set up, saved in the player prefs for next time.
    [Serializable]
    public class RoomSettings
    {
        private const string Key = "BlockRacers.RoomSettings";

        // Modules is a bit mask of the course modules in use
        public int Bots = 7, DirtLevel = 1, PowerCores = 4, BuildMinutes = 5, Laps = 3;
        /// <summary>
        /// -1 sets every bit; CleanModules narrows it to AllMask.
        /// </summary>
        public int Modules = -1;
        public int ModuleCount = 4;

        public static RoomSettings Load()
        {
            try
            {
                var json = PlayerPrefs.GetString(Key, "");
                // Loaded values go through Clamp, so prefs that were edited or saved by older
                // settings come back in range.
                if (!string.IsNullOrEmpty(json)) return Clamp(JsonUtility.FromJson<RoomSettings>(json));
            }
            catch (Exception e) { Debug.LogWarning("Couldn't read the room settings: " + e.Message); }
            // Defaults are used when nothing is saved or the saved text can't be read.
            return new RoomSettings();
        }

        public void Save()
        {
            // Clamp changes this instance in place before it is written.
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(Clamp(this)));
            PlayerPrefs.Save();
        }

        private static RoomSettings Clamp(RoomSettings s)
        {
            s.Bots = Mathf.Clamp(s.Bots, 0, 7);
            s.DirtLevel = Mathf.Clamp(s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1);
            s.PowerCores = Mathf.Clamp(s.PowerCores, 1, 8);
            s.BuildMinutes = Mathf.Clamp(s.BuildMinutes, 1, 10);
            s.Laps = Mathf.Clamp(s.Laps, 1, 5);
            s.Modules = CleanModules(s.Modules);
            // Zero or less falls back to 4 before the clamp to the slider range.
            s.ModuleCount = Mathf.Clamp(s.ModuleCount <= 0 ? 4 : s.ModuleCount, MinModuleCount, MaxModuleCount);
            return s;
        }

        // the slider range for how many modules the course builds
        public const int MinModuleCount = 2, MaxModuleCount = 12;

        // a mask that reads nothing would leave a round with no course in it
        public static int CleanModules(int mask)
        {
            // Bits for modules that don't exist are dropped.
            mask &= CourseModules.AllMask;
            return mask != 0 ? mask : CourseModules.AllMask;
        }
        public bool HasModule(int index) => (Modules & (1 << index)) != 0;
        public void SetModule(int index, bool on)
        {
            int m = on ? Modules | (1 << index) : Modules & ~(1 << index);
            // Switching off the last module in use is refused, and Modules stays as it was.
            if ((m & CourseModules.AllMask) != 0) Modules = m & CourseModules.AllMask;
        }

        /// <summary>
        /// Every field is an int, so the copy shares nothing with this one.
        /// </summary>
        public RoomSettings Copy() => (RoomSettings)MemberwiseClone();
    }
}
