// Stand-in for UnityEngine.Vector2: real 2D vector math, widens implicitly to Vector3 (z = 0).
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// There is no == or != here, unlike Unity's approximate ones, so values compare only through
    /// Equals, and a scalar can only come second, as in v * 2f.
    /// </summary>
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public float sqrMagnitude => x * x + y * y;

        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        public static implicit operator Vector3(Vector2 v)
        {
            return new Vector3(v.x, v.y, 0f);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public static Vector2 operator *(Vector2 a, float d)
        {
            return new Vector2(a.x * d, a.y * d);
        }

        public bool Equals(Vector2 other)
        {
            return x == other.x && y == other.y;
        }

        public override bool Equals(object other)
        {
            return other is Vector2 v && Equals(v);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y);
        }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString("F2", c) + ", " + y.ToString("F2", c) + ")";
        }
    }
}
