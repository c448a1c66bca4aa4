/*
 * Builds a square ground mesh once on Awake and hands the same mesh to both the renderer and the
 * collider, so the surface that is drawn is the one cars drive on. HeightAt is the one height
 * rule: Generate samples it at every grid vertex, and since it is public the same height can be
 * read at any point. Once normals exist, each vertex gets colour weights for the ring track,
 * scattered patches and steep slopes.
 */
using UnityEngine;

namespace BlockRacers
{
    // Ground for the build lot: flat in the middle, gently rolling further
    // out, and calmer along a ring track where the built car can be driven.
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider))]
    public class TestGround : MonoBehaviour
    {
        public float Size = 320f;
        public int Resolution = 128;

        public float FlatRadius = 30f;
        public float HillHeight = 3.5f;

        public float TrackRadius = 60f;
        public float TrackWidth = 9f;

        private void Awake()
        {
            Generate();
        }

        public float HeightAt(float x, float z)
        {
            // Flat around the lot, noise further out, damped to about a
            // third along the ring track.
            float distance = Mathf.Sqrt(x * x + z * z);
            // Ramps from 0 to 1 between FlatRadius and 25 m beyond it: with the defaults the
            // ground is flat out to 30 m and fully hilly from 55 m.
            float lot = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FlatRadius, FlatRadius + 25f, distance));
            // A broad rolling layer, roughly -3.15 to 3.85 m with HillHeight 3.5, plus a fine
            // ripple of about ±0.3 m.
            float patch = (Mathf.PerlinNoise(x * 0.025f + 10f, z * 0.025f + 3f) - 0.45f) * HillHeight * 2f
                          + (Mathf.PerlinNoise(x * 0.09f, z * 0.09f) - 0.5f) * 0.6f;
            // 1 on the ring's centre line, reaching 0 at 1.5 track widths either side (13.5 m by
            // default).
            float onTrack = 1f - Mathf.Clamp01(Mathf.Abs(distance - TrackRadius) / (TrackWidth * 1.5f));
            return patch * lot * Mathf.Lerp(1f, 0.35f, onTrack);
        }

        public void Generate()
        {
            // 128 cells need 129 vertices per row; with Size 320 each cell is 2.5 m.
            int verticesAcross = Resolution + 1;
            var vertices = new Vector3[verticesAcross * verticesAcross];
            var colors = new Color[verticesAcross * verticesAcross];
            var uvs = new Vector2[verticesAcross * verticesAcross];

            float step = Size / Resolution;
            float half = Size * 0.5f;

            for (int z = 0; z < verticesAcross; z++)
                for (int x = 0; x < verticesAcross; x++)
                {
                    float px = -half + x * step;
                    float pz = -half + z * step;
                    vertices[z * verticesAcross + x] = new Vector3(px, HeightAt(px, pz), pz);
                    // UVs in world metres, so texture tiling follows distance rather than the
                    // grid.
                    uvs[z * verticesAcross + x] = new Vector2(px, pz);
                }

            var triangles = new int[Resolution * Resolution * 6];
            int i = 0;
            for (int z = 0; z < Resolution; z++)
                for (int x = 0; x < Resolution; x++)
                {
                    int corner = z * verticesAcross + x;
                    // Two triangles per cell, wound so their faces point up.
                    triangles[i++] = corner;            triangles[i++] = corner + verticesAcross; triangles[i++] = corner + 1;
                    triangles[i++] = corner + 1;        triangles[i++] = corner + verticesAcross; triangles[i++] = corner + verticesAcross + 1;
                }

            var mesh = new Mesh
            {
                name = "Test ground",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
            };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uvs;
            mesh.RecalculateNormals();

            // Vertex colours mark the kinds of ground for the shader.
            var normals = mesh.normals;
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                var point = vertices[vertex];
                float distance = new Vector2(point.x, point.z).magnitude;
                // Full within half a track width of the ring, fading to 0 over the next 1.5 m.
                float track = Mathf.Clamp01(1f - (Mathf.Abs(distance - TrackRadius) - TrackWidth * 0.5f) / 1.5f);
                float patchy = Mathf.Clamp01((Mathf.PerlinNoise(point.x * 0.03f + 40f, point.z * 0.03f) - 0.62f) * 6f) * (distance > FlatRadius ? 1f : 0f);
                // Starts when the normal's y drops below 0.93 and is full by about 0.805.
                float steep = Mathf.Clamp01((0.93f - normals[vertex].y) * 8f);
                // red: the ring track; green: patches outside the lot and off the track; blue: steep slopes
                colors[vertex] = new Color(track, patchy * (1f - track), steep, 0f);
            }
            mesh.colors = colors;
            mesh.RecalculateBounds();

            GetComponent<MeshFilter>().sharedMesh = mesh;
            GetComponent<MeshCollider>().sharedMesh = mesh;
        }
    }
}
