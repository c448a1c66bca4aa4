using UnityEngine;
using UnityEngine.InputSystem;

namespace BlockRacers
{
    /// <summary>
    /// Driving in VR with the car's own controls instead of two trigger
    /// buttons: a grip closed near the wheel turns it - the hand's angle sweep
    /// around the wheel's own axis, averaged over the hands that hold it -
    /// while a grip closed near either lever takes the lever.  The lever
    /// follows that hand's angle around its hinge, and each one snaps back to
    /// shut when the hand lets go; a lever already held by one hand can't be
    /// taken by the other.  Turned off, both triggers drive the car the way
    /// they always have.
    /// </summary>
    public class VrCockpit : MonoBehaviour
    {
        enum Grab { None, Wheel, Throttle, Handbrake }

        class Hand
        {
            public Transform T;
            public InputAction Grip;
            public Grab Holding;
            public Vector3 PrevDirection;
            public UnityEngine.XR.XRNode Node;
        }

        /// <summary>
        /// Stored in PlayerPrefs; when the key is absent, the setting reads as off.
        /// </summary>
        const string PrefKey = "BlockRacers.VrPhysicalControls";
        /// <summary>
        /// Degrees of hand sweep per unit of steer: a 60-degree sweep moves steer by 0.5, and 120
        /// goes from centre to either lock.
        /// </summary>
        const float WheelTurn = 120f;
        /// <summary>
        /// Grab zone around the wheel, in world units: within 0.10 along its axis and 0.24 out from
        /// it.
        /// </summary>
        const float WheelReach = 0.24f;
        const float WheelDepth = 0.10f;
        /// <summary>
        /// How close to a lever's tip a hand must be when the grip closes.
        /// </summary>
        const float LeverReach = 0.12f;
        /// <summary>
        /// Return rates per second once let go: full lock recentres in about 0.29 seconds, full
        /// throttle in about 0.17.
        /// </summary>
        const float WheelCenterSpeed = 3.5f;
        const float ThrottleCenterSpeed = 6f;
        // How far the handbrake lever must be pulled before the brake is on.
        const float HandbrakeOn = 0.55f;

