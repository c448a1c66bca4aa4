// Stand-in for UnityEngine.Rendering's pipeline hooks: the asset base, the per-camera events and the context they pass.
using System;
using System.Linq;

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

        /// <summary>The frame's rendering, after LateUpdate: each enabled camera in depth order draws nothing, then is reported done.</summary>
        internal static void RenderFrame()
        {
            foreach (Camera camera in Camera.allCameras.OrderBy(c => c.depth))
            {
                if (camera) endCameraRendering?.Invoke(default, camera);
            }
        }
    }
}
