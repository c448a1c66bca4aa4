// Stand-in for UnityEngine.Screen: 1920x1080 unless -screen-width / -screen-height say otherwise; keeps what is set.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5,
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;

        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio + "Hz";
    }

    public static class Screen
    {
        public static int width => Switch("-screen-width", 1920);

        public static int height => Switch("-screen-height", 1080);

        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static Resolution currentResolution => new Resolution
        {
            width = width,
            height = height,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };

        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;

        public static bool autorotateToPortrait { get; set; } = true;

        public static bool autorotateToPortraitUpsideDown { get; set; } = true;

        public static bool autorotateToLandscapeLeft { get; set; } = true;

        public static bool autorotateToLandscapeRight { get; set; } = true;

        // The number after a switch such as "-screen-width 1280", as Unity's player reads it.
        static readonly string[] args = Environment.GetCommandLineArgs();

        static int Switch(string name, int fallback)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0
                ? n : fallback;
        }

        internal static void Reset()
        {
            orientation = ScreenOrientation.LandscapeLeft;
            autorotateToPortrait = autorotateToPortraitUpsideDown = autorotateToLandscapeLeft = autorotateToLandscapeRight = true;
        }
    }
}
