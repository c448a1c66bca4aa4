// Stand-in only (not a Unity type): the one place every GUI and GUILayout control passes, with its screen rect; records each pass.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    internal enum GuiControlKind
    {
        Label,
        Box,
        Button,
        Toggle,
        TextField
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

        // A control as drawn: what `screen` prints.
        private struct Drawn
        {
            public GuiControlKind Kind;
            public Rect Rect;
            public string Text;
            public bool Greyed;
            public bool On;
            public int Field;
        }

        private const float DefaultHeight = 22f;

        private static readonly Stack<Vector2> savedOrigins = new Stack<Vector2>();
        private static readonly Stack<LayoutGroup> groups = new Stack<LayoutGroup>();
        private static Vector2 origin;
        private static List<Drawn> drawing = new List<Drawn>();
        private static List<Drawn> shown = new List<Drawn>();
        private static int fields;
        private static int typedField;
        private static string typedText;
        // Buttons and toggles counted in this pass; the one the left button went down on (Unity's hotControl), 0 if none.
        private static int clickables;
        private static int hot;
        // This pass's left press is a `click TEXT`'s, so it doesn't also press the control under the pointer.
        private static bool captionPress;
        private static bool leftUp;

        /// <summary>Set for the pass a click lands in: the first enabled button or toggle whose caption holds it returns true.</summary>
        internal static string Clicking;

        /// <summary>
        /// A new pass (one a frame): a new record, and Event.current a mouse press or release
        /// when one happened this frame, else a repaint.
        /// </summary>
        internal static void BeginPass()
        {
            drawing = new List<Drawn>();
            fields = 0;
            clickables = 0;
            captionPress = Clicking != null;
            Event e = new Event { type = EventType.Repaint };
            ButtonControl[] buttons = { Mouse.current.leftButton, Mouse.current.rightButton, Mouse.current.middleButton };
            for (int i = 0; i < buttons.Length && e.type == EventType.Repaint; i++)
            {
                if (buttons[i].wasPressedThisFrame) e.type = EventType.MouseDown;
                else if (buttons[i].wasReleasedThisFrame) e.type = EventType.MouseUp;
                e.button = i;
            }
            Vector2 at = Mouse.current.position.ReadValue();
            e.mousePosition = new Vector2(at.x, Screen.height - at.y);
            Event.current = e;
            leftUp = e.type == EventType.MouseUp && e.button == 0;
        }

        /// <summary>Each OnGUI starts from the default GUI state, with no area, group or scroll view open.</summary>
        internal static void BeginScript()
        {
            savedOrigins.Clear();
            groups.Clear();
            origin = Vector2.zero;
            GUI.enabled = true;
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
        }

        /// <summary>The pass is done: its record is what `screen` shows; a click or typing it didn't take is dropped, and a release lets go of the pressed control.</summary>
        internal static void EndPass()
        {
            shown = drawing;
            if (leftUp) hot = 0;
            Clicking = null;
            typedField = 0;
        }

        internal static void Reset()
        {
            drawing = new List<Drawn>();
            shown = new List<Drawn>();
            Clicking = null;
            typedField = 0;
            hot = 0;
            Event.current = new Event { type = EventType.Repaint };
        }

        /// <summary>The centre of the first enabled button or toggle in the last pass whose caption holds the text; null if none.</summary>
        internal static Vector2? Clickable(string caption)
        {
            foreach (Drawn d in shown)
            {
                if ((d.Kind == GuiControlKind.Button || d.Kind == GuiControlKind.Toggle) && !d.Greyed
                    && d.Text.Contains(caption, StringComparison.OrdinalIgnoreCase)) return d.Rect.center;
            }
            return null;
        }

        /// <summary>Text field N (counted in the last pass) holds the text from the next pass; why not, if it can't.</summary>
        internal static string Type(int field, string text)
        {
            foreach (Drawn d in shown)
            {
                if (d.Kind != GuiControlKind.TextField || d.Field != field) continue;
                if (d.Greyed) return "text field " + field + " is greyed";
                typedField = field;
                typedText = text;
                return null;
            }
            return "no text field " + field;
        }

        /// <summary>The last pass in drawing order, a line a control: kind, caption, state, rect in top-left pixels; then the VR panels.</summary>
        internal static string Print()
        {
            StringBuilder text = new StringBuilder("screen " + Screen.width + "x" + Screen.height);
            if (Cursor.lockState == CursorLockMode.Locked) text.Append(", cursor locked");
            foreach (Drawn d in shown)
            {
                text.Append('\n').Append(d.Kind == GuiControlKind.TextField ? "field " + d.Field : d.Kind.ToString().ToLowerInvariant());
                text.Append(" \"").Append(d.Text.Replace("\n", "\\n")).Append('"');
                if (d.Kind == GuiControlKind.Toggle) text.Append(d.On ? " on" : " off");
                if (d.Greyed) text.Append(" greyed");
                text.Append(" at ").Append(Mathf.RoundToInt(d.Rect.x)).Append(',').Append(Mathf.RoundToInt(d.Rect.y))
                    .Append(' ').Append(Mathf.RoundToInt(d.Rect.width)).Append('x').Append(Mathf.RoundToInt(d.Rect.height));
            }
            PanelPrinter.Print(text);
            return text.ToString();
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
            return (string)Control(GuiControlKind.TextField, rect, text, style, text, maxLength);
        }

        // Textures are drawn but not part of the record.
        internal static void Texture(Rect rect, Texture image)
        {
        }

        /// <summary>
        /// Every control comes here: kind, rect in screen pixels, caption, and the value it returns
        /// when nothing is clicked or typed (buttons false, toggles and fields their current value).
        /// Returns what the input did, and records the control as drawn. As in Unity, a button is
        /// clicked (a toggle flips) when the left button goes down and comes up again over it.
        /// </summary>
        private static object Control(GuiControlKind kind, Rect rect, string text, GUIStyle style, object value, int maxLength = 0)
        {
            Drawn d = new Drawn { Kind = kind, Rect = ToScreen(rect), Text = style.Visible(text), Greyed = !GUI.enabled };
            bool clickable = kind == GuiControlKind.Button || kind == GuiControlKind.Toggle;
            if (clickable && GUI.enabled && Clicking != null && d.Text.Contains(Clicking, StringComparison.OrdinalIgnoreCase))
            {
                Clicking = null;
                value = kind == GuiControlKind.Button || !(bool)value;
            }
            Event e = Event.current;
            if (clickable)
            {
                int id = ++clickables;
                if (e.type == EventType.MouseDown && e.button == 0 && GUI.enabled && !captionPress && d.Rect.Contains(e.mousePosition))
                {
                    hot = id;
                    e.Use();
                }
                else if (e.type == EventType.MouseUp && e.button == 0 && hot == id)
                {
                    hot = 0;
                    e.Use();
                    if (GUI.enabled && d.Rect.Contains(e.mousePosition)) value = kind == GuiControlKind.Button || !(bool)value;
                }
            }
            if (kind == GuiControlKind.TextField)
            {
                d.Field = ++fields;
                if (GUI.enabled && d.Field == typedField)
                {
                    typedField = 0;
                    value = maxLength > 0 && typedText.Length > maxLength ? typedText.Substring(0, maxLength) : typedText;
                }
                d.Text = (string)value ?? "";
            }
            if (kind == GuiControlKind.Toggle) d.On = (bool)value;
            drawing.Add(d);
            return value;
        }

        // --- Scroll views ---

        internal static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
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
                if (groups.Count == 0) groups.Push(new LayoutGroup { Area = true, Width = Screen.width });
                return groups.Peek();
            }
        }

        internal static void BeginArea(Rect area)
        {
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
