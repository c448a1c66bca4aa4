using TMPro;
using UnityEngine;

namespace BlockRacers
{
	/// <summary>A garage bay in the lobby, with a door that swings up when it opens.</summary>
	public class Garage : MonoBehaviour
	{
		public void Paint(Color color)
		{
			if (Stripe) Stripe.sharedMaterial = Surfaces.For(color);
			// The door gets 85% of the paint plus 15% white, a lighter shade of the stripe.
			if (DoorPanel) DoorPanel.sharedMaterial = Surfaces.For(color * 0.85f + Color.white * 0.15f);
		}

		public void SetLabel(string text, Color color)
		{
			if (!Label) return;
			Label.text = text;
			Label.color = color;
		}

		public int Index;
		/// <summary>Rotated up and away over DoorTime.</summary>
		public Transform Door;
		public TextMesh Label;
		public bool Open;
		public MeshRenderer Stripe;
		public MeshRenderer DoorPanel;
		public const float Width = 14f;
		public const float Depth = 16f;
		public const float Height = 7f;
		public const float Wall = 0.5f;
		public const float DoorWidth = 11f;
		public const float DoorHeight = 5.5f;
		const float DoorTime = 1.4f;
		public Vector3 PadPosition => transform.TransformPoint(new Vector3(0f, 0.02f, -1.5f));
		public Quaternion Facing => transform.rotation;
		public Vector3 Outside => transform.TransformPoint(new Vector3(0f, 0f, 20f));
		/// <summary>
		/// amount runs 0..1. The door counts as shut only once it is all the way down.
		/// </summary>
		public bool FullyShut => amount <= 0f;
		float amount;
		void Update()
		{
			float target = Open ? 1f : 0f;
			if (Mathf.Approximately(amount, target)) return;
			// A full swing takes DoorTime, 1.4 s. MoveTowards stops exactly on the target, which
			// ends the updates.
			amount = Mathf.MoveTowards(amount, target, Time.deltaTime / DoorTime);
			Apply();
		}
		public void Snap(bool open)
		{
			Open = open;
			// Jumps straight to the end state with no animation.
			amount = open ? 1f : 0f;
			Apply();
		}
		void Apply()
		{
			/* Down to -90 is vertical; one sign or the other puts it through the floor. */
			if (Door) Door.localRotation = Quaternion.Euler(-90f * Mathf.SmoothStep(0f, 1f, amount), 0f, 0f);
		}
	}

	/// <summary>
	/// A stand-in for a player with nobody behind it: waits a while as if building, drives
	/// its car between a few random waypoints with simple unsticking, then parks on its
	/// ready spot.
	/// </summary>
	public class LobbyBot
	{
		public readonly PlayerSlot Slot;
		public enum Phase { Building, Driving, Parking, Parked }
		public Phase State { get; private set; }
		float timer;
		readonly System.Random rng;
		public float RaceSpeed;
		float stuckFor; float reverseFor;
		float sinceWaypoint;
		Vector3 target;
		int waypointsLeft;

		/// <summary>
		/// The seed fixes the speed and every later random choice, so the same seed replays the
		/// same bot.
		/// </summary>
		public LobbyBot(PlayerSlot slot, int seed) { Slot = slot; rng = new System.Random(seed); RaceSpeed = Range(22f, 30f); Restart(); }
		float Range(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
		public void Restart()
		{
			State = Phase.Building;
			timer = Range(8f, 35f);
		}

		public void Update(GarageGame game, float dt)
		{
			switch (State)
			{
				case Phase.Building:
					timer -= dt;
					// If StartTesting refuses, the timer stays at or below zero and the start is
					// retried every update.
					if (timer <= 0f && game.StartTesting(Slot))
					{
						State = Phase.Driving;
						// Next(3, 7) gives 3 to 6 waypoints, and the first one is just outside the
						// garage.
						waypointsLeft = rng.Next(3, 7);
						target = Slot.Garage.Outside;
						sinceWaypoint = 0f;
					}
					break;
				case Phase.Driving:
					/* Died somewhere out there: go back to building, run again. */
					if (!Slot.Car) { Restart(); return; }
					sinceWaypoint += dt;
					// A waypoint ends within 6 units or after 25 s, so a bot that cannot reach it
					// moves on.
					if (Drive(target, 16f, dt) < 6f || sinceWaypoint > 25f)
					{
						sinceWaypoint = 0f;
						if (--waypointsLeft <= 0)
						{
							State = Phase.Parking;
							Vector3 spot = game.Lobby.ReadySpot(Slot.Index);
							// Approach from 14 units in front of the ready spot before heading
							// onto it.
							target = spot + game.Lobby.transform.forward * 14f;
						}
						else
						{
							// 30 to 75 units to one side of the lobby, 0 to 70 forward.
							float side = Range(30f, 75f) * (rng.NextDouble() < 0.5 ? -1f : 1f);
							target = game.Lobby.transform.TransformPoint(new Vector3(side, 0f, Range(0f, 70f)));
						}
					}
					break;
				case Phase.Parking:
					if (!Slot.Car) { Restart(); return; }
					Vector3 mark = game.Lobby.ReadySpot(Slot.Index);
					// The final leg is when the target is already the mark, compared flat within
					// 0.1 units.
					bool finalLeg = (Flat(target) - Flat(mark)).sqrMagnitude < 0.01f;
					float d = Drive(target, finalLeg ? 4f : 12f, dt);
					if (!finalLeg && d < 4f) target = mark; /* got close, now head for the spot itself */
					else if (finalLeg && d < 1.8f)
					{
						Slot.Car.Locked = true;
						State = Phase.Parked;
					}
					break;
			}
		}

		static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0, v.z); }

