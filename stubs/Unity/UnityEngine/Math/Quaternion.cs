// Stand-in for UnityEngine.Quaternion: real rotations; Euler angles in degrees applied Z, then X, then Y.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Euler angles in degrees, each in [0, 360): Euler(eulerAngles) gives this rotation back.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                // Rotation matrix entries of R = Ry * Rx * Rz, in double for precision near x = ±90.
                double qx = x, qy = y, qz = z, qw = w;
                double m00 = 1.0 - 2.0 * (qy * qy + qz * qz);
                double m02 = 2.0 * (qx * qz + qw * qy);
                double m10 = 2.0 * (qx * qy + qw * qz);
                double m11 = 1.0 - 2.0 * (qx * qx + qz * qz);
                double m12 = 2.0 * (qy * qz - qw * qx);
                double m20 = 2.0 * (qx * qz - qw * qy);
                double m22 = 1.0 - 2.0 * (qx * qx + qy * qy);
                double cosX = Math.Sqrt(m10 * m10 + m11 * m11);
                double ex = Math.Atan2(-m12, cosX);
                double ey;
                double ez;
                if (cosX > 1e-6)
                {
                    ey = Math.Atan2(m02, m22);
                    ez = Math.Atan2(m10, m11);
                }
                else
                {
                    // Gimbal lock: only y + z (or y - z) is defined, so z is taken as 0.
                    ey = Math.Atan2(-m20, m00);
                    ez = 0.0;
                }
                return new Vector3(Wrap360(ex), Wrap360(ey), Wrap360(ez));
            }
        }

        private static float Wrap360(double radians)
        {
            double d = radians * (180.0 / Math.PI);
            d %= 360.0;
            if (d < 0.0)
            {
                d += 360.0;
            }
            float f = (float)d;
            return f >= 360f ? 0f : f;
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            double hx = x * (Math.PI / 360.0);
            double hy = y * (Math.PI / 360.0);
            double hz = z * (Math.PI / 360.0);
            float sx = (float)Math.Sin(hx), cx = (float)Math.Cos(hx);
            float sy = (float)Math.Sin(hy), cy = (float)Math.Cos(hy);
            float sz = (float)Math.Sin(hz), cz = (float)Math.Cos(hz);
            Quaternion qx = new Quaternion(sx, 0f, 0f, cx);
            Quaternion qy = new Quaternion(0f, sy, 0f, cy);
            Quaternion qz = new Quaternion(0f, 0f, sz, cz);
            return qy * qx * qz;
        }

        internal static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude == 0f)
            {
                return identity;
            }
            double half = angle * (Math.PI / 360.0);
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        /// <summary>The rotation whose +Z points along forward and whose +Y lies in the plane of forward and upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            // A zero forward gives identity silently in this stub, unlike Unity, which also logs a
            // message to the console that the look rotation viewing vector is zero.
            if (f.sqrMagnitude == 0f)
            {
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f)
            {
                // forward is parallel to upwards: take the shortest turn from +Z instead.
                return FromTo(Vector3.forward, f);
            }
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        // Rotation taking unit vector a to unit vector b along the shortest arc.
        private static Quaternion FromTo(Vector3 a, Vector3 b)
        {
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-12f)
                {
                    axis = Vector3.Cross(Vector3.up, a);
                }
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            return Normalized(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        // Rotation whose matrix has the orthonormal columns r (x), u (y) and f (z).
        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m01 = u.x, m02 = f.x;
            float m10 = r.y, m11 = u.y, m12 = f.y;
            float m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalized(q);
        }

        private static Quaternion Normalized(Quaternion q)
        {
            float m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-20f)
            {
                return identity;
            }
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n < 1e-20f)
            {
                return identity;
            }
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        internal static float Dot(Quaternion a, Quaternion b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        }

        /// <summary>Spherical interpolation along the shorter arc, t clamped to [0, 1].</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            a = Normalized(a);
            b = Normalized(b);
            float d = Dot(a, b);
            if (d < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                d = -d;
            }
            float wa;
            float wb;
            if (d > 0.9995f)
            {
                wa = 1f - t;
                wb = t;
            }
            else
            {
                double theta = Math.Acos(Math.Min(d, 1f));
                double sin = Math.Sin(theta);
                wa = (float)(Math.Sin((1f - t) * theta) / sin);
                wb = (float)(Math.Sin(t * theta) / sin);
            }
            return Normalized(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb,
                a.w * wa + b.w * wb));
        }

        /// <summary>Composes: (a * b) rotates by b first, then by a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        /// <summary>Rotates the point v.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q × v) + 2 q × (q × v), written with t = 2 (q × v).
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }

        public bool Equals(Quaternion other)
        {
            // Compares components with ==, so a NaN component never equals itself here, unlike
            // Unity, whose Quaternion.Equals compares with float.Equals and so counts NaN as equal
            // to NaN.
            return x == other.x && y == other.y && z == other.z && w == other.w;
        }

        public override bool Equals(object other)
        {
            return other is Quaternion q && Equals(q);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, z, w);
        }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString("F5", c) + ", " + y.ToString("F5", c) + ", " + z.ToString("F5", c) + ", "
                + w.ToString("F5", c) + ")";
        }
    }
}
