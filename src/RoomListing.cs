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

        /// <summary>
        /// One line of the master's LIST answer: code|host|humans|bots|phase|dirt|cores|build|laps,
        /// the room's own report in its order, with the phase as a number. Null for a line that
        /// can't be read.
        /// </summary>
        public static RoomListing Parse(string line)
        {
            string[] f = (line ?? "").Split('|');
            if (f.Length != 9 || f[0].Length == 0) return null;
            int[] n = new int[7];
            for (int i = 0; i < n.Length; i++)
                if (!int.TryParse(f[i + 2], out n[i])) return null;
            if (!Enum.IsDefined(typeof(GarageGame.Phase), n[2])) return null;
            return new RoomListing
            {
                Code = f[0], Host = f[1], Humans = n[0], Bots = n[1],
                PhaseName = ((GarageGame.Phase)n[2]).ToString(),
                Dirt = n[3], Cores = n[4], Build = n[5], Laps = n[6],
            };
        }
    }
}
