namespace BlockRacers
{
    /// <summary>
    /// One player's standing in a race, as the server sends it. The default means no result:
    /// not racing, no place.
    /// </summary>
    public struct RaceResult
    {
        public bool Racing;
        public bool Finished;
        /// <summary>Finish time in seconds.</summary>
        public float Time;
        public float BestLap;
        /// <summary>1-based.</summary>
        public int Place;
        /// <summary>Laps completed.</summary>
        public int Lap;
        public int Laps;

        public static RaceResult From(CourseRun run, int place)
        {
            return new RaceResult
            {
                Racing = true,
                Finished = run.Finished,
                Time = run.Time,
                BestLap = run.BestLap,
                Place = place,
                Lap = run.Lap,
                Laps = run.Laps
            };
        }
    }
}
