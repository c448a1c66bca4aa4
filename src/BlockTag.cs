using UnityEngine;

namespace BlockRacers
{
    /// <summary>Marks a block's collider in the builder's preview with its index in the design.</summary>
    public class BlockTag : MonoBehaviour
    {
        public int Index;
    }
}
