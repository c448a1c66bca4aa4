using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;

namespace BlockRacers
{
	/// <summary>
	/// Diagnostics for the build on a phone. Counts real frames (cameras rendering to the
	/// screen, not to render textures), logs the cameras periodically, and has switches for
	/// suspects in a blank-screen hunt: a flat camera over everything, post processing off,
	/// a quality level, HDR, MSAA and render scale. Also logs the device and graphics API at
	/// startup.
	/// </summary>
	public class MobileDiagnostics : MonoBehaviour
	{
		/// <summary>The switches, as one space-joined list. Empty when none were given.</summary>
		static string switches = "";

		/// <summary>
		/// Padding with spaces makes it a whole-word match, so "quality1" does not match
		/// "quality10".
		/// </summary>
		static bool Has(string s) => (" " + switches + " ").Contains(" " + s + " ");

		int framesRendered;
		int framesAtLastLog;
		float nextLog;
		Camera plain;
		string lastCamera = "";

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Begin()
		{
			// Runs only in device builds on phones. Elsewhere no diagnostics object is created.
			if (!Application.isMobilePlatform || Application.isEditor) return; // desktop and editor: nothing

			// ReadIntentSwitches returns empty, so every Has check is false and only the logging
			// runs.
			switches = ReadIntentSwitches();
			Debug.Log("[diag] start: switches '" + switches + "'" +
				", " + SystemInfo.graphicsDeviceType + " " + SystemInfo.graphicsDeviceVersion +
				", " + SystemInfo.graphicsDeviceName +
				", screen " + Screen.width + "x" + Screen.height + " @" + Screen.currentResolution.refreshRateRatio +
				", quality " + QualitySettings.GetQualityLevel() + " (" + QualitySettings.names[QualitySettings.GetQualityLevel()] + ")" +
				", pipeline " + (GraphicsSettings.currentRenderPipeline ? GraphicsSettings.currentRenderPipeline.name : "none") +
				", XR active " + XRSettings.isDeviceActive + " (" + XRSettings.loadedDeviceName + ")");

			if (Has("fps60")) Application.targetFrameRate = 60;

			// Checks quality0 to quality9 within the available levels. If several are given, the
			// highest one is applied last and wins.
			for (int i = 0; i < 10; i++)
				if (Has("quality" + i) && i < QualitySettings.names.Length)
				{
					QualitySettings.SetQualityLevel(i, true);
					Debug.Log("[diag] quality set to " + i);
				}

			UniversalRenderPipelineAsset urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
			if (urp != null)
			{
				// These change the shared pipeline asset, so they affect every camera that renders
				// with it.
				if (Has("nohdr")) urp.supportsHDR = false;
				if (Has("nomsaa")) urp.msaaSampleCount = 1;
				if (Has("scale1")) urp.renderScale = 1f;
				Debug.Log("[diag] URP: HDR " + urp.supportsHDR + ", MSAA " + urp.msaaSampleCount + ", scale " + urp.renderScale);
			}

			GameObject go = new GameObject("Mobile diagnostics");
			// Created once before the first scene and kept across loads, so counts span the whole
			// session.
			DontDestroyOnLoad(go);
			go.AddComponent<MobileDiagnostics>();
		}

		/// <summary>The launch switches; none are read on this platform, so always empty.</summary>
		static string ReadIntentSwitches() => "";

		void OnEnable()
		{
			// Paired with the removal in OnDisable so the static event holds no destroyed
			// component.
			RenderPipelineManager.endCameraRendering += OnCameraRendered;
		}

		void OnDisable()
		{
			RenderPipelineManager.endCameraRendering -= OnCameraRendered;
		}

		void OnCameraRendered(ScriptableRenderContext context, Camera cam)
		{
			if (cam.targetTexture == null) framesRendered++; // to the screen: a frame the user sees
			// Holds only the most recent camera, not every camera of the frame.
			lastCamera = cam.name + (cam.targetTexture ? "->RT" : "->screen");
		}

		void Start()
		{
			Debug.Log("[diag] first Start at frame " + Time.frameCount + ", " + Time.realtimeSinceStartup.ToString("0.0") + " s");

			if (Has("plaincam"))
			{
				plain = new GameObject("Diag camera").AddComponent<Camera>();
				plain.clearFlags = CameraClearFlags.SolidColor;
				plain.backgroundColor = Color.magenta; // far from white
				// Culling mask 0 draws nothing but the magenta clear. Depth 100 renders it after
				// the others, covering the screen.
				plain.cullingMask = 0;
				plain.depth = 100f;
				DontDestroyOnLoad(plain.gameObject);
			}
		}

		void Update()
		{
			// Checked every frame so cameras created later are caught too. Only cameras still on
			// are changed and logged, so each is logged once.
			if (Has("nopost"))
				foreach (Camera cam in Camera.allCameras)
				{
					UniversalAdditionalCameraData d = cam.GetUniversalAdditionalCameraData();
					if (d && d.renderPostProcessing)
					{
						d.renderPostProcessing = false;
						Debug.Log("[diag] post-processing off on " + cam.name);
					}
				}

			float t = Time.realtimeSinceStartup;
			// nextLog starts at 0, so the first Update logs. After that it logs every 2 s up to 20
			// s, every 10 s up to 90 s, then stops.
			if (t < nextLog || t > 90f) return;
			nextLog = t + (t < 20f ? 2f : 10f);

			StringBuilder sb = new StringBuilder();
			sb.Append("[diag] t ").Append(t.ToString("0.0")).Append(" s, frame ").Append(Time.frameCount)
				.Append(", screen frames drawn ").Append(framesRendered).Append(" (+").Append(framesRendered - framesAtLastLog).Append(")")
				.Append(", last ").Append(lastCamera)
				.Append(", ").Append(Screen.width).Append('x').Append(Screen.height)
				.Append(", dt ").Append((Time.unscaledDeltaTime * 1000f).ToString("0")).Append(" ms, cameras:");
			// The "+" figure is screen frames drawn since the previous log.
			framesAtLastLog = framesRendered;
			foreach (Camera cam in Camera.allCameras)
			{
				UniversalAdditionalCameraData ud = cam.GetUniversalAdditionalCameraData();
				sb.Append(" [").Append(cam.name).Append(cam.enabled ? "" : " off")
					.Append(" depth ").Append(cam.depth)
					.Append(" rect ").Append(cam.rect)
					.Append(cam.targetTexture ? " RT " + cam.targetTexture.name : "")
					.Append(" eye ").Append(cam.stereoTargetEye)
					.Append(ud ? " " + ud.renderType + (ud.renderPostProcessing ? " post" : "") : "")
					.Append(" pos ").Append(cam.transform.position.ToString("0")).Append(']');
			}
			Debug.Log(sb.ToString());
		}

		void OnGUI()
		{
			// Drawn only with the "label" switch.
			if (!Has("label")) return;
			GUI.color = Color.yellow;
			GUI.Label(new Rect(20, 20, 1200, 40), "[diag] frame " + Time.frameCount + " drawn " + framesRendered);
		}
	}
}
