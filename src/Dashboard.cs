using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>The speed, lap and place readout in front of the driver's seat.</summary>
    public class Dashboard : MonoBehaviour
    {
        public void Set(float speedKmh, string lap, string place)
        {
            throw new NotImplementedException();
        }
    }
}
