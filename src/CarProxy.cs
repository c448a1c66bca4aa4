using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>Shows another player's car from the poses received for it.</summary>
    public class CarProxy : MonoBehaviour
    {
        public float Speed => throw new NotImplementedException();
        public int Received => throw new NotImplementedException();
        public int Dropped => throw new NotImplementedException();
        public int BufferCount => throw new NotImplementedException();
        /// <summary>Seconds the sender's clock is behind.</summary>
        public float ClockOffset => throw new NotImplementedException();

        public void Push(CarState state)
        {
            throw new NotImplementedException();
        }
    }
}
