/*
 * Describes one wheel mount; copies of the struct share one Chain list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    public struct WheelMount
    {
        public int BlockIndex;
        public bool Steers;
        public bool Suspended;
        public bool Attached;
        public List<int> Chain;
    }
}
