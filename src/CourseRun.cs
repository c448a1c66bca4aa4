using System.Globalization;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// One car's race on a course: its grid place, checkpoints, laps and times. A gate counts only
    /// when the car passes it going forward and it is the next one due, so a lap is every gate in
    /// order, ending at the line; driving backwards counts nothing.
    /// </summary>
    public class CourseRun
    {
        public int Laps = 3;
        /// <summary>Puts a car back on the road that has fallen, gone far off it, lain on its roof or stuck with its pedal down.</summary>
        public bool AutoReset = true;

        readonly CourseBuilder course;
        readonly VehicleBody car;
        int sample;
        int nextGate;
        float lapStart;
        float lostFor;

        /// <summary>Puts the car on its grid slot behind the line: two abreast, rows 8 m apart.</summary>
        public CourseRun(CourseBuilder course, VehicleBody car, int gridSlot)
        {
            this.course = course;
            this.car = car;
            Slot = gridSlot;
            // Starting behind the line counts as having passed it.
            nextGate = 1;
            sample = course.Course.Wrap(-3 - gridSlot / 2 * 4);
            Vector3 side = course.transform.TransformDirection(course.Course.Right(sample)) * (gridSlot % 2 == 0 ? -3f : 3f);
            car.PlaceOn(course.WorldPoint(sample) + side + Vector3.up * 0.3f, course.WorldTangent(sample));
            car.ResetOverride = c => ResetToTrack();
        }

        public int Slot { get; }
        /// <summary>The sample the car is nearest, followed along the course.</summary>
        public int Sample => sample;
        public bool Started { get; private set; }
        public bool Finished => Lap >= Laps;
        /// <summary>Seconds since Begin; it stops at the finish.</summary>
        public float Time { get; private set; }
        /// <summary>Laps completed.</summary>
        public int Lap { get; private set; }
        /// <summary>The checkpoint due next; 0 is the line.</summary>
        public int NextGate => nextGate;
        public float LapTime => Time - lapStart;
        /// <summary>0 until a lap is done.</summary>
        public float LastLap { get; private set; }
        public float BestLap { get; private set; }
        public bool WrongWay { get; private set; }

        public void Begin()
        {
            Started = true;
        }

        /// <summary>Follows the car along the course and, once begun and until the finish, times it and counts its gates.</summary>
        public void Update(float dt)
        {
            if (!car) return;
            CourseData c = course.Course;
            int was = sample;
            sample = course.Nearest(car.transform.position, sample, 30);
            if (!Started || Finished) return;

            Time += dt;
            int moved = Ahead(was, sample);
            int gate = c.Checkpoints[nextGate];
            if (moved > 0 && Ahead(was, gate) > 0 && Ahead(was, gate) <= moved)
            {
                if (nextGate == 0)
                {
                    LastLap = LapTime;
                    BestLap = BestLap > 0f ? Mathf.Min(BestLap, LastLap) : LastLap;
                    lapStart = Time;
                    Lap++;
                }
                nextGate = (nextGate + 1) % c.Checkpoints.Length;
            }

            Vector3 along = course.WorldTangent(sample);
            WrongWay = Vector3.Dot(car.transform.forward, along) < -0.3f && Vector3.Dot(car.Body.linearVelocity, along) < -2f;

            if (!AutoReset) return;
            Vector3 off = car.transform.position - course.WorldPoint(sample);
            float aside = (c.Flags[sample] & ModuleFlags.Open) != 0 ? 60f : 25f;
            bool stuck = Mathf.Abs(car.Pedal) > 0.1f && car.Body.linearVelocity.magnitude < 0.5f;
            bool lost = off.y < -6f || new Vector2(off.x, off.z).magnitude > aside || car.transform.up.y < 0.2f || stuck;
            lostFor = lost ? lostFor + dt : 0f;
            if (lostFor > 3f) ResetToTrack();
        }

        /// <summary>The car back on the road where it got to, facing the right way.</summary>
        public void ResetToTrack()
        {
            lostFor = 0f;
            car.PlaceOn(course.WorldPoint(sample) + Vector3.up * 0.3f, course.WorldTangent(sample));
        }

        /// <summary>Leader first: finishers by their time, then the others by how far they have got.</summary>
        public static int Compare(CourseRun a, CourseRun b)
        {
            if (a.Finished != b.Finished) return a.Finished ? -1 : 1;
            if (a.Finished) return a.Time.CompareTo(b.Time);
            return b.Progress.CompareTo(a.Progress);
        }

        /// <summary>"01:23.45"; "--:--.--" for no time yet.</summary>
        public static string FormatTime(float seconds)
        {
            if (seconds <= 0f) return "--:--.--";
            int minutes = (int)(seconds / 60f);
            return minutes.ToString("00") + ":" + (seconds - minutes * 60).ToString("00.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Samples covered since the start: whole laps, then from the last gate passed.</summary>
        int Progress
        {
            get
            {
                int[] gates = course.Course.Checkpoints;
                int last = gates[(nextGate + gates.Length - 1) % gates.Length];
                return Lap * course.Course.Points.Length + last + Ahead(last, sample);
            }
        }

        /// <summary>How many samples b lies ahead of a, the short way round: negative behind.</summary>
        int Ahead(int a, int b)
        {
            int n = course.Course.Points.Length;
            int d = ((b - a) % n + n) % n;
            return d > n / 2 ? d - n : d;
        }
    }
}
