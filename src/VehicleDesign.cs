using System;
using System.Collections.Generic;

namespace BlockRacers
{
    /// <summary>A car as the list of its blocks.</summary>
    [Serializable]
    public class VehicleDesign
    {
        public List<BlockData> blocks = new List<BlockData>();

        public int Count => blocks.Count;

        public static VehicleDesign Starter()
        {
            throw new NotImplementedException();
        }

        public static VehicleDesign FromJson(string json)
        {
            throw new NotImplementedException();
        }

        public string ToJson()
        {
            throw new NotImplementedException();
        }

        public VehicleDesign Clone()
        {
            throw new NotImplementedException();
        }

        /// <summary>Why the car can't drive yet; drivable says whether it can.</summary>
        public List<string> Validate(out bool drivable)
        {
            throw new NotImplementedException();
        }

        public HashSet<int> ConnectedToRoot()
        {
            throw new NotImplementedException();
        }

        /// <summary>Null when the block fits, else why not.</summary>
        public string CheckPlacement(BlockData b)
        {
            throw new NotImplementedException();
        }

        public string CheckReplace(int index, BlockData b)
        {
            throw new NotImplementedException();
        }

        public void Add(BlockData b)
        {
            throw new NotImplementedException();
        }

        public void Replace(int index, BlockData b)
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        /// <summary>-1 when there is no seat.</summary>
        public int SeatIndex()
        {
            throw new NotImplementedException();
        }

        public int CountOf(BlockType type)
        {
            throw new NotImplementedException();
        }

        public void EnginePoints(out int used, out int limit)
        {
            throw new NotImplementedException();
        }
    }
}
