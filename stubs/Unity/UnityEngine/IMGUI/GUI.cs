// Stand-in for UnityEngine.GUI: keeps its state and hands every control to GuiHost, which records it and answers for the input.
namespace UnityEngine
{
    /// <summary>
    /// Hands every control to GuiHost with its rect and style; all three DrawTexture overloads pass
    /// on only the rect and image, and GuiHost records no texture, whereas Unity draws it with the
    /// given scale mode, blending, tint and border.
    /// </summary>
    public class GUI
    {
        private static GUISkin currentSkin;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get => currentSkin ??= new GUISkin();
            set => currentSkin = value;
        }

        public static void Label(Rect position, string text)
        {
            GuiHost.Label(position, text, skin.label);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            GuiHost.Label(position, text, style);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            GuiHost.Box(position, text, style);
        }

        public static void Box(Rect position, GUIContent content)
        {
            GuiHost.Box(position, content?.text, skin.box);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            GuiHost.Box(position, content?.text, style);
        }

        public static bool Button(Rect position, string text)
        {
            return GuiHost.Button(position, text, skin.button);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return GuiHost.Button(position, text, style);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return GuiHost.Button(position, content?.text, style);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            return GuiHost.Toggle(position, value, text, style);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            GuiHost.Texture(position, image);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            GuiHost.Texture(position, image);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius)
        {
            GuiHost.Texture(position, image);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return GuiHost.BeginScrollView(position, scrollPosition, viewRect);
        }

        public static void EndScrollView()
        {
            GuiHost.EndScrollView();
        }
    }
}
