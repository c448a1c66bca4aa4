using System;
using System.Collections.Generic;

namespace BlockRacers
{
    /// <summary>Makes the course for a seed, dirt level, section mask and module plan.</summary>
    public static class CourseGenerator
    {
        /// <summary>The dirt levels' names, indexed by RoomSettings.DirtLevel.</summary>
        public static readonly string[] DirtLevels = { "Low", "Medium", "High" };

        public static CourseData Generate(int seed, int dirt, int mask, List<int> plan)
        {
            throw new NotImplementedException();
        }
    }
}
