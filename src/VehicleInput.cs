/*
 * Merges keyboard and gamepad actions, XR controller actions, a touch UI and a physical-controls
 * feed into one Pedal, Steer and Handbrake reading. The nine actions are read live whenever a
 * property is evaluated. Touch and physical values are pushed in through SetTouch and SetPhysical
 * and keep counting until ClearTouch or ClearPhysical. Axis sources are summed and then clamped to
 * −1..1, so a full keyboard throttle plus a touch pedal of 0.5 gives 1.5, reported as 1.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace BlockRacers
{
    // Drive input: one Pedal axis (−1 reverse, +1 forward) plus Steer.
    public class VehicleInput
    {
        private readonly InputAction throttle;
        private readonly InputAction brake;
        private readonly InputAction steer;
        private readonly InputAction handbrake;
        private readonly InputAction reset;

        /// <summary>
        /// These are read only while VrButtons is true; the XR reset binding sits on reset instead
        /// and is not gated.
        /// </summary>
        private readonly InputAction xrThrottle;
        private readonly InputAction xrBrake;
        private readonly InputAction xrSteer;
        private readonly InputAction xrHandbrake;

        // Set while the UI drives input. Otherwise the UI contributes nothing
        // and never overrides a key press.
        private bool touchInUse;
        private float touchPedal;
        private float touchSteer;
        private bool touchHandbrake;
        private bool touchResetLatch;

        /// <summary>
        /// Same pattern as the touch fields: these values count only while physicalInUse is set.
        /// </summary>
        private bool physicalInUse;
        private float physicalPedal;
        private float physicalSteer;
        private bool physicalHandbrake;

        /// <summary>
        /// Gates only the XR throttle, brake, steer and handbrake reads.
        /// </summary>
        public bool VrButtons = true;

        /// <summary>
        /// Actions are created disabled, so Enable must run before any property reports bound
        /// input.
        /// </summary>
        public VehicleInput()
        {
            throttle = new InputAction("Throttle", binding: "<Keyboard>/w");
            throttle.AddBinding("<Keyboard>/upArrow");
            throttle.AddBinding("<Gamepad>/rightTrigger");

            brake = new InputAction("Brake", binding: "<Keyboard>/s");
            brake.AddBinding("<Keyboard>/downArrow");
            brake.AddBinding("<Gamepad>/leftTrigger");

            steer = new InputAction("Steer");
            // Each composite turns a key pair into −1 and +1; the arrow pair is a second,
            // independent composite on the same action.
            steer.AddCompositeBinding("1DAxis")
                .With("Negative", "<Keyboard>/a")
                .With("Positive", "<Keyboard>/d");
            steer.AddCompositeBinding("1DAxis")
                .With("Negative", "<Keyboard>/leftArrow")
                .With("Positive", "<Keyboard>/rightArrow");
            steer.AddBinding("<Gamepad>/leftStick/x");

            handbrake = new InputAction("Handbrake", InputActionType.Button, "<Keyboard>/space");
            handbrake.AddBinding("<Gamepad>/buttonSouth");

            reset = new InputAction("Reset", InputActionType.Button, "<Keyboard>/r");
            reset.AddBinding("<Gamepad>/buttonNorth");
            reset.AddBinding("<XRController>{RightHand}/{SecondaryButton}");

            xrThrottle = new InputAction("VR throttle", binding: "<XRController>{RightHand}/{Trigger}");
            xrBrake = new InputAction("VR brake", binding: "<XRController>{LeftHand}/{Trigger}");
            xrSteer = new InputAction("VR steer", binding: "<XRController>{LeftHand}/{Primary2DAxis}/x");
            xrHandbrake = new InputAction("VR handbrake", InputActionType.Button,
                "<XRController>{RightHand}/{PrimaryButton}");
        }

        public void Enable()
        {
            throttle.Enable(); brake.Enable(); steer.Enable(); handbrake.Enable(); reset.Enable();
            xrThrottle.Enable(); xrBrake.Enable(); xrSteer.Enable(); xrHandbrake.Enable();
        }

        public void Disable()
        {
            throttle.Disable(); brake.Disable(); steer.Disable(); handbrake.Disable(); reset.Disable();
            xrThrottle.Disable(); xrBrake.Disable(); xrSteer.Disable(); xrHandbrake.Disable();
        }

        public void SetTouch(float pedal, float steer, bool handbrake, bool reset)
        {
            touchInUse = true;
            touchPedal = Mathf.Clamp(pedal, -1f, 1f);
            touchSteer = Mathf.Clamp(steer, -1f, 1f);
            touchHandbrake = handbrake;
            // Reset only ever sets the latch, so a press survives until ResetPressed reads it or
            // ClearTouch runs.
            if (reset) touchResetLatch = true;
        }

        public void ClearTouch()
        {
            touchInUse = false;
            touchPedal = touchSteer = 0f;
            touchHandbrake = touchResetLatch = false;
        }

        public void SetPhysical(float pedal, float steer, bool handbrake)
        {
            physicalInUse = true;
            physicalPedal = Mathf.Clamp(pedal, -1f, 1f);
            physicalSteer = Mathf.Clamp(steer, -1f, 1f);
            physicalHandbrake = handbrake;
        }

        public void ClearPhysical()
        {
            physicalInUse = false;
            physicalPedal = physicalSteer = 0f;
            physicalHandbrake = false;
        }

        /// <summary>
        /// Right trigger minus left trigger, so readings of 0.8 and 0.3 give 0.5.
        /// </summary>
        private float XrPedal => VrButtons
            ? Mathf.Clamp01(xrThrottle.ReadValue<float>()) - Mathf.Clamp01(xrBrake.ReadValue<float>())
            : 0f;

        /// <summary>
        /// Throttle and brake both held fully cancel to 0 before the other sources are added.
        /// </summary>
        public float Pedal => Mathf.Clamp(
            Mathf.Clamp01(throttle.ReadValue<float>()) - Mathf.Clamp01(brake.ReadValue<float>())
            + XrPedal
            + (touchInUse ? touchPedal : 0f) + (physicalInUse ? physicalPedal : 0f),
            -1f, 1f);

        /// <summary>
        /// Touch and physical steer were already clamped when set, so only the action reads are
        /// clamped here.
        /// </summary>
        public float Steer => Mathf.Clamp(
            Mathf.Clamp(steer.ReadValue<float>(), -1f, 1f)
            + (VrButtons ? Mathf.Clamp(xrSteer.ReadValue<float>(), -1f, 1f) : 0f)
            + (touchInUse ? touchSteer : 0f) + (physicalInUse ? physicalSteer : 0f),
            -1f, 1f);

        /// <summary>
        /// Any single source holding the handbrake is enough.
        /// </summary>
        public bool Handbrake =>
            (touchInUse && touchHandbrake) || (physicalInUse && physicalHandbrake)
            || handbrake.IsPressed() || (VrButtons && xrHandbrake.IsPressed());

        // Touch reset is consumed on read so it's a one-shot.
        public bool ResetPressed
        {
            get
            {
                // The touch latch wins and is cleared, so a second read in the same frame falls
                // through to the action.
                if (touchResetLatch) { touchResetLatch = false; return true; }
                return reset.WasPressedThisFrame();
            }
        }
    }
}
