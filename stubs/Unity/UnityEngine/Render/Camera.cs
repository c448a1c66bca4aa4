// Stand-in for UnityEngine.Camera: keeps its settings, knows the enabled cameras, casts screen rays and finds where points show; draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public enum StereoTargetEyeMask
    {
        None = 0,
        Left = 1,
        Right = 2,
        Both = 3
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> created = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        public Camera()
        {
            created.Add(this);
        }

        /// <summary>The first enabled camera, or null.</summary>
        public static Camera main
        {
            get
            {
                Camera[] cameras = allCameras;
                return cameras.Length > 0 ? cameras[0] : null;
            }
        }

        /// <summary>The enabled cameras on active objects.</summary>
        public static Camera[] allCameras
        {
            get
            {
                created.RemoveAll(c => c == null);
                List<Camera> on = new List<Camera>();
                foreach (Camera c in created)
                {
                    if (c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy) on.Add(c);
                }
                return on.ToArray();
            }
        }

        /// <summary>A world ray from the near plane through a pixel of this camera's view.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Rect pixels = PixelRect();
            float ndcX = (pos.x - pixels.x) / pixels.width * 2f - 1f;
            float ndcY = (pos.y - pixels.y) / pixels.height * 2f - 1f;
            float tanHalf = TanHalfFieldOfView();
            Vector3 local = new Vector3(ndcX * tanHalf * pixels.width / pixels.height, ndcY * tanHalf, 1f);

            Vector3 direction = transform.TransformDirection(local).normalized;
            Vector3 origin = transform.position + direction * (nearClipPlane / Vector3.Dot(direction, transform.forward));
            return new Ray(origin, direction);
        }

        /// <summary>The pixel a world point shows at; z is its distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Rect pixels = PixelRect();
            Vector3 local = transform.InverseTransformDirection(position - transform.position);
            float tanHalf = TanHalfFieldOfView();
            float ndcX = local.x / (local.z * tanHalf * pixels.width / pixels.height);
            float ndcY = local.y / (local.z * tanHalf);
            return new Vector3(pixels.x + (ndcX + 1f) * 0.5f * pixels.width, pixels.y + (ndcY + 1f) * 0.5f * pixels.height, local.z);
        }

        // The camera's part of the screen (or of its target texture), in pixels.
        Rect PixelRect()
        {
            float fullWidth = targetTexture != null ? targetTexture.width : Screen.width;
            float fullHeight = targetTexture != null ? targetTexture.height : Screen.height;
            return new Rect(rect.x * fullWidth, rect.y * fullHeight, Mathf.Max(1f, rect.width * fullWidth), Mathf.Max(1f, rect.height * fullHeight));
        }

        float TanHalfFieldOfView() => System.MathF.Tan(fieldOfView * 0.5f * System.MathF.PI / 180f);

        public void Render()
        {
        }
    }
}
