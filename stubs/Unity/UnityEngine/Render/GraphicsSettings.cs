// Stand-in for UnityEngine.Rendering.GraphicsSettings: the project renders with one URP asset.
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        private static readonly RenderPipelineAsset pipeline = new UniversalRenderPipelineAsset { name = "UniversalRenderPipelineAsset" };

        public static RenderPipelineAsset currentRenderPipeline => pipeline;
    }
}
