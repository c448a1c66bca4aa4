// Stand-in for UnityEngine.Rendering's pipeline hooks: the asset base, the per-camera events and the context they pass.
using System;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        // For whatever renders a camera, once it has finished with it.
        internal static void EndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            endCameraRendering?.Invoke(context, camera);
        }
    }
}
