using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// A generated course as plain data, samples every 2 m on a closed loop. It holds no Unity
    /// objects, so it can be made on a worker thread.
    /// </summary>
    public class CourseData
    {
        /// <summary>Half the road's width, in metres.</summary>
        public const float Half = 7f;
        /// <summary>How far the ground reaches out from the road's middle at most.</summary>
        public const float GroundWidth = 60f;

        public Vector3[] Points;
        public Vector3[] Tangents;
        /// <summary>The racing line's sideways offset at each sample, in metres.</summary>
        public float[] Line;
        /// <summary>The samples the gates stand at; the first is the start and finish line, sample 0.</summary>
        public int[] Checkpoints;
        /// <summary>The modules actually placed.</summary>
        public List<int> Modules;
        /// <summary>In metres.</summary>
        public float Length;

        /// <summary>Each sample's road surface and the flags of the module it lies in.</summary>
        public SurfaceType[] Surfaces;
        public ModuleFlags[] Flags;
        /// <summary>Samples under a mountain, which the road goes through.</summary>
        public bool[] Tunnel;
        /// <summary>The ground's height at each sample's road edges: just under the road, or down in a bridge's valley.</summary>
        public float[] Floor;
        /// <summary>How far the ground reaches to each side before it meets another part of the course.</summary>
        public float[] ReachLeft, ReachRight;
        /// <summary>The terrain's noise offset and its mountains: x, z, height above the noise, radius.</summary>
        public Vector2 Noise;
        public List<Vector4> Mountains = new List<Vector4>();

        public Vector3 Right(int i)
        {
            Vector3 t = Tangents[Wrap(i)];
            return new Vector3(t.z, 0f, -t.x).normalized;
        }

        public int Wrap(int i)
        {
            int n = Points.Length;
            return (i % n + n) % n;
        }

        /// <summary>The height of the land around the course, before the road shapes it.</summary>
        public float TerrainAt(float x, float z)
        {
            // Broad hills of about ±12 m with a few metres of smaller bumps on them.
            float h = (Mathf.PerlinNoise(x * 0.006f + Noise.x, z * 0.006f + Noise.y) - 0.5f) * 24f
                      + (Mathf.PerlinNoise(x * 0.03f + Noise.y, z * 0.03f + Noise.x) - 0.5f) * 3f;
            foreach (Vector4 m in Mountains)
            {
                float d = ((x - m.x) * (x - m.x) + (z - m.y) * (z - m.y)) / (m.w * m.w);
                if (d < 1f) h += m.z * (1f - d) * (1f - d);
            }
            return h;
        }

        /// <summary>
        /// Answers a query beside the road: its point, Across metres to the right of the sample, and
        /// the ground's height there, which leaves the road's edge at the floor and blends into the
        /// terrain further out: at once in a tunnel, over 50 m in an open area, else over 24 m.
        /// </summary>
        public void Ground(ref GroundQuery q)
        {
            Vector3 p = Points[q.Sample] + Right(q.Sample) * q.Across;
            q.Point = new Vector2(p.x, p.z);
            float width = Tunnel[q.Sample] ? 1f : (Flags[q.Sample] & ModuleFlags.Open) != 0 ? 50f : 24f;
            float t = Mathf.SmoothStep(0f, 1f, (Mathf.Abs(q.Across) - Mathf.Abs(q.Edge)) / width);
            q.Height = Mathf.Lerp(Floor[q.Sample], TerrainAt(p.x, p.z), t);
        }
    }
}
