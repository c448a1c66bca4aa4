// Stand-in for UnityEngine.Physics, RaycastHit, Collision and ContactPoint: rays and swept spheres against the live colliders, and which layers collide.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        /// <summary>
        /// Hits triggers here, since there is no Physics.queriesHitTriggers setting to consult.
        /// </summary>
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    /// <summary>
    /// Has none of Unity's triangleIndex, barycentricCoordinate or texture coordinate members.
    /// </summary>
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

    /// <summary>
    /// Has no thisCollider or otherCollider, unlike Unity's ContactPoint.
    /// </summary>
    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float separation { get; internal set; }
    }

    /// <summary>
    /// Unity's contacts array and transform are absent, so contacts are read only through
    /// contactCount and GetContact.
    /// </summary>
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
        // For each layer, the layers it passes through.
        static readonly int[] ignored = new int[32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
            {
                ignored[layer1] |= 1 << layer2;
                ignored[layer2] |= 1 << layer1;
            }
            else
            {
                ignored[layer1] &= ~(1 << layer2);
                ignored[layer2] &= ~(1 << layer1);
            }
        }

        internal static bool LayersCollide(int layer1, int layer2)
        {
            return (ignored[layer1] & (1 << layer2)) == 0;
        }

        internal static void Reset()
        {
            System.Array.Clear(ignored, 0, ignored.Length);
        }

        /// <summary>
        /// Every argument is required here, since Unity's overloads with a default distance, mask
        /// and trigger setting are absent.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>One hit for each collider the ray meets, in no set order.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                if (collider.Cast(ray.origin, ray.direction, 0f, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }

        /// <summary>The nearest collider the moving sphere meets; distance is how far the sphere's centre went.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized;
            if (unit == Vector3.zero) return false;
            bool found = false;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                if (collider.Cast(origin, unit, radius, found ? hitInfo.distance : maxDistance, out RaycastHit hit))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        // Live colliders on the mask's layers. Triggers count unless the query ignores them (Unity's default hits them).
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (GameObject go in World.Objects())
            {
                if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (Component component in go.components)
                {
                    if (component is Collider collider && collider.Live
                        && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    {
                        yield return collider;
                    }
                }
            }
        }
    }
}
