using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// Marks a drag handle of the selected block: 0..3 the bottom corners (bit 0 max x, bit 1
    /// max z), 4 the top, 100 + n the move arrows.
    /// </summary>
    public class HandleTag : MonoBehaviour
    {
        public int Index;
    }
}
