using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>
    /// A generated course as plain data, samples every 2 m on a closed loop. It holds no Unity
    /// objects, so it can be made on a worker thread.
    /// </summary>
    public class CourseData
    {
        public Vector3[] Points;
        public Vector3[] Tangents;
        /// <summary>The racing line's sideways offset at each sample, in metres.</summary>
        public float[] Line;
        public int[] Checkpoints;
        /// <summary>The modules actually placed.</summary>
        public List<int> Modules;
        /// <summary>In metres.</summary>
        public float Length;

        public Vector3 Right(int i)
        {
            throw new NotImplementedException();
        }

        public int Wrap(int i)
        {
            throw new NotImplementedException();
        }
    }
}
