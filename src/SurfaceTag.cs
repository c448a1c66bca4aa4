using UnityEngine;

namespace BlockRacers
{
    /// <summary>Tells the wheels what the collider on this object is made of.</summary>
    public class SurfaceTag : MonoBehaviour
    {
        public SurfaceType Type;
    }
}
