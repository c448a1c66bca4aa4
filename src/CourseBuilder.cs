using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// Builds a course's road, ground and scenery from its data, in its own space. Every piece
    /// the wheels can touch has a MeshCollider and a SurfaceTag saying what it is made of.
    /// </summary>
    public class CourseBuilder : MonoBehaviour
    {
        public Material RoadMaterial;
        public Material GroundMaterial;
        /// <summary>The ground mesh's spacing along and across the road, in metres.</summary>
        public float GroundStep = 4f;

        /// <summary>Null until a course is built.</summary>
        public CourseData Course { get; private set; }

        GameObject root;

        /// <summary>
        /// The road, a piece for each run of one surface; the ground beside it; low walls at the
        /// edges and a fence outside tight bends unless the module's flags leave them out; a
        /// bridge's deck and pillars; a tunnel's roof, tall walls and lamps.
        /// </summary>
        public void Build(CourseData data, int seed)
        {
            if (root)
            {
                root.SetActive(false);
                Destroy(root);
            }
            Course = data;
            root = new GameObject("Course " + seed);
            root.transform.SetParent(transform, false);
            const float h = CourseData.Half;
            Material dirt = Surfaces.For(new Color(0.45f, 0.34f, 0.22f));
            Material concrete = Surfaces.For(new Color(0.62f, 0.62f, 0.6f));

            foreach (List<int> run in Runs(i => (int)data.Surfaces[i], 1))
            {
                SurfaceType surface = data.Surfaces[run[0]];
                Sheet("Road", run, 2, (i, k) => data.Points[i] + data.Right(i) * (k == 0 ? -h : h),
                      surface == SurfaceType.Dirt ? dirt : RoadMaterial, surface);
            }

            int steps = Mathf.CeilToInt((CourseData.GroundWidth - h) / GroundStep);
            foreach (List<int> run in Runs(i => 0, Mathf.Max(1, Mathf.RoundToInt(GroundStep / 2f))))
                for (int side = -1; side <= 1; side += 2)
                {
                    int s = side;
                    // From the outside in on the left and from the road out on the right, so the
                    // ground faces up.
                    Sheet("Ground", run, steps + 1, (i, k) =>
                    {
                        var q = new GroundQuery
                        {
                            Sample = i, Step = s < 0 ? steps - k : k, Steps = steps, Half = h, Edge = s * h,
                            OtherEdge = s * (s < 0 ? data.ReachLeft[i] : data.ReachRight[i])
                        };
                        q.Across = Mathf.Lerp(q.Edge, q.OtherEdge, q.Step / (float)steps);
                        data.Ground(ref q);
                        return new Vector3(q.Point.x, q.Height, q.Point.y);
                    }, GroundMaterial, SurfaceType.Grass);
                }

            // Each wall's section runs over its top from its outer side on the left and from its
            // road side on the right, so its faces look out.
            foreach (List<int> run in Runs(i => (data.Flags[i] & ModuleFlags.NoWalls) != 0 ? -1 : 0, 1))
                for (int side = -1; side <= 1; side += 2)
                {
                    int s = side;
                    Sheet("Wall", run, 4, (i, k) =>
                    {
                        bool outer = s > 0 ? k >= 2 : k < 2;
                        float up = k == 0 || k == 3 ? (data.Flags[i] & ModuleFlags.Bridge) != 0 ? -1.2f : -0.2f
                                 : data.Tunnel[i] ? 6.5f : 0.8f;
                        return data.Points[i] + data.Right(i) * (s * (outer ? h + 0.5f : h)) + Vector3.up * up;
                    }, concrete, SurfaceType.Concrete);
                }

            Material fence = Surfaces.For(new Color(0.8f, 0.15f, 0.12f));
            foreach (List<int> run in Runs(i => Fence(data, i), 1))
            {
                int s = Fence(data, run[0]) == 1 ? 1 : -1;
                Sheet("Fence", run, 2, (i, k) => data.Points[i] + data.Right(i) * (s * (h + 4f))
                                                 + Vector3.up * ((s > 0) == (k == 0) ? 0f : 1.5f), fence, SurfaceType.Concrete);
            }

            foreach (List<int> run in Runs(i => (data.Flags[i] & ModuleFlags.Bridge) != 0 ? 0 : -1, 1))
            {
                Sheet("Bridge deck", run, 2, (i, k) => data.Points[i] + data.Right(i) * (k == 0 ? h + 0.5f : -h - 0.5f)
                                                       + Vector3.down * 1.2f, concrete, null);
                for (int j = 5; j < run.Count - 5; j += 10)
                {
                    Vector3 p = data.Points[run[j]];
                    Transform pillar = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                    pillar.SetParent(root.transform, false);
                    pillar.localPosition = new Vector3(p.x, (data.Floor[run[j]] + p.y - 1.2f) / 2f, p.z);
                    pillar.localScale = new Vector3(1.5f, p.y - 1.2f - data.Floor[run[j]], 1.5f);
                    pillar.GetComponent<MeshRenderer>().sharedMaterial = concrete;
                }
            }

            // The roof's section runs round a slab, its underside first; a lamp under it every
            // 12 m with a pool of light on the road.
            float[] across = { h + 0.5f, -h - 0.5f, -h - 0.5f, h + 0.5f, h + 0.5f }, height = { 6.5f, 6.5f, 7.5f, 7.5f, 6.5f };
            var lamps = new List<Vector3>();
            var lampTriangles = new List<int>();
            var pools = new List<Vector3>();
            var poolTriangles = new List<int>();
            foreach (List<int> run in Runs(i => data.Tunnel[i] ? 0 : -1, 1))
            {
                Sheet("Tunnel roof", run, 5, (i, k) => data.Points[i] + data.Right(i) * across[k] + Vector3.up * height[k], concrete, null);
                for (int j = 3; j < run.Count; j += 6)
                {
                    Vector3 p = data.Points[run[j]], t = data.Tangents[run[j]], r = data.Right(run[j]);
                    Quad(lamps, lampTriangles, p + Vector3.up * 6.45f, t * 0.6f, r * -0.2f);
                    Quad(pools, poolTriangles, p + Vector3.up * 0.03f, t * 3f, r * 3f);
                }
            }
            if (lamps.Count > 0) Part("Tunnel lamps", lamps, lampTriangles, TunnelLighting.Lamp, null);
            if (pools.Count > 0 && TunnelLighting.Pool) Part("Tunnel light pools", pools, poolTriangles, TunnelLighting.Pool, null);
        }

        /// <summary>Every module in a row on one loop, to try them out.</summary>
        public void BuildStrip()
        {
            var all = new List<int>();
            for (int i = 0; i < CourseModules.All.Length; i++) all.Add(i);
            Build(CourseGenerator.Generate(1, 1, CourseModules.AllMask, all), 1);
        }

        public void SetVisible(bool on)
        {
            if (root) root.SetActive(on);
        }

        /// <summary>The sample nearest a world position: of them all, or of those within window of hint.</summary>
        public int Nearest(Vector3 position, int hint = -1, int window = 30)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            int from = hint < 0 ? 0 : hint - window, to = hint < 0 ? Course.Points.Length - 1 : hint + window;
            int best = 0;
            float nearest = float.MaxValue;
            for (int i = from; i <= to; i++)
            {
                float d = (Course.Points[Course.Wrap(i)] - p).sqrMagnitude;
                if (d < nearest)
                {
                    nearest = d;
                    best = Course.Wrap(i);
                }
            }
            return best;
        }

        public Vector3 WorldPoint(int i)
        {
            return transform.TransformPoint(Course.Points[Course.Wrap(i)]);
        }

        public Vector3 WorldTangent(int i)
        {
            return transform.TransformDirection(Course.Tangents[Course.Wrap(i)]);
        }

        /// <summary>1 for a fence on the right, outside a tight left bend; 2 on the left; -1 for none.</summary>
        static int Fence(CourseData data, int i)
        {
            if ((data.Flags[i] & ModuleFlags.NoBarrier) != 0) return -1;
            Vector3 a = data.Tangents[data.Wrap(i - 1)], b = data.Tangents[data.Wrap(i + 1)];
            // Over 5 degrees in 4 m is a radius under 46 m.
            float turn = Mathf.Atan2(a.x * b.z - a.z * b.x, a.x * b.x + a.z * b.z) * Mathf.Rad2Deg;
            return turn > 5f ? 1 : turn < -5f ? 2 : -1;
        }

        /// <summary>
        /// Runs of consecutive samples with one key, those keyed -1 left out, in pieces of up to 100
        /// samples with every stride-th kept. Each piece ends on the sample the next one starts
        /// with, and the loop's last piece on its first, so they join without gaps.
        /// </summary>
        List<List<int>> Runs(Func<int, int> key, int stride)
        {
            int n = Course.Points.Length, start = 0;
            for (int i = 1; i < n; i++)
                if (key(i) != key(i - 1))
                {
                    start = i;
                    break;
                }
            var runs = new List<List<int>>();
            List<int> run = null;
            for (int j = 0; j < n; j++)
            {
                int i = (start + j) % n;
                if (run == null || key(i) != key(run[0]) || run.Count == 100)
                {
                    run?.Add(i);
                    runs.Add(run = new List<int>());
                }
                run.Add(i);
            }
            run.Add(start);
            var kept = new List<List<int>>();
            foreach (List<int> r in runs)
            {
                if (key(r[0]) < 0) continue;
                var thin = new List<int>();
                for (int j = 0; j < r.Count; j += stride) thin.Add(r[j]);
                if ((r.Count - 1) % stride != 0) thin.Add(r[r.Count - 1]);
                kept.Add(thin);
            }
            return kept;
        }

        /// <summary>
        /// A sheet between each listed sample and the next, through the width points vertex gives
        /// for a sample. It faces the side its points turn to, seen going along: up for points
        /// running left to right.
        /// </summary>
        void Sheet(string name, List<int> samples, int width, Func<int, int, Vector3> vertex, Material material, SurfaceType? surface)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int a = 0; a < samples.Count; a++)
            {
                for (int k = 0; k < width; k++) vertices.Add(vertex(samples[a], k));
                if (a == 0) continue;
                for (int k = 0; k + 1 < width; k++)
                {
                    int here = (a - 1) * width + k, ahead = here + width;
                    triangles.AddRange(new[] { here, ahead, here + 1, here + 1, ahead, ahead + 1 });
                }
            }
            Part(name, vertices, triangles, material, surface);
        }

        /// <summary>A quad round centre with half-sides a and b, facing the way b turns from a.</summary>
        static void Quad(List<Vector3> vertices, List<int> triangles, Vector3 centre, Vector3 a, Vector3 b)
        {
            int first = vertices.Count;
            vertices.AddRange(new[] { centre - a - b, centre + a - b, centre - a + b, centre + a + b });
            triangles.AddRange(new[] { first, first + 1, first + 2, first + 2, first + 1, first + 3 });
        }

        /// <summary>A mesh object in the course; with a surface, one the wheels and cars meet.</summary>
        void Part(string name, List<Vector3> vertices, List<int> triangles, Material material, SurfaceType? surface)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (surface == null) return;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            go.AddComponent<SurfaceTag>().Type = surface.Value;
        }
    }
}
