// Stand-in for UnityEngine.XR.Management: no XR loader, so there are no settings to reach.
namespace UnityEngine.XR.Management
{
    public class XRGeneralSettings : ScriptableObject
    {
        public static XRGeneralSettings Instance { get; internal set; }

        public XRManagerSettings Manager { get; set; }
    }

    public class XRManagerSettings : ScriptableObject
    {
        public void StopSubsystems()
        {
        }
    }
}
