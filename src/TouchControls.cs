using UnityEngine;
using UnityEngine.InputSystem;

namespace BlockRacers
{
    /// <summary>
    /// Driving and parking with the fingertips instead of the keyboard.  The
    /// screen is split at the sides: the left thumb steers by dragging across a
    /// pad like a steering wheel, and the right thumb holds gas or brake, with
    /// the handbrake and reset above them.  VehicleInput reads the same
    /// numbers as the keys, so nothing about the car knows there's no hardware.
    /// </summary>
    public class TouchControls : MonoBehaviour
    {
        public GarageGame Game;
        public VehicleInput Drive;

        public Rect SteerPad => steerPad;
        public Rect Gas => gas;
        public Rect Brake => brake;
        public Rect Reset => reset;
        public Rect Hint => hint;

        float scale = 1f;

        // How far into the pad the finger has to reach for full lock.
        const float FullLockTravel = 110f;
        /// <summary>
        /// In unscaled pixels; multiplied by the scale where it's used.
        /// </summary>
        const float DeadZone = 5f;

        Rect steerPad, gas, brake, handbrake, reset, seatButton, hint;

        // Which finger owns each control.  Ids stay put while a finger is down.
        int steerFinger = -1;
        int gasFinger = -1, brakeFinger = -1, handbrakeFinger = -1;
        int resetFinger = -1;
        int seatFinger = -1;
        float steerStart;
        float steer;
        bool resetTapped, seatTapped;
        bool gasHeld, brakeHeld, handbrakeHeld;
        bool Driving => Game != null && Game.Driving;
        bool InLobby => Game != null && Game.InLobby;

        void Awake()
        {
            // Turn freely between the two landscape sides, never to portrait.
            Screen.orientation = ScreenOrientation.AutoRotation;
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
        }

        void Update()
        {
            if (Game == null || Drive == null) return;
            Layout();

            // Taps are flags for one frame only, cleared before this frame's new touches are read.
            resetTapped = seatTapped = false;

            var screen = Touchscreen.current;
            if (screen == null)
            {
                // Without a touchscreen the wheel centres and touch input is cleared.
                steer = 0f;
                Drive.ClearTouch();
                return;
            }

            // Pick each finger up exactly once.  Assignment runs before holds do.
            foreach (var touch in screen.touches)
            {
                // The else-if order gives each new finger at most one control, and one landing
                // outside them all is ignored.  Driving controls only capture while driving, the
                // seat button only in the lobby.
                if (!touch.press.wasPressedThisFrame) continue;
                var at = touch.position.ReadValue();
                var id = touch.touchId.ReadValue();

                // The steering pad sits at the left and the pedals and buttons
                // over at the right, so nothing can steal the wheel from under
                // a driving thumb.
                if (Driving && steerPad.Contains(at)) { steerFinger = id; steerStart = at.x; }
                else if (Driving && gas.Contains(at)) gasFinger = id;
                else if (Driving && brake.Contains(at)) brakeFinger = id;
                else if (Driving && handbrake.Contains(at)) handbrakeFinger = id;
                else if (Driving && reset.Contains(at)) { resetFinger = id; resetTapped = true; }
                else if (InLobby && seatButton.Contains(at)) { seatFinger = id; seatTapped = true; }
            }

            // Where each owning finger is right now, if it's still down.
            Vector2 pos;

            if (Has(steerFinger, out pos))
            {
                // Steering is measured from where the thumb landed, not the pad's centre.  With a
                // 440-wide pad at scale 1, full lock is 190 pixels away, so a 95-pixel drag steers
                // 0.5 and anything within 5 steers 0.  The 60-pixel floor keeps a narrow pad from
                // turning a tiny drag into full lock.
                var halfTravel = Mathf.Max(60f * scale, steerPad.width * 0.5f - 30f * scale);
                var dx = pos.x - steerStart;
                steer = Mathf.Abs(dx) <= DeadZone * scale
                    ? 0f
                    : Mathf.Clamp(dx / halfTravel, -1f, 1f);
            }
            else
            {
                steerFinger = -1;
                steer = 0f;
            }
            gasHeld = Held(gasFinger);
            brakeHeld = Held(brakeFinger);
            handbrakeHeld = Held(handbrakeFinger);
            // Called only to free these ids once lifted; their taps already fired when they
            // landed.
            Held(resetFinger);
            Held(seatFinger);

            if (Driving)
                Drive.SetTouch(
                    (gasHeld ? 1f : 0f) - (brakeHeld ? 1f : 0f),
                    steer, handbrakeHeld, resetTapped);
            else
                Drive.ClearTouch();

            // Only on the frame the tap lands, so holding the button toggles once.
            if (seatTapped && InLobby) Game.ToggleBuildDrive();
        }

        // A finger only counts while it's still down; one that's lifted is let go.
        bool Held(int finger)
        {
            if (Has(finger, out _)) return true;
            // Every control owned by this id is released; an id of -1 leaves all of them as they
            // were.
            if (finger == steerFinger) steerFinger = -1;
            if (finger == gasFinger) gasFinger = -1;
            if (finger == brakeFinger) brakeFinger = -1;
            if (finger == handbrakeFinger) handbrakeFinger = -1;
            if (finger == resetFinger) resetFinger = -1;
            if (finger == seatFinger) seatFinger = -1;
            return false;
        }

