using UnityEngine;
using UnityEngine.InputSystem;

namespace BlockRacers
{
    /// <summary>
    /// Placement with the fingertips: one drag lays, extrudes, lays flat or
    /// removes whatever sits under the finger, with snapping preview the same as
    /// the desktop.  Two fingers belong to the camera (pinch and sweep) instead,
    /// with any placing already under way cancelled and the finger that started
    /// it released, so rotating round a design mid-build never stamps one in its
    /// path.  The row of buttons takes care of everything else that used to need
    /// the keyboard.
    /// </summary>
    public class TouchBuilder : MonoBehaviour
    {
        public GarageGame Game;
        public BlockBuilder Builder;

        public Rect Bar => bar;

        private float scale = 1f;

        // The finger placing (or removing), with where it was to work out a drag.
        private int finger = -1;
        private Rect bar;
        private Vector2 last;

        // Two fingers for the camera: each one watched separately for which way it
        // moves, the moves averaged (a twist cancels out of the pair), and the
        // span between them worked into how close the camera sits.
        private bool twoFingers;
        private float pinchSpan;
        private Vector2 pinchMiddle;

        void Update()
        {
            if (Game == null || Builder == null) return;
            // Laid out every frame, before any hit test against the bar, so a rotation or
            // safe-area change takes effect at once.
            Layout();

            // Nothing of the desktop camera is wanted driving or away from the car.
            if (!Game.InLobby || Game.Driving)
            {
                // Leaving the build view drops the placing finger and any camera gesture, so
                // coming back starts with nothing held.
                finger = -1;
                twoFingers = false;
                Builder.ClearTouchPointer();
                return;
            }
            var screen = Touchscreen.current;
            if (screen == null) return;

            var cam = Game.DesktopCamera;

            if (twoFingers)
            {
                if (!TwoDown(screen, out var a, out var b))
                {
                    // Camera mode ends only once every finger is up, bar included; lifting one of
                    // the pair leaves the other idle rather than starting a placement.
                    if (!AnyDown(screen)) twoFingers = false;
                    return;
                }
                const float minSpan = 1f;
                // Floored at one pixel so the ratio below never divides by zero when both fingers
                // meet.
                var span = Mathf.Max(minSpan, (a - b).magnitude);
                var middle = (a + b) * 0.5f;
                if (cam)
                {
                    // The change in span zooms the camera, and the middle
                    // wandering off sideways sweeps its centre about.
                    cam.TouchZoom(pinchSpan / span);
                    cam.TouchPan(middle - pinchMiddle);
                }
                // Stored even without a camera, so each frame's change is measured from the frame
                // before.
                pinchSpan = span;
                pinchMiddle = middle;
                return;
            }

            // Looking for a finger to place with.  A second finger arriving puts
            // the camera in charge instead, with whatever placing is under way
            // cancelled there and then.
            if (finger < 0)
            {
                foreach (var touch in screen.touches)
                {
                    // Only a finger landing this frame can start placing, and one landing on the
                    // bar is left to the buttons.
                    if (!touch.press.wasPressedThisFrame) continue;
                    var at = touch.position.ReadValue();
                    if (bar.Contains(at)) continue;
                    finger = touch.touchId.ReadValue();
                    last = at;
                    Builder.TouchPointer(at, true, true, false);
                    break;
                }
                return;
            }
            // CancelTouch is asked only once two fingers are down; if it returns false, the
            // placing finger carries on and the second finger is ignored.
            if (TwoDown(screen, out var first, out var second) && Builder.CancelTouch())
            {
                finger = -1;
                twoFingers = true;
                // Seeded here so the first camera frame zooms and pans by nothing.
                pinchSpan = Mathf.Max(1f, (first - second).magnitude);
                pinchMiddle = (first + second) * 0.5f;
                return;
            }
            foreach (var touch in screen.touches)
            {
                if (touch.touchId.ReadValue() != finger) continue;
                if (touch.press.isPressed)
                {
                    var at = touch.position.ReadValue();
                    // Looking around asks far more of the camera than a drag across
                    // the build floor does, because a floor point can be repeatedly
                    // reprojected as the camera turns, whereas sky has to be moved
                    // through the player's orbit before it can be clicked.
                    if (Builder.Looking && cam) cam.TouchOrbit(at - last);
                    last = at;
                    Builder.TouchPointer(last, true, false, false);
                    return;
                }
                // Lifted: released at the last position seen while it was down.
                finger = -1;
                Builder.TouchPointer(last, false, false, false);
                return;
            }

            // The finger that placed is gone altogether: drop whatever it was carrying.
            finger = -1;
            Builder.TouchPointer(last, false, false, false);
        }

