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
            Quaternion turn = Quaternion.AngleAxis(degrees, up);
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

        // Shortest rotation taking unit vector a to unit vector b.
        static Quaternion FromTo(Vector3 a, Vector3 b)
        {
            a = a.normalized;
            float dot = Vector3.Dot(a, b);
            if (dot < -0.999999f)
            {
                // Opposite: half a turn about any axis square to a.
                Vector3 axis = Vector3.Cross(new Vector3(1f, 0f, 0f), a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(new Vector3(0f, 1f, 0f), a);
                return Quaternion.AngleAxis(180f, axis.normalized);
            }
            Vector3 c = Vector3.Cross(a, b);
            float w = 1f + dot;
            float n = System.MathF.Sqrt(c.x * c.x + c.y * c.y + c.z * c.z + w * w);
            return new Quaternion(c.x / n, c.y / n, c.z / n, w / n);
        }
    }
}