		/// <summary>Steers at a point in the car's own frame and paces itself. Returns distance.</summary>
		float Drive(Vector3 point, float speed, float dt)
		{
			VehicleBody body = Slot.Car;
			Vector3 local = body.transform.InverseTransformPoint(point);
			float dist = new Vector2(local.x, local.z).magnitude;
			// Speed regardless of direction, so reversing also counts as moving.
			float currentSpeed = body.Body.linearVelocity.magnitude;
			// In radians: 0 is dead ahead, and positive is to the car's right.
			float heading = Mathf.Atan2(local.x, local.z);
			if (reverseFor > 0f)
			{
				reverseFor -= dt;
				body.Pedal = -1f;
				// Opposite steer while backing swings the nose toward the target.
				body.SteerInput = -Mathf.Sign(heading);
				return dist;
			}
			body.SteerInput = Mathf.Clamp(heading * 2f, -1f, 1f);
			// At dist 10, speed 16 and a target square to the side: min(16, 7.5) × 0.7 = 5.25.
			float wanted = Mathf.Min(speed, 1.5f + dist * 0.6f) * Mathf.Lerp(1f, 0.4f, Mathf.Abs(heading) / Mathf.PI);
			// The 1.5 gap between speeding up and braking keeps the pedal from flicking every
			// frame.
			body.Pedal = currentSpeed < wanted ? 1f : currentSpeed > wanted + 1.5f ? -0.5f : 0f;
			body.Handbrake = false;
			stuckFor = currentSpeed < 0.6f && body.Pedal > 0f ? stuckFor + dt : 0f;
			// After 2.5 s of pedal down below 0.6 speed, it backs up for 1.6 s.
			if (stuckFor > 2.5f) { reverseFor = 1.6f; stuckFor = 0f; }
			return dist;
		}

		/// <summary>The starter car in the given paint, with an electric motor or off-road
		/// wheels depending on the variant.</summary>
		public static VehicleDesign DesignFor(int variant, Color color)
		{
			VehicleDesign design = VehicleDesign.Starter();
			for (int i = 0; i < design.blocks.Count; i++)
			{
				BlockData block = design.blocks[i];
				if (block.type == BlockType.Box || block.type == BlockType.Wedge) block.color = color;
				// variant % 3 is 0 for the plain car. A negative variant gives a negative
				// remainder and changes nothing.
				if (variant % 3 == 1 && block.type == BlockType.SmallEngine)
				{
					block.type = BlockType.ElectricMotor;
					block.size = Vector3Int.one;
					block.color = BlockCatalog.DefaultColor(BlockType.ElectricMotor);
				}
				if (variant % 3 == 2 && block.type == BlockType.RoadWheel)
				{
					/* The off-road wheel is wider: wheels on the negative side move out one cell. */
					block.type = BlockType.OffroadWheel;
					if (block.min.x < 0) block.min.x -= 1;
					block.size = BlockCatalog.DefaultSize(BlockType.OffroadWheel);
					block.color = BlockCatalog.DefaultColor(BlockType.OffroadWheel);
				}
				design.blocks[i] = block;
			}
			// The returned design is rebuilt from its serialized form.
			return VehicleDesign.FromJson(design.ToJson());
		}
	}
}
