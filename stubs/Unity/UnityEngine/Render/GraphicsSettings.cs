// Stand-in for UnityEngine.Rendering.GraphicsSettings: no render pipeline asset is set yet.
namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}
