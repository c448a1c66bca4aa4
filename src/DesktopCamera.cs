using UnityEngine;
using UnityEngine.InputSystem;

namespace BlockRacers
{
    [RequireComponent(typeof(Camera))]
    public class DesktopCamera : MonoBehaviour
    {
        // The orbit pivot. Only used when nobody is driving.
        public Transform Pivot;
        // The player's car. Assigning one makes the camera chase it; clearing it
        // restores the lobby orbit.
        public VehicleBody Follow;
        public Vector3? Focus;

        private float yaw = 215f, pitch = 28f, distance = 6f;
        private float lookPitch = 14f;
        private float chaseDistance = 6f, chaseReach = 6f; // smoothed so walls don't flicker
        private float seatPitch = SeatRestPitch;               // free-look offset, seat view
        private const float MouseSensitivity = 0.15f;
        private const float MinPitch = -25f;
        private const float LookReturnDelay = 1.5f;
        private const float LookReturnRate = 2.5f;

        private const float SeatRestPitch = 12f;
        private float seatYaw;
        private bool mouseFreed;

        private const float BlendTime = 0.7f;
        private Vector3 fromPosition;
        private Quaternion fromRotation;
        private bool placed;

        private Camera cam;
        private float normalNear;

        public bool FirstPerson { get; private set; }

        void Awake()
        {
            cam = GetComponent<Camera>();
            normalNear = cam.nearClipPlane;
        }

        void StartBlend()
        {
            // Before the first LateUpdate the transform still holds its scene pose, so blending
            // from it would sweep in from an unrelated place.
            if (!placed) return; // nothing on screen yet; open where we belong
            fromPosition = transform.position;
            fromRotation = transform.rotation;
            blend = 0;
        }

        private float blend = 1f;
        private VehicleBody following;
        private float followYaw, lookYaw;
        private float lastLook;

        void LateUpdate()
        {
            var kb = Keyboard.current;

            // When the followed car changes, the view blends to it the same way
            // it blends back when the car goes.
            if (!ReferenceEquals(Follow, following))
            {
                StartBlend();
                following = Follow;
                // Each new car begins with the mouse captured again, even if Escape freed it
                // before.
                mouseFreed = false;
                if (Follow)
                {
                    // Starts from the car's own heading, so the chase view doesn't swing round
                    // from a stale yaw.
                    followYaw = Follow.transform.eulerAngles.y;
                    chaseReach = 0.8f; // restart the zoom-out from close, not from wherever it stopped
                    lookYaw = 0;
                    lookPitch = 14;  // look back at the car
                    seatYaw = 0;
                    seatPitch = SeatRestPitch;
                }
            }

            // C toggles the seat view.
            if (Follow && kb != null && kb.cKey.wasPressedThisFrame)
            {
                StartBlend();
                FirstPerson = !FirstPerson;
            }

            // The cursor is locked only while driving and not freed by Escape.
            SetCursorLocked(Follow && !mouseFreed);
            bool seat = Follow && FirstPerson;
            cam.nearClipPlane = seat ? 0.04f : normalNear; // else the head eats the screen

            Vector3 position;
            Quaternion rotation;

            // Seat and Chase read Follow, so they are reached only while a car is set.
            if (seat) Seat(out position, out rotation);
            else if (Follow) Chase(out position, out rotation);
            else Orbit(out position, out rotation);

            if (blend < 1f)
            {
                // Each frame adds dt / 0.7. At 60 fps that is about 0.024, so the blend lasts
                // about 42 frames.
                blend = Mathf.Min(1f, blend + Time.deltaTime / BlendTime);
                // Smoothstep, t = b²(3 - 2b), makes the blend start and end with no jump in speed.
                // At b = 0.25, t ≈ 0.16; at b = 0.5, t = 0.5.
                float t = blend * blend * (3f - 2f * blend);
                position = Vector3.Lerp(fromPosition, position, t);
                rotation = Quaternion.Slerp(fromRotation, rotation, t);
            }

            transform.SetPositionAndRotation(position, rotation);
            placed = true;
        }

