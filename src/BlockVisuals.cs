using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>Builds the looks of blocks and their materials.</summary>
    public static class BlockVisuals
    {
        public static Material Ghost => throw new NotImplementedException();

        public static Material ForColor(Color color)
        {
            throw new NotImplementedException();
        }

        public static Transform Create(BlockData block, Transform parent, Material materialOverride, Color? paint, string ownerName)
        {
            throw new NotImplementedException();
        }
    }
}
