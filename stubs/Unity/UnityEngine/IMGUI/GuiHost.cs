// Stand-in only (not a Unity type): the one place every GUI and GUILayout control passes, with its screen rect.
using System.Collections.Generic;

namespace UnityEngine
{
    internal enum GuiControlKind
    {
        Label,
        Box,
        Button,
        Toggle,
        TextField,
        Texture
    }

    internal static class GuiHost
    {
        // A GUILayout group: controls stack down a column, or across a row.
        private sealed class LayoutGroup
        {
            public bool Horizontal;
            public bool Area;
            public float StartX, StartY;
            public float X, Y;
            public float Width;
            public float Extent;
        }

        private const float DefaultHeight = 22f;

        private static readonly Stack<Vector2> savedOrigins = new Stack<Vector2>();
        private static readonly Stack<LayoutGroup> groups = new Stack<LayoutGroup>();
        private static Vector2 origin;
        private static int passFrame = -1;

        /// <summary>Forgets the scroll views, areas and layout groups left open by an earlier pass.</summary>
        internal static void BeginPass()
        {
            savedOrigins.Clear();
            groups.Clear();
            origin = Vector2.zero;
            passFrame = Time.frameCount;
        }

        private static void CheckPass()
        {
            if (Time.frameCount != passFrame) BeginPass();
        }

        /// <summary>A rect in the current group's coordinates, in screen pixels after GUI.matrix.</summary>
        internal static Rect ToScreen(Rect rect)
        {
            Matrix4x4 m = GUI.matrix;
            Vector3 min = m.MultiplyPoint3x4(new Vector3(rect.x + origin.x, rect.y + origin.y, 0f));
            Vector3 max = m.MultiplyPoint3x4(new Vector3(rect.xMax + origin.x, rect.yMax + origin.y, 0f));
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        // --- Controls ---

        internal static void Label(Rect rect, string text, GUIStyle style)
        {
            Control(GuiControlKind.Label, rect, text, style, null);
        }

        internal static void Box(Rect rect, string text, GUIStyle style)
        {
            Control(GuiControlKind.Box, rect, text, style, null);
        }

        internal static bool Button(Rect rect, string text, GUIStyle style)
        {
            return (bool)Control(GuiControlKind.Button, rect, text, style, false);
        }

        internal static bool Toggle(Rect rect, bool value, string text, GUIStyle style)
        {
            return (bool)Control(GuiControlKind.Toggle, rect, text, style, value);
        }

        internal static string TextField(Rect rect, string text, int maxLength, GUIStyle style)
        {
            return (string)Control(GuiControlKind.TextField, rect, text, style, text);
        }

        internal static void Texture(Rect rect, Texture image)
        {
            Control(GuiControlKind.Texture, rect, image != null ? image.name : null, null, null);
        }

        /// <summary>
        /// Every control comes here: kind, rect in screen pixels, caption, and the value it returns
        /// when nothing is clicked or typed (buttons false, toggles and fields their current value).
        /// </summary>
        private static object Control(GuiControlKind kind, Rect rect, string text, GUIStyle style, object value)
        {
            CheckPass();
            Rect screen = ToScreen(rect);
            return value;
        }

        // --- Scroll views ---

        internal static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            CheckPass();
            PushOrigin(position.x - scrollPosition.x, position.y - scrollPosition.y);
            return scrollPosition;
        }

        internal static void EndScrollView()
        {
            PopOrigin();
        }

        private static void PushOrigin(float x, float y)
        {
            savedOrigins.Push(origin);
            origin = new Vector2(origin.x + x, origin.y + y);
        }

        private static void PopOrigin()
        {
            if (savedOrigins.Count > 0) origin = savedOrigins.Pop();
        }

        // --- GUILayout ---

        private static LayoutGroup Current
        {
            get
            {
                CheckPass();
                if (groups.Count == 0) groups.Push(new LayoutGroup { Area = true, Width = Screen.width });
                return groups.Peek();
            }
        }

        internal static void BeginArea(Rect area)
        {
            CheckPass();
            PushOrigin(area.x, area.y);
            groups.Push(new LayoutGroup { Area = true, Width = area.width });
        }

        internal static void EndArea()
        {
            while (groups.Count > 0)
            {
                if (groups.Pop().Area) break;
            }
            PopOrigin();
        }

        internal static void BeginHorizontal()
        {
            LayoutGroup parent = Current;
            float width = parent.Horizontal ? Mathf.Max(0f, parent.StartX + parent.Width - parent.X) : parent.Width;
            groups.Push(new LayoutGroup
            {
                Horizontal = true,
                StartX = parent.X,
                StartY = parent.Y,
                X = parent.X,
                Y = parent.Y,
                Width = width
            });
        }

        internal static void EndHorizontal()
        {
            if (groups.Count == 0 || groups.Peek().Area) return;
            LayoutGroup row = groups.Pop();
            Advance(Current, row.X - row.StartX, row.Extent);
        }

        internal static void Space(float pixels)
        {
            LayoutGroup group = Current;
            if (group.Horizontal) group.X += pixels;
            else group.Y += pixels;
        }

        /// <summary>
        /// The next control's rect: GUILayout.Width/Height where given, else 22 px high and the
        /// column's width (or, in a row, the caption's estimated width).
        /// </summary>
        internal static Rect NextRect(string text, GUIStyle style, GUILayoutOption[] options)
        {
            LayoutGroup group = Current;
            float? width = null;
            float? height = null;
            if (options != null)
            {
                foreach (GUILayoutOption option in options)
                {
                    if (option.Kind == GUILayoutOption.Type.Width) width = option.Value;
                    else if (option.Kind == GUILayoutOption.Type.Height) height = option.Value;
                }
            }
            float w = width ?? (group.Horizontal ? style.EstimateWidth(text) : group.Width);
            float h = height ?? DefaultHeight;
            Rect rect = new Rect(group.X, group.Y, w, h);
            Advance(group, w, h);
            return rect;
        }

        private static void Advance(LayoutGroup group, float width, float height)
        {
            if (group.Horizontal)
            {
                group.X += width;
                group.Extent = Mathf.Max(group.Extent, height);
            }
            else
            {
                group.Y += height;
                group.Extent = Mathf.Max(group.Extent, width);
            }
        }
    }
}