        // Where a finger is right now, if it's the one we're tracking and it's still down.
        static bool Has(int finger, out Vector2 at)
        {
            at = default;
            var screen = Touchscreen.current;
            if (finger < 0 || screen == null) return false;
            foreach (var touch in screen.touches)
            {
                if (touch.touchId.ReadValue() != finger) continue;
                // A tracked id that's no longer pressed, or no longer listed, counts as gone.
                if (!touch.press.isPressed) return false;
                at = touch.position.ReadValue();
                return true;
            }
            return false;
        }

        void Layout()
        {
            // Relative to a 1080-pixel-high screen, clamped between 0.8 and 2.4.
            scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.4f);
            var safe = Screen.safeArea;
            var margin = 16f * scale;
            var pedalWidth = 200f * scale;
            var pedalHeight = 150f * scale;
            var subButton = 170f * scale;

            // Bottom-left pixels.  On a full 1920 by 1080 safe area: gas is 200 by 150 at x 1704,
            // brake is 170 wide at x 1522, handbrake and reset are 62 high from y 176, and the pad
            // is 440 wide on the left.
            gas = new Rect(safe.xMax - margin - pedalWidth, safe.yMin + margin,
                           pedalWidth, pedalHeight);
            brake = new Rect(gas.x - subButton - 12f * scale, safe.yMin + margin,
                             subButton, pedalHeight);
            // Handbrake sits just above brake, in reach of the same thumb.
            handbrake = new Rect(brake.x, brake.yMax + 10f * scale,
                                 subButton, 62f * scale);
            reset = new Rect(gas.x, gas.yMax + 10f * scale, pedalWidth, 62f * scale);
            steerPad = new Rect(safe.xMin + margin, safe.yMin + margin,
                                Mathf.Min(safe.width * 0.36f, 440f * scale), pedalHeight);
            // yMax is the top of the safe area, so the seat button runs along the top edge with
            // the hint just under it.
            seatButton = new Rect(safe.center.x - 115f * scale, safe.yMax - 62f * scale,
                                  230f * scale, 50f * scale);
            hint = new Rect(safe.center.x - 260f * scale, seatButton.y - 26f * scale,
                            520f * scale, 22f * scale);
        }

        void OnGUI()
        {
            if (Game == null || (!Driving && !InLobby)) return;

            var big = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                richText = true,
                fontStyle = FontStyle.Bold
            };
            big.fontSize = Mathf.RoundToInt(21f * scale);
            big.normal.textColor = Color.white;

            if (Driving)
            {
                // Steering: a lateral bar with a thumb showing where the wheel is.
                Panel(steerPad, new Color(0f, 0f, 0f, 0.25f));
                var halfTravel = steerPad.width * 0.5f - 30f * scale;
                var knob = 54f * scale;
                // Offset by half the knob so it centres on the steering position.
                var at = steerPad.center + new Vector2(steer * halfTravel, 0f) - new Vector2(knob * 0.5f, knob * 0.5f);
                Panel(new Rect(at.x, at.y, knob, knob),
                      steer == 0f ? new Color(0.75f, 0.8f, 0.9f, 0.5f) : new Color(0.35f, 0.7f, 1f, 0.95f));
                GUI.Label(Draw(new Rect(steerPad.x, steerPad.yMax - 26f * scale,
                                        steerPad.width, 22f * scale)), "STEERING", big);

                Pedal(gas, gasHeld, "GAS", big);
                Pedal(brake, brakeHeld, "BRAKE\nREVERSE", big);
                Pedal(handbrake, handbrakeHeld, "HANDBRAKE", big);
                // Lights only in the frame of the tap, since resetTapped is cleared on every
                // Update.
                Pedal(reset, resetTapped, "RESET", big);
            }

            if (InLobby)
            {
                Panel(seatButton, new Color(0.15f, 0.45f, 0.25f, 0.85f));
                GUI.Label(Draw(seatButton), Driving ? "Back to the garage" : "Drive", big);

                var hintStyle = new GUIStyle(big)
                {
                    fontStyle = FontStyle.Normal
                };
                hintStyle.fontSize = Mathf.RoundToInt(15f * scale);
                hintStyle.normal.textColor = new Color(1f, 1f, 1f, 0.8f);
                GUI.Label(Draw(hint),
                          "Park on the READY platform beside the garages when you're ready",
                          hintStyle);
            }
        }

        void Pedal(Rect rect, bool held, string caption, GUIStyle style)
        {
            Panel(rect, held ? new Color(0.3f, 0.65f, 0.95f, 0.9f) : new Color(0f, 0f, 0f, 0.35f));
            GUI.Label(Draw(rect), caption, style);
        }

        static Rect Draw(Rect rect)
        {
            // Flips bottom-up screen rects into IMGUI's top-down space.
            return new Rect(rect.x, Screen.height - rect.yMax, rect.width, rect.height);
        }

        static void Panel(Rect rect, Color color)
        {
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(Draw(rect), Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
