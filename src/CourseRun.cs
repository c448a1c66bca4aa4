using System;

namespace BlockRacers
{
    /// <summary>One car's race on a course: its grid place, checkpoints, laps and times.</summary>
    public class CourseRun
    {
        public int Laps = 3;
        public bool AutoReset = true;

        public CourseRun(CourseBuilder course, VehicleBody car, int gridSlot)
        {
            throw new NotImplementedException();
        }

        public int Slot => throw new NotImplementedException();
        public int Sample => throw new NotImplementedException();
        public bool Started => throw new NotImplementedException();
        public bool Finished => throw new NotImplementedException();
        public float Time => throw new NotImplementedException();
        public int Lap => throw new NotImplementedException();
        public int NextGate => throw new NotImplementedException();
        public float LapTime => throw new NotImplementedException();
        public float LastLap => throw new NotImplementedException();
        public float BestLap => throw new NotImplementedException();
        public bool WrongWay => throw new NotImplementedException();

        public void Begin()
        {
            throw new NotImplementedException();
        }

        public void Update(float dt)
        {
            throw new NotImplementedException();
        }

        public void ResetToTrack()
        {
            throw new NotImplementedException();
        }

        public static int Compare(CourseRun a, CourseRun b)
        {
            throw new NotImplementedException();
        }

        public static string FormatTime(float seconds)
        {
            throw new NotImplementedException();
        }
    }
}
