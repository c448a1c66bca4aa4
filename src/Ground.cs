/*
 * Defines two independent surface enums, a fifteen-member SurfaceKind and a six-member
 * SurfaceType; shared names do not share values.
 */
using Unity.Mathematics;
using UnityEngine;

namespace BlockRacers
{
    public enum SurfaceKind
    {
        Paint,
        Wall,
        Concrete,
        Wood,
        Galvanized,
        Corrugated,
        Bark,
        Leaves,
        Needles,
        Stone,
        Fabric,
        Coral,
        Straw,
        Plastic,
        Snow
    }

    /// <summary>
    /// Concrete here is 0, while SurfaceKind.Concrete is 2.
    /// </summary>
    public enum SurfaceType
    {
        Concrete,
        Dirt,
        Grass,
        Sand,
        Snow,
        Mud
    }
}
