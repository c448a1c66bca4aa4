using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>What each block type is: its name, size, color, mass and part in the car.</summary>
    public static class BlockCatalog
    {
        /// <summary>The room's limit on power cores, read when a design is checked.</summary>
        public static int MaxPowerCores = 4;

        /// <summary>Every block type, in palette order.</summary>
        public static readonly BlockType[] All =
        {
            BlockType.Box, BlockType.Wedge, BlockType.Seat,
            BlockType.SmallEngine, BlockType.ElectricMotor, BlockType.V8Engine,
            BlockType.PowerCore, BlockType.RoadWheel, BlockType.OffroadWheel,
            BlockType.SteeringHinge, BlockType.WideSteeringHinge, BlockType.Suspension,
            BlockType.Spoiler, BlockType.Headlight, BlockType.Taillight,
            BlockType.LicensePlate
        };

        /// <summary>
        /// Sizes are in cells along the block's own axes: x across the car, y up, z forward.
        /// Every block is shaped alike on its left and right, and a wheel's axle runs along x.
        /// The mass is for the default size.
        /// </summary>
        struct Kind
        {
            public string Name;
            public Vector3Int Size;
            public Color Color;
            public float Mass;
            public bool Resizable;

            public Kind(string name, int x, int y, int z, Color color, float mass, bool resizable = false)
            {
                Name = name;
                Size = new Vector3Int(x, y, z);
                Color = color;
                Mass = mass;
                Resizable = resizable;
            }
        }

        static readonly Dictionary<BlockType, Kind> kinds = new Dictionary<BlockType, Kind>
        {
            [BlockType.Box] = new Kind("Box", 2, 2, 2, new Color(0.82f, 0.84f, 0.88f), 16f, true),
            [BlockType.Wedge] = new Kind("Wedge", 2, 2, 2, new Color(0.82f, 0.84f, 0.88f), 8f, true),
            [BlockType.Seat] = new Kind("Seat", 4, 3, 4, new Color(0.15f, 0.15f, 0.17f), 40f),
            [BlockType.SmallEngine] = new Kind("Small engine", 2, 2, 2, new Color(0.55f, 0.56f, 0.6f), 80f),
            [BlockType.ElectricMotor] = new Kind("Electric motor", 1, 1, 1, new Color(0.2f, 0.5f, 0.9f), 40f),
            [BlockType.V8Engine] = new Kind("V8 engine", 3, 2, 4, new Color(0.75f, 0.12f, 0.1f), 180f),
            [BlockType.PowerCore] = new Kind("Power core", 1, 1, 1, new Color(1f, 0.82f, 0.25f), 60f),
            [BlockType.RoadWheel] = new Kind("Road wheel", 2, 3, 3, new Color(0.1f, 0.1f, 0.1f), 15f),
            [BlockType.OffroadWheel] = new Kind("Off-road wheel", 3, 3, 3, new Color(0.2f, 0.16f, 0.12f), 25f),
            [BlockType.SteeringHinge] = new Kind("Steering hinge", 1, 1, 1, new Color(0.95f, 0.6f, 0.1f), 5f),
            [BlockType.WideSteeringHinge] = new Kind("Wide steering hinge", 2, 1, 1, new Color(0.95f, 0.6f, 0.1f), 8f),
            [BlockType.Suspension] = new Kind("Suspension", 1, 1, 1, new Color(0.3f, 0.7f, 0.3f), 8f),
            [BlockType.Spoiler] = new Kind("Spoiler", 6, 1, 2, new Color(0.2f, 0.2f, 0.22f), 6f, true),
            [BlockType.Headlight] = new Kind("Headlight", 1, 1, 1, new Color(1f, 1f, 0.85f), 1f),
            [BlockType.Taillight] = new Kind("Taillight", 1, 1, 1, new Color(0.9f, 0.1f, 0.1f), 1f),
            [BlockType.LicensePlate] = new Kind("License plate", 2, 1, 1, new Color(0.95f, 0.95f, 0.9f), 1f)
        };

        public static string DisplayName(BlockType type)
        {
            return kinds[type].Name;
        }

        public static Vector3Int DefaultSize(BlockType type)
        {
            return kinds[type].Size;
        }

        public static Color DefaultColor(BlockType type)
        {
            return kinds[type].Color;
        }

        public static bool IsResizable(BlockType type)
        {
            return kinds[type].Resizable;
        }

        /// <summary>The local axis the block's shape is mirror-symmetric across.</summary>
        public static int SymmetryAxis(BlockType type)
        {
            return 0;   // Every block is shaped alike left and right (see Kind).
        }

        /// <summary>In kg.</summary>
        public static float Mass(BlockType type, Vector3Int size)
        {
            // A resized block weighs in proportion to its volume.
            Vector3Int standard = kinds[type].Size;
            return kinds[type].Mass * (size.x * size.y * size.z) / (standard.x * standard.y * standard.z);
        }

        public static bool IsEngine(BlockType type)
        {
            return EngineSpec.For(type) != null;
        }
    }
}
