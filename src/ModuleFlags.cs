/*
 * Seven single-bit flags packed in a byte and combinable with bitwise OR; None is zero and the top
 * bit is unused.
 */
using Unity.Mathematics;
using UnityEngine;

namespace BlockRacers
{
    [System.Flags]
    public enum ModuleFlags : byte
    {
        None = 0,
        NoRoad = 1 << 0,
        NoWalls = 1 << 1,
        Bridge = 1 << 2,
        Dirt = 1 << 3,
        Open = 1 << 4,
        GroundRoad = 1 << 5,
        NoBarrier = 1 << 6
    }
}
