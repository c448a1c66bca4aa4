using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// A wheel that finds the ground with a ray down from its hub: a spring holds the car up, and the tyre grips
    /// sideways, drives and brakes, all within its friction of the load on it.
    /// </summary>
    public class RaycastWheel : MonoBehaviour
    {
        const float Cell = 0.25f;
        /// <summary>Tyre friction: the most force for each newton of load.</summary>
        const float Grip = 1.1f;
        /// <summary>Of the grip: the brakes' most, and what rolling takes.</summary>
        const float BrakeShare = 0.9f, Rolling = 0.015f;
        /// <summary>Fraction of the sideways slide the tyre takes out in a step, for its share of the car.</summary>
        const float SideStiffness = 0.5f;
        /// <summary>The ground the ray meets: not cars, and not the builder's blocks nor what ignores rays.</summary>
        const int Ground = ~(260 | VehicleBody.LayerMask);

        public bool Grounded { get; private set; }
        /// <summary>The kind of ground under the wheel, from the SurfaceTag on what it meets; concrete where none says.</summary>
        public SurfaceType Surface { get; private set; }
        /// <summary>How far the spring (or the tyre, on a wheel with none) is pushed in, in metres.</summary>
        internal float Compression { get; private set; }

        VehicleBody car;
        bool steers, rear;
        Vector3 hub;
        Quaternion built;
        float radius, droop, stiffness, damping;
        float angle, spin;

        /// <summary>Hung from its block's place; weight is the car's weight shared over its wheels, in newtons.</summary>
        internal void Mount(VehicleBody car, WheelMount mount, BlockData block, float weight)
        {
            this.car = car;
            steers = mount.Steers;
            hub = block.Center;
            built = block.Rotation;
            rear = hub.z < car.Body.centerOfMass.z;
            radius = block.RotatedSize.y * Cell * 0.5f;
            // A spring lets the wheel drop further and sits softer under the weight than the tyre alone.
            droop = mount.Suspended ? 0.14f : 0.05f;
            stiffness = weight / (mount.Suspended ? 0.06f : 0.02f);
            // Half of critical damping for the weight it carries.
            damping = Mathf.Sqrt(stiffness * weight / -Physics.gravity.y);
        }

        /// <summary>
        /// One physics step: drive is this wheel's pull in newtons, brake 0..1, steer the front wheels' angle in
        /// degrees (wheels behind the centre of mass turn the other way, and hold on the handbrake).
        /// </summary>
        internal void Step(float dt, float drive, float brake, float steer)
        {
            Transform body = car.transform;
            Rigidbody rb = car.Body;
            float reach = radius + droop;
            float was = Compression;
            Grounded = Physics.Raycast(body.TransformPoint(hub), -body.up, out RaycastHit hit, reach, Ground, QueryTriggerInteraction.Ignore);
            Compression = Grounded ? reach - hit.distance : 0f;
            SurfaceTag tag = Grounded ? hit.collider.GetComponent<SurfaceTag>() : null;
            Surface = tag ? tag.Type : SurfaceType.Concrete;
            angle = steers ? (rear ? -steer : steer) : 0f;

            if (Grounded)
            {
                float load = Mathf.Max(0f, stiffness * Compression + damping * (Compression - was) / dt);
                float grip = Grip * load;
                Quaternion facing = body.rotation * Quaternion.Euler(0f, angle, 0f);
                Vector3 forward = Vector3.ProjectOnPlane(facing * Vector3.forward, hit.normal).normalized;
                Vector3 side = Vector3.ProjectOnPlane(facing * Vector3.right, hit.normal).normalized;
                Vector3 v = rb.GetPointVelocity(hit.point);
                float along = Vector3.Dot(v, forward);
                // The force that would stop this wheel's share of the car within the step.
                float stop = rb.mass / car.Wheels.Count / dt;
                bool held = rear && car.Handbrake;
                float hold = brake > 0f ? brake * BrakeShare : Rolling;
                // A wheel the handbrake holds is locked and slides: it would stop its whole slide, and the grip left after
                // braking is all it has sideways.
                float longitudinal = held ? -along * stop : drive - Mathf.Sign(along) * Mathf.Min(Mathf.Abs(along) * stop, hold * grip);
                // Sideways at the ground the car gives as if lighter, as the push also rolls and turns it: the force that stops
                // this wheel's share of that slide within the step is less.
                Vector3 arm = body.InverseTransformDirection(Vector3.Cross(hit.point - rb.worldCenterOfMass, side));
                Vector3 inertia = rb.inertiaTensor;
                float sideStop = 1f / (1f / rb.mass + arm.x * arm.x / inertia.x + arm.y * arm.y / inertia.y + arm.z * arm.z / inertia.z)
                                 / car.Wheels.Count / dt;
                Vector3 tyre = forward * longitudinal - side * (Vector3.Dot(v, side) * sideStop * SideStiffness);
                if (tyre.magnitude > grip) tyre = tyre.normalized * grip;
                rb.AddForceAtPosition(body.up * load + tyre, hit.point);
                spin = (spin + along / radius * Mathf.Rad2Deg * dt) % 360f;
            }

            transform.localPosition = hub + Vector3.down * Mathf.Max(0f, droop - Compression);
            transform.localRotation = Quaternion.Euler(0f, angle, 0f) * built * Quaternion.Euler(spin, 0f, 0f);
        }
    }
}
