// Stand-in for UnityEngine.Screen: 1920x1080 unless -screen-width / -screen-height say otherwise; a phone turns to a side its orientation settings allow.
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
        public static int width => Turned ? GivenHeight : GivenWidth;

        public static int height => Turned ? GivenWidth : GivenHeight;

        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static Resolution currentResolution => new Resolution
        {
            width = width,
            height = height,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };

        /// <summary>The side the screen shows; AutoRotation lets it turn to any side the autorotateTo settings allow.</summary>
        public static ScreenOrientation orientation
        {
            get
            {
                if (asked != ScreenOrientation.AutoRotation) return asked;
                // Held as the switches give the screen: upright when it is taller than wide.
                ScreenOrientation held = GivenHeight > GivenWidth ? ScreenOrientation.Portrait : ScreenOrientation.LandscapeLeft;
                if (Allowed(held)) return held;
                for (ScreenOrientation side = ScreenOrientation.Portrait; side < ScreenOrientation.AutoRotation; side++)
                {
                    if (Allowed(side)) return side;
                }
                return held;
            }
            set => asked = value;
        }

        public static bool autorotateToPortrait { get; set; } = true;

        public static bool autorotateToPortraitUpsideDown { get; set; } = true;

        public static bool autorotateToLandscapeLeft { get; set; } = true;

        public static bool autorotateToLandscapeRight { get; set; } = true;

        static ScreenOrientation asked = ScreenOrientation.AutoRotation;

        static int GivenWidth => Switch("-screen-width", 1920);

        static int GivenHeight => Switch("-screen-height", 1080);

        // Only a phone turns: its screen shows the other way round when it shows a side across the way it is held.
        static bool Turned => Application.isMobilePlatform
            && (orientation == ScreenOrientation.Portrait || orientation == ScreenOrientation.PortraitUpsideDown) != GivenHeight > GivenWidth;

        static bool Allowed(ScreenOrientation side) => side switch
        {
            ScreenOrientation.Portrait => autorotateToPortrait,
            ScreenOrientation.PortraitUpsideDown => autorotateToPortraitUpsideDown,
            ScreenOrientation.LandscapeLeft => autorotateToLandscapeLeft,
            _ => autorotateToLandscapeRight,
        };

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
            asked = ScreenOrientation.AutoRotation;
            autorotateToPortrait = autorotateToPortraitUpsideDown = autorotateToLandscapeLeft = autorotateToLandscapeRight = true;
        }
    }
}
