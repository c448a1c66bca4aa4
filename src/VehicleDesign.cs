using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>A car as the list of its blocks.</summary>
    [Serializable]
    public class VehicleDesign
    {
        public const int MaxParts = 300;
        /// <summary>What the engines may use without power cores; each core adds one.</summary>
        const int BasePoints = 2;

        public List<BlockData> blocks = new List<BlockData>();

        public int Count => blocks.Count;

        /// <summary>
        /// A small car that drives and steers, in cells across x and forward along z: a box body
        /// with a wedge nose, the seat centred on x = 0, a small engine ahead of it, the rear
        /// wheels on the body's sides, and the front wheels held by steering hinges alone.
        /// </summary>
        public static VehicleDesign Starter()
        {
            var design = new VehicleDesign();
            void Add(BlockType type, int x, int y, int z, Vector3Int size)
            {
                design.Add(BlockData.Create(type, new Vector3Int(x, y, z), size, 0));
            }
            Add(BlockType.Box, -3, 1, -6, new Vector3Int(6, 1, 12));
            Add(BlockType.Wedge, -3, 1, 6, new Vector3Int(6, 1, 2));
            Add(BlockType.Seat, -2, 2, -3, BlockCatalog.DefaultSize(BlockType.Seat));
            Add(BlockType.SmallEngine, -1, 2, 2, BlockCatalog.DefaultSize(BlockType.SmallEngine));
            Vector3Int wheel = BlockCatalog.DefaultSize(BlockType.RoadWheel);
            Vector3Int hinge = BlockCatalog.DefaultSize(BlockType.SteeringHinge);
            Add(BlockType.RoadWheel, 3, 0, -5, wheel);
            Add(BlockType.RoadWheel, -3 - wheel.x, 0, -5, wheel);
            Add(BlockType.SteeringHinge, 3, 1, 3, hinge);
            Add(BlockType.SteeringHinge, -3 - hinge.x, 1, 3, hinge);
            Add(BlockType.RoadWheel, 3 + hinge.x, 0, 2, wheel);
            Add(BlockType.RoadWheel, -3 - hinge.x - wheel.x, 0, 2, wheel);
            return design;
        }

        /// <summary>Throws on text that isn't JSON; empty text gives null.</summary>
        public static VehicleDesign FromJson(string json)
        {
            return JsonUtility.FromJson<VehicleDesign>(json);
        }

        public string ToJson()
        {
            return JsonUtility.ToJson(this);
        }

        public VehicleDesign Clone()
        {
            // Blocks are structs, so copying the list copies them.
            return new VehicleDesign { blocks = new List<BlockData>(blocks) };
        }

        /// <summary>Why the car can't drive yet; drivable says whether it can.</summary>
        public List<string> Validate(out bool drivable)
        {
            var issues = new List<string>();
            if (SeatIndex() < 0) issues.Add("No seat for the driver");
            if (CountOf(BlockType.RoadWheel) + CountOf(BlockType.OffroadWheel) == 0) issues.Add("No wheels");
            if (!blocks.Exists(b => BlockCatalog.IsEngine(b.type))) issues.Add("No engine");
            EnginePoints(out int used, out int limit);
            if (used > limit) issues.Add("The engines need " + used + " engine points and the car has " + limit + ": add a power core");
            int cores = CountOf(BlockType.PowerCore);
            if (cores > BlockCatalog.MaxPowerCores) issues.Add(cores + " power cores, and the room allows " + BlockCatalog.MaxPowerCores);
            int loose = SeatIndex() < 0 ? 0 : Count - ConnectedToRoot().Count;
            if (loose > 0) issues.Add(loose + (loose == 1 ? " block isn't" : " blocks aren't") + " joined to the seat");
            drivable = issues.Count == 0;
            return issues;
        }

        /// <summary>The blocks joined to the seat through touching faces, the seat included;
        /// none without a seat.</summary>
        public HashSet<int> ConnectedToRoot()
        {
            var joined = new HashSet<int>();
            int seat = SeatIndex();
            if (seat < 0) return joined;
            var open = new Queue<int>();
            joined.Add(seat);
            open.Enqueue(seat);
            while (open.Count > 0)
            {
                int i = open.Dequeue();
                for (int j = 0; j < Count; j++)
                {
                    if (!joined.Contains(j) && Touching(blocks[i], blocks[j]))
                    {
                        joined.Add(j);
                        open.Enqueue(j);
                    }
                }
            }
            return joined;
        }

        /// <summary>Faces meet: the boxes meet on one axis and overlap on the other two. Edges or
        /// corners alone don't count.</summary>
        internal static bool Touching(BlockData a, BlockData b)
        {
            Vector3Int aMax = a.min + a.RotatedSize, bMax = b.min + b.RotatedSize;
            int meet = 0, overlap = 0;
            for (int i = 0; i < 3; i++)
            {
                if (aMax[i] == b.min[i] || bMax[i] == a.min[i]) meet++;
                else if (a.min[i] < bMax[i] && b.min[i] < aMax[i]) overlap++;
            }
            return meet == 1 && overlap == 2;
        }

        /// <summary>Null when the block fits, else why not.</summary>
        public string CheckPlacement(BlockData b)
        {
            if (Count >= MaxParts) return "A car can have at most " + MaxParts + " parts";
            return CheckReplace(-1, b);
        }

        /// <summary>As CheckPlacement, with the block at index taken out first.</summary>
        public string CheckReplace(int index, BlockData b)
        {
            if (b.min.y < 0) return "Blocks can't go below the mat";
            Vector3Int bMax = b.min + b.RotatedSize;
            for (int i = 0; i < Count; i++)
            {
                if (i == index) continue;
                BlockData other = blocks[i];
                Vector3Int otherMax = other.min + other.RotatedSize;
                if (b.min.x < otherMax.x && other.min.x < bMax.x && b.min.y < otherMax.y && other.min.y < bMax.y
                    && b.min.z < otherMax.z && other.min.z < bMax.z)
                {
                    return "That spot is taken by the " + BlockCatalog.DisplayName(other.type).ToLowerInvariant();
                }
            }
            return null;
        }

        public void Add(BlockData b)
        {
            blocks.Add(b);
        }

        public void Replace(int index, BlockData b)
        {
            blocks[index] = b;
        }

        public void RemoveAt(int index)
        {
            blocks.RemoveAt(index);
        }

        /// <summary>-1 when there is no seat.</summary>
        public int SeatIndex()
        {
            return blocks.FindIndex(b => b.type == BlockType.Seat);
        }

        public int CountOf(BlockType type)
        {
            return blocks.FindAll(b => b.type == type).Count;
        }

        /// <summary>The points the engines use, and what the car has: two, and one more for each
        /// power core.</summary>
        public void EnginePoints(out int used, out int limit)
        {
            used = 0;
            foreach (BlockData b in blocks)
            {
                if (BlockCatalog.IsEngine(b.type)) used += EngineSpec.For(b.type).Points;
            }
            limit = BasePoints + CountOf(BlockType.PowerCore);
        }
    }
}
