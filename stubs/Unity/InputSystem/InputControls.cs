// Stand-in for the Input System controls: each keeps the value last fed to it; nothing feeds them yet.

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
    }

    public class ButtonControl : AxisControl
    {
        internal ButtonControl(string name) : base(name)
        {
        }

        public bool isPressed => value >= 0.5f;

        // Set by whatever feeds the device, for the frame the press happened in.
        public bool wasPressedThisFrame { get; internal set; }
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
