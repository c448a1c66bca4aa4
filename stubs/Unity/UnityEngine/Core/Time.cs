// Stand-in for UnityEngine.Time: game time advanced by Host.Step; inside FixedUpdate the fixed step's time and delta.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        // At most this much game time passes in one frame, as Unity's default maximumDeltaTime.
        internal const float MaximumDeltaTime = 1f / 3f;

        internal static double frameTime;
        internal static double fixedTime;
        internal static float frameDelta;
        internal static double unscaled;
        internal static float unscaledDelta;
        internal static bool inFixedStep;
        static float fixedDelta = 0.02f;
        static readonly double startedAt = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time => (float)timeAsDouble;

        public static double timeAsDouble => inFixedStep ? fixedTime : frameTime;

        public static float deltaTime => inFixedStep ? fixedDelta : frameDelta;

        public static float unscaledTime => (float)unscaled;

        public static float unscaledDeltaTime => unscaledDelta;

        public static float fixedDeltaTime
        {
            get => fixedDelta;
            set => fixedDelta = Math.Max(value, 0.0001f);
        }

        // Real seconds since the process started.
        public static float realtimeSinceStartup => (float)(startedAt + clock.Elapsed.TotalSeconds);

        public static int frameCount { get; private set; }

        internal static void BeginFrame(float realDelta)
        {
            frameCount++;
            unscaledDelta = realDelta;
            unscaled += realDelta;
            // No time scale is applied, so game time follows real time apart from the
            // MaximumDeltaTime cap; Unity also multiplies deltaTime by Time.timeScale.
            frameDelta = Math.Min(realDelta, MaximumDeltaTime);
            frameTime += frameDelta;
        }

        internal static void Reset()
        {
            frameTime = fixedTime = unscaled = 0.0;
            frameDelta = unscaledDelta = 0f;
            inFixedStep = false;
            fixedDelta = 0.02f;
            frameCount = 0;
        }
    }
}
