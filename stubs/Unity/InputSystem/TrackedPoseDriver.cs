// Stand-in for UnityEngine.InputSystem.XR.TrackedPoseDriver: each frame puts its object at the pose its actions' devices report.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.XR
{
    // Before the game's scripts, so they see this frame's pose.
    [DefaultExecutionOrder(-30000)]
    public class TrackedPoseDriver : MonoBehaviour
    {
        public InputAction positionAction { get; set; }
        public InputAction rotationAction { get; set; }

        // The pose is in the parent's space: the rig's tracking space.
        void Update()
        {
            if (Control(positionAction) is Vector3Control position) transform.localPosition = position.ReadValue();
            if (Control(rotationAction) is QuaternionControl rotation) transform.localRotation = rotation.ReadValue();
        }

        static InputControl Control(InputAction action)
        {
            return action != null && action.bindingList.Count > 0 ? XRController.Control(action.bindingList[0].path) : null;
        }
    }
}
