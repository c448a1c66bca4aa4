using System;

namespace BlockRacers
{
    /// <summary>What an engine block gives a car.</summary>
    public class EngineSpec
    {
        public int Points;

        public static EngineSpec For(BlockType type)
        {
            throw new NotImplementedException();
        }
    }
}
