using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>The 24 right-angle orientations of a block, as an index.</summary>
    public static class GridOrientation
    {
        public static int Turn(int orientation, int worldAxis, bool reverse)
        {
            throw new NotImplementedException();
        }

        /// <summary>The mirror twin's orientation across the design's x; its own inverse.</summary>
        public static int MirrorX(int orientation, int symmetryAxis)
        {
            throw new NotImplementedException();
        }

        /// <summary>Where a local axis points in the design, as a signed unit axis.</summary>
        public static Vector3Int Axis(int orientation, int localAxis)
        {
            throw new NotImplementedException();
        }
    }
}
