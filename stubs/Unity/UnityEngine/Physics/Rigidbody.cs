// Stand-in for UnityEngine.Rigidbody and its enums: forces and torques gathered between steps, moved by the physics step.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezePosition = 14,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>
        /// Goes straight to the Transform, where Unity's Rigidbody.position is the body's own pose
        /// and can differ from the Transform between steps.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        // Force and torque gathered since the last step, in world space.
        internal Vector3 force, torque;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: this.force += force * mass; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            AddForce(transform.TransformDirection(force), mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: angularVelocity += torque * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: angularVelocity += InverseInertia(torque); break;
                default: angularVelocity += torque; break;
            }
        }

        // The world angular velocity an angular impulse gives, through the tensor on the body's own axes.
        internal Vector3 InverseInertia(Vector3 impulse)
        {
            Quaternion r = rotation;
            Vector3 local = Quaternion.Inverse(r) * impulse;
            Vector3 t = inertiaTensor;
            return r * new Vector3(local.x / t.x, local.y / t.y, local.z / t.z);
        }

        /// <summary>The velocity of the body at a world point: its linear velocity plus the spin about its centre of mass.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            Vector3 r = worldPoint - worldCenterOfMass;
            Vector3 w = angularVelocity;
            return linearVelocity + new Vector3(w.y * r.z - w.z * r.y, w.z * r.x - w.x * r.z, w.x * r.y - w.y * r.x);
        }

        /// <summary>
        /// Sets the pose at once, where Unity's MovePosition takes effect in the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position)
        {
            this.position = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            rotation = rot;
        }

        /// <summary>
        /// Sleep and WakeUp do nothing here, while in Unity they change whether the body is asleep.
        /// </summary>
        public void Sleep()
        {
        }

        public void WakeUp()
        {
        }

        /// <summary>
        /// Resets to zero, where Unity recomputes the centre of mass from the attached colliders.
        /// </summary>
        public void ResetCenterOfMass()
        {
            centerOfMass = Vector3.zero;
        }

        /// <summary>
        /// Resets to one on each axis, where Unity recomputes the tensor from the colliders and
        /// mass.
        /// </summary>
        public void ResetInertiaTensor()
        {
            inertiaTensor = Vector3.one;
        }
    }
}
