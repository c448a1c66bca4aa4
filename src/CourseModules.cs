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

        /// <summary>
        /// Count modules from the mask. What still fits of the previous plan stays where it was, so
        /// a change of settings moves as little as it can; the rest are drawn as Draw does, with a
        /// module not twice in a row while there is another.
        /// </summary>
        public static IEnumerable<int> MakePlan(System.Random rng, int mask, int count, List<int> previous)
        {
            mask = RoomSettings.CleanModules(mask);
            var plan = new List<int>();
            if (previous != null)
                foreach (int module in previous)
                    if (plan.Count < count && (mask & (1 << module)) != 0 && !(All[module].IsArea && HasArea(plan)))
                        plan.Add(module);
            while (plan.Count < count)
            {
                int module = Draw(rng, mask, plan, HasArea(plan), plan.Count > 0 ? plan[plan.Count - 1] : -1);
                // With too few modules in the mask, a repeat in a row comes next, then a second open area.
                if (module < 0) module = Draw(rng, mask, plan, HasArea(plan), -1);
                plan.Add(module >= 0 ? module : Draw(rng, mask, plan, false, -1));
            }
            return plan;
        }

        /// <summary>
        /// A module from the mask other than the outgoing one, and no open area when the plan has
        /// one elsewhere; one the plan doesn't hold yet while there is such. -1 when there is none.
        /// </summary>
        public static int Draw(System.Random rng, int mask, List<int> plan, bool areaUsedElsewhere, int outgoing)
        {
            var fresh = new List<int>();
            var repeats = new List<int>();
            for (int i = 0; i < All.Length; i++)
            {
                if ((mask & (1 << i)) == 0 || i == outgoing || areaUsedElsewhere && All[i].IsArea) continue;
                (plan.Contains(i) ? repeats : fresh).Add(i);
            }
            List<int> from = fresh.Count > 0 ? fresh : repeats;
            return from.Count > 0 ? from[rng.Next(from.Count)] : -1;
        }

        static bool HasArea(List<int> plan) => plan.Exists(m => All[m].IsArea);
    }
}
