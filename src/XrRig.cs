using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;

namespace BlockRacers
{
    /// <summary>
    /// The headset's rig, as a headset scene holds it: the XR origin with its camera and the two
    /// controllers, each following its tracked device in the origin's space, and the locomotion
    /// object beside them.
    /// </summary>
    public static class XrRig
    {
        /// <summary>Builds the rig and joins it to the game before the game's Awake runs.</summary>
        public static void Build(GarageGame game)
        {
            var origin = new GameObject("XR Origin").AddComponent<XROrigin>();
            origin.Camera = Tracked(origin, "Main Camera", "<XRHMD>").AddComponent<Camera>();
            // GarageGame finds the hands by these names.
            Tracked(origin, "Left Controller", "<XRController>{LeftHand}");
            Tracked(origin, "Right Controller", "<XRController>{RightHand}");
            game.XrOrigin = origin;
            game.Locomotion = new GameObject("Locomotion");
            game.Locomotion.transform.SetParent(origin.transform, false);
        }

        static GameObject Tracked(XROrigin origin, string name, string device)
        {
            var part = new GameObject(name);
            part.transform.SetParent(origin.transform, false);
            var driver = part.AddComponent<TrackedPoseDriver>();
            driver.positionAction = new InputAction(binding: device + "/devicePosition");
            driver.rotationAction = new InputAction(binding: device + "/deviceRotation");
            return part;
        }
    }
}
