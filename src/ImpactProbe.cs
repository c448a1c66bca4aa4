using System.Text;
using UnityEngine;

namespace BlockRacers
{
	/// <summary>
	/// Diagnoses collision incidents: attach to a physics actor, it logs every collision
	/// (relative velocity, impulse, contact normal, the body's speed) and the body's extremes
	/// (max speed, max angular speed, max vertical speed).
	/// </summary>
	[RequireComponent(typeof(Rigidbody))]
	public class ImpactProbe : MonoBehaviour
	{
		Rigidbody body;
		public float MaxSpeed, MaxAngular, MaxUp, MaxImpulse, MaxDepenetrationLike;
		public int Hits;
		public float LastHitSpeed;
		public Vector3 LastNormal;
		readonly StringBuilder log = new StringBuilder();
		float time;

		void Awake() { body = GetComponent<Rigidbody>(); }

		void FixedUpdate()
		{
			time += Time.fixedDeltaTime;
			Vector3 v = body.linearVelocity;
			MaxSpeed = Mathf.Max(MaxSpeed, v.magnitude);
			// Upward speed only; stays 0 if the body never rises.
			MaxUp = Mathf.Max(MaxUp, v.y);
			MaxAngular = Mathf.Max(MaxAngular, body.angularVelocity.magnitude);
		}

		void OnCollisionEnter(Collision c)
		{
			Hits++;
			// Speed of the two bodies relative to each other, not this body's own speed.
			LastHitSpeed = c.relativeVelocity.magnitude;
			MaxImpulse = Mathf.Max(MaxImpulse, c.impulse.magnitude);
			// Only the first contact's normal is kept. With no contacts the previous normal
			// remains and is logged.
			if (c.contactCount > 0) LastNormal = c.GetContact(0).normal;
			// Checked before appending, so the last line can pass 2000 chars. Hits and maxima keep
			// counting after the log stops.
			if (log.Length < 2000)
				log.AppendLine("t=" + time.ToString("0.00") + " hit " + c.collider.name
					+ " rel=" + c.relativeVelocity.magnitude.ToString("0.0")
					+ " impulse=" + c.impulse.magnitude.ToString("0")
					+ " n=" + LastNormal.ToString("0.00")
					+ " speed=" + body.linearVelocity.magnitude.ToString("0.0")
					+ " ang=" + body.angularVelocity.magnitude.ToString("0.0"));
		}

		public string Report() =>
			"maxSpeed=" + MaxSpeed.ToString("0.0") + " maxUp=" + MaxUp.ToString("0.0")
			+ " maxAng=" + MaxAngular.ToString("0.0") + " hits=" + Hits
			+ " maxImpulse=" + MaxImpulse.ToString("0") + "\n" + log;
	}
}
