// Stand-in for UnityEngine.Random: uniform random ints from a shared, randomly seeded generator.
namespace UnityEngine
{
    public static class Random
    {
        /// <summary>An int in [min, max): max is excluded. Returns min when max <= min.</summary>
        public static int Range(int min, int max)
        {
            if (max <= min)
            {
                return min;
            }
            return System.Random.Shared.Next(min, max);
        }
    }
}
