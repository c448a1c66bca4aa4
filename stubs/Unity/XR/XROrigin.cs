// Stand-in for Unity.XR.CoreUtils.XROrigin: the rig's root; moves and turns itself so its child camera lands as asked.
using UnityEngine;

namespace Unity.XR.CoreUtils
{
    public class XROrigin : MonoBehaviour
    {
        public Camera Camera { get; set; }

        /// <summary>Tilts the origin so its up is <paramref name="destinationUp"/>, then turns it about
        /// that axis through the camera so the camera's flattened forward matches the flattened
        /// <paramref name="destinationForward"/>.</summary>
        public bool MatchOriginUpCameraForward(Vector3 destinationUp, Vector3 destinationForward)
        {
            if (Camera == null || destinationUp.sqrMagnitude < 1e-12f) return false;
            Vector3 up = destinationUp.normalized;

            // Shortest rotation taking the origin's up to the destination up, about the origin itself.
            Transform origin = transform;
            origin.rotation = FromTo(origin.up, up) * origin.rotation;

            // Then yaw about the destination up, through the camera, so the camera faces forward.
            Transform cam = Camera.transform;
            Vector3 from = Vector3.ProjectOnPlane(cam.forward, up);
            Vector3 to = Vector3.ProjectOnPlane(destinationForward, up);
            if (from.sqrMagnitude < 1e-12f || to.sqrMagnitude < 1e-12f) return true;
            float degrees = Vector3.SignedAngle(from, to, up);
            Quaternion turn = AngleAxis(degrees, up);
            Vector3 pivot = cam.position;
            origin.position = pivot + turn * (origin.position - pivot);
            origin.rotation = turn * origin.rotation;
            return true;
        }

        /// <summary>Moves the origin, without turning it, so the camera ends up at <paramref name="desiredWorldLocation"/>.</summary>
        public bool MoveCameraToWorldLocation(Vector3 desiredWorldLocation)
        {
            if (Camera == null) return false;
            transform.position = transform.position + (desiredWorldLocation - Camera.transform.position);
            return true;
        }

        // Rotation of the given degrees about a unit axis.
        static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float half = degrees * (System.MathF.PI / 180f) * 0.5f;
            float s = System.MathF.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, System.MathF.Cos(half));
        }

        // Shortest rotation taking unit vector a to unit vector b.
        static Quaternion FromTo(Vector3 a, Vector3 b)
        {
            a = a.normalized;
            float dot = Vector3.Dot(a, b);
            if (dot < -0.999999f)
            {
                // Opposite: half a turn about any axis square to a.
                Vector3 axis = Cross(new Vector3(1f, 0f, 0f), a);
                if (axis.sqrMagnitude < 1e-6f) axis = Cross(new Vector3(0f, 1f, 0f), a);
                return AngleAxis(180f, axis.normalized);
            }
            Vector3 c = Cross(a, b);
            float w = 1f + dot;
            float n = System.MathF.Sqrt(c.x * c.x + c.y * c.y + c.z * c.z + w * w);
            return new Quaternion(c.x / n, c.y / n, c.z / n, w / n);
        }

        static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
    }
}
