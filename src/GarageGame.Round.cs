using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.XR.CoreUtils;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

 namespace BlockRacers {
/// <summary>
/// The whole match, end to end: everyone builds and test-drives in their garage
/// until the lobby timer ends or they all mark READY by parking on the ready
/// platform, then the course is built, the race runs, and the results come up.
///
/// One scene, three flows: desktop host (default), desktop join (-join IP) and
/// VR client (VR menu button), all talking to the same dedicated server code.
/// </summary>
public partial class GarageGame : MonoBehaviour
{
    private void GoToStrip()
    {
        // Clients never build or visit the strip.
        if (local == null || State != Phase.Lobby || Net == Mode.Client) return;

        if (!strip && courseGeneration != null && !courseGeneration.IsCompleted)
        {
            Say("The next course is still generating; try the module strip again in a moment");
            return;
        }
        // BeginLoading is handed GoToStrip to call back. When it returns true, this call stops and
        // the work happens on that rerun.
        if (!strip && BeginLoading("Building the module strip…",
            "All " + CourseModules.All.Length + " modules on one loop", GoToStrip))
            return;

        if (!strip)
        {
            var go = new GameObject("Module strip");
            go.transform.position = StripOrigin;
            strip = go.AddComponent<CourseBuilder>();
            strip.RoadMaterial = Course.RoadMaterial;
            strip.GroundMaterial = Course.GroundMaterial;
            strip.GroundStep = 8f;
            strip.BuildStrip();
        }
        strip.SetVisible(true);
        // If the car can't be spawned (an invalid design), nothing is placed.
        if (!local.Car && !StartTesting(local)) return;
        local.Car.PlaceOn(strip.WorldPoint(0), strip.WorldTangent(0));
        // R resets onto the nearest strip point instead of just righting the car.
        local.Car.ResetOverride = ResetOnStrip;
        Say("Module test strip: all " + CourseModules.All.Length
            + " modules in a row. Tab goes back to your garage");
    }

    private void ResetOnStrip(VehicleBody car)
    {
        if (!strip || strip.Course == null)
        {
            car.ResetUpright();
            return;
        }
        Vector3 p = car.Body.worldCenterOfMass;
        int nearest = strip.Nearest(p, -1, 30);
        Vector3 sample = strip.WorldPoint(nearest);
        // Only the horizontal distance counts; height is ignored for the 600 m cutoff.
        if (new Vector2(sample.x - p.x, sample.z - p.z).magnitude > 600f)
        {
            car.ResetUpright();   // wandered off the strip
            return;
        }
        // The car is lifted 0.3 m, so it settles onto the road instead of spawning in it.
        car.PlaceOn(sample + Vector3.up * 0.3f, strip.WorldTangent(nearest));
    }

    /// <summary>Everyone back in the garages with fresh treads, ready for a new round.</summary>
    private void EnterLobby()
    {
        SetCourseLoading(false);
        foreach (PlayerSlot s in slots)
        {
            RemoveCar(s);
            s.WantsTesting = false;
        }
        State = Phase.Lobby;
        // Only the plan owner rolls a new module plan; others get it from the owner.
        if (OwnsPlan) NewPlan();
        if (Net != Mode.Client)
        {
            // New course every round: the server's roll is the one that counts,
            // a client just builds whatever arrives.
            CourseSeed = UnityEngine.Random.Range(1, 1000000);
        }
        if (Net != Mode.Client) FitBots();
        TimeLeft = BuildTime;
        // Cars pass through each other in the lobby. StartRace turns collisions back on.
        VehicleBody.SetCarCollisions(false);
        if (Course) Course.SetVisible(false);
        if (strip) strip.SetVisible(true);
        foreach (PlayerSlot s in slots)
        {
            s.Garage.Open = false;
            s.Garage.Snap(false);
            s.Bot?.Restart();
            // Clear last race's result, so the lobby HUD and room message show no place.
            s.Result = default;
        }
        standings.Clear();
        if (local != null)
        {
            Builder.ClearForNewRound();
            Builder.SetActive(true);
            PlacePlayerInGarage();
        }
        // The server pushes the new round state at once instead of waiting.
        if (Net == Mode.Server) SendRoomNow();
    }

    // ---------------------------------------------------------------- lobby

    private void UpdateLobby(float dt)
    {
        TimeLeft -= dt;
        // An emptied plan is refilled every frame until it has modules.
        if (OwnsPlan && ModulePlan.Count == 0) NewPlan();
        EnsureCourseGenerated();
        if (local != null && toggle.WasPressedThisFrame()) ToggleBuildDrive();

        foreach (PlayerSlot s in slots) s.Bot?.Update(this, dt);   // bots mark ready by parking

        // This is a slow moving average: each frame moves it 5% toward the latest frame time.
        frameAverage = Mathf.Lerp(frameAverage, Time.unscaledDeltaTime, 0.05f);
        frameWorst = Mathf.Max(frameWorst, Time.unscaledDeltaTime);
        bool loggingReady = Net == Mode.Server && Time.unscaledTime >= readyLogAt;

        int ready = 0, humans = 0;
        foreach (PlayerSlot s in slots)
        {
            bool was = s.Ready;
            // The && order matters: ReadyCheck reads s.Car without a check, so it must only run
            // once the car is known to exist.
            s.Ready = s.Car && ReadyCheck(s, out Vector3 seat, out float speed, out double age)
                && Lobby.InReadyArea(seat) && speed < 1.388889f;   // under 5 km/h
            if (s.Ready) ready++;
            if (s.Bot == null) humans++;
            // Why the server's answer for this driver would still be "not ready":
            // compared against what it simulates, in both views, every five seconds.
            if (Net == Mode.Server && s.Car && s.Proxy)
            {
                if (s.Ready && !was) UnityEngine.Debug.Log($"[room] {s.Name} is ready");

                // Only drivers who are not ready get logged, and only on a pass where the
                // five-second log timer has come due.
                if (!loggingReady || s.Ready) continue;
                ReadyCheck(s, out seat, out speed, out age);
                Vector3 offset = Lobby.FromReadyCenter(seat);
                // The gap is -1 when no state has arrived yet for this slot.
                float gap = lastStates.TryGetValue(s.Index, out CarState snap) ? Vector3.Distance(s.Car.Body.position, snap.Position) : -1f;
                UnityEngine.Debug.Log($"[room] {s.Name} not ready: seat {offset.x:0.0}, {offset.y:0.0}, {offset.z:0.0} from the platform's middle, speed {speed * 3.6f:0.0} km/h, pose {age * 1000:0} ms old, proxy {gap:0.0} m behind; server {1 / Mathf.Max(0.0001f, frameAverage):0} fps, worst frame {frameWorst * 1000:0} ms");
            }
        }
        // The timer resets after the loop, so every driver is logged in the same pass, and the
        // worst frame is measured per five-second window.
        if (loggingReady) { readyLogAt = Time.unscaledTime + 5f; frameWorst = 0f; }

        // A server with only bots holds the timer at BuildTime, so no race starts until a human is
        // present.
        if (Net == Mode.Server && humans == 0) { TimeLeft = BuildTime; return; }   // nobody here

        // The Count check keeps an empty room from passing as "all ready", since 0 == 0.
        if (slots.Count > 0 && ready == slots.Count)
        {
            Say("Everyone's ready!");
            StartRace();
        }
        else if (TimeLeft <= 0f || skip.WasPressedThisFrame())
        {
            StartRace();
        }
    }

    /// <summary>Is this driver parked where the others can see them, and still?</summary>
    private bool ReadyCheck(PlayerSlot s, out Vector3 seat, out float speed, out double poseAge)
    {
        // Test the driver's seat (the helmet), not the car's middle: cars with tall
        // rotors stick out a metre above the seat, and everyone sees them on the pad.
        VehicleBody car = s.Car;
        Rigidbody b = car.Body;
        Vector3 world = car.Seat ? car.Seat.position : b.worldCenterOfMass;
        // Expressed in the body's own terms, so it can be checked on either machine.
        var localSeat = Quaternion.Inverse(b.rotation) * (world - b.position);

        poseAge = 0;
        if (s.Proxy)
        {
            // The copy on screen lags what the server reads, by up to a tenth of a
            // second in each direction, more than the slack this has; so while both
            // ends are keeping up the client agrees with the server's own verdict
            // (repeated below). Otherwise the two must each see the car ready.
            if (Net == Mode.Server && lastStates.TryGetValue(s.Index, out CarState state))
            {
                // The seat is rebuilt from the last state the client sent, not from the lagging
                // proxy on this machine.
                seat = state.Position + state.Rotation * localSeat;
                speed = state.Velocity.magnitude;
                poseAge = Now - state.Time;
                return true;
            }
            seat = world;
            speed = s.Proxy.Speed;
            // On the server, a proxy with no received state never counts as ready. On a client,
            // the proxy's own view decides.
            return Net != Mode.Server;
        }
        seat = world;
        speed = b.linearVelocity.magnitude;
        return true;
    }

    public void ToggleBuildDrive()
    {
        if (local == null || State != Phase.Lobby) return;
        if (local.Car) StopTesting(local);
        else StartTesting(local);
    }

    /// <summary>Drop the driver's car on their garage pad and hand it the controls.</summary>
    public bool StartTesting(PlayerSlot slot)
    {
        // Only one car per slot, and only during the lobby.
        if (State != Phase.Lobby || slot.Car) return false;
        VehicleDesign design = DesignOf(slot);
        if (design == null) return false;
        design.Validate(out bool ok);
        if (!ok)
        {
            if (slot.IsLocal) Say(Builder.Issues.Count > 0 ? Builder.Issues[0] : "This vehicle can't drive yet");
            return false;
        }
        // The car spawns 5 cm above the pad, so it drops onto it.
        SpawnCar(slot, design, slot.Garage.PadPosition + Vector3.up * 0.05f, slot.Garage.Facing);
        slot.Garage.Open = true;
        if (slot.IsLocal)
        {
            Builder.SetActive(false);
            TakeSeat(slot.Car);
        }
        OnCarSpawned(slot);
        return true;
    }

    /// <summary>Engine off, back to the build view.</summary>
    public void StopTesting(PlayerSlot slot)
    {
        bool had = slot.Car;
        RemoveCar(slot);
        slot.Garage.Open = false;
        if (slot.IsLocal)
        {
            Builder.SetActive(true);
            PlacePlayerInGarage();
        }
        if (had) OnCarRemoved(slot);
    }

    /// <summary>Whose car is this? The assembly screen for the driver, the sent copy for everyone watching.</summary>
    private VehicleDesign DesignOf(PlayerSlot slot)
    {
        if (!slot.IsLocal) return slot.Design;
        // Outside the lobby, a client uses the design the server holds for it rather than the live
        // builder.
        if (Net == Mode.Client && State != Phase.Lobby && slot.Design != null) return slot.Design;
        return Builder.Design;
    }

    /// <summary>Spawn the vehicle on every machine: local for us, a proxy twin for others.</summary>
    private VehicleBody SpawnCar(PlayerSlot slot, VehicleDesign design, Vector3 position, Quaternion rotation)
    {
        // The local driver's saved name wins, with the slot name as the fallback.
        string name = slot.IsLocal ? PlayerPrefs.GetString("BlockRacers.PlayerName", slot.Name) : slot.Name;
        VehicleBody car = VehicleBody.Spawn(design, position, rotation, slot.Color, name);
        car.name = slot.Name + "'s car";
        // On the server, remote players' cars are proxies. On a client, every car but the local
        // one is. Offline, none are.
        bool isProxy = Net == Mode.Server ? slot.IsRemote : Net == Mode.Client && !slot.IsLocal;
        slot.Proxy = isProxy ? car.MakeProxy() : null;
        slot.Car = car;
        return car;
    }

    private void RemoveCar(PlayerSlot slot)
    {
        // Leave the seat before destroying the car. In VR the XR origin is parented to the car,
        // and it would be destroyed along with it.
        if (slot.IsLocal) LeaveSeat();
        if (slot.Car) Destroy(slot.Car.gameObject);
        slot.Car = null;
        slot.Proxy = null;
        slot.Run = null;
        slot.Ready = false;
    }

    // ---------------------------------------------------------------- race

    private void StartRace()
    {
        // While a race build is queued, the calls UpdateLobby keeps making each frame stop here.
        // Only the queued rerun, with loadingPass set, gets past.
        if (raceBuildQueued && !loadingPass) return;
        if (ModulePlan.Count == 0) NewPlan();
        // If the course isn't generated yet, show loading and return. UpdateLobby calls StartRace
        // again on later frames until it goes through.
        if (!TryGetGeneratedCourse(out CourseData generated))
        {
            SetCourseLoading(true);
            return;
        }
        // The first pass only queues the build, with StartRace as its continuation. The heavy
        // Course.Build below runs on the rerun.
        if (!loadingPass)
        {
            QueueRaceBuild(StartRace);
            return;
        }

        foreach (PlayerSlot s in slots) { RemoveCar(s); s.WantsTesting = false; }
        Builder.SetActive(false);
        foreach (PlayerSlot s in slots) { s.Garage.Open = false; s.Garage.Snap(false); }
        if (strip) strip.SetVisible(false);
        var buildTimer = System.Diagnostics.Stopwatch.StartNew();
        Course.Build(generated, CourseSeed);
        if (DedicatedServer)
            UnityEngine.Debug.Log($"[perf] course built in {buildTimer.ElapsedMilliseconds} ms (main thread; " +
                $"{generated.Length:0} m, {generated.Modules.Count} modules)");
        SetCourseLoading(false);
        Course.SetVisible(true);
        VehicleBody.SetCarCollisions(true);

        // Shuffled grid: nobody always starts ahead of the same person.
        var order = new List<int>();
        // Inserting each index at a random spot from 0 to Count gives every starting order the
        // same chance. For example, with three slots, 0 goes in first, then 1 before or after it,
        // then 2 into one of three gaps, for 1·2·3 = 6 equally likely grids.
        for (int i = 0; i < slots.Count; i++) order.Insert(UnityEngine.Random.Range(0, order.Count + 1), i);

        for (int g = 0; g < order.Count; g++)
        {
            PlayerSlot s = slots[order[g]];
            s.Result = default;
            VehicleDesign design = DesignOf(s);
            bool ok = false;
            design?.Validate(out ok);
            if (!ok)
            {
                if (s.IsLocal) Say("Your car can't drive, so you're watching this race");
                continue;
            }
            SpawnCar(s, design, Course.transform.position, Quaternion.identity);
            s.Run = new CourseRun(Course, s.Car, g) { Laps = Laps, AutoReset = !s.Proxy };   // server resets proxies
            // Cars stay locked through the countdown; UpdateRace unlocks them at zero.
            s.Car.Locked = true;
            if (s.Bot != null)
                CourseAutopilot.Attach(s.Car, Course, s.Run).MaxSpeed = s.Bot.RaceSpeed;
            OnCarSpawned(s);
        }
        if (local != null && local.Car) TakeSeat(local.Car);
        else FollowLeader();

        State = Phase.Race;
        // The server's countdown runs 1.5 s longer than the CountdownTime that clients use.
        countdown = CountdownTime + (Net == Mode.Server ? 1.5f : 0f);
        raceClock = 0f;
        firstFinish = -1f;
        UpdateStandings();
        if (Net == Mode.Server) OnRaceStarted();
    }

    private void UpdateRace(float dt)
    {
        if (countdown > 0f)
        {
            countdown -= dt;
            // Runs begin and cars unlock only on the frame the countdown crosses zero. The race
            // clock starts counting from the next frame.
            if (countdown <= 0f) foreach (PlayerSlot s in slots)
                if (s.Run != null) { s.Run.Begin(); s.Car.Locked = false; }
        }
        else raceClock += dt;

        bool allFinished = true;
        foreach (PlayerSlot s in slots)
        {
            if (s.Run == null) continue;
            s.Run.Update(dt);
            // firstFinish is set once per race; -1 means nobody has finished yet.
            if (s.Run.Finished && firstFinish < 0f) firstFinish = raceClock;
            if (!s.Run.Finished) allFinished = false;
        }
        UpdateStandings();
        if (local == null || !local.Car) FollowLeader();

        // Grace counts from the first finisher's race time. Once FinishGrace has passed, the race
        // ends even with cars still running.
        bool grace = firstFinish >= 0f && raceClock - firstFinish > FinishGrace;
        // Long courses get more time than MaxRaceTime. For example, 3 laps of 2400 m ÷ 12 m/s =
        // 600 s.
        float limit = Mathf.Max(MaxRaceTime, Laps * Course.Course.Length / 12f);   // give it 12 m/s as an average floor
        if (allFinished || grace || raceClock > limit)
        {
            State = Phase.Results;
            TimeLeft = ResultsTime;
            if (Net == Mode.Server) SendRoomNow();
        }
    }

    /// <summary>
    /// Clients show the value the server sent. Elsewhere the result is -1 until someone finishes,
    /// then it counts down from FinishGrace.
    /// </summary>
    private float RaceEndsIn => Net == Mode.Client
        ? clientEndsIn
        : firstFinish < 0f ? -1f : FinishGrace - (raceClock - firstFinish);

    // ---------------------------------------------------------------- standings

    /// <summary>Race positions: from live runs on the server, from the room message on clients.</summary>
    private void UpdateStandings()
    {
        standings.Clear();
        if (Net == Mode.Client)
        {
            // The server said who crossed the line and where; nobody else has a run here.
            foreach (PlayerSlot s in slots) if (s.Result.Racing) standings.Add(s);
            standings.Sort((a, b) => a.Result.Place.CompareTo(b.Result.Place));
            return;
        }
        foreach (PlayerSlot s in slots) if (s.Run != null) standings.Add(s);
        standings.Sort((a, b) => CourseRun.Compare(a.Run, b.Run));
        // Places are 1-based, in sorted order, and written back into each slot's Result for the
        // room message.
        for (int i = 0; i < standings.Count; i++) standings[i].Result = RaceResult.From(standings[i].Run, i + 1);
    }

    /// <summary>
    /// The result is 0 for a slot that isn't in the standings.
    /// </summary>
    private int PlaceOf(PlayerSlot slot) => standings.IndexOf(slot) + 1;

    // ---------------------------------------------------------------- seat & camera

    /// <summary>Desktop chases the leader; the local player's own car is seated instead.</summary>
    private void FollowLeader()
    {
        if (!DesktopCamera || xr) return;
        DesktopCamera.Follow = standings.Count > 0 ? standings[0].Car : null;
    }

    /// <summary>Put the player's own car under them: third person on desktop, straight into the driver's view in VR.</summary>
    private void TakeSeat(VehicleBody car)
    {
        car.UsePlayerInput(driveInput);
        if (xr) VrSeated(car);
        if (xr && XrOrigin)
        {
            // A driver glued to a spinning car, inside its own collider, makes any
            // motion sickness worse: their play space all goes along with it, floor
            // moves under their feet the same as everything else.
            if (Locomotion) Locomotion.SetActive(false);

            Vector3 head = car.transform.TransformPoint(car.HeadLocal);
            // Parent first, keeping the world pose. Then align up and forward, and move the camera
            // last, because rotating the origin moves the camera.
            XrOrigin.transform.SetParent(car.transform, true);
            XrOrigin.MatchOriginUpCameraForward(car.transform.up, car.transform.forward);
            XrOrigin.MoveCameraToWorldLocation(head);
        }
        else if (DesktopCamera) DesktopCamera.Follow = car;
    }

    private void LeaveSeat()
    {
        if (xr) VrLeftSeat();
        if (xr && XrOrigin && XrOrigin.transform.parent)
        {
            // Keeping the world pose means the rig stays where it was when unparented.
            // PlacePlayerInGarage then moves it.
            XrOrigin.transform.SetParent(null, true);
            if (Locomotion) Locomotion.SetActive(true);
        }
        if (DesktopCamera) DesktopCamera.Follow = null;
    }

    private void PlacePlayerInGarage()
    {
        LeaveSeat();
        if (DesktopCamera) DesktopCamera.Pivot = Builder.transform;
        if (xr && XrOrigin)
        {
            Garage g = Lobby.Garages[LocalSlot];
            // The rig stands 3.2 m back from the pad, facing the way the garage faces.
            XrOrigin.transform.SetPositionAndRotation(g.PadPosition - g.transform.forward * 3.2f, g.Facing);
        }
    }

    // ---------------------------------------------------------------- small things

    private void Say(string text)
    {
        message = text;
        messageUntil = Time.time + 4f;
        if (DedicatedServer) UnityEngine.Debug.Log($"[room] {text}");   // the log is all a headless server has
    }

    private static string Clock(float seconds)
    {
        seconds = Mathf.Max(0f, seconds);
        int m = (int)(seconds / 60f); return m + ":" + ((int)(seconds - m * 60f)).ToString("00");
    }

    /// <summary>Everything they need to know, as text anchored to the screen, not the garage.</summary>
    private void OnGUI()
    {
        if (xr || DedicatedServer) return;

        LoadingGui();
        // The loading overlay replaces the whole HUD.
        if (loadingText != null) return;

        var style = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
        var box = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 15, richText = true,
            padding = new RectOffset(10, 10, 8, 8) };
        var hints = new GUIStyle(box) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
        var big = new GUIStyle(style) { alignment = TextAnchor.MiddleCenter, fontSize = 64, fontStyle = FontStyle.Bold };

        // Touch screens are tiny, so their HUD is drawn bigger: everything below
        // works in points, and the matrix scales them up to real pixels.
        Matrix4x4 guiMatrix = GUI.matrix;
        // For example, a 1800 px tall touch screen gives a scale of 2. The scale is clamped to
        // 1–2.6, and the menu is always drawn at 1.
        hudScale = touchUi && State != Phase.Menu ? Mathf.Clamp(Screen.height / 900f, 1f, 2.6f) : 1f;
        if (hudScale != 1f) GUI.matrix = Matrix4x4.Scale(new Vector3(hudScale, hudScale, 1f)) * guiMatrix;

        switch (State)
        {
            case Phase.Menu: MenuGui(); break;
            case Phase.Lobby: LobbyHud(style, box, hints); break;
            case Phase.Race: RaceHud(box, hints, big); break;
            case Phase.Results: ResultsHud(box, big); break;
        }

        if (State != Phase.Menu)
        {
            if (Driving && State != Phase.Results
                && (!DesktopCamera || !DesktopCamera.FirstPerson))
                Speedometer(local.Car);
            string leave = Net == Mode.Server ? "Stop server" : "Leave room";
            if (GUI.Button(touchUi
                ? new Rect(ScreenW / 2 - 60, ScreenH - 42, 120, 30)
                : new Rect(ScreenW - 130, ScreenH - 100, 120, 28), leave)) Later(LeaveRoom);
            if (Net != Mode.Offline)
                GUI.Label(new Rect(ScreenW - 330, ScreenH - 128, 320, 24), NetStatus,
                    new GUIStyle(style) { alignment = TextAnchor.MiddleRight, fontSize = 12 });
        }

        ColorAskPopup(box);

        if (Time.time < messageUntil)
        {
            // On touch, the message sits just above the builder bar. yMax is in pixels, so it is
            // converted to points here.
            float messageY = touchUi && touchBuilder && InLobby && !Driving
                ? (Screen.height - touchBuilder.Bar.yMax) / hudScale - 34
                : ScreenH - 120;
            GUI.Label(new Rect(ScreenW / 2 - 300, messageY, 600, 30), "<b>" + message + "</b>",
                new GUIStyle(style) { alignment = TextAnchor.MiddleCenter, fontSize = 18 });
        }

        var e = Event.current;
        if (e.type == EventType.MouseDown && e.button == 0 && DesktopCamera && DesktopCamera.MouseFreed)
            DesktopCamera.TakeMouseBack();   // clicking back into the window retakes the mouse
        // Restore the matrix so later GUI drawing isn't scaled twice.
        GUI.matrix = guiMatrix;
    }

    // The HUD works in points: scaled up on ×2 phone screens, real pixels on desktop.
    private float ScreenW => Screen.width / hudScale;
    private float ScreenH => Screen.height / hudScale;

    private void LobbyHud(GUIStyle style, GUIStyle box, GUIStyle hints)
    {
        int ready = 0;
        foreach (PlayerSlot s in slots) if (s.Ready) ready++;
        float right = ScreenW - 250;
        bool online = Net == Mode.Client && roomCode.Length > 0;
        // The box gets one more row for the room code when online.
        float clockH = online ? 70f : 52f;
        GUI.Box(new Rect(right, 10, 240, clockH), "<b>Race in " + Clock(TimeLeft) + "</b>\nReady " + ready + "/" + slots.Count
            + (online ? "\nRoom code  <b>" + roomCode + "</b>" : ""), box);
        float columnY = 10 + clockH + 4;
        columnY += PlayerList(right, columnY, box) + 4;
        columnY += RoomSettingsPanel(right, columnY, box) + 4;
        if (local != null) columnY += ColorPicker(right, columnY, box) + 4;
        CoursePlanPanel(right, columnY, box);

        if (local == null)
        {
            GUI.Box(new Rect(10, 10, 420, 32), "<b>Server</b>   watching the lobby", box);
            return;
        }

        if (Driving)
        {
            VehicleBody car = local.Car;
            string text = "<b>Test driving</b>   " + Mathf.Abs(car.SpeedKmh).ToString("0") + " km/h   " + SurfaceUnder(car);
            if (local.Ready) text += "   <color=#7CFC8A><b>Ready!</b></color>";
            GUI.Box(new Rect(10, 10, 420, 32), text, box);
            if (Net != Mode.Client && GUI.Button(new Rect(10, 48, 200, 28),
                strip ? "Go to module strip" : "Build module strip")) Later(GoToStrip);
            Hints("W/S throttle, brake, reverse   A/D steer   Space handbrake   R reset   Mouse look, scroll zoom, Esc frees the mouse\n"
                + "Park on the READY platform beside the garage row when you're ready: the race starts when everyone is parked there   Tab back to your garage", hints);
        }
        else
        {
            BlockBuilder b = Builder;
            // MenuRect is in pixels; dividing by hudScale puts it in HUD points.
            float panelX = b.MenuRect.xMax / hudScale + 10;
            b.Design.EnginePoints(out int pointsUsed, out int pointsBought);
            string power = "engine points " + pointsUsed + "/" + pointsBought;
            if (pointsUsed > pointsBought) power = "<color=#ff8a80>" + power + "</color>";
            string line1 = "<b>Your garage</b>   " + b.Design.Count + "/" + VehicleDesign.MaxParts + " parts   "
                + power + "   power cores " + b.Design.CountOf(BlockType.PowerCore) + "/" + BlockCatalog.MaxPowerCores
                + (b.Mirror ? "   mirror on" : "");
            if (b.Selected >= 0)
            {
                BlockData d = b.Design.blocks[b.Selected];
                Vector3Int r = d.RotatedSize;
                line1 += "   selected: " + BlockCatalog.DisplayName(d.type) + " " + r.x + " x " + r.y + " x " + r.z;
            }
            if (touchUi)
            {
                // Phone scale text: the panel grows downward and the hints keep a
                // fixed size above it, instead of everything shrinking to fit.
                float textScale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.4f);
                // The panel starts below the safe area's top inset plus 94 scaled pixels,
                // converted to points.
                float top = (Screen.height - Screen.safeArea.yMax + 94 * textScale) / hudScale;
                float width = Mathf.Min(640, right - panelX - 10);
                var wide = new GUIStyle(box) { wordWrap = true };
                var wrapped = new GUIStyle(style) { wordWrap = true };
                float head = Mathf.Max(32, wide.CalcHeight(new GUIContent(line1), width));
                GUI.Box(new Rect(panelX, top, width, head), line1, wide);
                float panelY = top + head + 6;
                void Line(string line)
                {
                    float height = wrapped.CalcHeight(new GUIContent(line), width - 8);
                    GUI.Label(new Rect(panelX + 4, panelY, width - 8, height), line, wrapped);
                    panelY += height + 2;
                }
                if (b.Design.Count == 0) Line("Empty pad: drag a seat out of the menu to start your car");
                if (!string.IsNullOrEmpty(b.Status)) Line(b.Status);
                foreach (string issue in b.Issues) Line("<color=#ff8a80>" + issue + "</color>");
                TouchBuildHints(hints);
                // The touch layout draws its own hints, so the desktop hints below are skipped.
                return;
            }
            else
            {
                GUI.Box(new Rect(panelX, 10, Mathf.Min(560, right - panelX - 10), 32), line1, box);
                float panelY = 48;
                if (b.Design.Count == 0)
                {
                    GUI.Label(new Rect(panelX + 4, panelY, 800, 24), "Empty pad: drag a seat out of the menu to start your car", style);
                    panelY += 22;
                }
                if (!string.IsNullOrEmpty(b.Status)) { GUI.Label(new Rect(panelX + 4, panelY, 800, 24), b.Status, style); panelY += 22; }
                foreach (string issue in b.Issues) { GUI.Label(new Rect(panelX + 4, panelY, 800, 24), "<color=#ff8a80>" + issue + "</color>", style); panelY += 22; }
            }
            Hints("Drag blocks from the menu   Click to select, drag to move, Ctrl+drag to copy   "
                    + "Drag the blue handles to resize, the colored arrows to move (click: one cell)   Q/E turn   T/G tip\n"
                    + "Delete or Shift+click remove   M mirror   Ctrl+Z undo   Ctrl+Y redo   Ctrl+N new design   "
                    + "Right drag orbit, middle drag pan (Home resets), scroll zoom   Tab test drive in the lobby", hints);
        }
    }
}
}