        /// <summary>
        /// Releases the cursor so a disabled camera doesn't leave it locked and hidden.
        /// </summary>
        void OnDisable() => SetCursorLocked(false);

        public bool MouseFreed => mouseFreed;
        public void TakeMouseBack()
        {
            mouseFreed = false;
            SetCursorLocked(true);
        }

        private static void SetCursorLocked(bool locked)
        {
            var mode = locked ? CursorLockMode.Locked : CursorLockMode.None;
            // Assigns only on change, since this runs every frame.
            if (Cursor.lockState != mode) Cursor.lockState = mode;
            if (Cursor.visible == locked) Cursor.visible = !locked;
        }

        // Right drag orbits; middle drag, or right drag with shift, pans across
        // the level plane. Wheel dollies, Home resets the pan.
        private Vector3 pan;
        private Transform lastPivot;
        private bool centerKnown;
        private const float PanArea = 5f;

        void Orbit(out Vector3 position, out Quaternion rotation)
        {
            var mouse = Mouse.current;
            var kb = Keyboard.current;

            rotation = Quaternion.Euler(pitch, yaw, 0);

            if (mouse != null)
            {
                bool shift = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
                var delta = mouse.delta.ReadValue();
                if (mouse.middleButton.isPressed || (mouse.rightButton.isPressed && shift))
                {
                    Pan(delta);
                }
                else if (mouse.rightButton.isPressed)
                {
                    // A quarter of a degree per pixel of mouse movement.
                    yaw += delta.x * 0.25f;
                    pitch = Mathf.Clamp(pitch - delta.y * 0.25f, MinPitch, 85f);
                }

                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                    distance = Mathf.Clamp(distance * (scroll > 0 ? 0.9f : 1.1f), 2f, 20f);
            }

            if (kb != null && kb.homeKey.wasPressedThisFrame) pan = Vector3.zero;

            // Re-frame when the pivot changes; a carried-over pan offset would
            // put the view somewhere unrelated.
            if (Pivot != lastPivot)
            {
                lastPivot = Pivot;
                pan = Vector3.zero;
            }

            // Keep the camera just above the pivot's floor, and the focus a
            // little higher still.
            float floor = (Pivot ? Pivot.position.y : 0f) + 0.06f;
            // Focus, when set, overrides the pivot as the point to frame.
            Vector3 target = Focus ?? (Pivot ? Pivot.position + Vector3.up * 0.6f : Vector3.up * 0.6f);
            target.y = Mathf.Max(target.y, floor + 0.3f);

            // A new lobby state can throw the focal point somewhere else entirely.
            // Re-centre at once instead of sweeping across the arena; normal
            // smoothing covers everything small.
            if (!centerKnown || (target - center).sqrMagnitude > 20f * 20f)
            {
                center = target;
                centerVelocity = Vector3.zero;
                centerKnown = true;
            }
            else
            {
                center = Vector3.SmoothDamp(center, target, ref centerVelocity, 0.25f);
            }
            var focus = center + pan;

            if (Pivot)
            {
                // Keep the focus within a square around the pivot, in its local
                // space, and at a sensible height above it. Measured from the target the
                // centre eases to, so the easing's lag never ends up in the pan.
                Vector3 local = Pivot.InverseTransformPoint(target + pan);
                local.x = Mathf.Clamp(local.x, -PanArea, PanArea);
                local.z = Mathf.Clamp(local.z, -PanArea, PanArea);
                local.y = Mathf.Clamp(local.y, 0.25f, 4f);
                // Pan is rewritten from the clamped point, so dragging past the edge builds up no
                // hidden offset that would later have to be dragged back.
                pan = Pivot.TransformPoint(local) - target;
                focus = center + pan;
            }

            // Don't orbit through anything solid.
            var blockMask = ~(260 | VehicleBody.LayerMask);
            float reach = distance;
            if (Physics.SphereCast(focus, 0.1f, -(rotation * Vector3.forward), out var hit, distance, blockMask,
                           QueryTriggerInteraction.Ignore))
            {
                // Keeps the camera at least 0.5 from the focus and 0.05 short of the hit surface.
                reach = Mathf.Max(0.5f, hit.distance - 0.05f);
            }

            position = focus - rotation * Vector3.forward * reach;
            // Applied after the wall check, so the floor wins even when the sphere cast pulls the
            // camera in.
            if (position.y < floor) position.y = floor;
        }

