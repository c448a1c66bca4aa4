// Stand-in for URP (UnityEngine.Rendering.Universal): the pipeline asset's settings and the per-camera data; they only keep what is set.

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public bool supportsHDR { get; set; } = true;
        public int msaaSampleCount { get; set; } = 1;
        public float renderScale { get; set; } = 1f;
    }

    public enum CameraRenderType
    {
        Base,
        Overlay,
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public CameraRenderType renderType { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera object's URP data, added if it has none yet.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }
}
