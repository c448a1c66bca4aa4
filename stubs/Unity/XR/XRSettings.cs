// Stand-in for UnityEngine.XR.XRSettings: a device is active while TypedXr's headset is worn.
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool isDeviceActive => TypedXr.Worn;
        public static string loadedDeviceName => TypedXr.Worn ? "Typed headset" : "";
    }
}