        // The point a live non-bar finger is touching, when there are two of them.
        bool TwoDown(Touchscreen screen, out Vector2 a, out Vector2 b)
        {
            a = b = default;
            var count = 0;
            foreach (var touch in screen.touches)
            {
                if (!touch.press.isPressed) continue;
                var at = touch.position.ReadValue();
                if (bar.Contains(at)) continue;
                // Fingers are taken in touch order; with only one down, a holds its point but the
                // result is false.
                if (count == 0) a = at;
                else b = at;
                if (++count == 2) return true;
            }
            return false;
        }

        // Any finger held, anywhere including over the button bar.
        static bool AnyDown(Touchscreen screen)
        {
            foreach (var touch in screen.touches)
                if (touch.press.isPressed) return true;
            return false;
        }

        void Layout()
        {
            // Scaled against a 1080-pixel-high screen: 720 pixels clamps up to 0.9, and 2160 gives
            // 2.
            scale = Mathf.Clamp(Screen.height / 1080f, 0.9f, 2.2f);
            var safe = Screen.safeArea;
            var width = Mathf.Min(safe.width - 40f * scale, 560f * scale);
            var height = 104f * scale;
            // In bottom-left screen pixels, like touch positions: centred, 60 scaled pixels above
            // the safe area's bottom, and 560 wide at scale 1 unless the safe width less 40 is
            // narrower.
            bar = new Rect(safe.center.x - width * 0.5f, safe.yMin + 60f * scale,
                           width, height);
        }

        void OnGUI()
        {
            if (Game == null || Builder == null || !Game.InLobby || Game.Driving) return;
            // Repeated so the buttons follow the current screen size even when OnGUI runs without
            // a fresh Update.
            Layout();

            var button = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            button.fontSize = Mathf.RoundToInt(17f * scale);

            Panel(bar, new Color(0f, 0f, 0f, 0.35f));

            var gap = 6f * scale;
            // Four columns with five gaps and two rows with three: a 560 by 104 bar with 6-pixel
            // gaps gives buttons 132.5 by 43.
            var cw = (bar.width - gap * 5f) / 4f;
            var ch = (bar.height - gap * 3f) / 2f;
            var slot = 0;
            void B(string caption, System.Action action)
            {
                // The row counts up from the bar's bottom edge, so the first four calls form the
                // lower row on screen and the next four the upper one.
                var r = new Rect(bar.x + gap + (slot % 4) * (cw + gap),
                                 bar.y + gap + (slot / 4) * (ch + gap), cw, ch);
                slot++;
                if (GUI.Button(Draw(r), caption, button)) action();
            }

            B("Undo", Builder.Undo);
            B("Redo", Builder.Redo);
            B(Builder.Mirror ? "Mirror on" : "Mirror off", () => Builder.SetMirror(!Builder.Mirror));
            B("New", Builder.NewDesign);

            B("Turn left", () => Builder.Turn(1, true));
            B("Turn right", () => Builder.Turn(1, false));
            B("Tip", () => Builder.Turn(0, false));
            B("Delete", Builder.Remove);
        }

        static Rect Draw(Rect rect)
        {
            // Touch positions and the safe area count y up from the bottom, IMGUI counts it down
            // from the top: a rect with yMax 164 on a 1080 screen is drawn from y 916.
            return new Rect(rect.x, Screen.height - rect.yMax, rect.width, rect.height);
        }

        static void Panel(Rect rect, Color color)
        {
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(Draw(rect), Texture2D.whiteTexture);
            // Restored so later controls aren't tinted.
            GUI.color = old;
        }
    }
}
