using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>Builds the looks of blocks and their materials.</summary>
    public static class BlockVisuals
    {
        const float Cell = 0.25f;
        const float PlateThickness = 0.03f;

        static Material ghost;
        static Mesh cube, wedge, cylinder;

        /// <summary>See-through, tinted through _BaseColor.</summary>
        public static Material Ghost
        {
            get
            {
                if (ghost) return ghost;
                ghost = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Ghost", renderQueue = 3000 };
                // URP's transparent surface type.
                ghost.SetFloat("_Surface", 1f);
                ghost.SetColor("_BaseColor", new Color(1f, 1f, 1f, 0.45f));
                return ghost;
            }
        }

        public static Material ForColor(Color color)
        {
            return Surfaces.For(color);
        }

        /// <summary>
        /// The block's look as a new child of parent at the block's centre and rotation, made of
        /// renderers only: the builder adds its own collider. Every renderer uses materialOverride
        /// when it is set; else the body blocks take the paint, when there is one, and the rest
        /// their own color. A license plate carries the owner's name.
        /// </summary>
        public static Transform Create(BlockData block, Transform parent, Material materialOverride, Color? paint, string ownerName)
        {
            Transform root = new GameObject(block.type.ToString()).transform;
            root.SetParent(parent, false);
            root.localPosition = block.Center;
            root.localRotation = block.Rotation;

            bool body = block.type == BlockType.Box || block.type == BlockType.Wedge;
            Material material = materialOverride != null ? materialOverride : ForColor(body && paint != null ? paint.Value : block.color);
            Vector3 size = (Vector3)block.size * Cell;
            Mesh mesh = block.type == BlockType.Wedge ? WedgeMesh
                : block.type == BlockType.RoadWheel || block.type == BlockType.OffroadWheel ? CylinderMesh
                : CubeMesh;
            Transform shape = Part(root, "Shape", material);
            shape.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            shape.localScale = size;

            if (block.type == BlockType.LicensePlate)
            {
                // A thin plate on the block's back face, the name on its back, read from behind.
                shape.localScale = new Vector3(size.x, size.y, PlateThickness);
                shape.localPosition = new Vector3(0f, 0f, (PlateThickness - size.z) * 0.5f);
                Transform label = Part(root, "Owner", materialOverride);
                label.localPosition = new Vector3(0f, 0f, -size.z * 0.5f - 0.002f);
                TextMesh text = label.gameObject.AddComponent<TextMesh>();
                text.text = ownerName ?? "";
                text.anchor = TextAnchor.MiddleCenter;
                text.characterSize = 0.02f;
                text.color = new Color(0.1f, 0.1f, 0.15f);
            }
            return root;
        }

        static Transform Part(Transform root, string name, Material material)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(root, false);
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            if (material != null) renderer.sharedMaterial = material;
            return part.transform;
        }

        // Unit shapes centred on the origin, scaled to each block. Every face has its own
        // vertices, so the normals come out flat, and winds clockwise seen from outside.

        static Mesh CubeMesh
        {
            get
            {
                if (cube) return cube;
                var verts = new List<Vector3>();
                var tris = new List<int>();
                for (int k = 0; k < 3; k++)
                {
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector3Int n = Vector3Int.zero, u = Vector3Int.zero, v = Vector3Int.zero;
                        n[k] = s;
                        u[(k + 1) % 3] = 1;
                        v[(k + 2) % 3] = s;
                        Face(verts, tris, (Vector3)n * 0.5f, (Vector3)u * 0.5f, (Vector3)v * 0.5f);
                    }
                }
                cube = Build("Block", verts, tris);
                return cube;
            }
        }

        /// <summary>Full height at the back (-z), sloping down to the front edge.</summary>
        static Mesh WedgeMesh
        {
            get
            {
                if (wedge) return wedge;
                var verts = new List<Vector3>();
                var tris = new List<int>();
                Face(verts, tris, new Vector3(0f, -0.5f, 0f), new Vector3(0f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0f));
                Face(verts, tris, new Vector3(0f, 0f, -0.5f), new Vector3(0.5f, 0f, 0f), new Vector3(0f, -0.5f, 0f));
                Face(verts, tris, Vector3.zero, new Vector3(0f, -0.5f, 0.5f), new Vector3(0.5f, 0f, 0f));
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 low = new Vector3(s * 0.5f, -0.5f, -0.5f);
                    Vector3 high = new Vector3(s * 0.5f, 0.5f, -0.5f);
                    Vector3 front = new Vector3(s * 0.5f, -0.5f, 0.5f);
                    if (s > 0) Triangle(verts, tris, low, high, front);
                    else Triangle(verts, tris, low, front, high);
                }
                wedge = Build("Wedge", verts, tris);
                return wedge;
            }
        }

        /// <summary>A wheel: its axle along x.</summary>
        static Mesh CylinderMesh
        {
            get
            {
                if (cylinder) return cylinder;
                const int sides = 16;
                var verts = new List<Vector3>();
                var tris = new List<int>();
                Vector3 Rim(int i, float x)
                {
                    return new Vector3(x, 0f, 0f) + Quaternion.Euler(i * 360f / sides, 0f, 0f) * new Vector3(0f, 0.5f, 0f);
                }
                for (int i = 0; i < sides; i++)
                {
                    Triangle(verts, tris, Rim(i + 1, -0.5f), Rim(i + 1, 0.5f), Rim(i, 0.5f));
                    Triangle(verts, tris, Rim(i + 1, -0.5f), Rim(i, 0.5f), Rim(i, -0.5f));
                    Triangle(verts, tris, new Vector3(0.5f, 0f, 0f), Rim(i, 0.5f), Rim(i + 1, 0.5f));
                    Triangle(verts, tris, new Vector3(-0.5f, 0f, 0f), Rim(i + 1, -0.5f), Rim(i, -0.5f));
                }
                cylinder = Build("Wheel", verts, tris);
                return cylinder;
            }
        }

        /// <summary>A rectangle around center with half sides u and v; its front faces u × v.</summary>
        static void Face(List<Vector3> verts, List<int> tris, Vector3 center, Vector3 u, Vector3 v)
        {
            Triangle(verts, tris, center - u - v, center + u - v, center + u + v);
            Triangle(verts, tris, center - u - v, center + u + v, center - u + v);
        }

        static void Triangle(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c)
        {
            tris.Add(verts.Count);
            tris.Add(verts.Count + 1);
            tris.Add(verts.Count + 2);
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
        }

        static Mesh Build(string name, List<Vector3> verts, List<int> tris)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
