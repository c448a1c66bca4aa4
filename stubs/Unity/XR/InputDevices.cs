// Stand-in for the UnityEngine.XR device API: while TypedXr's headset is worn, it and the two hands are valid, tracked devices.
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
        HeldInHand = 1 << 2,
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
        private readonly InputDeviceCharacteristics kind;

        internal InputDevice(InputDeviceCharacteristics kind)
        {
            this.kind = kind;
        }

        public bool isValid => kind != InputDeviceCharacteristics.None && TypedXr.Worn;

        /// <summary>A worn device is always tracked; it has no other bool features.</summary>
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = isValid && usage.name == CommonUsages.isTracked.name;
            return value;
        }

        /// <summary>Accepted by any valid device; nothing is felt.</summary>
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            return isValid;
        }
    }

    public static class InputDevices
    {
        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            return new InputDevice(InputDeviceCharacteristics.HeldInHand);
        }

        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            var headset = new InputDevice(InputDeviceCharacteristics.HeadMounted);
            if (headset.isValid && (desiredCharacteristics & ~InputDeviceCharacteristics.HeadMounted) == 0) inputDevices.Add(headset);
        }
    }
}
