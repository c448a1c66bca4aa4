namespace BlockRacers
{
    /// <summary>What an engine block gives a car.</summary>
    public class EngineSpec
    {
        /// <summary>What the engine uses of the car's engine points.</summary>
        public int Points;
        /// <summary>In watts, at the wheels.</summary>
        public float Power;

        /// <summary>Null for a block that isn't an engine.</summary>
        public static EngineSpec For(BlockType type)
        {
            switch (type)
            {
                case BlockType.SmallEngine: return new EngineSpec { Points = 1, Power = 30000f };
                case BlockType.ElectricMotor: return new EngineSpec { Points = 1, Power = 25000f };
                case BlockType.V8Engine: return new EngineSpec { Points = 3, Power = 90000f };
                default: return null;
            }
        }
    }
}
