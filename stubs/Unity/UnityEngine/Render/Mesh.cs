// Stand-in for UnityEngine.Mesh: keeps the vertex data it is given; computes normals and bounds from it.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        internal Vector3[] vertexArray = new Vector3[0];
        internal int[] triangleArray = new int[0];
        private Vector2[] uvArray = new Vector2[0];
        private Vector3[] normalArray = new Vector3[0];
        private Color[] colorArray = new Color[0];

        // The box around the vertices as of the last RecalculateBounds (local space).
        internal Vector3 boundsMin;
        internal Vector3 boundsMax;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public int vertexCount => vertexArray.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => vertexArray = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public int[] triangles
        {
            get => (int[])triangleArray.Clone();
            // No index is checked against the vertex count here, unlike Unity, which rejects
            // out-of-range triangles; a bad index throws later, in RecalculateNormals.
            set => triangleArray = value != null ? (int[])value.Clone() : new int[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvArray.Clone();
            set => uvArray = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalArray.Clone();
            set => normalArray = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Color[] colors
        {
            get => (Color[])colorArray.Clone();
            set => colorArray = value != null ? (Color[])value.Clone() : new Color[0];
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertexArray = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        /// <summary>
        /// The submesh argument is ignored and the list replaces every index; Unity sets only that
        /// submesh and recalculates bounds, which this stub leaves to RecalculateBounds.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            triangleArray = inTriangles != null ? inTriangles.ToArray() : new int[0];
        }

        /// <summary>Smooth normals: each vertex gets the area-weighted sum of its faces' normals.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangleArray.Length; i += 3)
            {
                int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
                Vector3 ab = vertexArray[b] - vertexArray[a];
                Vector3 ac = vertexArray[c] - vertexArray[a];
                Vector3 face = new Vector3(ab.y * ac.z - ab.z * ac.y, ab.z * ac.x - ab.x * ac.z, ab.x * ac.y - ab.y * ac.x);
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            }
            for (int i = 0; i < sums.Length; i++)
            {
                float length = sums[i].magnitude;
                sums[i] = length > 1e-12f ? sums[i] / length : Vector3.zero;
            }
            normalArray = sums;
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                boundsMin = boundsMax = Vector3.zero;
                return;
            }
            boundsMin = boundsMax = vertexArray[0];
            foreach (Vector3 v in vertexArray)
            {
                boundsMin = Vector3.Min(boundsMin, v);
                boundsMax = Vector3.Max(boundsMax, v);
            }
        }
    }
}
