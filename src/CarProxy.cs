using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// Shows another player's car from the poses received for it: they are buffered and the car is shown a tenth of
    /// a second behind the newest, between the two poses around that moment.
    /// </summary>
    public class CarProxy : MonoBehaviour
    {
        /// <summary>Seconds the car is shown behind the sender's clock.</summary>
        const float Delay = 0.1f;
        const int Capacity = 32;

        readonly List<CarState> buffer = new List<CarState>();
        Rigidbody body;
        double offset;
        Vector3 velocity;

        /// <summary>In m/s, as shown.</summary>
        public float Speed => velocity.magnitude;
        public int Received { get; private set; }
        /// <summary>Poses that came after a newer one, or were pushed out of a full buffer.</summary>
        public int Dropped { get; private set; }
        public int BufferCount => buffer.Count;
        /// <summary>Seconds the sender's clock is behind.</summary>
        public float ClockOffset => (float)offset;

        void Awake()
        {
            body = GetComponent<Rigidbody>();
        }

        public void Push(CarState state)
        {
            // The quickest delivery tells the clocks apart best; slower ones raise the guess only a little.
            double sample = Time.timeAsDouble - state.Time;
            offset = Received == 0 || sample < offset ? sample : offset + (sample - offset) * 0.02;
            Received++;
            if (buffer.Count > 0 && state.Time <= buffer[buffer.Count - 1].Time)
            {
                Dropped++;
                return;
            }
            buffer.Add(state);
            if (buffer.Count > Capacity)
            {
                buffer.RemoveAt(0);
                Dropped++;
            }
        }

        void Update()
        {
            if (buffer.Count == 0) return;
            double shown = Time.timeAsDouble - offset - Delay;
            // Poses before the pair around the moment shown are done with; past the newest, the car waits there.
            while (buffer.Count > 2 && buffer[1].Time <= shown) buffer.RemoveAt(0);
            CarState a = buffer[0], b = buffer[buffer.Count > 1 ? 1 : 0];
            float t = b.Time > a.Time ? Mathf.Clamp01((float)((shown - a.Time) / (b.Time - a.Time))) : 1f;
            velocity = Vector3.Lerp(a.Velocity, b.Velocity, t);
            body.linearVelocity = velocity;
            transform.SetPositionAndRotation(Vector3.Lerp(a.Position, b.Position, t), Quaternion.Slerp(a.Rotation, b.Rotation, t));
        }
    }
}