        public static bool Physical
        {
            get => PlayerPrefs.GetInt(PrefKey, 0) == 1;
            // Saved at once so the choice survives quitting.
            set { PlayerPrefs.SetInt(PrefKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        VehicleBody car;
        VehicleInput input;
        readonly Hand[] hands = new Hand[2];
        float steer, pedal;
        bool handbrake;

        public static VrCockpit Create(
            VehicleBody car, VehicleInput input, Transform left, Transform right)
        {
            var cockpit = new GameObject("VR cockpit").AddComponent<VrCockpit>();
            cockpit.car = car;
            cockpit.input = input;
            cockpit.hands[0] = MakeHand(left, "<XRController>{LeftHand}/{GripButton}",
                UnityEngine.XR.XRNode.LeftHand);
            cockpit.hands[1] = MakeHand(right, "<XRController>{RightHand}/{GripButton}",
                UnityEngine.XR.XRNode.RightHand);
            return cockpit;
        }

        static Hand MakeHand(Transform t, string binding, UnityEngine.XR.XRNode node)
        {
            // Not all controllers expose a grip button by this path; the
            // action simply never fires for those instead of failing.
            var grip = new InputAction("Grip", InputActionType.Button, binding);
            // Enabled here and disposed in OnDestroy; each hand owns its action.
            grip.Enable();
            return new Hand { T = t, Grip = grip, Node = node };
        }

        void OnDestroy()
        {
            foreach (var hand in hands) hand?.Grip?.Dispose();
            if (input != null)
            {
                // Hands the car back to the trigger buttons.
                input.ClearPhysical();
                input.VrButtons = true;
            }
        }

        void Update()
        {
            if (!car || input == null)
            {
                // Removes itself once the car or its input is gone; OnDestroy then restores the
                // buttons if the input is still there.
                Destroy(gameObject);
                return;
            }

            // Needs both the saved setting and a wheel on this car; without either, the triggers
            // drive.
            var physical = Physical && car.SteeringWheel;
            input.VrButtons = !physical;
            if (!physical)
            {
                // Dropped and zeroed so switching back on never starts mid-turn or with a lever
                // held.
                foreach (var hand in hands) hand.Holding = Grab.None;
                steer = pedal = 0f;
                handbrake = false;
                input.ClearPhysical();
                return;
            }

            var dt = Time.deltaTime;
            var wheel = car.SteeringWheel;

            foreach (var hand in hands)
            {
                if (!hand.T) continue;
                var gripping = hand.Grip.IsPressed();
                // A grip grabs only on the frame it closes, so a grip closed in empty air grabs
                // nothing until it closes again near a control.  Releasing always lets go.
                if (!gripping) hand.Holding = Grab.None;
                else if (hand.Holding == Grab.None && hand.Grip.WasPressedThisFrame())
                {
                    hand.Holding = Nearest(hand);
                    if (hand.Holding == Grab.Wheel)
                        hand.PrevDirection = WheelDirection(hand.T.position);
                    if (hand.Holding != Grab.None) Buzz(hand);
                }
            }

            // Sum the sweep of every hand holding the wheel and average it,
            // so both hands at the rim turn it the way two hands on a real
            // wheel do, and one hand alone still turns it on its own.
            var sweep = 0f;
            var holders = 0;
            foreach (var hand in hands)
            {
                if (hand.Holding != Grab.Wheel || !hand.T) continue;
                var direction = WheelDirection(hand.T.position);
                // A hand on the wheel's axis gives no direction to measure, so that frame is
                // skipped, but its direction is still stored.
                if (direction.sqrMagnitude > 1e-6f && hand.PrevDirection.sqrMagnitude > 1e-6f)
                {
                    sweep += Vector3.SignedAngle(hand.PrevDirection, direction, car.transform.InverseTransformDirection(wheel.forward));
                    holders++;
                }
                hand.PrevDirection = direction;
            }
            if (holders > 0)
                steer = Mathf.Clamp(steer - sweep / holders / WheelTurn, -1f, 1f);
            else
                steer = Mathf.MoveTowards(steer, 0f, WheelCenterSpeed * dt);

            // Read each lever's angle off the hand that holds it, the same
            // way the grip above already decided which lever it closed on.
            var throttleHeld = false;
            var handbrakeHeld = false;
            foreach (var hand in hands)
            {
                if (!hand.T) continue;
                if (hand.Holding == Grab.Throttle && car.ThrottleLever)
                {
                    throttleHeld = true;
                    // 28 degrees either side of the hinge is full travel, so 14 degrees gives 0.5.
                    pedal = Mathf.Clamp(LeverAngle(car.ThrottleLever, hand.T.position)
                                        / 28f, -1f, 1f);
                }
                else if (hand.Holding == Grab.Handbrake && car.HandbrakeLever)
                {
                    handbrakeHeld = true;
                    // The lever reads 62 degrees at rest and 22 degrees at
                    // full pull.
                    var pull = Mathf.InverseLerp(62f, 22f,
                        LeverAngle(car.HandbrakeLever, hand.T.position));
                    handbrake = pull > HandbrakeOn;
                }
            }

            if (!throttleHeld) pedal = Mathf.MoveTowards(pedal, 0f, ThrottleCenterSpeed * dt);
            // Unlike the wheel and the throttle, the handbrake drops at once when let go.
            if (!handbrakeHeld) handbrake = false;

            input.SetPhysical(pedal, steer, handbrake);
        }

        // The hand's direction from the wheel's centre, flat in the plane the
        // wheel turns in, in the car's own space so the car turning under a
        // still hand sweeps nothing.
        Vector3 WheelDirection(Vector3 hand)
        {
            var wheel = car.SteeringWheel;
            return car.transform.InverseTransformDirection(Vector3.ProjectOnPlane(hand - wheel.position, wheel.forward));
        }

        // How far the hand has swung around the hinge, in the lever's own
        // forward-and-up plane.  The bracket is the lever's parent, the same
        // transform the lever hinges in.
        static float LeverAngle(Transform lever, Vector3 hand)
        {
            // The lever needs a parent; its local position there is the hinge point.
            var local = lever.parent.InverseTransformPoint(hand) - lever.localPosition;
            // Flooring y keeps the result between -90 and 90 degrees; a hand level with or below
            // the hinge reads near ±90, depending on which side it's on.
            return Mathf.Atan2(local.z, Mathf.Max(0.001f, local.y)) * Mathf.Rad2Deg;
        }

        Grab Nearest(Hand hand)
        {
            var at = hand.T.position;
            var best = Grab.None;
            var bestScore = float.MaxValue;

            var wheel = car.SteeringWheel;
            if (wheel)
            {
                var toHand = at - wheel.position;
                var along = Mathf.Abs(Vector3.Dot(toHand, wheel.forward));
                var across = Vector3.ProjectOnPlane(toHand, wheel.forward).magnitude;
                if (along < WheelDepth && across < WheelReach)
                {
                    best = Grab.Wheel;
                    // Scores are distance over reach, so the wheel and the levers compare on their
                    // own scales; a lever replaces the wheel only with a strictly lower score.
                    bestScore = toHand.magnitude / WheelReach;
                }
            }
            // Prefer the lever tip: that's the part you can actually see and grip.
            Consider(car.ThrottleLever, 0.23f, Grab.Throttle, at, hand, ref best, ref bestScore);
            Consider(car.HandbrakeLever, 0.26f, Grab.Handbrake, at, hand, ref best, ref bestScore);
            return best;
        }

        void Consider(Transform lever, float length, Grab kind, Vector3 at, Hand hand,
                      ref Grab best, ref float bestScore)
        {
            if (!lever) return;
            // A lever already taken by the other hand isn't free to take again.
            foreach (var other in hands)
                if (other != hand && other.Holding == kind) return;
            var score = Vector3.Distance(at, lever.TransformPoint(Vector3.up * length));
            if (score > LeverReach) return;
            var normalised = score / LeverReach;
            if (normalised < bestScore) { best = kind; bestScore = normalised; }
        }

        static void Buzz(Hand hand)
        {
            var device = UnityEngine.XR.InputDevices.GetDeviceAtXRNode(hand.Node);
            if (device.isValid)
                device.SendHapticImpulse(0u, 0.25f, 0.06f);
        }
    }
}
