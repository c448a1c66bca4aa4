using System;

namespace BlockRacers
{
    /// <summary>One room in the master server's list.</summary>
    public class RoomListing
    {
        public string Code;
        public string Host;
        public int Humans;
        public int Bots;
        public string PhaseName;
        public int Laps;
        public int Dirt;
        public int Build;
        public int Cores;

        /// <summary>Null for a line that can't be read.</summary>
        public static RoomListing Parse(string line)
        {
            throw new NotImplementedException();
        }
    }
}
