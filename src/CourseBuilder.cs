using System;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>Builds a course's road, ground and scenery from its data, in its own space.</summary>
    public class CourseBuilder : MonoBehaviour
    {
        public Material RoadMaterial;
        public Material GroundMaterial;
        public float GroundStep = 4f;

        /// <summary>Null until a course is built.</summary>
        public CourseData Course { get; private set; }

        public void Build(CourseData data, int seed)
        {
            throw new NotImplementedException();
        }

        public void BuildStrip()
        {
            throw new NotImplementedException();
        }

        public void SetVisible(bool on)
        {
            throw new NotImplementedException();
        }

        public int Nearest(Vector3 position, int hint = -1, int window = 30)
        {
            throw new NotImplementedException();
        }

        public Vector3 WorldPoint(int i)
        {
            throw new NotImplementedException();
        }

        public Vector3 WorldTangent(int i)
        {
            throw new NotImplementedException();
        }
    }
}
