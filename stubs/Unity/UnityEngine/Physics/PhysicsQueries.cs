// Stand-in for UnityEngine.Physics, RaycastHit, Collision and ContactPoint: queries find nothing yet.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Collider hitCollider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        public Rigidbody rigidbody => hitCollider != null ? hitCollider.attachedRigidbody : null;
        public Transform transform => hitCollider != null ? hitCollider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] contactPoints = new ContactPoint[0];

        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public int contactCount => contactPoints.Length;

        public ContactPoint GetContact(int index)
        {
            return contactPoints[index];
        }
    }

    public class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return new RaycastHit[0];
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }
}
