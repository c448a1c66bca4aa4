// Stand-in for the UnityEngine.XR device API: no XR devices exist, so every device found is invalid.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftHand = 4,
        RightHand = 5,
    }

    [System.Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0,
        HeadMounted = 1 << 0,
    }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName)
        {
            name = usageName;
        }

        public string name { get; set; }
    }

    public static class CommonUsages
    {
        public static InputFeatureUsage<bool> isTracked = new InputFeatureUsage<bool>("IsTracked");
    }

    public struct InputDevice
    {
        public bool isValid => false;
        public string name => null;
        public InputDeviceCharacteristics characteristics => InputDeviceCharacteristics.None;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = false;
            return false;
        }

        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            return false;
        }
    }

    public static class InputDevices
    {
        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            return default;
        }

        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
        }
    }
}
