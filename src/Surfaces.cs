using System.Collections.Generic;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>Shared plain materials by color, made once for each color.</summary>
    public static class Surfaces
    {
        static readonly Dictionary<Color, Material> made = new Dictionary<Color, Material>();

        public static Material For(Color color)
        {
            // A material destroyed with its scene is made again.
            if (made.TryGetValue(color, out Material material) && material) return material;
            material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Surface " + ColorUtility.ToHtmlStringRGB(color) };
            material.SetColor("_BaseColor", color);
            made[color] = material;
            return material;
        }
    }
}
