/*
 * Draws the lobby's side panels with Unity's immediate-mode GUI: the colour palette, the player
 * list with the host's kick and ban buttons, value steppers, and the course module plan. It also
 * runs a majority vote that swaps plan modules. Whoever is not a client owns ModulePlan and
 * PlanVotes and changes them in ApplyVote. A client only sends "br.vote" messages and gets the
 * result back through WritePlan/ReadPlan. PlanVotes keeps one bitmask per plan position, one bit
 * per slot index, so every change to ModulePlan's length must reset it. The rest builds the VR
 * panels in SetupVrMenu, which must succeed before VrUpdate does anything; the page functions
 * rebuild their item lists each time the menu asks for content.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace BlockRacers
{
    /// <summary>Coordinates the whole session: where each player stands, the drive/build/race flow,
    /// and -- when networked -- the host's authority over building and the run.</summary>
    public partial class GarageGame : MonoBehaviour
    {
        /// <summary>
        /// Seconds a player must wait between requests for a colour another human holds; PickColor
        /// compares it with Time.time minus colorAskedAt.
        /// </summary>
        const float ColorAskDelay = 60f;

        /// <summary>The colour palette, one swatch per player colour.</summary>
        float ColorPicker(float x, float y, GUIStyle box)
        {
            Color[] palette = LobbyBuilder.PlayerColors;
            const int perRow = 8;
            // Ceiling division over eight swatches a row: for example 10 colours give (10 + 7) / 8
            // = 2 rows and a box height of 34 + 56 = 90.
            int rows = (palette.Length + perRow - 1) / perRow;
            float height = 34 + rows * 28;
            GUI.Box(new Rect(x, y, 240, height), "<b>Your color</b>", box);
            // Without a local slot only the empty box is drawn, but the full height is still
            // returned so panels stacked below keep their place.
            if (local == null) return height;

            Texture2D white = Texture2D.whiteTexture;
            GUIStyle person = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            person.normal.textColor = Color.white;
            for (int i = 0; i < palette.Length; i++)
            {
                // Each swatch sits on a 28-pixel grid: index 9 lands in column 1, row 1, at x +
                // 38, y + 56.
                Rect swatch = new Rect(x + 10 + (i % perRow) * 28, y + 28 + (i / perRow) * 28, 24, 24);
                PlayerSlot holder = SlotWithColor(i);
                bool mine = holder == local;
                // Another human holds this colour, so clicking it sends a request instead of
                // taking it; bots and bot-driven slots don't count.
                bool human = holder != null && !mine && !holder.IsBot && holder.Bot == null;

                Color prev = GUI.color;
                // Your own colour gets a white square 2 pixels larger on each side, drawn first so
                // the swatch covers its middle and leaves a frame.
                if (mine) { GUI.color = Color.white; GUI.DrawTexture(new Rect(swatch.x - 2, swatch.y - 2, swatch.width + 4, swatch.height + 4), white); }
                GUI.color = palette[i];
                GUI.DrawTexture(swatch, white);
                // Restore the tint so the dot label and later panels aren't drawn in the swatch
                // colour.
                GUI.color = prev;
                if (human) GUI.Label(swatch, "•", person);
                // A style-less button lays an invisible click area over the swatch; your own
                // colour gets none.
                if (!mine && GUI.Button(swatch, GUIContent.none, GUIStyle.none)) PickColor(i);
            }
            return height;
        }

        /// <summary>
        /// Two routes. A colour held by another human goes out as a request, rate-limited by
        /// ColorAskDelay, in any network mode. Any other colour is set directly: a client sends it,
        /// and the host or offline copy claims it through RequestColor, which can refuse. Either
        /// way PreferredColor records the choice.
        /// </summary>
        void PickColor(int color)
        {
            PlayerSlot holder = SlotWithColor(color);
            if (holder != null && holder != local && !holder.IsBot && holder.Bot == null)
            {
                // Example: asked at 10 s and clicked again at 40 s gives a wait of 30, and the
                // player is told to wait 30 s; nothing is sent or changed.
                float wait = ColorAskDelay - (Time.time - colorAskedAt);
                if (wait > 0) { Say("You can ask for another player's color again in " + Mathf.CeilToInt(wait) + " s"); return; }
                colorAskedAt = Time.time;
                PreferredColor = color;
                SendColor(color);
                return;
            }
            PreferredColor = color;
            if (Net == Mode.Client) SendColor(color);
            else if (!RequestColor(local, color)) Say("Another player has that color");
        }

        /// <summary>Everyone in the room with their colour -- the host also gets Kick and Ban per player.</summary>
        float PlayerList(float x, float y, GUIStyle box)
        {
            float line = 20;
            // One 20-pixel row per slot plus 14 for padding: four players give a height of 94.
            float height = 14 + slots.Count * line;
            GUI.Box(new Rect(x, y, 240, height), GUIContent.none, box);
            GUIStyle style = new GUIStyle(box) { padding = new RectOffset(0, 0, 0, 0), normal = { background = null }, alignment = TextAnchor.MiddleLeft };
            bool host = IsHost;
            for (int i = 0; i < slots.Count; i++)
            {
                PlayerSlot player = slots[i];
                float rowY = y + 7 + i * line;
                string swatch = ColorUtility.ToHtmlStringRGB(player.Color);
                string status = player.Ready ? "<color=#7CFC8A>ready</color>" : player.Status;
                // The host tag appears only on clients, since on the host's own screen the Kick
                // and Ban buttons mark its role.
                string hostTag = Net == Mode.Client && player.Index == hostSlot ? " <color=#ffd54f>host</color>" : "";
                string row = "<color=#" + swatch + ">■</color> " + (player.IsLocal ? "<b>" + player.Name + "</b>" : player.Name) + hostTag + "  <size=12>" + status + "</size>";
                // Only the host gets buttons, and only for other humans; the name label shrinks
                // from 226 to 140 pixels to make room.
                bool controllable = host && !player.IsLocal && !player.IsBot && player.Bot == null;
                GUI.Label(new Rect(x + 10, rowY, controllable ? 140 : 226, line), row, style);
                if (controllable)
                {
                    int target = player.Index;
                    // SendAdmin gets 1 from the Kick button and 2 from the Ban button, with the
                    // row's slot index.
                    if (GUI.Button(new Rect(x + 150, rowY + 1, 40, line - 2), "Kick")) SendAdmin(1, target);
                    if (GUI.Button(new Rect(x + 192, rowY + 1, 40, line - 2), "Ban")) SendAdmin(2, target);
                }
            }
            return height;
        }

        /// <summary>A single label/value/arrows row, for the narrow editor column.</summary>
        static int SmallStepper(string name, int value, int min, int max, string shown, GUIStyle label)
        {
            // Returns the value moved by at most one step per click; the caller must store it. The
            // shown text is passed in separately, so the caller formats the number.
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, label, GUILayout.Width(84), GUILayout.Height(24));
            bool was = GUI.enabled;
            // The arrows turn off at the bounds, and only when the outer GUI.enabled was on; the
            // saved state is put back after each arrow so an outer disabled section stays
            // disabled.
            GUI.enabled = was && value > min;
            if (GUILayout.Button("<", GUILayout.Width(26), GUILayout.Height(22))) value--;
            GUI.enabled = was;
            GUILayout.Label(shown, new GUIStyle(label) { alignment = TextAnchor.MiddleCenter }, GUILayout.Width(62), GUILayout.Height(24));
            GUI.enabled = was && value < max;
            if (GUILayout.Button(">", GUILayout.Width(26), GUILayout.Height(22))) value++;
            GUI.enabled = was;
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
            return value;
        }

        /// <summary>A value row with &lt; and &gt; buttons; the displayed text is supplied by the caller.</summary>
        static int Stepper(string name, int value, int min, int max, string shown, GUIStyle label)
        {
            // Same logic as SmallStepper with wider columns and taller rows, for the full-width
            // settings panels.
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, label, GUILayout.Width(170), GUILayout.Height(28));
            bool was = GUI.enabled;
            GUI.enabled = was && value > min;
            if (GUILayout.Button("<", GUILayout.Width(36), GUILayout.Height(26))) value--;
            GUI.enabled = was;
            GUILayout.Label(shown, new GUIStyle(label) { alignment = TextAnchor.MiddleCenter }, GUILayout.Width(150), GUILayout.Height(28));
            GUI.enabled = was && value < max;
            if (GUILayout.Button(">", GUILayout.Width(36), GUILayout.Height(26))) value++;
            GUI.enabled = was;
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
            return value;
        }

        // ----- the module plan -----

        /// <summary>Whether this copy owns the plan -- everyone but a client.</summary>
        bool OwnsPlan { get { return Net != Mode.Client; } }

        /// <summary>
        /// Draws a fresh plan with no previous plan to compare against. Every old vote is dropped,
        /// because positions no longer mean the same modules.
        /// </summary>
        void NewPlan()
        {
            ModulePlan.Clear();
            ModulePlan.AddRange(CourseModules.MakePlan(planRng, Settings.Modules, Settings.ModuleCount, null));
            // Keeps PlanVotes the same length as ModulePlan, which the range checks in VotesFor,
            // IVoted and ApplyVote rely on.
            ResetPlanVotes();
        }

        /// <summary>Re-roll the plan, handing the previous one to the generator.</summary>
        void FitPlan()
        {
            // Copy first: ModulePlan is cleared on the next line, so passing the list itself would
            // give the generator an empty list.
            List<int> previous = new List<int>(ModulePlan);
            ModulePlan.Clear();
            ModulePlan.AddRange(CourseModules.MakePlan(planRng, Settings.Modules, Settings.ModuleCount, previous));
            ResetPlanVotes();
        }

        void ResetPlanVotes()
        {
            PlanVotes.Clear();
            // One empty mask per position: nobody has voted anything out yet.
            for (int i = 0; i < ModulePlan.Count; i++) PlanVotes.Add(0);
        }

        /// <summary>How many players have a say -- everyone in the room but the bots.</summary>
        public int VoterCount()
        {
            int voters = 0;
            // A slot is a voter only if it is not a bot and has no Bot controller attached.
            foreach (PlayerSlot player in slots) if (!player.IsBot && player.Bot == null) voters++;
            // Never below one, so an all-bot room still needs a single vote rather than zero.
            return Mathf.Max(1, voters);
        }

        /// <summary>Votes needed to swap a module: more than half of the voters.</summary>
        public int VotesNeeded { get { return VoterCount() / 2 + 1; } }

        /// <summary>How many voters have the position marked.</summary>
        public int VotesFor(int position)
        {
            // Positions outside the vote list count as zero votes rather than throwing.
            if (position < 0 || position >= PlanVotes.Count) return 0;
            int mask = PlanVotes[position], count = 0;
            foreach (PlayerSlot player in slots)
                if (!player.IsBot && player.Bot == null && (mask & (1 << player.Index)) != 0) count++;
            return count;
        }

        public bool IVoted(int position)
        {
            // False when there is no local slot or the position is out of range.
            return local != null && position >= 0 && position < PlanVotes.Count
                                 && (PlanVotes[position] & (1 << local.Index)) != 0;
        }

        /// <summary>Toggle this copy's vote to replace the module at a plan position. A client sends
        /// the request to the host and flips its own mark meanwhile; otherwise the vote counts straight away.</summary>
        public void VoteReplace(int position)
        {
            // Votes only count in the lobby, and only for a real plan position.
            if (local == null || State != Phase.Lobby || position < 0 || position >= ModulePlan.Count) return;
            if (Net == Mode.Client)
            {
                FastBufferWriter w = NetProtocol.Writer(8);
                try
                {
                    w.WriteValueSafe((byte)position);
                    // The module id goes along with the position so the host can drop the vote if
                    // that position has changed since this client saw it.
                    w.WriteValueSafe((byte)ModulePlan[position]);
                    Send("br.vote", 0, w, NetworkDelivery.ReliableSequenced);
                }
                finally { w.Dispose(); }
                // XOR toggles the bit, so a second press takes the vote back.
                PlanVotes[position] ^= 1 << local.Index;    // a refusal comes back in the next plan
                return;
            }
            ApplyVote(local, position, ModulePlan[position]);
        }

        /// <summary>Turn a voter's vote for one module on or off; with enough said yes that module goes
        /// and another is drawn in its place.</summary>
        void ApplyVote(PlayerSlot slot, int position, int module)
        {
            // Only the plan owner counts votes, only in the lobby, and not while the race course
            // is awaited. Anything else is dropped silently.
            if (!OwnsPlan || State != Phase.Lobby || waitingForRaceCourse) return;
            // Bot-driven slots can't vote.
            if (slot == null || slot.Bot != null) return;
            // A stale vote, where this position now holds another module, is ignored, so a swap
            // can't hit the wrong module.
            if (position < 0 || position >= ModulePlan.Count || ModulePlan[position] != module) return;
            PlanVotes[position] ^= 1 << slot.Index;
            // Below the threshold the toggled bit just stays. At or above it the module is
            // replaced at once.
            if (VotesFor(position) < VotesNeeded) return;

            bool areaUsedElsewhere = false;
            for (int other = 0; other < ModulePlan.Count; other++)
                if (other != position && CourseModules.All[ModulePlan[other]].IsArea) areaUsedElsewhere = true;
            int replacement = CourseModules.Draw(planRng, Settings.Modules, ModulePlan, areaUsedElsewhere, module);
            // The mask is cleared before the draw is checked, so even a failed swap starts the
            // vote over.
            PlanVotes[position] = 0;
            // A negative draw means there is nothing to draw; the plan stays as it was.
            if (replacement < 0) { Say("No other module to replace " + CourseModules.All[module].Name + " with"); return; }
            ModulePlan[position] = replacement;
            Say(CourseModules.All[module].Name + " was voted out, " + CourseModules.All[replacement].Name + " comes in");
        }

        /// <summary>Every module of the agreed course in playing order, each with its vote count and a
        /// Swap or Undo button.</summary>
        float CoursePlanPanel(float x, float y, GUIStyle box)
        {
            // With no plan nothing is drawn and zero height is returned, so the panels below move
            // up.
            if (ModulePlan.Count == 0) return 0;
            // 24 pixels per module plus 52 for the header, capped by the room left on screen but
            // at least 120. Example: 10 modules want 292; with ScreenH 720 and y 400 the cap is
            // max(120, 210) = 210.
            float height = Mathf.Min(52 + ModulePlan.Count * 24, Mathf.Max(120, ScreenH - y - 110));
            string rule = VoterCount() == 1
                ? "a vote swaps a module"
                : VotesNeeded + " of " + VoterCount() + " votes swap a module";
            GUI.Box(new Rect(x, y, 240, height), "<b>Course modules</b> (" + ModulePlan.Count + ")" + "\n<size=11>" + rule + "</size>", box);
            GUIStyle name = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, alignment = TextAnchor.MiddleLeft };
            name.normal.textColor = Color.white;
            GUIStyle count = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleRight };
            count.normal.textColor = new Color(1f, 1f, 1f, 0.8f);

            // The content is 24 pixels per module inside a scroll view whose offset is kept in
            // planScroll between frames.
            planScroll = GUI.BeginScrollView(new Rect(x + 4, y + 46, 232, height - 50), planScroll, new Rect(0, 0, 214, ModulePlan.Count * 24));
            for (int i = 0; i < ModulePlan.Count; i++)
            {
                CourseModule module = CourseModules.All[ModulePlan[i]];
                bool voted = IVoted(i);
                int votes = VotesFor(i);
                GUI.Label(new Rect(0, i * 24, 118, 24), (i + 1) + ". " + module.Name + (module.IsArea ? " <size=10>(area)</size>" : ""), name);
                if (votes > 0) GUI.Label(new Rect(112, i * 24, 36, 24), votes + "/" + VotesNeeded, count);
                // Buttons work only in the lobby with a local slot. The flag is then set back to
                // true rather than to any earlier value.
                GUI.enabled = State == Phase.Lobby && local != null;
                // The label comes from this copy's own bit, so on a client it follows the local
                // toggle until the host's plan arrives.
                if (GUI.Button(new Rect(150, i * 24 + 2, 62, 20), voted ? "Undo" : "Swap")) VoteReplace(i);
                GUI.enabled = true;
            }
            GUI.EndScrollView();
            return height;
        }

        /// <summary>A client's vote -- validated and counted by the host, who sends the new plan to all.</summary>
        void OnVoteMessage(ulong sender, FastBufferReader reader)
        {
            // Messages from a client without a slot are ignored.
            PlayerSlot slot = SlotOfClient(sender);
            if (slot == null) return;
            // Reads position then module, the order VoteReplace writes them.
            reader.ReadValueSafe(out byte position);
            reader.ReadValueSafe(out byte module);
            ApplyVote(slot, position, module);
            // The room goes out after every vote, counted or ignored, so the sender's own mark is
            // corrected either way.
            SendRoomNow();
        }

        void WritePlan(ref FastBufferWriter w)
        {
            // A one-byte count, then a module id and vote mask per position, each as a byte, so
            // only the low eight bits of a mask make it across.
            w.WriteValueSafe((byte)ModulePlan.Count);
            for (int i = 0; i < ModulePlan.Count; i++)
            {
                w.WriteValueSafe((byte)ModulePlan[i]);
                // A position with no vote entry goes out as an empty mask.
                w.WriteValueSafe((byte)(i < PlanVotes.Count ? PlanVotes[i] : 0));
            }
        }

        void ReadPlan(ref FastBufferReader r)
        {
            // Everything is read into temporary lists first; if a read throws partway, the current
            // plan and votes stay as they were.
            r.ReadValueSafe(out byte count);
            var plan = new List<int>(count);
            var votes = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                r.ReadValueSafe(out byte module); r.ReadValueSafe(out byte mask);
                plan.Add(module); votes.Add(mask);
            }
            ModulePlan.Clear(); ModulePlan.AddRange(plan);
            PlanVotes.Clear(); PlanVotes.AddRange(votes);
        }

        /// <summary>Create the VR panels: a menu in front of the player, one on the garage wall, and the
        /// block palette and build tools on the wrists.</summary>
        void SetupVrMenu()
        {
            vrLeft = FindController("Left");
            vrRight = FindController("Right");
            // Without both controllers no panel is built. vrMenu then stays null and VrUpdate
            // returns at once.
            if (!vrLeft || !vrRight)
            {
                Debug.LogWarning("VR menu: couldn't find both controllers under the XR origin; the menus are off.");
                return;
            }
            // The builder gets the right controller to work from.
            Builder.RightController = vrRight;

            // These local functions are called by the menu when it needs them, and they return
            // null while the XR origin or its camera is missing.
            Transform Head() { return XrOrigin && XrOrigin.Camera ? XrOrigin.Camera.transform : null; }
            Transform Ground() { return XrOrigin ? XrOrigin.transform : null; }

            // the one you read: a screen in front of you
            vrMenu = VrMenu.Create("VR menu", VrMenu.Placement.InFront, vrLeft, vrRight, null, 72f, 0.0012f);
            vrMenu.Head = Head;
            vrMenu.Anchor = Ground;
            // The main screen opens and closes with the controller's X button and starts open.
            vrMenu.ToggleWithX = true;
            vrMenu.Content = VrMenuPage;
            vrMenu.SetOpen(true);

            // the garage wall on its own panel
            vrWall = VrMenu.Create("VR garage wall", VrMenu.Placement.Fixed, vrLeft, vrRight, null, 84f, 0.0022f);
            vrWall.Content = VrWallPage;
            // Each visibility check runs again whenever the menu asks, so the wall and wrist
            // panels show only while building in the lobby and not while driving.
            vrWall.WantVisible = () => State == Phase.Lobby && !Driving;

            // the two build panels, strapped to the arms
            vrPalette = VrMenu.Create("VR block palette", VrMenu.Placement.Wrist, vrLeft, vrRight, vrLeft, 76f, 0.0006f);
            vrPalette.Content = VrPalettePage;
            vrPalette.WantVisible = () => State == Phase.Lobby && !Driving;
            vrTools = VrMenu.Create("VR build tools", VrMenu.Placement.Wrist, vrLeft, vrRight, vrRight, 72f, 0.0006f);
            vrTools.Content = VrToolsPage;
            vrTools.WantVisible = () => State == Phase.Lobby && !Driving;
        }

        /// <summary>Keep the menus in step: open the menu on return to the main menu, close it on leaving,
        /// and move the wall panel to whichever garage is yours.</summary>
        void VrUpdate()
        {
            // Nothing to do until SetupVrMenu has built the menus.
            if (vrMenu == null) return;

            // Acts only on a phase change. Entering the menu reopens it at the main page, and
            // leaving the menu closes it.
            if (State != vrLastState)
            {
                if (State == Phase.Menu) { vrPage = VrPage.Main; vrMenu.SetOpen(true); }      // a fresh menu when you come back
                else if (vrLastState == Phase.Menu) vrMenu.SetOpen(false);                   // and out of the way once you leave
                vrLastState = State;
            }

            // LocalSlot is checked against the garage array, so a slot with no garage leaves the
            // wall where it is.
            if (vrWall != null && Lobby != null && LocalSlot >= 0 && LocalSlot < Lobby.Garages.Length)
            {
                Transform garage = Lobby.Garages[LocalSlot].transform;
                // The panel moves only when the local garage changes. It sits 1.5 up at wallZ in
                // the garage's space, turned 180 degrees about the vertical axis.
                if (garage != vrWallGarage)
                {
                    vrWallGarage = garage;
                    const float wallZ = -7.42f;
                    vrWall.AttachTo(garage, new Vector3(0, 1.5f, wallZ), Quaternion.Euler(0, 180, 0));
                }
            }
        }

        /// <summary>Climbed in: build the VR cockpit around the car when both controllers are there.</summary>
        void VrSeated(VehicleBody car)
        {
            // Any earlier cockpit is destroyed first so two never exist. Without both controllers
            // there is no cockpit.
            if (vrCockpit) Destroy(vrCockpit.gameObject);
            vrCockpit = vrLeft && vrRight ? VrCockpit.Create(car, driveInput, vrLeft, vrRight) : null;
        }

        /// <summary>Stepped out: the cockpit goes away and driving falls back to the buttons.</summary>
        void VrLeftSeat()
        {
            if (vrCockpit) Destroy(vrCockpit.gameObject);
            vrCockpit = null;
            // Any physical wheel and lever input is cleared and the button driving mode is
            // switched on.
            if (driveInput != null) { driveInput.ClearPhysical(); driveInput.VrButtons = true; }
        }

        /// <summary>The first transform under the XR origin whose name holds the side and either
        /// "Controller" or "Hand".</summary>
        Transform FindController(string side)
        {
            if (!XrOrigin) return null;
            // The search includes inactive children, and the names are matched case-sensitively;
            // the origin itself is checked too.
            foreach (Transform t in XrOrigin.GetComponentsInChildren<Transform>(true))
                if (t.name.Contains(side) && (t.name.Contains("Controller") || t.name.Contains("Hand"))) return t;
            return null;
        }

        // ----- the VR pages -----

        bool VrBusy { get { return Net == Mode.Client || pendingAsk != null; } }

        static string VrDriveLabel()
        {
            return "VR driving: " + (VrCockpit.Physical ? "wheel and levers" : "controller buttons");
        }

        void VrToggleDriving() { VrCockpit.Physical = !VrCockpit.Physical; }

        string VrHeader()
        {
            // A menu notice wins over the busy text; when not busy and there is no notice, the
            // status is empty and no second line is added.
            string status = !string.IsNullOrEmpty(menuNotice) ? menuNotice : VrBusy ? (Net == Mode.Client ? "Connecting…" : askWhat) : "";
            if (State != Phase.Menu) return "In a room: " + PhaseWord() + (IsHost ? "  ·  you're the host" : "")
                                            + (status.Length > 0 ? "\n" + status : "");
            switch (vrPage)
            {
                case VrPage.Browse: return "Rooms" + (status.Length > 0 ? "\n" + status : "");
                // On the keyboard page the header echoes the field being typed and its current
                // text.
                case VrPage.Keys: return (vrKey == VrKey.Name ? "Your name" : vrKey == VrKey.Code ? "Room code" : "Server address") + ": " + KeyText();
                default: return "Play online, or practise with bots" + (status.Length > 0 ? "\n" + status : "");
            }
        }

        string PhaseWord()
        {
            switch (State)
            {
                case Phase.Lobby: return "build and test";
                case Phase.Race: return "race";
                case Phase.Results: return "results";
                default: return "";
            }
        }

        string KeyText()
        {
            // A field that is still null shows as empty.
            return (vrKey == VrKey.Name ? playerName : vrKey == VrKey.Code ? joinCode : joinAddress) ?? "";
        }

        VrMenu.Page VrMenuPage()
        {
            var page = new VrMenu.Page { Title = "Block Racers  12.2", Header = VrHeader(), HeaderLines = 2 };
            // Outside the menu phase only the room page shows, and vrPage is reset so a return to
            // the menu starts at the main page.
            if (State != Phase.Menu) { vrPage = VrPage.Main; RoomPage(page); return page; }
            switch (vrPage)
            {
                case VrPage.Browse: BrowsePage(page); break;
                case VrPage.Keys: KeysPage(page); break;
                default: MainPage(page); break;
            }
            return page;
        }

        void MainPage(VrMenu.Page page)
        {
            // The first time, the address and name are loaded from PlayerPrefs, with defaults, and
            // the code starts empty.
            if (joinAddress == null)
            {
                joinAddress = PlayerPrefs.GetString("BlockRacers.JoinAddress", "server.example");
                playerName = PlayerPrefs.GetString("BlockRacers.PlayerName", "Player");
                if (joinCode == null) joinCode = "";
            }
            RoomSettings s = Settings;
            bool idle = !VrBusy;
            page.Cols = 8; page.Rows = 8;

            // left: rooms
            page.Add("Play offline", CreateRoom, 0, 0, idle);
            page.Add("Create online room", CreateOnlineRoom, 0, 1, idle);
            // Browsing clears the old listing and sets the refresh time to zero, so the next
            // browse page fetches a new list.
            page.Add("Browse rooms", () => { RememberMenu(); vrPage = VrPage.Browse; listed = false; listings.Clear(); nextRefresh = 0; menuNotice = ""; }, 0, 2, idle);
            // Joining needs exactly four characters of room code.
            page.Add("Join with code", JoinWithCode, 0, 3, idle && joinCode.Length == 4);
            page.Add("Test server here", () => StartServerRoom(7777), 0, 4, idle);
            page.Add("Name: " + playerName, () => OpenKeys(VrKey.Name), 0, 5, idle);
            page.Add("Server: " + joinAddress, () => OpenKeys(VrKey.Address), 0, 6, idle);
            page.Add(VrDriveLabel(), VrToggleDriving, 0, 7, true);

            // right: the room code and the room settings
            page.Add("Room code: " + (joinCode.Length == 0 ? "----" : joinCode), () => OpenKeys(VrKey.Code), 4, 0, idle);
            // Each setting cycles on click: bots 0 to 7, power cores 1 to 8, build time 1 to 10
            // minutes, laps 1 to 5, and modules from the minimum to the maximum before wrapping
            // back.
            page.Add("Bots: " + (s.Bots == 0 ? "none" : s.Bots.ToString()), () => s.Bots = (s.Bots + 1) % 8, 4, 1, true);
            page.Add("Dirt: " + CourseGenerator.DirtLevels[s.DirtLevel], () => s.DirtLevel = (s.DirtLevel + 1) % CourseGenerator.DirtLevels.Length, 4, 2, true);
            page.Add("Power cores: " + s.PowerCores, () => s.PowerCores = s.PowerCores % 8 + 1, 4, 3, true);
            page.Add("Build time: " + s.BuildMinutes + " min", () => s.BuildMinutes = s.BuildMinutes % 10 + 1, 4, 4, true);
            page.Add("Laps: " + s.Laps, () => s.Laps = s.Laps % 5 + 1, 4, 5, true);
            page.Add("Modules: " + s.ModuleCount, () => s.ModuleCount = s.ModuleCount >= RoomSettings.MaxModuleCount ? RoomSettings.MinModuleCount : s.ModuleCount + 1, 4, 6, true);
        }

        void OpenKeys(VrKey key) { vrKey = key; vrPage = VrPage.Keys; }

        void BrowsePage(VrMenu.Page page)
        {
            // A fetch starts only when no list is loaded, the menu isn't busy, and the refresh
            // time has come.
            if (!listed && !VrBusy && Time.time >= nextRefresh) RefreshRooms();
            page.Cols = 8; page.Rows = 6;
            int shown = 0;
            foreach (RoomListing room in listings)
            {
                if (shown >= VrBrowseRows) break;
                // At most VrBrowseRows rooms are listed, each across eight columns; a room with
                // eight humans is shown but can't be joined.
                page.Add(room.Code + "  " + room.Host + "  " + room.Humans + "/8", () => JoinListed(room), 0, shown, !VrBusy && room.Humans < 8, 8);
                shown++;
            }
            if (listed && listings.Count == 0) page.AddText("No rooms open. Create one.", 0, 0, 8, 1, true);
            // Refresh only clears the flags; the fetch happens on the next draw of this page.
            page.Add("Refresh", () => { listed = false; nextRefresh = 0; }, 0, 5, !VrBusy);
            page.Add("Back", () => { vrPage = VrPage.Main; menuNotice = ""; }, 4, 5, true);
        }

        void KeysPage(VrMenu.Page page)
        {
            // Length limits: 16 for the name, 4 for the room code, 64 for the address.
            int max = vrKey == VrKey.Name ? 16 : vrKey == VrKey.Code ? 4 : 64;
            page.Cols = VrKeyColumns;
            int n = 0;
            foreach (char c in KeyChars)
            {
                // Room codes accept only the letters A to Z; the other keys are greyed out.
                bool enabled = vrKey != VrKey.Code || (c >= 'A' && c <= 'Z');
                char key = c;
                page.Add(c.ToString(), () => AddKey(key, max), n % VrKeyColumns, n / VrKeyColumns, enabled, 1);
                n++;
            }
            page.Add("Del", DeleteKey, n % VrKeyColumns, n / VrKeyColumns, true, 1);
            n++;
            page.Add("Done", () => { vrPage = VrPage.Main; menuNotice = ""; }, n % VrKeyColumns, n / VrKeyColumns, true, 1);
            // Enough rows to hold every key plus Del and Done. Example: with 40 characters and 10
            // columns, Done lands at index 41, row 4, so there are 5 rows.
            page.Rows = n / VrKeyColumns + 1;
        }

        void AddKey(char c, int max)
        {
            string text = KeyText();
            // A full field ignores further keys.
            if (text.Length >= max) return;
            if (vrKey == VrKey.Name) playerName = text + c;
            else if (vrKey == VrKey.Code) joinCode = text + c;
            else joinAddress = text + c;
        }

        void DeleteKey()
        {
            string text = KeyText();
            // Deleting from an empty field does nothing.
            if (text.Length == 0) return;
            text = text.Substring(0, text.Length - 1);
            if (vrKey == VrKey.Name) playerName = text;
            else if (vrKey == VrKey.Code) joinCode = text;
            else joinAddress = text;
        }

        void RoomPage(VrMenu.Page page)
        {
            bool inLobby = State == Phase.Lobby;
            page.Cols = 6; page.Rows = 4;
            // Every button spans all six columns, one per row.
            page.Add("Back to the game", () => vrMenu.SetOpen(false), 0, 0, true, 6);
            // test drives only in the garage stage
            page.Add(Driving ? "Back to your garage" : "Test drive", ToggleBuildDrive, 0, 1, inLobby, 6);
            page.Add(VrDriveLabel(), VrToggleDriving, 0, 2, true, 6);
            page.Add("Leave room", LeaveRoom, 0, 3, true, 6);
        }

        VrMenu.Page VrPalettePage()
        {
            BlockType[] all = BlockCatalog.All;
            // Four blocks per row, rounded up, so a last row that is only partly full still gets
            // space.
            var page = new VrMenu.Page { Title = "Blocks", Cols = 4, Rows = (all.Length + 3) / 4, HeaderLines = 0 };
            for (int i = 0; i < all.Length; i++)
            {
                BlockType type = all[i];
                page.Items.Add(new VrMenu.Item
                {
                    Label = BlockCatalog.DisplayName(type),
                    Run = () => { Builder.VrSelectMode = false; Builder.SelectType(type); },
                    Enabled = true, Col = i % 4, Row = i / 4,
                    Icon = Builder.Thumbnail(type),
                    Selected = !Builder.VrSelectMode && Builder.CurrentType == type
                });
            }
            return page;
        }
    }
}
