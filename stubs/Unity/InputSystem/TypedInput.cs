// Stand-in only (not a Unity type): the keyboard, the mouse and the screen as typed commands, fed to the devices each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.XR;

namespace UnityEngine
{
    public static class TypedInput
    {
        // A drag: to the first point, pressed there, moved over the seconds, released at the second point.
        private sealed class Drag
        {
            public ButtonControl Button;
            public Vector2 From, To;
            public float Seconds;
            public int Stage;
            public double Start;
        }

        private const string Usage = "commands: screen, click TEXT, click X Y, type N TEXT, key NAME [SECONDS], mouse X Y, "
            + "drag left|right|middle X1 Y1 X2 Y2 [SECONDS], scroll DY, touch ID X Y, release ID, wait SECONDS, quit";

        // Buttons down until this real time; a press for one frame is down until the time it starts.
        private static readonly Dictionary<ButtonControl, double> held = new Dictionary<ButtonControl, double>();
        // Presses asked for since the last frame: the seconds each is held, and for a click the caption it clicks.
        private static readonly List<(ButtonControl Button, float Seconds, string Click)> asked = new List<(ButtonControl, float, string)>();
        private static Vector2 pointer;   // in IMGUI's top-left pixels
        private static Vector2 lastAt;    // last frame's pointer in Unity's bottom-left form
        private static float scrolled;
        private static Drag drag;

        /// <summary>Applies one command; returns what to print (the screen, or why the command was refused), else null.</summary>
        public static string Do(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            switch (words[0])
            {
                case "screen":
                    return GuiHost.Print();
                case "click":
                    if (words.Length == 3 && Number(words[1], out float atX) && Number(words[2], out float atY))
                    {
                        // A left press and release at the point, for a frame each.
                        pointer = new Vector2(atX, atY);
                        Press(Mouse.current.leftButton, 0f);
                        return null;
                    }
                    string caption = Rest(line, 1);
                    if (caption.Length == 0) return "click TEXT, click X Y";
                    if (GuiHost.Clickable(caption) is not Vector2 centre) return "no enabled button or toggle holds \"" + caption + "\"";
                    pointer = centre;
                    asked.Add((Mouse.current.leftButton, 0f, caption));
                    return null;
                case "type":
                    if (words.Length < 2 || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int field))
                        return "type N TEXT";
                    return GuiHost.Type(field, Rest(line, 2));
                case "key":
                    if ((words.Length != 2 && words.Length != 3) || Keyboard.current.Find(words[1]) is not KeyControl key)
                        return "key NAME [SECONDS], NAME a key's control name (w, space, leftCtrl, upArrow, f5, ...)";
                    float seconds = 0f;
                    if (words.Length == 3 && !Number(words[2], out seconds)) return "key NAME [SECONDS]";
                    asked.Add((key, seconds, null));
                    return null;
                case "mouse":
                    if (words.Length != 3 || !Number(words[1], out float x) || !Number(words[2], out float y)) return "mouse X Y";
                    pointer = new Vector2(x, y);
                    return null;
                case "drag":
                    var plan = new Drag
                    {
                        Button = (words.Length > 1 ? Mouse.current.Find(words[1] + "Button") : null) as ButtonControl
                    };
                    if (plan.Button == null || (words.Length != 6 && words.Length != 7)
                        || !Number(words[2], out float x1) || !Number(words[3], out float y1)
                        || !Number(words[4], out float x2) || !Number(words[5], out float y2)
                        || (words.Length == 7 && !Number(words[6], out plan.Seconds)))
                        return "drag left|right|middle X1 Y1 X2 Y2 [SECONDS]";
                    plan.From = new Vector2(x1, y1);
                    plan.To = new Vector2(x2, y2);
                    drag = plan;
                    return null;
                case "scroll":
                    if (words.Length != 2 || !Number(words[1], out float dy)) return "scroll DY";
                    scrolled += dy;
                    return null;
                case "touch":
                case "release":
                    return TypedTouch.Do(words);
                default:
                    return Usage;
            }
        }

        private static bool Number(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>The line after its first words, trimmed.</summary>
        private static string Rest(string line, int words)
        {
            string[] parts = line.Split(' ', words + 1, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > words ? parts[words].Trim() : "";
        }

        /// <summary>A press of a button for a frame, or held for the seconds, as `key` asks.</summary>
        internal static void Press(ButtonControl button, float seconds) => asked.Add((button, seconds, null));

        /// <summary>The frame's input update, before the scripts run: buttons, pointer, delta and scroll.</summary>
        internal static void NextFrame()
        {
            double now = Time.unscaled;
            for (int i = 0; i < asked.Count;)
            {
                (ButtonControl button, float seconds, string click) = asked[i];
                bool holding = held.TryGetValue(button, out double until) && now <= until;
                // A button still down from a press that has ended is let up for a frame first, so the new press counts.
                if (button.isPressed && !holding)
                {
                    i++;
                    continue;
                }
                held[button] = Math.Max(holding ? until : now, now + Math.Max(0f, seconds));
                // The click lands in the OnGUI pass of the frame its press starts in.
                if (click != null) GuiHost.Clicking = click;
                asked.RemoveAt(i);
            }
            if (drag != null) MoveDrag(now);
            TypedTouch.NextFrame();

            foreach (ButtonControl button in Buttons())
            {
                button.Set(held.TryGetValue(button, out double until) && now <= until);
            }
            Mouse mouse = Mouse.current;
            Vector2 at = new Vector2(pointer.x, Screen.height - pointer.y);
            mouse.delta.value = at - lastAt;
            lastAt = at;
            // A locked cursor stays in the middle of the screen; only the delta moves.
            mouse.position.value = Cursor.lockState == CursorLockMode.Locked ? new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) : at;
            mouse.scroll.value = new Vector2(0f, scrolled);
            scrolled = 0f;
        }

        /// <summary>The keyboard's keys, the mouse's buttons and the XR controllers' buttons.</summary>
        private static IEnumerable<ButtonControl> Buttons()
        {
            foreach (InputDevice device in new InputDevice[] { Keyboard.current, Mouse.current, XRController.leftHand, XRController.rightHand })
            {
                if (device == null) continue;
                foreach (InputControl control in device.Controls)
                {
                    if (control is ButtonControl button) yield return button;
                }
            }
        }

        private static void MoveDrag(double now)
        {
            switch (drag.Stage)
            {
                case 0:
                    pointer = drag.From;
                    drag.Stage = 1;
                    break;
                case 1:
                    held[drag.Button] = double.MaxValue;
                    drag.Start = now;
                    drag.Stage = 2;
                    break;
                case 2:
                    float t = drag.Seconds > 0f ? (float)((now - drag.Start) / drag.Seconds) : 1f;
                    pointer = drag.From + (drag.To - drag.From) * Mathf.Clamp01(t);
                    if (t >= 1f) drag.Stage = 3;
                    break;
                default:
                    held.Remove(drag.Button);
                    drag = null;
                    break;
            }
        }

        /// <summary>Nothing held, asked or down; the pointer in the middle of the screen.</summary>
        internal static void Reset()
        {
            TypedXr.Reset();
            held.Clear();
            asked.Clear();
            drag = null;
            scrolled = 0f;
            TypedTouch.Reset();
            foreach (ButtonControl button in Buttons())
            {
                button.value = button.previous = 0f;
            }
            pointer = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            lastAt = new Vector2(pointer.x, Screen.height - pointer.y);
            Mouse.current.position.value = lastAt;
            Mouse.current.delta.value = Mouse.current.scroll.value = Vector2.zero;
        }
    }
}
