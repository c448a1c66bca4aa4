namespace BlockRacers
{
    /// <summary>One section a course can be made from.</summary>
    public class CourseModule
    {
        public readonly string Name;
        public readonly ModuleFlags Flags;

        public CourseModule(string name, ModuleFlags flags = ModuleFlags.None)
        {
            Name = name;
            Flags = flags;
        }

        /// <summary>An open area rather than a stretch of road.</summary>
        public bool IsArea => (Flags & ModuleFlags.Open) != 0;
    }
}
