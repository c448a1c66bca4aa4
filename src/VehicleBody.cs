using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>A car built from its design, driven by its Pedal, SteerInput and Handbrake.</summary>
    public class VehicleBody : MonoBehaviour
    {
        /// <summary>The layers car colliders are on.</summary>
        public const int LayerMask = 1 << Layer;
        const int Layer = 9;
        const float Cell = 0.25f;
        /// <summary>Front wheel angle at full lock when standing, in degrees; it narrows with speed.</summary>
        const float MaxSteer = 32f;
        /// <summary>Degrees a second the wheels turn towards the wanted angle.</summary>
        const float SteerRate = 150f;
        /// <summary>Below this forward speed, in m/s, Pedal -1 reverses instead of braking.</summary>
        const float ReverseBelow = 1f;
        /// <summary>The engines' pull is their power over the speed, taken as at least this many m/s.</summary>
        const float PullSpeed = 3f;
        /// <summary>Air drag: newtons at 1 m/s, growing with the square of the speed.</summary>
        const float Drag = 0.8f;

        public Rigidbody Body;
        public Transform Seat;
        /// <summary>The driver's head in the car's space; zero when none is set.</summary>
        public Vector3 HeadLocal;
        public Transform SteeringWheel;
        public Transform ThrottleLever;
        public Transform HandbrakeLever;
        public Dashboard Dash;
        /// <summary>+1 forward; -1 brakes, then reverses once slow.</summary>
        public float Pedal;
        /// <summary>+1 is right.</summary>
        public float SteerInput;
        public bool Handbrake;
        public bool Locked;
        public Action<VehicleBody> ResetOverride;

        readonly List<RaycastWheel> wheels = new List<RaycastWheel>();
        readonly List<RaycastWheel> springs = new List<RaycastWheel>();
        /// <summary>In watts, all engines together.</summary>
        float power;
        float steer;
        VehicleInput input;
        CarProxy proxy;

        public static VehicleBody Spawn(VehicleDesign design, Vector3 position, Quaternion rotation,
                                        Color paint = default, string driverName = null)
        {
            var go = new GameObject("Vehicle") { layer = Layer };
            go.transform.SetPositionAndRotation(position, rotation);
            VehicleBody car = go.AddComponent<VehicleBody>();
            Rigidbody body = car.Body = go.AddComponent<Rigidbody>();

            float mass = 0f;
            Vector3 moment = Vector3.zero;
            foreach (BlockData b in design.blocks)
            {
                float m = BlockCatalog.Mass(b.type, b.size);
                mass += m;
                moment += b.Center * m;
            }
            body.mass = mass;
            body.centerOfMass = moment / mass;

            // Each block is a solid box on the car's axes: its own spin plus its offset from the centre of mass.
            Vector3 inertia = Vector3.zero;
            var looks = new Transform[design.Count];
            for (int i = 0; i < design.Count; i++)
            {
                BlockData b = design.blocks[i];
                float m = BlockCatalog.Mass(b.type, b.size);
                Vector3 s = (Vector3)b.RotatedSize * Cell;
                Vector3 d = b.Center - body.centerOfMass;
                inertia += new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (m / 12f)
                           + new Vector3(d.y * d.y + d.z * d.z, d.x * d.x + d.z * d.z, d.x * d.x + d.y * d.y) * m;
                BoxCollider box = go.AddComponent<BoxCollider>();
                box.center = b.Center;
                box.size = s;
                looks[i] = BlockVisuals.Create(b, go.transform, null, paint == default ? (Color?)null : paint, driverName);
                if (BlockCatalog.IsEngine(b.type)) car.power += EngineSpec.For(b.type).Power;
            }
            body.inertiaTensor = inertia;

            List<WheelMount> mounts = Mounts(design);
            foreach (WheelMount mount in mounts)
            {
                RaycastWheel wheel = looks[mount.BlockIndex].gameObject.AddComponent<RaycastWheel>();
                wheel.Mount(car, mount, design.blocks[mount.BlockIndex], mass * -Physics.gravity.y / mounts.Count);
                car.wheels.Add(wheel);
                if (mount.Suspended) car.springs.Add(wheel);
            }

            int seat = design.SeatIndex();
            Vector3 seatTop = body.centerOfMass;
            if (seat >= 0)
            {
                car.Seat = looks[seat];
                seatTop = design.blocks[seat].Center + Vector3.up * (design.blocks[seat].RotatedSize.y * Cell * 0.5f);
            }
            car.HeadLocal = seatTop + new Vector3(0f, 0.3f, 0f);
            // The cockpit hangs off the car itself: its +z ahead and +y up, as the levers' hinges need. The wheel's
            // axis runs away from the driver, down into the dash.
            car.SteeringWheel = Part("Steering wheel", go.transform, seatTop + new Vector3(0f, 0f, 0.4f));
            car.ThrottleLever = Part("Throttle lever", go.transform, seatTop + new Vector3(0.35f, -0.3f, 0.1f));
            car.HandbrakeLever = Part("Handbrake lever", go.transform, seatTop + new Vector3(-0.35f, -0.3f, 0f));
            Transform dash = Part("Dashboard", go.transform, seatTop + new Vector3(0f, 0.05f, 0.6f));
            car.Dash = dash.gameObject.AddComponent<Dashboard>();
            dash.gameObject.SetActive(false);
            car.PoseCockpit();
            return car;
        }

        static Transform Part(string name, Transform car, Vector3 position)
        {
            Transform part = new GameObject(name).transform;
            part.SetParent(car, false);
            part.localPosition = position;
            return part;
        }

        static bool IsWheel(BlockType type) => type == BlockType.RoadWheel || type == BlockType.OffroadWheel;

        static bool IsJoint(BlockType type) =>
            type == BlockType.Suspension || type == BlockType.SteeringHinge || type == BlockType.WideSteeringHinge;

        /// <summary>
        /// Each wheel's way to the body: the nearest block that is neither wheel nor joint, through touching hinges
        /// and springs. The chain runs from the wheel to that block.
        /// </summary>
        static List<WheelMount> Mounts(VehicleDesign design)
        {
            var mounts = new List<WheelMount>();
            for (int i = 0; i < design.Count; i++)
            {
                if (!IsWheel(design.blocks[i].type)) continue;
                var from = new Dictionary<int, int> { [i] = -1 };
                var open = new Queue<int>();
                open.Enqueue(i);
                int body = -1;
                while (open.Count > 0 && body < 0)
                {
                    int at = open.Dequeue();
                    for (int j = 0; j < design.Count && body < 0; j++)
                    {
                        BlockType type = design.blocks[j].type;
                        if (from.ContainsKey(j) || IsWheel(type) || !VehicleDesign.Touching(design.blocks[at], design.blocks[j])) continue;
                        from[j] = at;
                        if (IsJoint(type)) open.Enqueue(j);
                        else body = j;
                    }
                }
                if (body < 0) continue;
                var mount = new WheelMount { BlockIndex = i, Attached = true, Chain = new List<int>() };
                for (int k = body; k >= 0; k = from[k]) mount.Chain.Insert(0, k);
                foreach (int k in mount.Chain)
                {
                    BlockType type = design.blocks[k].type;
                    mount.Steers |= type == BlockType.SteeringHinge || type == BlockType.WideSteeringHinge;
                    mount.Suspended |= type == BlockType.Suspension;
                }
                mounts.Add(mount);
            }
            return mounts;
        }

        /// <summary>Cars pass through each other while off.</summary>
        public static void SetCarCollisions(bool on)
        {
            Physics.IgnoreLayerCollision(Layer, Layer, !on);
        }

        /// <summary>In the design's order.</summary>
        public List<RaycastWheel> Wheels => wheels;
        public int GroundedWheels => wheels.FindAll(w => w.Grounded).Count;
        public int SpringCount => springs.Count;
        /// <summary>Signed: negative when reversing.</summary>
        public float SpeedKmh => Vector3.Dot(Body.linearVelocity, transform.forward) * 3.6f;

        /// <summary>How far the i-th sprung wheel's spring is pushed in, in metres.</summary>
        public float SpringCompression(int i)
        {
            return springs[i].Compression;
        }

        /// <summary>Drives from that input, read every frame; null lets go and leaves the controls to whoever sets them.</summary>
        public void UsePlayerInput(VehicleInput input)
        {
            if (this.input != null && this.input != input) this.input.Disable();
            this.input = input;
            input?.Enable();
        }

        public void ResetUpright()
        {
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.ProjectOnPlane(transform.up, Vector3.up);
            PlaceOn(transform.position + Vector3.up, forward);
        }

        /// <summary>The car at that point, facing along the tangent, standing still.</summary>
        public void PlaceOn(Vector3 position, Vector3 tangent)
        {
            transform.SetPositionAndRotation(position, Quaternion.LookRotation(tangent, Vector3.up));
            Body.linearVelocity = Vector3.zero;
            Body.angularVelocity = Vector3.zero;
        }

        /// <summary>The car shows received poses from now on instead of driving itself.</summary>
        public CarProxy MakeProxy()
        {
            Body.isKinematic = true;
            proxy = gameObject.AddComponent<CarProxy>();
            return proxy;
        }

        void Update()
        {
            if (input != null)
            {
                Pedal = input.Pedal;
                SteerInput = input.Steer;
                Handbrake = input.Handbrake;
                if (input.ResetPressed)
                {
                    if (ResetOverride != null) ResetOverride(this);
                    else ResetUpright();
                }
            }
            PoseCockpit();
        }

        /// <summary>The wheel turned 120 degrees a side at full lock, the throttle tipped 28 degrees, the handbrake
        /// lever from 62 degrees down to 22 when pulled, as VrCockpit reads them.</summary>
        void PoseCockpit()
        {
            SteeringWheel.localRotation = Quaternion.Euler(25f, 0f, 0f) * Quaternion.Euler(0f, 0f, -120f * SteerInput);
            ThrottleLever.localRotation = Quaternion.Euler(28f * Pedal, 0f, 0f);
            HandbrakeLever.localRotation = Quaternion.Euler(Handbrake ? 22f : 62f, 0f, 0f);
        }

        void FixedUpdate()
        {
            if (proxy) return;
            if (Body.isKinematic != Locked)
            {
                Body.isKinematic = Locked;
                Body.linearVelocity = Vector3.zero;
                Body.angularVelocity = Vector3.zero;
            }
            if (Locked) return;

            float dt = Time.fixedDeltaTime;
            float speed = SpeedKmh / 3.6f;
            float wanted = Mathf.Clamp(SteerInput, -1f, 1f) * MaxSteer * Mathf.Lerp(1f, 0.3f, Mathf.Abs(speed) / 35f);
            steer = Mathf.MoveTowards(steer, wanted, SteerRate * dt);
            float pedal = Mathf.Clamp(Pedal, -1f, 1f);
            bool braking = pedal < 0f && speed > ReverseBelow;
            // Reversing pulls at half power.
            float drive = braking ? 0f : pedal * power * (pedal < 0f ? 0.5f : 1f) / Mathf.Max(Mathf.Abs(speed), PullSpeed);
            foreach (RaycastWheel wheel in wheels)
                wheel.Step(dt, drive / wheels.Count, braking ? -pedal : 0f, steer);
            Body.AddForce(-Body.linearVelocity * Body.linearVelocity.magnitude * Drag);
        }
    }
}
