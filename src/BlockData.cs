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
        const float Cell = 0.25f;

        public BlockType type;
        public Vector3Int min;
        public Vector3Int size;
        public int orientation;
        public Color color;

        /// <summary>The extent along the design's axes.</summary>
        public Vector3Int RotatedSize
        {
            get
            {
                // Each design axis takes the size of the local axis turned onto it.
                Vector3Int rotated = Vector3Int.zero;
                for (int r = 0; r < 3; r++)
                {
                    Vector3Int axis = GridOrientation.Axis(orientation, r);
                    for (int w = 0; w < 3; w++)
                    {
                        if (axis[w] != 0) rotated[w] = size[r];
                    }
                }
                return rotated;
            }
        }

        /// <summary>The middle, in design-local metres.</summary>
        public Vector3 Center => ((Vector3)min + (Vector3)RotatedSize * 0.5f) * Cell;

        public Quaternion Rotation => Quaternion.LookRotation(GridOrientation.Axis(orientation, 2), GridOrientation.Axis(orientation, 1));

        public static BlockData Create(BlockType type, Vector3Int min, Vector3Int size, int orientation)
        {
            return new BlockData { type = type, min = min, size = size, orientation = orientation, color = BlockCatalog.DefaultColor(type) };
        }
    }
}
