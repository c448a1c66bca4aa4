using System.Collections.Generic;

namespace BlockRacers
{
    /// <summary>The sections courses are made from. Bit i of a mask stands for All[i].</summary>
    public static class CourseModules
    {
        public static readonly CourseModule[] All =
        {
            new CourseModule("Straight"),
            new CourseModule("Long bend"),
            new CourseModule("Hairpin"),
            new CourseModule("Chicane"),
            new CourseModule("S-bends"),
            new CourseModule("Hill"),
            new CourseModule("Bridge", ModuleFlags.Bridge),
            new CourseModule("Mountain tunnel"),
            new CourseModule("Dirt stretch", ModuleFlags.Dirt),
            new CourseModule("Open area", ModuleFlags.Open | ModuleFlags.NoWalls | ModuleFlags.NoBarrier)
        };

        public static readonly int AllMask = (1 << All.Length) - 1;

        /// <summary>How many real modules the mask holds.</summary>
        public static int CountIn(int mask)
        {
            int count = 0;
            for (int i = 0; i < All.Length; i++)
                if ((mask & (1 << i)) != 0) count++;
            return count;
        }

        public static IEnumerable<int> MakePlan(System.Random rng, int mask, int count, List<int> previous)
        {
            throw new System.NotImplementedException();
        }

        public static int Draw(System.Random rng, int mask, List<int> plan, bool areaUsedElsewhere, int outgoing)
        {
            throw new System.NotImplementedException();
        }
    }
}
