// Stand-in for UnityEngine.Event and EventType: the event OnGUI is handling, set by GuiHost each pass (a mouse press or release, else a repaint).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }
}
