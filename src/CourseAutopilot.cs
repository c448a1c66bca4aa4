using UnityEngine;

namespace BlockRacers
{
	/// <summary>
	/// Drives a car around the CourseBuilder track. Steering aims at a point ahead along
	/// the racing line, further ahead the faster the car goes; the speed it holds drops
	/// with the sharpest bend just ahead. A car that sits still with throttle on for more
	/// than two seconds is put back on the track by the run.
	/// </summary>
	public class CourseAutopilot : MonoBehaviour
	{
		public CourseBuilder Track;

		/// <summary>Distance in metres the steering looks ahead at standstill.</summary>
		public float Lookahead = 14f;
		public float MaxSpeed = 22f;
		public int Resets;

		/// <summary>The run whose responsibilities the driver takes over (null for a bare track).</summary>
		public CourseRun Run;

		VehicleBody car;
		float stuckFor;

		/// <summary>Replaces whatever was driving the car and takes its controls.</summary>
		public static CourseAutopilot Attach(VehicleBody car, CourseBuilder track, CourseRun run)
		{
			car.UsePlayerInput(null);
			CourseAutopilot a = car.gameObject.AddComponent<CourseAutopilot>();
			a.car = car;
			a.Track = track;
			a.Run = run;
			return a;
		}

		void Update()
		{
			if (!car || Track.Course == null) return;
			CourseData c = Track.Course;

			// From the run's progress while a run is going, else from the nearest point.
			int here = Run != null ? Run.Sample : Track.Nearest(car.transform.position);
			float speed = car.Body.linearVelocity.magnitude;

			// Aim point: ahead along the track, offset by that sample's line.
			int ahead = Mathf.RoundToInt((Lookahead + speed * 0.4f) / 2f);
			int aim = c.Wrap(here + ahead);
			Vector3 target = Track.transform.TransformPoint(c.Points[aim] + c.Right(aim) * c.Line[aim]);

			// Steer towards the aim point's bearing, with some extra gain.
			Vector3 local = car.transform.InverseTransformPoint(target);
			// Bearing in radians times 2.2 reaches full lock at about 0.45 rad (26°).
			car.SteerInput = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * 2.2f, -1f, 1f);

			// Steepest swing of the track just ahead, so it brakes in good time.
			float bend = 0f;
			// Compares samples 2 to 19 ahead against the current tangent and keeps the widest
			// angle.
			for (int i = 2; i < 20; i++)
			{
				Vector3 a = c.Tangents[c.Wrap(here + i)];
				bend = Mathf.Max(bend, Vector3.Angle(c.Tangents[c.Wrap(here)], a));
			}
			// Up to 20° keeps MaxSpeed, and 120° or more gives 9 m/s. 70° with the default gives
			// 15.5 m/s.
			float allowed = Mathf.Lerp(MaxSpeed, 9f, Mathf.InverseLerp(20f, 120f, bend));

			// Throttle below the allowed speed, brake when more than two metres per second over,
			// coast in between.
			car.Pedal = speed < allowed ? 1f : speed > allowed + 2f ? -0.6f : 0f;
			car.Handbrake = false;

			// Stuck: not moving with throttle on while the car is free to drive.
			bool locked = car.Locked || Run != null && !Run.Started;
			stuckFor = !locked && speed < 0.5f && car.Pedal > 0f ? stuckFor + Time.deltaTime : 0f;
			// Without a run the timer keeps growing but nothing resets the car.
			if (stuckFor > 2f && Run != null) { Resets++; Run.ResetToTrack(); stuckFor = 0f; }
		}
	}
}
