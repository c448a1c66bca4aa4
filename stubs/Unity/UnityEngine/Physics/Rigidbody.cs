// Stand-in for UnityEngine.Rigidbody and its enums: keeps what is set; no simulation yet.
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

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
        }

        /// <summary>The velocity of the body at a world point: its linear velocity plus the spin about its centre of mass.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            Vector3 r = worldPoint - worldCenterOfMass;
            Vector3 w = angularVelocity;
            return linearVelocity + new Vector3(w.y * r.z - w.z * r.y, w.z * r.x - w.x * r.z, w.x * r.y - w.y * r.x);
        }

        public void MovePosition(Vector3 position)
        {
            this.position = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            rotation = rot;
        }

        public void Sleep()
        {
        }

        public void WakeUp()
        {
        }

        public void ResetCenterOfMass()
        {
            centerOfMass = Vector3.zero;
        }

        public void ResetInertiaTensor()
        {
            inertiaTensor = Vector3.one;
        }
    }
}
