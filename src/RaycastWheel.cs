using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>A wheel that finds the ground with a ray.</summary>
    public class RaycastWheel : MonoBehaviour
    {
        public bool Grounded => throw new NotImplementedException();
        public SurfaceType Surface => throw new NotImplementedException();
    }
}
