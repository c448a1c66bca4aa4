// Stand-in for UnityEngine.Collider, BoxCollider and MeshCollider: keep their shapes; no contacts or ray tests yet.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The rigid body on this object or the nearest parent with one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }
}
