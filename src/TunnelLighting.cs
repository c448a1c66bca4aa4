using UnityEngine;

namespace BlockRacers
{
	/// <summary>
	/// Shared materials for the track tunnels: an unlit lamp material and an additive
	/// light pool with a soft round falloff, each created once on first use.
	/// </summary>
	public static class TunnelLighting
	{
		/// <summary>URP Unlit, falling back to the built-in Unlit/Color.</summary>
		static Shader UnlitShader
		{
			get
			{
				Shader urp = Shader.Find("Universal Render Pipeline/Unlit");
				return urp ? urp : Shader.Find("Unlit/Color");
			}
		}

		/// <summary>Shared by every lamp so the strips can batch.</summary>
		public static Material Lamp
		{
			get
			{
				if (lamp) return lamp;
				Color c = new Color(1f, 0.9f, 0.62f);
				lamp = new Material(UnlitShader) { name = "Tunnel lamp" };
				// URP Unlit reads _BaseColor and the built-in Unlit/Color reads _Color, so both
				// are set and either shader gets the warm colour.
				lamp.SetColor("_BaseColor", c);
				lamp.SetColor("_Color", c);
				return lamp;
			}
		}

		static Material lamp;

		/// <summary>
		/// The floor light: a transparent, additive material carrying the warm falloff,
		/// a disc fading to nothing at the edge. ZWrite off leaves the floor's depth alone.
		/// Null when the URP Unlit shader is missing.
		/// </summary>
		public static Material Pool
		{
			get
			{
				if (pool) return pool;
				Shader urp = Shader.Find("Universal Render Pipeline/Unlit");
				if (!urp) return null;
				pool = new Material(urp) { name = "Tunnel light pool" };
				pool.SetTexture("_BaseMap", Glow);
				pool.SetColor("_BaseColor", new Color(1f, 0.82f, 0.5f));
				// Transparent surface with One/One blending adds the pool's light onto the floor
				// behind it. Queue 3000 draws it after the opaque geometry.
				pool.SetFloat("_Surface", 1f);
				pool.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
				pool.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
				pool.SetFloat("_ZWrite", 0f);
				pool.SetFloat("_Cull", 0f);
				pool.renderQueue = 3000;
				return pool;
			}
		}
		static Material pool;

		static Texture2D Glow
		{
			get
			{
				if (glow) return glow;
				const int n = 64;
				Texture2D t = new Texture2D(n, n, TextureFormat.RGB24, false) { name = "Light pool" };
				// Clamp stops the black rim from wrapping in from the opposite edge.
				t.wrapMode = TextureWrapMode.Clamp;
				glow = t;
				for (int y = 0; y < n; y++)
					for (int x = 0; x < n; x++)
					{
						// Pixel centres mapped to -1..1. With n = 64, x = 0 gives -0.984 and x =
						// 63 gives 0.984.
						float dx = ((x + 0.5f) / n) * 2f - 1f;
						float dy = ((y + 0.5f) / n) * 2f - 1f;
						// 1 at the centre, falling to 0 at radius 1. The corners are clamped to 0.
						float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
						float v = r * r * 0.55f; // a translucent wash; the body's own shading stays visible
						glow.SetPixel(x, y, new Color(v, v, v));
					}
				glow.Apply();
				return glow;
			}
		}
		static Texture2D glow;
	}
}
