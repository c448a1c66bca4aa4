// Stand-in for UnityEngine.GUILayout and GUILayoutOption: stacks controls in simple rows and columns and hands them to GuiHost.
namespace UnityEngine
{
    /// <summary>
    /// Places controls one after another through GuiHost; BeginHorizontal ignores its options here,
    /// while Unity applies them to the row.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal enum Type
        {
            Width,
            Height
        }

        internal readonly Type Kind;
        internal readonly float Value;

        internal GUILayoutOption(Type kind, float value)
        {
            Kind = kind;
            Value = value;
        }
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption(GUILayoutOption.Type.Width, width);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(GUILayoutOption.Type.Height, height);
        }

        public static void BeginArea(Rect screenRect)
        {
            GuiHost.BeginArea(screenRect);
        }

        public static void EndArea()
        {
            GuiHost.EndArea();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GuiHost.BeginHorizontal();
        }

        public static void EndHorizontal()
        {
            GuiHost.EndHorizontal();
        }

        public static void Space(float pixels)
        {
            GuiHost.Space(pixels);
        }

        /// <summary>
        /// Empty here; Unity expands a flexible space to fill the group's spare room.
        /// </summary>
        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiHost.Label(GuiHost.NextRect(text, style, options), text, style);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Button(text, GUI.skin.button, options);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GuiHost.Button(GuiHost.NextRect(text, style, options), text, style);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            return GuiHost.TextField(GuiHost.NextRect(text, style, options), text, maxLength, style);
        }
    }
}
