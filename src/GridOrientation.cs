using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>The 24 right-angle orientations of a block, as an index.</summary>
    public static class GridOrientation
    {
        /// <summary>
        /// Where each orientation points the block's own y and z; its x follows from them. Found
        /// by quarter turns from the unturned block, so 0 is unturned and the order never changes
        /// (saved designs store the index).
        /// </summary>
        static readonly List<(Vector3Int up, Vector3Int forward)> all = Enumerate();

        static List<(Vector3Int, Vector3Int)> Enumerate()
        {
            var list = new List<(Vector3Int, Vector3Int)> { (Vector3Int.up, new Vector3Int(0, 0, 1)) };
            for (int i = 0; i < list.Count; i++)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    var next = (Turned(list[i].Item1, axis, false), Turned(list[i].Item2, axis, false));
                    if (!list.Contains(next)) list.Add(next);
                }
            }
            return list;
        }

        /// <summary>A quarter turn about a design axis, the way Unity turns a positive angle: about
        /// y, z goes to x. Reverse turns the other way.</summary>
        static Vector3Int Turned(Vector3Int v, int axis, bool reverse)
        {
            int a = (axis + 1) % 3, b = (axis + 2) % 3;
            int sign = reverse ? -1 : 1;
            Vector3Int turned = v;
            turned[a] = -sign * v[b];
            turned[b] = sign * v[a];
            return turned;
        }

        public static int Turn(int orientation, int worldAxis, bool reverse)
        {
            var (up, forward) = all[orientation];
            return all.IndexOf((Turned(up, worldAxis, reverse), Turned(forward, worldAxis, reverse)));
        }

        /// <summary>The mirror twin's orientation across the design's x; its own inverse.</summary>
        public static int MirrorX(int orientation, int symmetryAxis)
        {
            // The twin is the reflection across x of the block reflected across its own symmetry
            // axis, which leaves its shape as it was: two reflections make a turn.
            var axes = new Vector3Int[3];
            for (int r = 0; r < 3; r++)
            {
                axes[r] = Axis(orientation, r) * (r == symmetryAxis ? -1 : 1);
                axes[r].x = -axes[r].x;
            }
            return all.IndexOf((axes[1], axes[2]));
        }

        /// <summary>Where a local axis points in the design, as a signed unit axis.</summary>
        public static Vector3Int Axis(int orientation, int localAxis)
        {
            var (up, forward) = all[orientation];
            if (localAxis == 1) return up;
            if (localAxis == 2) return forward;
            // x = y × z, as for the unturned block.
            return new Vector3Int(up.y * forward.z - up.z * forward.y, up.z * forward.x - up.x * forward.z, up.x * forward.y - up.y * forward.x);
        }
    }
}
