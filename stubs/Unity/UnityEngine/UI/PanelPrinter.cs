// Stand-in only (not a Unity type): what `screen` shows of the open world-space canvases (the VR panels) and of what the XR origin rides on.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static class PanelPrinter
    {
        /// <summary>
        /// A panel a line, with its title (its first text), where it is and the yaw and pitch a hand
        /// points along to point into it; under it each text, and each button (an image named
        /// "Button ...") with its caption, greyed when the caption is faded, its colour and its
        /// centre. Places are in the XR origin's space when there is one, in metres. Then, while the
        /// origin rides on something, that thing's compass heading and its texts.
        /// </summary>
        internal static void Print(StringBuilder text)
        {
            Transform space = null;
            foreach (MonoBehaviour script in World.Ordered())
            {
                if (script is Unity.XR.CoreUtils.XROrigin origin && origin.isActiveAndEnabled) space = origin.transform;
            }
            foreach (GameObject go in World.Objects())
            {
                Canvas canvas = go.GetComponent<Canvas>();
                if (canvas == null || !canvas.isActiveAndEnabled || canvas.renderMode != RenderMode.WorldSpace) continue;
                var texts = new List<Text>();
                var buttons = new List<Image>();
                foreach (Graphic graphic in go.GetComponentsInChildren<Graphic>())
                {
                    if (graphic is Text t && t.text.Length > 0) texts.Add(t);
                    else if (graphic is Image image && image.name.StartsWith("Button ")) buttons.Add(image);
                }
                Vector3 forward = space ? space.InverseTransformDirection(go.transform.forward) : go.transform.forward;
                text.Append("\npanel \"").Append(texts.Count > 0 ? Line(texts[0].text) : "").Append("\" at ")
                    .Append(Point(space, go.transform.position)).Append(", point yaw ")
                    .Append(Mathf.RoundToInt(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg)).Append(" pitch ")
                    .Append(Mathf.RoundToInt(Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg));
                var captions = new HashSet<Text>();
                var lines = new StringBuilder();
                foreach (Image button in buttons)
                {
                    RectTransform rt = button.rectTransform;
                    Vector2 corner = rt.anchoredPosition - rt.sizeDelta * 0.5f;
                    Rect rect = new Rect(corner.x, corner.y, rt.sizeDelta.x, rt.sizeDelta.y);
                    Text caption = texts.FindLast(t => t.rectTransform.parent == rt.parent && rect.Contains(t.rectTransform.anchoredPosition));
                    if (caption != null) captions.Add(caption);
                    lines.Append("\n  button \"").Append(caption != null ? Line(caption.text) : "").Append('"')
                        .Append(caption != null && caption.color.a < 0.5f ? " greyed" : "")
                        .Append(" #").Append(ColorUtility.ToHtmlStringRGB(button.color))
                        .Append(" at ").Append(Point(space, rt.parent.TransformPoint(rt.anchoredPosition)));
                }
                for (int i = 1; i < texts.Count; i++)
                {
                    if (!captions.Contains(texts[i])) text.Append("\n  text \"").Append(Line(texts[i].text)).Append('"');
                }
                text.Append(lines);
            }
            // Text that rides along with a parented origin, such as the dash of the car it sits in.
            if (space && space.parent)
            {
                Vector3 ahead = space.root.forward;
                text.Append("\nriding \"").Append(space.root.name).Append("\" heading ")
                    .Append(Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg, 360f)));
                foreach (TextMesh mesh in space.root.GetComponentsInChildren<TextMesh>())
                {
                    if (mesh.text.Length > 0) text.Append("\n  text \"").Append(Line(mesh.text)).Append("\" at ").Append(Point(space, mesh.transform.position));
                }
            }
        }

        static string Line(string s) => s.Replace("\n", "\\n");

        static string Point(Transform space, Vector3 world)
        {
            Vector3 p = space ? space.InverseTransformPoint(world) : world;
            // Adding zero turns a rounded -0 into 0.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1:0.00} {2:0.00}",
                System.MathF.Round(p.x * 100f) / 100f + 0f, System.MathF.Round(p.y * 100f) / 100f + 0f, System.MathF.Round(p.z * 100f) / 100f + 0f);
        }
    }
}
