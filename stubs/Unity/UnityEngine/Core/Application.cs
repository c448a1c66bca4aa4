// Stand-in for UnityEngine.Application: a desktop player; -batchmode on the command line makes it batch mode, -mobile a phone.
using System;

namespace UnityEngine
{
    public static class Application
    {
        static readonly bool batchMode = Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;

        public static bool isBatchMode => batchMode;

        public static bool isPlaying => Host.Running;

        public static bool isEditor => false;

        // Stand-in only: settable, for a test that plays on a phone; Host.Reset leaves it as it is.
        public static bool isMobilePlatform { get; set; } = Array.IndexOf(Environment.GetCommandLineArgs(), "-mobile") >= 0;

        // -1: the platform's default pace (Host.Run paces unset rates at 60).
        public static int targetFrameRate { get; set; } = -1;

        // The frame finishes; then OnApplicationQuit goes to every script and the run ends.
        public static void Quit() => Host.RequestQuit();

        internal static void Reset() => targetFrameRate = -1;
    }
}
