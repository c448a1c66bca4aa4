/*
 * Runs the game from startup to the menu and through each room. Awake builds the lobby and loads
 * settings. Start chooses headset, desktop or touch controls, loads the saved car and calls
 * LeaveRoom to reach the menu, unless a dedicated server or command-line client takes over. A room
 * is a list of PlayerSlot entries kept in garage order, with colors handed out so that players
 * don't share one while a free color remains. Update runs at most one deferred action or finished
 * server request per frame, then dispatches by network mode and phase, while LateUpdate drives the
 * headset menu, camera focus and dashboard.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BlockRacers
{
    public partial class GarageGame : MonoBehaviour
    {
        /// <summary>
        /// Update switches on this phase each frame, and LeaveRoom sets it back to Menu.
        /// </summary>
        public Phase State { get; private set; }

        // Hosting an online room, joined to one, or neither
        public Mode Net { get; private set; }

        /// <summary>
        /// Only the Results case in Update counts this down here; at zero or below the room goes
        /// back to the lobby.
        /// </summary>
        public float TimeLeft { get; private set; }

        // The room's settings: what the host chose, shared with everyone in it
        public RoomSettings Settings { get; private set; }

        /// <summary>
        /// Runs before Start, so the builder is first placed with the desktop path; Start places it
        /// again once it knows a headset is in use.
        /// </summary>
        void Awake()
        {
            // Must come first, since MoveBuilderToGarage and the label loop below read
            // Lobby.Garages.
            Lobby.Build();
            Settings = RoomSettings.Load();

            // The designer starts in your own garage
            MoveBuilderToGarage(LocalSlot);

            // A stand-in view for the menu
            menuView = new GameObject("Menu view").transform;
            // Parented without keeping world position, so the local offset is relative to the
            // lobby; LeaveRoom points the desktop camera here.
            menuView.SetParent(Lobby.transform, false);
            menuView.localPosition = new Vector3(0, 0, -18);

            // AddSlot relabels a garage with its player's name, and RemoveSlot and ClearSlots put
            // this label back.
            foreach (var garage in Lobby.Garages) garage.SetLabel("Empty", EmptyLabel);
        }

        // Moves the designing work to one garage. With the headset you design standing
        // inside your own garage, facing your own car
        void MoveBuilderToGarage(int index)
        {
            // Set before anything else, because CreateRoom relies on LocalSlot to decide where the
            // local player sits.
            LocalSlot = index;
            var garage = Lobby.Garages[index];

            // On a headset the builder stands at table height, 3.3 units back along the garage's
            // local z axis; on a desktop it stands on the garage pad.
            var spot = xr
                ? garage.transform.TransformPoint(new Vector3(0f, BlockBuilder.VrTableHeight, -3.3f))
                : garage.PadPosition;
            Builder.transform.SetPositionAndRotation(spot, garage.Facing);

            // The rig is only moved when it has no parent, and then it stands 3.2 units behind the
            // pad, facing the same way as the garage.
            if (XrOrigin && !XrOrigin.transform.parent)
                XrOrigin.transform.SetPositionAndRotation(garage.PadPosition - garage.transform.forward * 3.2f,
                                                          garage.Facing);
        }

        // This client's own player, whoever else might be in the room
        public PlayerSlot Local => local;

        // Everyone currently in the room, by garage
        public IReadOnlyList<PlayerSlot> Slots => slots;

        // Whether the local player is sitting in a car
        public bool Driving => local != null && local.Car != null;

        public bool InLobby => State == Phase.Lobby;

        // Back-compatible aliases for the local player
        public VehicleBody Vehicle => local?.Car;
        public CourseRun Race => local?.Run;

        public int CourseSeed { get; private set; }     // Shared with other players

        /// <summary>
        /// Copies the room settings into the block catalog limit and the game's timers, then
        /// revalidates the design against the new power-core limit. Build time is stored in
        /// seconds, so 3 minutes becomes 180. Call again after every change to Settings.
        /// </summary>
        void ApplySettings()
        {
            BlockCatalog.MaxPowerCores = Settings.PowerCores;
            BuildTime = Settings.BuildMinutes * 60f;
            Laps = Settings.Laps;
            Builder.Revalidate();
        }

        /// <summary>
        /// Wraps any index into the palette, negative ones too: with 8 colors, -1 gives (-1 + 8) %
        /// 8 = 7 and 10 gives (2 + 8) % 8 = 2.
        /// </summary>
        static Color ColorOf(int index)
        {
            int count = LobbyBuilder.PlayerColors.Length;
            return LobbyBuilder.PlayerColors[(index % count + count) % count];
        }

        // The color this player last picked, remembered between sessions
        static int PreferredColor
        {
            // -1 means nothing is remembered; CreateRoom then falls back to the slot's own index.
            get => PlayerPrefs.GetInt("BlockRacers.Color", -1);
            set
            {
                PlayerPrefs.SetInt("BlockRacers.Color", value);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Returns the first slot holding that palette index, or null if nobody holds it.
        /// </summary>
        PlayerSlot SlotWithColor(int color)
        {
            foreach (var slot in slots)
                if (slot.ColorIndex == color) return slot;
            return null;
        }

        /// <summary>
        /// Takes the preferred color if it is in range and unused, else the lowest unused index.
        /// When every color is taken it clamps the preference, so two slots can then share one;
        /// with 8 colors all held, a preference of -1 gives 0.
        /// </summary>
        int FreeColor(int preferred)
        {
            int count = LobbyBuilder.PlayerColors.Length;
            if (preferred >= 0 && preferred < count && SlotWithColor(preferred) == null) return preferred;
            for (int i = 0; i < count; i++)
                if (SlotWithColor(i) == null) return i;
            return Mathf.Clamp(preferred, 0, count - 1);
        }

        /// <summary>
        /// Keeps the index, the color and the garage paint in step. A slot with a bot also gets a
        /// design generated for the new color, so its car matches.
        /// </summary>
        void SetSlotColor(PlayerSlot slot, int color)
        {
            slot.ColorIndex = color;
            slot.Color = ColorOf(color);
            slot.Garage.Paint(slot.Color);
            if (slot.Bot != null) slot.Design = LobbyBot.DesignFor(slot.Index, slot.Color);
        }

        // A bot gives up its color to a player and takes the player's old one
        bool RequestColor(PlayerSlot who, int color)
        {
            // Out-of-range indices are refused, and asking for your own color succeeds without any
            // change.
            if (color < 0 || color >= LobbyBuilder.PlayerColors.Length) return false;
            if (color == who.ColorIndex) return true;

            var holder = SlotWithColor(color);
            // A holder without a Bot keeps its color, so players never take each other's.
            if (holder != null && holder.Bot == null) return false;

            // The old index is read before SetSlotColor overwrites it. If the requester had none
            // (-1), the bot is given a free color instead; the requested color is already held by
            // then, so it won't come back unless all are taken.
            int old = who.ColorIndex;
            SetSlotColor(who, color);
            if (holder != null) SetSlotColor(holder, old >= 0 ? old : FreeColor(holder.Index));
            return true;
        }

        /// <summary>
        /// Seeds each bot from its index plus a random 0 to 9999; garage 2 gives 1154 plus that.
        /// The bot starts with no slot, and AddSlot replaces it with one tied to the slot.
        /// </summary>
        PlayerSlot NewBot(int i)
        {
            var slot = new PlayerSlot
            {
                Index = i,
                Garage = Lobby.Garages[i],
                Name = "Bot " + (i + 1),
                IsBot = true,
                Bot = new LobbyBot(null, 1000 + i * 77 + UnityEngine.Random.Range(0, 10000))
            };
            SetSlotColor(slot, FreeColor(i));
            return slot;
        }

        void AddSlot(PlayerSlot slot)
        {
            // Any bot is recreated bound to this slot with a fresh seed, so each slot added always
            // gets its own bot instance.
            if (slot.Bot != null) slot.Bot = new LobbyBot(slot, 1000 + slot.Index * 77 + UnityEngine.Random.Range(0, 10000));

            // A slot that already has a color only repaints its garage; one with a negative index
            // gets a free color first.
            if (slot.ColorIndex < 0) SetSlotColor(slot, FreeColor(slot.Index));
            else slot.Garage.Paint(slot.Color);

            slots.Add(slot);
            // Sorting keeps Slots in garage order whatever the join order, which the players page
            // lists in turn.
            slots.Sort((a, b) => a.Index.CompareTo(b.Index));
            slot.Garage.SetLabel(slot.Name, Color.white);
        }

        /// <summary>
        /// The single-slot counterpart of ClearSlots; it also drops the slot from the standings and
        /// repaints the garage with its default color.
        /// </summary>
        void RemoveSlot(PlayerSlot slot)
        {
            RemoveCar(slot);
            slot.Garage.Open = false;
            slot.Garage.SetLabel("Empty", EmptyLabel);
            slot.Garage.Paint(ColorOf(slot.Index));
            slots.Remove(slot);
            standings.Remove(slot);
        }

        /// <summary>
        /// Null means the garage is empty, which CreateRoom uses to find places for bots.
        /// </summary>
        PlayerSlot SlotAt(int index)
        {
            foreach (var slot in slots)
                if (slot.Index == index) return slot;
            return null;
        }

        // An offline room: the local player and as many bots as the settings ask for
        public void CreateRoom()
        {
            // Saved first, so that leaving a joined room can reload these choices later.
            Settings.Save();
            Net = Mode.Offline;
            ApplySettings();
            ClearSlots();
            // Offline rooms always put the local player in garage 3.
            MoveBuilderToGarage(3);

            // Counts bots placed by the second loop; with Bots set to 2 and the local player in
            // garage 3, bots go into garages 0 and 1.
            int bots = 0;
            for (int i = 0; i < Lobby.Slots; i++)
            {
                if (i == LocalSlot)
                {
                    local = new PlayerSlot { Index = i, Garage = Lobby.Garages[i], IsLocal = true, Name = "You" };
                    // Slots were just cleared, so a remembered color in range is always free here;
                    // otherwise the slot's own index is tried.
                    SetSlotColor(local, FreeColor(PreferredColor >= 0 ? PreferredColor : i));
                    AddSlot(local);
                }
            }
            // The local player is added first so that bots never take the garage or color meant
            // for them.
            for (int i = 0; i < Lobby.Slots && bots < Settings.Bots; i++)
            {
                if (SlotAt(i) == null)
                {
                    bots++;
                    AddSlot(NewBot(i));
                }
            }

            // On the desktop the camera now orbits the builder.
            if (DesktopCamera) DesktopCamera.Pivot = Builder.transform;
            EnterLobby();
        }

        /// <summary>
        /// Resets every occupied garage and empties the room. Clearing local makes Local, Driving,
        /// Vehicle and Race report no player.
        /// </summary>
        void ClearSlots()
        {
            foreach (var slot in slots)
            {
                RemoveCar(slot);
                slot.Garage.Open = false;
                slot.Garage.Snap(false);
                slot.Garage.SetLabel("Empty", EmptyLabel);
                slot.Garage.Paint(ColorOf(slot.Index));
            }
            slots.Clear();
            standings.Clear();
            local = null;
        }

        /// <summary>
        /// Also called from Start to reach the menu. Net is set to Offline before the network is
        /// stopped, and StopNetwork gets the mode that was running.
        /// </summary>
        public void LeaveRoom()
        {
            var was = Net;
            Net = Mode.Offline;
            if (was != Mode.Offline) StopNetwork(was);

            // A joined room used the host's settings: go back to our own
            if (was == Mode.Client)
            {
                Settings = RoomSettings.Load();
                ApplySettings();
            }

            ClearSlots();
            if (Course) Course.SetVisible(false);
            // Turns off collisions between cars and hides the builder while no room is open.
            VehicleBody.SetCarCollisions(false);
            Builder.SetActive(false);
            if (DesktopCamera)
            {
                DesktopCamera.Follow = null;
                DesktopCamera.Pivot = menuView;
            }
            State = Phase.Menu;
        }

        /// <summary>
        /// Rebuilt from the builder's current state on each call; the buttons close over b, so they
        /// act on the builder when pressed. The header has three lines: part and engine counts, the
        /// status, then the first issue in red.
        /// </summary>
        VrMenu.Page VrToolsPage()
        {
            var b = Builder;
            var page = new VrMenu.Page { Title = "Tools", Cols = 3, Rows = 5, HeaderLines = 3 };

            b.Design.EnginePoints(out int used, out int limit);
            var issue = b.Issues.Count > 0 ? $"<color=#ff8a80>{b.Issues[0]}</color>" : "";
            page.Header = $"{b.Design.Count}/{VehicleDesign.MaxParts} parts   " +
                          $"engine {used}/{limit}\n{(string.IsNullOrEmpty(b.Status) ? "" : b.Status)}\n{issue}";

            page.Add("Undo", () => b.Undo(), 0, 0, true, 1);
            page.Add("Redo", () => b.Redo(), 1, 0, true, 1);
            // Delete is only enabled while a block is selected.
            page.Add("Delete", () => b.Remove(), 2, 0, b.Selected >= 0);
            page.Add("Mirror", () => b.SetMirror(!b.Mirror), 0, 1, true, 1, 1, b.Mirror);
            page.Add("Turn", () => b.Turn(1), 1, 1);
            page.Add("Tip", () => b.Turn(0), 2, 1);
            page.Add("Roll", () => b.Turn(2), 0, 2);
            page.Add("New car", () => b.NewDesign(), 1, 2);
            // Leaving select mode also clears the selection by passing -1.
            page.Add("Select", () => { b.VrSelectMode = !b.VrSelectMode; if (!b.VrSelectMode) b.Select(-1); },
                     2, 2, true, 1, 1, b.VrSelectMode);
            page.Add("Wide +", () => b.Resize(0, 1), 0, 3);
            page.Add("Tall +", () => b.Resize(1, 1), 1, 3);
            page.Add("Long +", () => b.Resize(2, 1), 2, 3);
            page.Add("Wide -", () => b.Resize(0, -1), 0, 4);
            page.Add("Tall -", () => b.Resize(1, -1), 1, 4);
            page.Add("Long -", () => b.Resize(2, -1), 2, 4);
            return page;
        }

        /// <summary>
        /// Tabs take two columns each across the eight-column grid, with the open tab highlighted.
        /// Any tab value not matched in the switch shows the players page.
        /// </summary>
        VrMenu.Page VrWallPage()
        {
            var page = new VrMenu.Page { Title = "Your garage", Cols = 8, Rows = 9, HeaderLines = 1 };
            // The passing message is only appended while Time.time is before messageUntil.
            page.Header = Local != null ? $"{Local.Name}  ·  {Local.Status}" +
                (Time.time < messageUntil && !string.IsNullOrEmpty(message) ? "  ·  " + message : "") : "";

            var tabs = new[] { (VrTab.Garage, "Garage"), (VrTab.Room, "Room"),
                               (VrTab.Course, "Course"), (VrTab.Players, "Players") };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Deconstructing into locals inside the loop gives each button's lambda its own
                // tab, not the loop's last one.
                var (tab, label) = tabs[i];
                page.Add(label, () => vrTab = tab, i * 2, 0, true, 2, 1, vrTab == tab);
            }

            switch (vrTab)
            {
                case VrTab.Garage:
                    WallGarage(page);
                    break;

                case VrTab.Room:
                    WallRoom(page);
                    break;

                case VrTab.Course:
                    WallCourse(page);
                    break;

                default:
                    WallPlayers(page);
                    break;
            }

            return page;
        }

        void WallGarage(VrMenu.Page page)
        {
            // Test driving can only be started or ended while the room is in the lobby phase.
            page.Add(Driving ? "Back to your garage" : "Test drive", () => ToggleBuildDrive(),
                     0, 1, State == Phase.Lobby, 4);
            page.Add("Leave room", () => LeaveRoom(), 4, 1, true, 4);

            page.AddText("Your color", 0, 2, 8);
            var colors = LobbyBuilder.PlayerColors;
            for (int i = 0; i < colors.Length; i++)
            {
                // A for loop shares i across iterations, so the copy keeps each swatch picking its
                // own color.
                int index = i;
                var held = SlotWithColor(i);
                bool mine = held != null && held == local;
                // Only colors held by another non-bot player get the dot; bots' colors are shown
                // open because RequestColor lets a player take them.
                bool taken = held != null && !mine && !held.IsBot && held.Bot == null;
                page.AddSwatch(colors[i], () => PickColor(index), i % 8, 3 + i / 8, mine,
                               taken ? "•" : "");
            }

            page.Add(VrDriveLabel(), VrToggleDriving, 0, 5, true, 8);
            page.AddText(VrCockpit.Physical
                ? "Test drive, then grab the wheel and levers with the grip button. Push the throttle lever forward for gas and pull it back to brake or reverse. Pull the handbrake back to apply it."
                : "Right trigger gas, left trigger brake and reverse, left stick steers, A is the handbrake, B puts the car back on the road.",
                0, 6, 8, 2);
            page.AddText("Park on the READY platform beside the garage row when you're ready. The race starts when everyone is parked there.",
                         0, 8, 8);
        }

        void WallRoom(VrMenu.Page page)
        {
            var s = Settings;
            // Settings can only be changed by whoever may edit them, and only between races.
            bool edit = CanEditSettings && BetweenRaces;
            page.Header = CanEditSettings ? "Room settings" + (Net == Mode.Offline ? "" : " (you're the host)")
                                          : "Room settings (the host decides)";

            // Each row's button shows the current value, and pressing it steps it by one, wrapping
            // from max to min: Laps 3 goes to 4, and 5 goes back to 1. The change is passed to
            // SetSettings as a function that edits the settings.
            void Row(int row, string label, int value, int min, int max, string shown, Action<RoomSettings, int> apply)
            {
                page.Add(shown, () => SetSettings(n => apply(n, value < max ? value + 1 : min)), 0, row, edit);
                page.AddText($"{label}: {shown}", 1, row, 7);
            }

            Row(1, "Bots", s.Bots, 0, 7, s.Bots.ToString(),
                (n, v) => n.Bots = v);

            // The value is clamped only for the name shown, so a stored level out of range still
            // displays; stepping uses the raw value.
            Row(2, "Dirt", s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1,
                CourseGenerator.DirtLevels[Mathf.Clamp(s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1)],
                (n, v) => n.DirtLevel = v);

            Row(3, "Power cores", s.PowerCores, 1, 8, s.PowerCores.ToString(), (n, v) => n.PowerCores = v);
            Row(4, "Build time", s.BuildMinutes, 1, 10, s.BuildMinutes + " min", (n, v) => n.BuildMinutes = v);
            Row(5, "Laps", s.Laps, 1, 5, s.Laps.ToString(), (n, v) => n.Laps = v);
            Row(6, "Modules", s.ModuleCount, RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount, s.ModuleCount.ToString(),
                (n, v) => n.ModuleCount = v);

            int allowed = CourseModules.CountIn(s.Modules);
            page.AddText($"Sections allowed: {allowed} of {CourseModules.All.Length}", 0, 7, 5);
            // Enabled only while some sections are still excluded.
            page.Add("All", () => SetSettings(n => n.Modules = CourseModules.AllMask),
                     5, 7, edit && s.Modules != CourseModules.AllMask, 3);
        }

        void WallCourse(VrMenu.Page page)
        {
            page.Header = $"A vote swaps a module ({VotesNeeded} needed)";
            if (ModulePlan == null || ModulePlan.Count == 0)
            {
                page.AddText("The course isn't drawn yet.", 0, 1, 8);
                return;
            }

            // Shows at most 16 modules, two per row in rows 1 to 8; pos is copied so each vote
            // button keeps its own position. Voting works only in the lobby, and your own votes
            // are highlighted.
            for (int i = 0; i < ModulePlan.Count && i < 16; i++)
            {
                int pos = i;
                var module = CourseModules.All[ModulePlan[i]];
                string name = $"{i + 1}. {module.Name}{(module.IsArea ? " (area)" : "")}  {VotesFor(pos)}/{VotesNeeded}";
                page.Add(name, () => VoteReplace(pos), (i % 2) * 4, 1 + i / 2,
                         State == Phase.Lobby, 4, 1, IVoted(pos));
            }
        }

        void WallPlayers(VrMenu.Page page)
        {
            page.Header = $"{slots.Count} in the room";
            // Players are listed in garage order; the loop stops at the page's row count, so with
            // 9 rows at most 8 are shown.
            bool host = IsHost;
            int row = 1;
            foreach (var slot in slots)
            {
                if (row >= page.Rows) break;
                string color = ColorUtility.ToHtmlStringRGB(slot.Color);
                // The host mark is only shown when joined as a client.
                string mark = Net == Mode.Client && slot.Index == hostSlot ? "  <color=#ffd54f>host</color>" : "";
                string ready = slot.Ready ? "<color=#7CFC8A>ready</color>" : slot.Status;
                page.AddText($"<color=#{color}>■</color> {(slot.IsLocal ? $"<b>{slot.Name}</b>" : slot.Name)}{mark}   {ready}",
                             0, row, 6);

                // Only the host can put people out, and never themselves
                if (host && !slot.IsLocal && !slot.IsBot && slot.Bot == null)
                {
                    int target = slot.Index;
                    // SendAdmin takes 1 to kick and 2 to ban, with the garage index of the target.
                    page.Add("Kick", () => SendAdmin(1, target), 6, row, true, 1);
                    page.Add("Ban", () => SendAdmin(2, target), 7, row, true, 1);
                }
                row++;
            }
        }

        void Start()
        {
            // A headset counts only when XR is active, an XR rig is assigned and a worn headset is
            // tracked.
            xr = UnityEngine.XR.XRSettings.isDeviceActive && XrOrigin != null && HeadsetTracked();

            // A headset plugged in but not worn: stop it so the desktop view is used
            if (!xr && UnityEngine.XR.XRSettings.isDeviceActive)
            {
                var manager = UnityEngine.XR.Management.XRGeneralSettings.Instance?.Manager;
                if (manager != null) manager.StopSubsystems();
            }

            // Exactly one of the two camera rigs stays active, chosen by xr.
            if (XrOrigin) XrOrigin.gameObject.SetActive(xr);
            if (DesktopCamera) DesktopCamera.gameObject.SetActive(!xr);

            Builder.UsingXR = xr;
            if (xr)
            {
                Builder.UseVrTable(true);
                // Placed again now that xr is known, so the builder moves to the table spot.
                MoveBuilderToGarage(LocalSlot);
            }
            if (DesktopCamera)
            {
                Builder.DesktopCamera = DesktopCamera.GetComponent<Camera>();
                DesktopCamera.Pivot = Builder.transform;
            }

            driveInput = new VehicleInput();

            // A phone or tablet gets its own on-screen buttons
            touchUi = Application.isMobilePlatform && !xr;
            // Touch controls share the same VehicleInput as driving, so on-screen buttons and
            // devices feed one input.
            if (touchUi)
            {
                touchControls = gameObject.AddComponent<TouchControls>();
                touchControls.Game = this;
                touchControls.Drive = driveInput;
                touchBuilder = gameObject.AddComponent<TouchBuilder>();
                touchBuilder.Game = this;
                touchBuilder.Builder = Builder;
                Builder.TouchScreen = true;
            }

            toggle = new InputAction("Build or drive", InputActionType.Button);
            toggle.AddBinding("<Keyboard>/tab");
            toggle.AddBinding("<Gamepad>/start");
            toggle.AddBinding("<XRController>{LeftHand}/{MenuButton}");
            toggle.Enable();

            skip = new InputAction("Skip timer", InputActionType.Button, "<Keyboard>/f5");
            skip.Enable();

            // Only a real player loads a saved car; on touch screens without one, a bot's design
            // for the local garage is used. savedRevision is matched afterwards, so loading alone
            // doesn't trigger a save.
            if (!DedicatedServer && !TestClient)
            {
                var saved = BlockBuilder.LoadSaved();
                if (saved != null) Builder.UseDesign(saved);
                else if (touchUi) Builder.UseDesign(LobbyBot.DesignFor(LocalSlot, ColorOf(LocalSlot)));
                savedRevision = Builder.Revision;
            }

            // Puts the game in the menu state with the desktop camera on the menu view, even
            // though no room was open.
            LeaveRoom();

            // Both return early, so neither sets up the headset menu.
            if (DedicatedServer)
            {
                StartDedicatedServer();
                return;
            }
            if (TestClient)
            {
                StartFromCommandLine();
                return;
            }
            if (xr) SetupVrMenu();
        }

        // Whether a headset is actually being worn and tracked
        static bool HeadsetTracked()
        {
            // Only head-mounted devices are checked, and the first one reporting itself tracked is
            // enough.
            var devices = new List<UnityEngine.XR.InputDevice>();
            UnityEngine.XR.InputDevices.GetDevicesWithCharacteristics(
                UnityEngine.XR.InputDeviceCharacteristics.HeadMounted, devices);
            foreach (var device in devices)
            {
                if (device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.isTracked, out bool tracked) && tracked)
                    return true;
            }
            return false;
        }

        // Saves the car design when it changed, at most every two seconds unless asked now
        void SaveCarIfChanged(bool now)
        {
            // Nothing is saved for servers or test clients, without a builder, or when the
            // revision is unchanged since the last save.
            if (DedicatedServer || TestClient || !Builder || Builder.Revision == savedRevision) return;
            // Throttled: a change saved at 10 s waits until 12 s for the next save unless now is
            // true.
            if (!now && Time.unscaledTime < nextSave) return;

            // The revision and timer are updated before writing, so one change is written only
            // once.
            savedRevision = Builder.Revision;
            nextSave = Time.unscaledTime + 2f;
            Builder.SaveCar();
        }

        void OnApplicationQuit()
        {
            // Forces out any unsaved change that is still waiting for the two-second throttle.
            SaveCarIfChanged(true);
        }

        void OnDestroy()
        {
            toggle?.Disable();
            skip?.Disable();
            if (Net != Mode.Offline) StopNetwork(Net);
        }

        // Put something off until the next frame
        void Later(Action action) => later = action;

        // Cover a scene change with a screen that keeps moving. On a headset the
        // change is made at once, since there is no 2-D screen there to cover it
        bool BeginLoading(string text, string sub, Action again)
        {
            if (loadingPass)
            {
                loadingPass = false;
                return false;
            }
            if (xr || DedicatedServer || !Application.isPlaying) return false;
            if (loadingText != null) return true;

            loadingText = text;
            loadingSub = sub;
            StartCoroutine(LoadingRoutine(again));
            return true;
        }

        System.Collections.IEnumerator LoadingRoutine(Action again)
        {
            yield return null;      // the frame the screen is drawn
            yield return null;      // and one to spare
            loadingPass = true;
            // The finally block clears the screen and the pass flag even if the action throws.
            try { again(); }
            finally { loadingPass = false; loadingText = loadingSub = null; }
        }

        void LoadingGui()
        {
            // Explicit loading text wins; otherwise a client not yet welcomed, then a pending
            // request with a description, get the screen.
            string text = loadingText, sub = loadingSub;

            // A room being joined, and a request to the server, get the screen too
            if (text == null && Net == Mode.Client && !welcomed)
            {
                text = "Joining the room…";
                sub = "Connecting to the server";
            }
            else if (text == null && pendingAsk != null && !string.IsNullOrEmpty(askWhat))
            {
                text = askWhat;
                sub = "Talking to the server";
            }

            if (text == null) return;

            var screen = new Rect(0, 0, Screen.width, Screen.height);
            var was = GUI.color;
            GUI.color = new Color(0.06f, 0.08f, 0.12f, 1);
            GUI.DrawTexture(screen, Texture2D.whiteTexture);
            GUI.color = was;

            var title = new GUIStyle(GUI.skin.label) { fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = Color.white;
            var subtitle = new GUIStyle(title) { fontSize = 18, fontStyle = FontStyle.Normal };
            subtitle.normal.textColor = new Color(1, 1, 1, 0.65f);

            float cy = Screen.height * 0.5f;
            GUI.Label(new Rect(0, cy - 70, Screen.width, 56), text, title);
            if (!string.IsNullOrEmpty(sub)) GUI.Label(new Rect(0, cy - 12, Screen.width, 30), sub, subtitle);

            // The bar moves so that it keeps looking alive
            float barW = Mathf.Min(420f, Screen.width - 80f);
            float barX = (Screen.width - barW) / 2f;
            float barY = cy + 36f;
            GUI.color = new Color(1, 1, 1, 0.15f);
            GUI.DrawTexture(new Rect(barX, barY, barW, 6), Texture2D.whiteTexture);
            // PingPong sweeps p from 0 to 1 and back, so the 90-wide block slides across the track
            // and back.
            float p = Mathf.PingPong(Time.realtimeSinceStartup * 0.9f, 1f);
            GUI.color = new Color(0.35f, 0.65f, 1f, 1);
            GUI.DrawTexture(new Rect(barX + (barW - 90f) * p, barY, 90f, 6), Texture2D.whiteTexture);
            GUI.color = was;
        }

        void Update()
        {
            SaveCarIfChanged(false);

            // What was set aside for the next frame
            if (later != null)
            {
                // Cleared before running, so the action can schedule another one with Later.
                var action = later;
                later = null;
                action();
                return;
            }

            // A request to the server landed: hand it to whoever asked
            if (pendingAsk != null && pendingAsk.IsCompleted)
            {
                var task = pendingAsk;
                var done = askDone;
                pendingAsk = null; askDone = null;
                // The callback gets either the result or "ERR|" and the base exception's message;
                // the fault is checked first because reading Result on a faulted task would throw.
                done(task.IsFaulted ? "ERR|" + task.Exception.GetBaseException().Message : task.Result);
                return;
            }

            // The room list is only refreshed on the browse page, with no request pending and not
            // while joined.
            if (State == Phase.Menu && menuPage == MenuPage.Browse && pendingAsk == null
                && Net != Mode.Client && Time.time >= nextRefresh) RefreshRooms();

            float dt = Time.deltaTime;

            // A joined client only runs its own update and skips the phase switch and the server
            // update.
            if (Net == Mode.Client) { UpdateClient(dt); return; }

            switch (State)
            {
                case Phase.Lobby:   UpdateLobby(dt); break;
                case Phase.Race:    UpdateRace(dt); break;
                case Phase.Results:
                    TimeLeft -= dt;
                    // During results each run keeps updating, then the lobby returns when time
                    // runs out.
                    foreach (var s in slots) s.Run?.Update(dt);
                    if (TimeLeft <= 0) EnterLobby();
                    break;
            }

            // A hosted room keeps server state up to date
            if (Net == Mode.Server) UpdateServer(dt);
        }

        void LateUpdate()
        {
            if (DedicatedServer) return;        // headless: nothing is drawn

            if (xr) VrUpdate();

            if (DesktopCamera && !xr)
                DesktopCamera.Focus = DesktopCamera.Pivot == Builder.transform ? DesignCenter() : null;
            if (local != null) Builder.Paint = local.Color;

            // The dashboard shows on the player's own car in first-person view only
            var dash = local != null && local.Car ? local.Car.Dash : null;
            if (dash)
            {
                bool firstPerson = xr ||
                    (DesktopCamera && DesktopCamera.FirstPerson && DesktopCamera.Follow == local.Car);
                // Activity is only set when it differs from what is wanted.
                if (dash.gameObject.activeSelf != firstPerson) dash.gameObject.SetActive(firstPerson);

                string lap = "", pos = "";
                var race = local.Run;
                if (State == Phase.Race && race != null)
                {
                    // The lap shown is capped at the lap count: Lap 3 of 3 shows 3/3, and a count
                    // of 0 still shows lap 1 at most.
                    lap = $"LAP\n{Mathf.Min(race.Lap + 1, Mathf.Max(1, race.Laps))}/{race.Laps}";
                    pos = $"POS\n{PlaceOf(local)}/{standings.Count}";
                }
                dash.Set(local.Car.SpeedKmh, lap, pos);
            }
        }

        // Where the builder's camera looks: the seat, or else the middle of the whole design
        Vector3? DesignCenter()
        {
            var d = Builder.Design;
            if (d == null || d.Count == 0) return null;

            int seat = d.SeatIndex();
            if (seat >= 0)
                return Builder.transform.TransformPoint(d.blocks[seat].Center);

            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            foreach (var b in d.blocks)
            {
                var lo = (Vector3)b.min * 0.25f;
                var hi = lo + (Vector3)b.RotatedSize * 0.25f;
                min = Vector3.Min(min, lo);
                max = Vector3.Max(max, hi);
            }
            return Builder.transform.TransformPoint((min + max) * 0.5f);
        }
    }
}
