/*
 * Bundles step counters, widths, a 2D point and a height as mutable fields copied on assignment.
 */
using Unity.Mathematics;

namespace BlockRacers
{
    public struct GroundQuery
    {
        public int Sample;
        public int Step;
        public int Steps;
        public float Across;
        public float Half;
        public float Edge;
        public float OtherEdge;
        public UnityEngine.Vector2 Point;
        public float Height;
    }
}
