// Stand-in for UnityEngine.Random: uniform random numbers from a shared, randomly seeded generator.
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

        /// <summary>A float in [min, max]: both ends included.</summary>
        public static float Range(float min, float max)
        {
            float t = (float)(System.Random.Shared.Next(0, 16777217) / 16777216.0);
            return min + (max - min) * t;
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => Range(0f, 1f);
    }
}
