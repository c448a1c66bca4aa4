// Stand-in only (not a Unity type): the touchscreen as typed commands, `touch ID X Y` and `release ID`, fed to its touches each frame.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    internal static class TypedTouch
    {
        /// <summary>The phone's screen, ten touches; Touchscreen.current only with -mobile.</summary>
        internal static readonly Touchscreen Device = new Touchscreen(10);

        // The fingers down, by id, each where it was last put, in Unity's bottom-left pixels.
        private static readonly Dictionary<int, Vector2> fingers = new Dictionary<int, Vector2>();

        /// <summary>`touch ID X Y` puts a finger down, or moves it, at the coordinates `screen` prints; `release ID` lifts it.</summary>
        internal static string Do(string[] words)
        {
            if (Touchscreen.current == null) return "no touchscreen: the player is a phone with -mobile";
            bool down = words[0] == "touch";
            if (words.Length != (down ? 4 : 2) || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) || id < 1)
                return "touch ID X Y, release ID (ID a finger's number from 1)";
            if (!down) return fingers.Remove(id) ? null : "finger " + id + " isn't down";
            if (!float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                return "touch ID X Y";
            fingers[id] = new Vector2(x, Screen.height - y);
            return null;
        }

        /// <summary>
        /// The frame's touches: a finger still down keeps its touch and moves it, a new one takes a touch
        /// that was up the frame before, and a lifted one reads released for a frame where it was.
        /// </summary>
        internal static void NextFrame()
        {
            if (Touchscreen.current == null) return;
            var touches = Device.touches;
            var down = new bool[touches.Count];
            var placed = new HashSet<int>();
            for (int i = 0; i < touches.Count; i++)
            {
                TouchControl touch = touches[i];
                if (!touch.press.isPressed || !fingers.TryGetValue(touch.touchId.value, out Vector2 at)) continue;
                touch.position.value = at;
                down[i] = true;
                placed.Add(touch.touchId.value);
            }
            foreach (KeyValuePair<int, Vector2> finger in fingers)
            {
                if (placed.Contains(finger.Key)) continue;
                for (int i = 0; i < touches.Count; i++)
                {
                    if (down[i] || touches[i].press.isPressed) continue;
                    touches[i].touchId.value = finger.Key;
                    touches[i].position.value = finger.Value;
                    down[i] = true;
                    break;
                }
            }
            for (int i = 0; i < touches.Count; i++) touches[i].press.Set(down[i]);
        }

        /// <summary>No finger down, every touch up.</summary>
        internal static void Reset()
        {
            fingers.Clear();
            foreach (TouchControl touch in Device.touches)
            {
                touch.press.value = touch.press.previous = 0f;
                touch.touchId.value = 0;
                touch.position.value = Vector2.zero;
            }
        }
    }
}
