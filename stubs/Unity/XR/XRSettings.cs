// Stand-in for UnityEngine.XR.XRSettings: no headset is ever active.
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool isDeviceActive => false;
        public static string loadedDeviceName => "";
    }
}
