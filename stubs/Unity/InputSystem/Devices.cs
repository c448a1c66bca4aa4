// Stand-in for the Input System devices: a keyboard and a mouse, fed each frame by TypedInput, and with -mobile a touchscreen fed by TypedTouch; no gamepad.
using System;
using System.Reflection;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        private InputControl[] controls;

        internal InputDevice(string name) : base(name)
        {
        }

        /// <summary>The device's controls: its public properties that are controls.</summary>
        internal InputControl[] Controls => controls ??= Array.ConvertAll(
            Array.FindAll(GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance),
                p => typeof(InputControl).IsAssignableFrom(p.PropertyType)),
            p => (InputControl)p.GetValue(this));

        /// <summary>The control with this name ("w", "leftCtrl", "leftButton"), any case; null if none.</summary>
        internal InputControl Find(string name)
        {
            return Array.Find(Controls, c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Unlike Unity's Keyboard, which has a control for every key, this stub has only the keys
    /// listed below, so Find gives null for any other key name.
    /// </summary>
    public class Keyboard : InputDevice
    {
        internal Keyboard() : base("Keyboard")
        {
        }

        /// <summary>
        /// A keyboard is here from the start in this stub, whereas Unity's Keyboard.current is null
        /// until a keyboard is added.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();

        // Every key src names, directly or in a "<Keyboard>/..." binding path.
        public KeyControl aKey { get; } = new KeyControl("a");
        public KeyControl cKey { get; } = new KeyControl("c");
        public KeyControl dKey { get; } = new KeyControl("d");
        public KeyControl eKey { get; } = new KeyControl("e");
        public KeyControl gKey { get; } = new KeyControl("g");
        public KeyControl mKey { get; } = new KeyControl("m");
        public KeyControl nKey { get; } = new KeyControl("n");
        public KeyControl qKey { get; } = new KeyControl("q");
        public KeyControl rKey { get; } = new KeyControl("r");
        public KeyControl sKey { get; } = new KeyControl("s");
        public KeyControl tKey { get; } = new KeyControl("t");
        public KeyControl wKey { get; } = new KeyControl("w");
        public KeyControl xKey { get; } = new KeyControl("x");
        public KeyControl yKey { get; } = new KeyControl("y");
        public KeyControl zKey { get; } = new KeyControl("z");
        public KeyControl f5Key { get; } = new KeyControl("f5");
        public KeyControl tabKey { get; } = new KeyControl("tab");
        public KeyControl spaceKey { get; } = new KeyControl("space");
        public KeyControl escapeKey { get; } = new KeyControl("escape");
        public KeyControl deleteKey { get; } = new KeyControl("delete");
        public KeyControl backspaceKey { get; } = new KeyControl("backspace");
        public KeyControl homeKey { get; } = new KeyControl("home");
        public KeyControl pageUpKey { get; } = new KeyControl("pageUp");
        public KeyControl pageDownKey { get; } = new KeyControl("pageDown");
        public KeyControl leftArrowKey { get; } = new KeyControl("leftArrow");
        public KeyControl rightArrowKey { get; } = new KeyControl("rightArrow");
        public KeyControl upArrowKey { get; } = new KeyControl("upArrow");
        public KeyControl downArrowKey { get; } = new KeyControl("downArrow");
        public KeyControl leftShiftKey { get; } = new KeyControl("leftShift");
        public KeyControl rightShiftKey { get; } = new KeyControl("rightShift");
        public KeyControl leftCtrlKey { get; } = new KeyControl("leftCtrl");
        public KeyControl rightCtrlKey { get; } = new KeyControl("rightCtrl");
    }

    public class Mouse : InputDevice
    {
        internal Mouse() : base("Mouse")
        {
        }

        public static Mouse current { get; internal set; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control("position");
        public Vector2Control delta { get; } = new Vector2Control("delta");
        public Vector2Control scroll { get; } = new Vector2Control("scroll");
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton");
    }

    /// <summary>
    /// This gamepad declares no controls at all, unlike Unity's, which has sticks, triggers and
    /// buttons.
    /// </summary>
    public class Gamepad : InputDevice
    {
        internal Gamepad() : base("Gamepad")
        {
        }

        public static Gamepad current { get; internal set; }
    }

    /// <summary>
    /// Only the touches array is given here; Unity's Touchscreen also has primaryTouch.
    /// </summary>
    public class Touchscreen : InputDevice
    {
        internal Touchscreen(int touchCount) : base("Touchscreen")
        {
            var list = new TouchControl[touchCount];
            for (int i = 0; i < touchCount; i++) list[i] = new TouchControl("touch" + i);
            touches = new ReadOnlyArray<TouchControl>(list);
        }

        public static Touchscreen current => Application.isMobilePlatform ? TypedTouch.Device : null;

        public ReadOnlyArray<TouchControl> touches { get; }
    }
}
