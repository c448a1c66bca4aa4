// Stand-in for the Input System's XR devices: a headset and two controllers, there while TypedXr says the headset is worn.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.XR
{
    public class XRHMD : InputDevice
    {
        internal XRHMD() : base("XRHMD")
        {
        }

        // The worn headset; null without one.
        internal static XRHMD current { get; set; }

        public Vector3Control devicePosition { get; } = new Vector3Control("devicePosition");
        public QuaternionControl deviceRotation { get; } = new QuaternionControl("deviceRotation");
    }

    public class XRController : InputDevice
    {
        internal XRController(string name) : base(name)
        {
        }

        public static XRController leftHand { get; internal set; }
        public static XRController rightHand { get; internal set; }

        // One button each for the trigger and the grip: fully pulled or let go.
        public ButtonControl trigger { get; } = new ButtonControl("trigger");
        public ButtonControl grip { get; } = new ButtonControl("grip");
        public ButtonControl primaryButton { get; } = new ButtonControl("primaryButton");
        public ButtonControl secondaryButton { get; } = new ButtonControl("secondaryButton");
        public ButtonControl menuButton { get; } = new ButtonControl("menuButton");
        public Vector2Control primary2DAxis { get; } = new Vector2Control("primary2DAxis");
        public Vector3Control devicePosition { get; } = new Vector3Control("devicePosition");
        public QuaternionControl deviceRotation { get; } = new QuaternionControl("deviceRotation");

        /// <summary>
        /// The control a path names: "&lt;XRController&gt;{LeftHand}/{TriggerButton}",
        /// "&lt;XRController&gt;{RightHand}/deviceRotation", "&lt;XRHMD&gt;/devicePosition"; null when
        /// the device is absent or has no such control.
        /// </summary>
        internal static InputControl Control(string path)
        {
            string[] parts = path.Split('/');
            InputDevice device = parts[0] switch
            {
                "<XRController>{LeftHand}" => leftHand,
                "<XRController>{RightHand}" => rightHand,
                "<XRHMD>" => XRHMD.current,
                _ => null
            };
            if (device == null || parts.Length < 2) return null;
            // A usage in braces stands for the control that carries it.
            return device.Find(parts[1] switch
            {
                "{Trigger}" or "{TriggerButton}" => "trigger",
                "{GripButton}" => "grip",
                "{PrimaryButton}" => "primaryButton",
                "{SecondaryButton}" => "secondaryButton",
                "{MenuButton}" => "menuButton",
                "{Primary2DAxis}" => "primary2DAxis",
                _ => parts[1]
            });
        }

        /// <summary>A button's value this frame (or the last), or a stick's "/x" or "/y"; 0 for anything else.</summary>
        internal static float Read(string path, bool lastFrame)
        {
            switch (Control(path))
            {
                case AxisControl axis:
                    return lastFrame ? axis.previous : axis.value;
                case Vector2Control stick:
                    return path.EndsWith("/x") ? stick.value.x : path.EndsWith("/y") ? stick.value.y : 0f;
                default:
                    return 0f;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class Vector3Control : InputControl<Vector3>
    {
        internal Vector3Control(string name) : base(name)
        {
        }
    }

    public class QuaternionControl : InputControl<Quaternion>
    {
        internal QuaternionControl(string name) : base(name)
        {
        }
    }
}
