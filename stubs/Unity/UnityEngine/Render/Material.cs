// Stand-in for UnityEngine.Material and UnityEngine.Shader: keep their names and property values; no shading.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>Any name gives a shader (the same one each time), so the game's materials exist.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                found[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> textureScales = new Dictionary<string, Vector2>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            textureScales = new Dictionary<string, Vector2>(source.textureScales);
        }

        /// <summary>
        /// This stub always reads and writes "_Color" for color and "_MainTex" for mainTexture,
        /// unlike Unity, which uses the shader's properties marked MainColor and MainTexture and
        /// falls back to these names only when the shader marks none.
        /// </summary>
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => textures.TryGetValue("_MainTex", out Texture t) ? t : null;
            set => SetTexture("_MainTex", value);
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public Color GetColor(string name)
        {
            return colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            textureScales[name] = value;
        }
    }
}
