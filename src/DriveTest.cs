using System.Text;
using UnityEngine;

namespace BlockRacers
{
	/// <summary>
	/// Scripted test drive in Play mode: a car doing a straight-line acceleration run, a
	/// full-lock hold, a slalom, straight braking and a handbrake turn. Run() spawns the car,
	/// which drives for 24 s, samples its motion once a second and writes the report to the
	/// Console at the end.
	/// </summary>
	public class DriveTest : MonoBehaviour
	{
		public VehicleBody Vehicle;
		public string Report => log.ToString();
		public bool Done { get; private set; }

		readonly StringBuilder log = new StringBuilder();
		float t;
		float maxRoll, maxPitch, topSpeed;
		float sampleTimer;
		bool flipped;

		public static DriveTest Run(VehicleDesign design, Vector3 position, float yaw)
		{
			VehicleBody v = VehicleBody.Spawn(design, position, Quaternion.Euler(0f, yaw, 0f));
			v.name = "Drive test";
			DriveTest d = v.gameObject.AddComponent<DriveTest>();
			d.Vehicle = v;
			return d;
		}

		string Springs()
		{
			// Empty when the car has no springs, so the line ends at the wheel count.
			if (Vehicle.SpringCount == 0) return "";
			StringBuilder sb = new StringBuilder(", springs cm");
			for (int i = 0; i < Vehicle.SpringCount; i++) sb.Append(' ').Append((Vehicle.SpringCompression(i) * 100f).ToString("0"));
			return sb.ToString();
		}

		void FixedUpdate()
		{
			if (Done) return;
			t += Time.fixedDeltaTime;

			string phase;
			// Timeline in seconds: 0–6 accelerate, 6–10 right lock, 10–16 slalom, 16–19 brake,
			// 19–23 handbrake turn, then idle until 24.
			if (t < 6f)
			{
				phase = "accelerate";
				Vehicle.Pedal = 1f; Vehicle.SteerInput = 0f;
			}
			else if (t < 10f)
			{
				phase = "full lock";
				Vehicle.Pedal = 1f; Vehicle.SteerInput = 1f;
			}
			else if (t < 16f)
			{
				phase = "slalom";
				Vehicle.Pedal = 1f;
				// The sine's sign flips steering between full right and full left every 1.2 s,
				// with no ramp. Mathf.Sign(0) is 1, so it starts right.
				Vehicle.SteerInput = Mathf.Sign(Mathf.Sin((t - 10f) * Mathf.PI / 1.2f));
			}
			else if (t < 19f)
			{
				phase = "brake";
				Vehicle.Pedal = -1f; Vehicle.SteerInput = 0f;
			}
			else if (t < 23f)
			{
				phase = "handbrake turn";
				Vehicle.Pedal = 1f; Vehicle.SteerInput = -1f;
				// Handbrake is held only from 20.5 to 21.5 s, mid-way through the left-lock phase.
				Vehicle.Handbrake = t > 20.5f && t < 21.5f;
			}
			else
			{
				phase = "done";
				Vehicle.Pedal = 0f; Vehicle.SteerInput = 0f; Vehicle.Handbrake = false;
			}

			// Tilt. Asin of the local right and forward axes' world-Y components.
			Transform tr = Vehicle.transform;
			// Clamped because a dot of unit vectors can drift just past ±1, where Asin returns
			// NaN. The minus sign flips the roll sign.
			float roll = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(tr.right, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg;
			float pitch = Mathf.Asin(Mathf.Clamp(Vector3.Dot(tr.forward, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg;

			if (t > 1f)
			{
				// Ignore the first second: settling from spawn is not cornering.
				maxRoll = Mathf.Max(maxRoll, Mathf.Abs(roll));
				maxPitch = Mathf.Max(maxPitch, Mathf.Abs(pitch));
			}
			topSpeed = Mathf.Max(topSpeed, Mathf.Abs(Vehicle.SpeedKmh));
			// Up vector below 0.2 means tilted past about 78°. Once set, the flag stays set.
			if (Vector3.Dot(tr.up, Vector3.up) < 0.2f) flipped = true;

			sampleTimer += Time.fixedDeltaTime;
			if (sampleTimer >= 1f)
			{
				// Reset rather than decremented, so rows drift slightly later than whole seconds.
				sampleTimer = 0f;
				float yawRate = Vector3.Dot(Vehicle.Body.angularVelocity, Vector3.up) * Mathf.Rad2Deg;
				// Lateral acceleration in g: yaw rate times speed over gravity.
				float lat = yawRate * Mathf.Deg2Rad * Vehicle.Body.linearVelocity.magnitude / 9.81f;
				// Signed angle between heading and actual motion: the drift you can feel.
				float slip = Vector3.SignedAngle(tr.forward, Vector3.ProjectOnPlane(Vehicle.Body.linearVelocity, Vector3.up), Vector3.up);
				log.AppendLine(t.ToString("0.0") + "s " + phase
					+ ": " + Vehicle.SpeedKmh.ToString("0") + " km/h"
					+ ", yaw " + yawRate.ToString("0") + " deg/s"
					+ ", lat " + lat.ToString("0.00") + " g"
					+ ", slip " + (Vehicle.Body.linearVelocity.magnitude > 1f ? slip.ToString("0") : "-")
					+ ", roll " + roll.ToString("0") + ", pitch " + pitch.ToString("0")
					+ ", wheels " + Vehicle.GroundedWheels + "/" + Vehicle.Wheels.Count
					+ Springs());
			}

			// Done makes later FixedUpdates return at once. The controls stay at the zeros set
			// after 23 s.
			if (t >= 24f)
			{
				Done = true;
				log.AppendLine("top " + topSpeed.ToString("0") + " km/h, max roll " + maxRoll.ToString("0")
					+ ", max pitch " + maxPitch.ToString("0")
					+ ", flipped " + flipped);
				Debug.Log("[DriveTest]\n" + Report);
			}
		}
	}
}
