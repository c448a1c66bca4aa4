// Stand-in for the Input System controls: each keeps the value fed to it this frame (buttons also last frame's).

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl(string name)
        {
            this.name = name;
        }

        /// <summary>The control's name as used in binding paths ("w", "leftButton", "press").</summary>
        public string name { get; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name) : base(name)
        {
        }

        // Set by whatever feeds the device; default until then.
        internal TValue value;

        public TValue ReadValue()
        {
            return value;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal AxisControl(string name) : base(name)
        {
        }

        // The value in the frame before this one.
        internal float previous;
    }

    public class ButtonControl : AxisControl
    {
        internal ButtonControl(string name) : base(name)
        {
        }

        public bool isPressed => value >= 0.5f;

        public bool wasPressedThisFrame => isPressed && previous < 0.5f;

        internal bool wasReleasedThisFrame => !isPressed && previous >= 0.5f;

        /// <summary>This frame's state, down or up; the last one becomes the previous.</summary>
        internal void Set(bool down)
        {
            previous = value;
            value = down ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name) : base(name)
        {
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string name) : base(name)
        {
        }
    }

    public class IntegerControl : InputControl<int>
    {
        internal IntegerControl(string name) : base(name)
        {
        }
    }

    public class TouchControl : InputControl
    {
        internal TouchControl(string name) : base(name)
        {
            press = new ButtonControl("press");
            position = new Vector2Control("position");
            touchId = new IntegerControl("touchId");
        }

        public ButtonControl press { get; }
        public Vector2Control position { get; }
        public IntegerControl touchId { get; }
    }
}
