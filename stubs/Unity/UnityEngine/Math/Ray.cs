// Stand-in for UnityEngine.Ray and UnityEngine.Plane: a ray (unit direction) and its intersection with a plane.
using System;

namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin
        {
            get => m_Origin;
            set => m_Origin = value;
        }

        public Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }

        public Vector3 GetPoint(float distance)
        {
            return m_Origin + m_Direction * distance;
        }

        public override string ToString()
        {
            return "Origin: " + m_Origin + ", Dir: " + m_Direction;
        }
    }

    /// <summary>Kept as a unit normal n and a distance d: the points p with Dot(n, p) + d == 0.</summary>
    public struct Plane
    {
        private Vector3 m_Normal;
        private float m_Distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        /// <summary>True when the ray hits the plane in front of its origin; enter is the distance along the ray
        /// (negative for a hit behind, 0 for a ray parallel to the plane).</summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, m_Normal);
            float toPlane = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Math.Abs(along) < 1e-6f)
            {
                enter = 0f;
                return false;
            }
            enter = toPlane / along;
            return enter > 0f;
        }
    }
}