        private Vector3 center;
        private Vector3 centerVelocity;

        private void Pan(Vector2 d)
        {
            var rot = Quaternion.Euler(pitch, yaw, 0);
            // Pan speed grows with distance: at distance 6, one pixel moves the focus 0.0108
            // units.
            float scale = distance * 0.0018f;

            var flatRight = rot * Vector3.right;
            flatRight.y = 0f;

            // Near level, a vertical drag moves the focus up and down; as the
            // view tilts down it blends toward moving along the ground ahead.
            var view = rot * Vector3.forward;
            // Pitch is clamped to at most 85 wherever it changes, so this projection never has
            // zero length.
            var screenUp = Vector3.ProjectOnPlane(view, Vector3.up).normalized;
            // Pitch of 10 or less gives 0, so a vertical drag lifts the focus. Pitch of 60 or more
            // gives 1, so it moves along the ground. At 35 the two are mixed evenly.
            float level = Mathf.InverseLerp(10f, 60f, pitch);
            var flatUp = Vector3.Lerp(Vector3.up, screenUp, level).normalized;

            pan -= flatRight.normalized * (d.x * scale) + flatUp * (d.y * scale);
        }

        // Touch gestures arrive in screen pixels and are scaled by screen height.
        public void TouchOrbit(Vector2 pixels)
        {
            // A full-height swipe turns 200 degrees on any screen. Max(1, …) avoids dividing by
            // zero when the height is 0.
            float degreesPerPixel = 200f / Mathf.Max(1f, Screen.height);
            yaw += pixels.x * degreesPerPixel;
            pitch = Mathf.Clamp(pitch - pixels.y * degreesPerPixel, MinPitch, 85f);
        }

        public void TouchPan(Vector2 pixels)
        {
            // Scale to a 1080-line screen.
            Pan(pixels * (1080f / Mathf.Max(1f, Screen.height)));
        }

        public void TouchZoom(float factor)
        {
            // NaN or a non-positive factor is ignored, so distance never becomes NaN and a bad
            // gesture never flips the zoom.
            if (float.IsNaN(factor) || factor <= 0f) return;
            distance = Mathf.Clamp(distance * factor, 2f, 20f);
        }

        // Moving the mouse looks around; the camera eases back to straight ahead
        // once you stop. The seat turns up to the yaw limit either way, while the
        // chase camera can go the full way around.
        private void Look(ref float lookYawRef, ref float lookPitchRef, float minPitch, float maxPitch, float restPitch, float yawLimit)
        {
            var mouse = Mouse.current;
            var kb = Keyboard.current;

            // Escape hands the mouse back and stays handed back until you ask for
            // it again.
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                mouseFreed = true;
                SetCursorLocked(false);
            }

            if (mouse != null && !mouseFreed)
            {
                var d = mouse.delta.ReadValue();
                if (d.sqrMagnitude > 0.01f)
                {
                    // Wraps the yaw into -180..180 before clamping. For example, 170 plus a
                    // 20-degree move gives Repeat(370, 360) - 180 = -170 rather than 190. With a
                    // limit of 180 or more there is no clamp, so the view can turn the full way
                    // round.
                    lookYawRef = Mathf.Repeat(lookYawRef + d.x * MouseSensitivity + 180f, 360f) - 180f;
                    if (yawLimit < 180f) lookYawRef = Mathf.Clamp(lookYawRef, -yawLimit, yawLimit);
                    lookPitchRef = Mathf.Clamp(lookPitchRef - d.y * MouseSensitivity, minPitch, maxPitch);
                    lastLook = Time.time;
                }
            }

