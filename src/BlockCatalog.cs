using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>What each block type is: its name, size, color, mass and part in the car.</summary>
    public static class BlockCatalog
    {
        /// <summary>The room's limit on power cores, read when a design is checked.</summary>
        public static int MaxPowerCores = 4;

        /// <summary>Every block type, in palette order.</summary>
        public static BlockType[] All => throw new NotImplementedException();

        public static string DisplayName(BlockType type)
        {
            throw new NotImplementedException();
        }

        public static Vector3Int DefaultSize(BlockType type)
        {
            throw new NotImplementedException();
        }

        public static Color DefaultColor(BlockType type)
        {
            throw new NotImplementedException();
        }

        public static bool IsResizable(BlockType type)
        {
            throw new NotImplementedException();
        }

        /// <summary>The local axis the block's shape is mirror-symmetric across.</summary>
        public static int SymmetryAxis(BlockType type)
        {
            throw new NotImplementedException();
        }

        /// <summary>In kg.</summary>
        public static float Mass(BlockType type, Vector3Int size)
        {
            throw new NotImplementedException();
        }

        public static bool IsEngine(BlockType type)
        {
            throw new NotImplementedException();
        }
    }
}
