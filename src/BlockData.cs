using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// One block of a design: its type, its minimum corner in cells of 0.25 m, its size along
    /// its own axes, its orientation and its color. A struct, so a copy can be edited and written
    /// back.
    /// </summary>
    [Serializable]
    public struct BlockData
    {
        public BlockType type;
        public Vector3Int min;
        public Vector3Int size;
        public int orientation;
        public Color color;

        /// <summary>The extent along the design's axes.</summary>
        public Vector3Int RotatedSize => throw new NotImplementedException();
        /// <summary>The middle, in design-local metres.</summary>
        public Vector3 Center => throw new NotImplementedException();
        public Quaternion Rotation => throw new NotImplementedException();

        public static BlockData Create(BlockType type, Vector3Int min, Vector3Int size, int orientation)
        {
            throw new NotImplementedException();
        }
    }
}