            // lastLook is shared by the seat and chase views, so looking in either one restarts
            // the 1.5 s wait.
            if (Time.time - lastLook > LookReturnDelay)
            {
                // This return is independent of frame rate: k = 1 - e^(-2.5·dt). At 60 fps k is
                // about 0.041, and after one second about 92% of the offset is gone.
                float k = 1f - Mathf.Exp(-LookReturnRate * Time.deltaTime);
                lookYawRef = Mathf.LerpAngle(lookYawRef, 0f, k);
                lookPitchRef = Mathf.Lerp(lookPitchRef, restPitch, k);
            }
        }

        void Seat(out Vector3 position, out Quaternion rotation)
        {
            Look(ref seatYaw, ref seatPitch, -55f, 55f, SeatRestPitch, 140f);

            var car = Follow.transform;
            // Without an authored head position, sit a metre above the chassis.
            position = Follow.HeadLocal != Vector3.zero
                ? car.TransformPoint(Follow.HeadLocal)
                : car.position + car.up * 1.0f;

            // Looking is just an offset from where the car points now, re-measured
            // every frame.
            rotation = car.rotation * Quaternion.Euler(seatPitch, seatYaw, 0);
        }

        private void Chase(out Vector3 position, out Quaternion rotation)
        {
            Look(ref lookYaw, ref lookPitch, -5f, 70f, 14f, 180f);

            // The wheel zooms the chase distance.
            var mouse = Mouse.current;
            if (mouse != null)
            {
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                    chaseDistance = Mathf.Clamp(chaseDistance * (scroll > 0 ? 0.9f : 1.1f), 3f, 15f);
            }

            // The view turns with the car's heading. When the car points straight
            // up or down there is no heading, so the camera holds the last one.
            var car = Follow.transform;
            Vector3 forward = Vector3.ProjectOnPlane(car.forward, Vector3.up);
            if (forward.sqrMagnitude > 0.01f)
            {
                float heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                followYaw = Mathf.LerpAngle(followYaw, heading, 1f - Mathf.Exp(-6f * Time.deltaTime));
            }

            var target = Follow.Seat ? Follow.Seat.position + Vector3.up * 0.45f : car.position + Vector3.up * 0.9f;
            var rot = Quaternion.Euler(lookPitch, followYaw + lookYaw, 0);
            var blockMask = ~(260 | VehicleBody.LayerMask);

            // Don't orbit through the track.
            float reach = chaseDistance;
            if (Physics.SphereCast(target, 0.35f, -(rot * Vector3.forward), out var hit, chaseDistance, blockMask,
                           QueryTriggerInteraction.Ignore))
            {
                // The 0.8 minimum matches the value chaseReach restarts from when a car is
                // assigned.
                reach = Mathf.Max(0.8f, hit.distance - 0.1f);
            }

            // Easing in is instant so the camera never gets stuck behind geometry;
            // easing out is slow, so when the wall lets go the view glides back
            // instead of catching up with a jerk.
            chaseReach = reach < chaseReach ? reach : Mathf.MoveTowards(chaseReach, reach, 4f * Time.deltaTime);

            position = target - rot * Vector3.forward * chaseReach;

            // Keep the camera above whatever ground lies just below it.
            if (Physics.Raycast(position + Vector3.up * 3f, Vector3.down, out var under, 6f, blockMask,
                QueryTriggerInteraction.Ignore))
            {
                position.y = Mathf.Max(position.y, under.point.y + 0.4f);
            }

            // Aims 0.3 above the target, so the car sits a little below the centre of the frame.
            rotation = Quaternion.LookRotation(target + Vector3.up * 0.3f - position, Vector3.up);
        }
    }
}
