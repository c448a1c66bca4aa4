// Stand-in for SystemInfo, QualitySettings, GraphicsSettings and Cursor: a headless device that keeps what is set (a locked cursor holds the mouse in the middle).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null";
        public static string graphicsDeviceVersion => "Null";
        public static string deviceUniqueIdentifier => System.Convert.ToHexString(
            System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(System.Environment.MachineName))).ToLowerInvariant();
    }

    public static class QualitySettings
    {
        private static int level;

        /// <summary>
        /// A single level, so SetQualityLevel always clamps to 0; Unity lists the project's
        /// configured levels.
        /// </summary>
        public static string[] names => new string[] { "Default" };

        public static int GetQualityLevel()
        {
            return level;
        }

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            level = Mathf.Clamp(index, 0, names.Length - 1);
        }
    }
}
