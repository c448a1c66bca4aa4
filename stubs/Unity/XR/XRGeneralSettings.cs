// Stand-in for UnityEngine.XR.Management: the settings are always there; stopping the subsystems takes the headset off.
namespace UnityEngine.XR.Management
{
    public class XRGeneralSettings : ScriptableObject
    {
        public static XRGeneralSettings Instance { get; } = new XRGeneralSettings { Manager = new XRManagerSettings() };

        public XRManagerSettings Manager { get; set; }
    }

    public class XRManagerSettings : ScriptableObject
    {
        public void StopSubsystems()
        {
            TypedXr.Worn = false;
        }
    }
}
