// Stand-in for UnityEngine.Collider, BoxCollider and MeshCollider: keep their shapes and take rays and swept spheres; Simulation makes their contacts.
using System.Collections.Generic;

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

        /// <summary>This collider alone, whatever its layer and even as a trigger.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Live && Cast(ray.origin, ray.direction, 0f, maxDistance, out hitInfo);
        }

        // Enabled and on an active object: what queries can hit.
        internal bool Live => enabled && !destroyed && owner != null && owner.activeInHierarchy;

        // The first touch within maxDistance of a sphere of this radius (0 for a ray) moving from origin along a unit
        // direction. Faces count from their front only, so a ray from inside a box finds nothing, and a shape the
        // sphere already touches at the start isn't hit there.
        internal bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float best = maxDistance;
            bool found = false;
            foreach ((Vector3 a, Vector3 b, Vector3 c) in Triangles(origin, direction, radius, maxDistance))
            {
                found |= Sweep(origin, direction, radius, a, b, c, ref best, ref hit);
            }
            if (!found) return false;
            hit.distance = best;
            hit.hitCollider = this;
            return true;
        }

        // The shape as world triangles a cast may touch, each wound clockwise seen from its front.
        internal virtual IEnumerable<(Vector3, Vector3, Vector3)> Triangles(Vector3 origin, Vector3 direction, float radius, float maxDistance)
        {
            yield break;
        }

        static bool Sweep(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, ref float best, ref RaycastHit hit)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            float area = n.magnitude;
            if (area < 1e-12f) return false;
            n /= area;
            bool found = false;
            // The face, moved out by the radius, met from the front.
            float toward = Vector3.Dot(d, n);
            if (toward < 0f)
            {
                float t = (r - Vector3.Dot(o - a, n)) / toward;
                Vector3 q = o + d * t - n * r;
                if (t >= 0f && t <= best && Within(q, a, b, c, n, area))
                {
                    best = t;
                    hit.point = q;
                    hit.normal = n;
                    found = true;
                }
            }
            if (r <= 0f) return found;
            // A sphere can meet an edge or a corner first.
            found |= Edge(o, d, r, a, b, ref best, ref hit) | Edge(o, d, r, b, c, ref best, ref hit) | Edge(o, d, r, c, a, ref best, ref hit);
            found |= Corner(o, d, r, a, ref best, ref hit) | Corner(o, d, r, b, ref best, ref hit) | Corner(o, d, r, c, ref best, ref hit);
            return found;
        }

        // Whether q, on the plane of the triangle with unit normal n and twice that area, lies on it.
        internal static bool Within(Vector3 q, Vector3 a, Vector3 b, Vector3 c, Vector3 n, float area)
        {
            float slack = -1e-5f * area;
            return Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= slack && Vector3.Dot(Vector3.Cross(c - b, q - b), n) >= slack
                && Vector3.Dot(Vector3.Cross(a - c, q - c), n) >= slack;
        }

        // Where the moving centre enters the cylinder of radius r around the edge, between its ends (the corners
        // take the ends).
        static bool Edge(Vector3 o, Vector3 d, float r, Vector3 p, Vector3 q, ref float best, ref RaycastHit hit)
        {
            Vector3 e = q - p;
            float ee = Vector3.Dot(e, e);
            if (ee < 1e-12f) return false;
            Vector3 m = o - p;
            Vector3 dAcross = d - e * (Vector3.Dot(d, e) / ee);
            Vector3 mAcross = m - e * (Vector3.Dot(m, e) / ee);
            float aa = dAcross.sqrMagnitude, bb = Vector3.Dot(mAcross, dAcross), cc = mAcross.sqrMagnitude - r * r;
            float disc = bb * bb - aa * cc;
            if (aa < 1e-12f || cc < 0f || disc < 0f) return false;
            float t = (-bb - Mathf.Sqrt(disc)) / aa;
            if (t < 0f || t > best) return false;
            Vector3 center = o + d * t;
            float s = Vector3.Dot(center - p, e) / ee;
            if (s < 0f || s > 1f) return false;
            Vector3 contact = p + e * s;
            best = t;
            hit.point = contact;
            hit.normal = (center - contact) / r;
            return true;
        }

        static bool Corner(Vector3 o, Vector3 d, float r, Vector3 v, ref float best, ref RaycastHit hit)
        {
            Vector3 m = o - v;
            float bb = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            float disc = bb * bb - cc;
            if (cc < 0f || disc < 0f) return false;
            float t = -bb - Mathf.Sqrt(disc);
            if (t < 0f || t > best) return false;
            best = t;
            hit.point = v;
            hit.normal = (o + d * t - v) / r;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        // Each side's corners (bit 0 is +x, bit 1 +y, bit 2 +z), clockwise seen from outside.
        static readonly int[][] sides =
        {
            new[] { 1, 3, 7, 5 }, new[] { 4, 6, 2, 0 }, new[] { 2, 6, 7, 3 },
            new[] { 1, 5, 4, 0 }, new[] { 4, 5, 7, 6 }, new[] { 2, 3, 1, 0 }
        };

        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override IEnumerable<(Vector3, Vector3, Vector3)> Triangles(Vector3 origin, Vector3 direction, float radius, float maxDistance)
        {
            // None when the cast passes wide of the ball around the box.
            Vector3 middle = transform.TransformPoint(center);
            float reach = Vector3.Scale(size, transform.lossyScale).magnitude * 0.5f + radius;
            float along = Mathf.Clamp(Vector3.Dot(middle - origin, direction), 0f, maxDistance);
            if ((origin + direction * along - middle).sqrMagnitude > reach * reach) yield break;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                var unit = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
                corners[i] = transform.TransformPoint(center + Vector3.Scale(size, unit));
            }
            foreach (int[] s in sides)
            {
                yield return (corners[s[0]], corners[s[1]], corners[s[2]]);
                yield return (corners[s[0]], corners[s[2]], corners[s[3]]);
            }
        }
    }

    public class MeshCollider : Collider
    {
        // Triangles are passed over in runs of this many while the box around a run misses the cast.
        const int RunLength = 32;

        // The boxes around the runs, in the mesh's space, for the vertex and triangle arrays they were made from.
        Vector3[] runsOfVertices;
        int[] runsOfTriangles;
        Vector3[] runLow, runHigh;

        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        // The mesh's own triangles, less those outside the box around the cast in the mesh's space.
        internal override IEnumerable<(Vector3, Vector3, Vector3)> Triangles(Vector3 origin, Vector3 direction, float radius, float maxDistance)
        {
            if (sharedMesh == null) yield break;
            Vector3[] v = sharedMesh.vertexArray;
            int[] tris = sharedMesh.triangleArray;
            MakeRuns(v, tris);
            Vector3 scale = transform.lossyScale;
            float smallest = Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            Vector3 reach = Vector3.one * (radius / Mathf.Max(1e-6f, smallest) + 1e-4f);
            Vector3 start = transform.InverseTransformPoint(origin);
            Vector3 end = transform.InverseTransformPoint(origin + direction * Mathf.Min(maxDistance, 1e6f));
            Vector3 lo = Vector3.Min(start, end) - reach, hi = Vector3.Max(start, end) + reach;
            for (int run = 0; run < runLow.Length; run++)
            {
                if (!Overlap(runLow[run], runHigh[run], lo, hi)) continue;
                int last = Mathf.Min(tris.Length, (run + 1) * RunLength * 3);
                for (int i = run * RunLength * 3; i + 2 < last; i += 3)
                {
                    Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]];
                    if (!Overlap(Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c)), lo, hi)) continue;
                    yield return (transform.TransformPoint(a), transform.TransformPoint(b), transform.TransformPoint(c));
                }
            }
        }

        void MakeRuns(Vector3[] v, int[] tris)
        {
            if (ReferenceEquals(v, runsOfVertices) && ReferenceEquals(tris, runsOfTriangles)) return;
            int runs = (tris.Length / 3 + RunLength - 1) / RunLength;
            runLow = new Vector3[runs];
            runHigh = new Vector3[runs];
            for (int run = 0; run < runs; run++)
            {
                int first = run * RunLength * 3, last = Mathf.Min(tris.Length, first + RunLength * 3);
                runLow[run] = runHigh[run] = v[tris[first]];
                for (int i = first; i < last; i++)
                {
                    runLow[run] = Vector3.Min(runLow[run], v[tris[i]]);
                    runHigh[run] = Vector3.Max(runHigh[run], v[tris[i]]);
                }
            }
            runsOfVertices = v;
            runsOfTriangles = tris;
        }

        static bool Overlap(Vector3 lowA, Vector3 highA, Vector3 lowB, Vector3 highB)
        {
            return lowA.x <= highB.x && lowB.x <= highA.x && lowA.y <= highB.y && lowB.y <= highA.y && lowA.z <= highB.z && lowB.z <= highA.z;
        }
    }
}
