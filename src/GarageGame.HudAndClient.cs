/*
 * Runs the client side of a multiplayer block-car racing room: it draws the race HUD, the results
 * screen, the speedometer and the hint boxes with Unity's immediate-mode GUI, and it sends and
 * receives the room's named network messages. JoinRoom connects, resets the per-slot tables and
 * registers the handlers. OnWelcome then gives this machine its slot and settings, and OnRoom
 * keeps phase, timers, settings and every slot's state in step after that. OnDesign stores car
 * designs, and OnCars replays poses only once the design version matches and the server reports
 * that car as out. The remote array, indexed by slot, the standings list and Settings are shared
 * by the drawing and the message handlers.
 */
using System;
using System.Text;
using UnityEngine;
using Unity.Netcode;

namespace BlockRacers
{
    public partial class GarageGame : MonoBehaviour
    {
        /// <summary>
        /// Draws the countdown digit or "GO!", the local player's status box, the standings box,
        /// the race-end timer and the key hints. The digit is the ceiling of the remaining
        /// countdown, capped at CountdownTime: 2.3 s left shows "3". "GO!" stays for the first
        /// second of raceClock.
        /// </summary>
        private void RaceHud(GUIStyle box, GUIStyle hints, GUIStyle big)
        {
            CourseData c = Course.Course;
            if (countdown > 0f)
            {
                GUI.Label(new Rect(0, ScreenH * 0.3f, ScreenW, 90f),
                            Mathf.CeilToInt(Mathf.Min(countdown, CountdownTime)).ToString(), big);
            }
            else if (raceClock < 1f)
            {
                GUI.Label(new Rect(0, ScreenH * 0.3f, ScreenW, 90f), "<color=#7CFC8A>GO!</color>", big);
            }

            // Run is null without a local slot. The car test uses Unity's object truthiness, so a
            // destroyed car counts as missing.
            CourseRun run = local != null ? local.Run : null;
            if (run != null && local.Car)
            {
                int place = PlaceOf(local);
                // Finished if either the locally driven run or the server's result (filled in by
                // OnRoom) says so.
                bool finished = run.Finished || local.Result.Finished;
                // Once the server has a finish time, that time is shown instead of the local run
                // clock.
                float clock = local.Result.Finished ? local.Result.Time : run.Time;
                string status = finished
                    ? "<b>Finished " + Ordinal(place) + "!</b>  " + CourseRun.FormatTime(clock)
                    : "<b>" + Ordinal(place) + " of " + standings.Count + "   Lap " + Mathf.Min(run.Lap + 1, run.Laps) + "/" + run.Laps + "</b>   "
                        + CourseRun.FormatTime(run.Time);
                // NextGate 0 is shown as the last checkpoint number: with 5 checkpoints it reads
                // "5/5".
                int nextCp = run.NextGate == 0 ? c.Checkpoints.Length : run.NextGate;
                string text = status + "   " + Mathf.Abs(local.Car.SpeedKmh).ToString("0") + " km/h\nThis lap "
                             + (run.Started && !run.Finished ? CourseRun.FormatTime(run.LapTime) : "--:--.--")
                             + "   last " + CourseRun.FormatTime(run.LastLap)
                             + "   best " + CourseRun.FormatTime(run.BestLap)
                             + "\nNext checkpoint " + nextCp + "/" + c.Checkpoints.Length + "   " + SurfaceUnder(local.Car);
                if (run.WrongWay) text += "\n<color=#ff8a80><b>Wrong way!</b></color>";
                // The box grows from 72 to 92 px to fit the extra wrong-way line.
                GUI.Box(new Rect(10, 10, 400, run.WrongWay ? 92 : 72), text, box);
            }

            // Course length is divided by 1000 and shown with two decimals: 1234 becomes "1.23
            // km".
            string rankings = "<b>Course " + CourseSeed + "</b>  " + (c.Length / 1000f).ToString("0.00") + " km\n";
            for (int i = 0; i < standings.Count; i++)
            {
                PlayerSlot s = standings[i];
                string name = s.IsLocal ? "<b>" + s.Name + "</b>" : s.Name;
                // Unfinished players show their current lap, capped at their lap count. Max(1, …)
                // keeps that cap at least 1, so a result with 0 laps reads "lap 1".
                string time = s.Result.Finished ? CourseRun.FormatTime(s.Result.Time) : "lap " + Mathf.Min(s.Result.Lap + 1, Mathf.Max(1, s.Result.Laps));
                rankings += (i + 1) + ". <color=#" + ColorUtility.ToHtmlStringRGB(s.Color) + ">■</color> " + name + "   " + time
                            + "\n";
            }
            // The height is 34 px plus 19 per row. TrimEnd drops the final newline so no empty row
            // is drawn.
            GUI.Box(new Rect(ScreenW - 250, 10, 240, 34 + standings.Count * 19), rankings.TrimEnd('\n'), box);

            // A negative value means no deadline. The box sits just below the rankings box, whose
            // bottom is 10 + 34 + 19n, plus a 4 px gap.
            float end = RaceEndsIn;
            if (end >= 0f)
            {
                GUI.Box(new Rect(ScreenW - 250, 48 + standings.Count * 19, 240, 30), "Race ends in " + Clock(end), box);
            }
            // Key hints only while the local car exists.
            if (local != null && local.Car)
            {
                Hints("W/S throttle, brake, reverse   A/D steer   Space handbrake   R back on the road"
                      + "   C seat/chase camera   Mouse look, scroll zoom, Esc frees the mouse", hints);
            }
        }

        /// <summary>
        /// The results between races, with the player list and the room settings
        /// at the right of the screen.
        /// </summary>
        private void ResultsHud(GUIStyle box, GUIStyle big)
        {
            string text = "<b>Results</b>\n\n";
            for (int i = 0; i < standings.Count; i++)
            {
                PlayerSlot s = standings[i];
                string name = s.IsLocal ? "<b>" + s.Name + "</b>" : s.Name;
                // Players without a finish still get a row, ranked where standings put them.
                string time = s.Result.Finished ? CourseRun.FormatTime(s.Result.Time) : "did not finish";
                text += Ordinal(i + 1) + "   <color=#" + ColorUtility.ToHtmlStringRGB(s.Color) + ">■</color> " + name + "   " + time
                        + "   best lap " + CourseRun.FormatTime(s.Result.BestLap)
                        + "\n";
            }
            // Whole seconds rounded up, so 0.2 s left still shows 1.
            text += "\nBack to the garages in " + Mathf.CeilToInt(TimeLeft);
            // 90 px plus 20 per player, centred vertically on the screen.
            float height = 90 + standings.Count * 20;
            GUI.Box(new Rect(ScreenW / 2 - 220, ScreenH / 2 - height / 2, 440, height),
                    text, new GUIStyle(box) { fontSize = 16 });

            float right = ScreenW - 250;
            float at = 10;
            // PlayerList returns the height it used, so the settings panel stacks 4 px below it.
            at += PlayerList(right, at, box) + 4;
            RoomSettingsPanel(right, at, box);
        }

        /// <summary>A big speed readout at the bottom centre of the screen.</summary>
        private void Speedometer(VehicleBody car)
        {
            float w = 220, h = 96;
            // Centred horizontally, 70 px above the bottom edge.
            Rect box = new Rect(ScreenW / 2 - w / 2, ScreenH - h - 70, w, h);
            GUI.Box(box, GUIContent.none);

            GUIStyle number = new GUIStyle(GUI.skin.label)
            {
                fontSize = 60,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            number.normal.textColor = Color.white;
            // Absolute value, so reversing shows a positive speed.
            GUI.Label(new Rect(box.x, box.y - 4, w, 72), Mathf.Abs(car.SpeedKmh).ToString("0"), number);

            GUIStyle unit = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.MiddleCenter
            };
            unit.normal.textColor = new Color(1, 1, 1, 0.75f);
            GUI.Label(new Rect(box.x, box.y + 64, w, 24), "km/h   " + SurfaceUnder(car), unit);
        }

        /// <summary>
        /// The first grounded wheel in the Wheels order names the surface, lower-cased. With no
        /// wheel grounded the car reads "airborne".
        /// </summary>
        private static string SurfaceUnder(VehicleBody car)
        {
            foreach (RaycastWheel wheel in car.Wheels)
            {
                if (wheel.Grounded) return "on " + wheel.Surface.ToString().ToLowerInvariant();
            }
            return "airborne";
        }

        /// <summary>
        /// English ordinal suffix. Numbers ending in 11 to 13 take "th" (11th, 112th), otherwise
        /// the last digit decides (22nd, 103rd). Zero or negative gives "-".
        /// </summary>
        private static string Ordinal(int n)
        {
            if (n <= 0) return "-";
            string suffix = (n % 100) is 11 or 12 or 13 ? "th"
                : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
            return n + suffix;
        }

        private void Hints(string text, GUIStyle style)
        {
            if (touchUi) return; // the buttons are the hints
            // 10 px plus 18 per line: a two-line hint is 46 px tall, pinned 10 px above the
            // bottom.
            int lines = text.Split('\n').Length;
            float h = 10 + lines * 18;
            GUI.Box(new Rect(10, ScreenH - h - 10, ScreenW - 20, h), text, style);
        }

        /// <summary>
        /// Places the touch builder's help text between the builder menu's left edge and the touch
        /// bar, converting both by hudScale. The width is that gap minus 10 px, at most 420.
        /// </summary>
        private void TouchBuildHints(GUIStyle style)
        {
            if (!touchBuilder) return;
            float x = Builder.MenuRect.x / hudScale;
            float w = Mathf.Min(420f, touchBuilder.Bar.x / hudScale - x - 10f);
            // Under 160 px the text would be too narrow, so nothing is drawn.
            if (w < 160f) return; // phone width: the list covers the screen
            GUIStyle s = new GUIStyle(style) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
            const string text = "Tap a part to select it, then drag it to move it. Drag the blue handles to resize, the arrows to move it a cell. Drag anywhere else to turn the view, pinch to zoom, two fingers to pan.";
            // With word wrap on, CalcHeight gives the wrapped height for the chosen width.
            float h = s.CalcHeight(new GUIContent(text), w);
            // At the bottom of the screen, but never over the builder's menu.
            float y = Mathf.Max(Builder.MenuRect.yMax / hudScale + 6f, ScreenH - h - 10f);
            GUI.Box(new Rect(x, y, w, h), text, s);
        }

        // -------------------------------------------------------------- public

        /// <summary>Whether this machine is the one deciding the room settings.</summary>
        public bool IsHost => Net == Mode.Client && local != null && hostSlot == local.Index;

        /// <summary>Sends this machine's room settings to the server.</summary>
        private void SendSettings()
        {
            // For the next 0.8 s OnRoom won't overwrite local settings, so values already on their
            // way back from the server don't undo this change.
            ignoreSettingsUntil = Time.time + 0.8f;
            FastBufferWriter w = NetProtocol.Writer(16);
            try
            {
                // Each setting is cast to a byte, so values above 255 wrap. The write order below
                // is the message layout the server reads.
                byte bots = (byte)Settings.Bots, dirt = (byte)Settings.DirtLevel,
                     cores = (byte)Settings.PowerCores, mins = (byte)Settings.BuildMinutes,
                     laps = (byte)Settings.Laps, count = (byte)Settings.ModuleCount;
                w.WriteValueSafe(bots, default);
                w.WriteValueSafe(dirt, default);
                w.WriteValueSafe(cores, default);
                w.WriteValueSafe(mins, default);
                w.WriteValueSafe(laps, default);
                w.WriteValueSafe(Settings.Modules, default);
                w.WriteValueSafe(count, default);
                // Reliable sequenced delivery keeps settings changes in order.
                Send("br.settings", NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                // Disposing in finally releases the writer even if Send throws.
                w.Dispose();
            }
        }

        /// <summary>
        /// Asks the server for a color, sent as a single byte index.
        /// </summary>
        private void SendColor(int color)
        {
            FastBufferWriter w = NetProtocol.Writer(8);
            try
            {
                byte c = (byte)color;
                w.WriteValueSafe(c, default);
                Send("br.color", NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                w.Dispose();
            }
        }

        /// <summary>
        /// Stores a color-swap request: the asking slot, the color it wants (the local one) and the
        /// color offered. ColorAskPopup shows it until it expires.
        /// </summary>
        private void OnColorAsk(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte who, default);
            r.ReadValueSafe(out byte taking, default);
            r.ReadValueSafe(out byte offering, default);
            colorAskFrom = who;
            colorAskColor = taking;
            colorAskOffer = offering;
            // The request lapses 29 seconds after it arrives. The popup counts down to this time.
            colorAskUntil = Time.time + 30f - 1f;
        }

        // --------------------------------------------------------- notifications

        /// <summary>A message from the server, shown to the player.</summary>
        private void OnNotice(ulong sender, FastBufferReader r)
        {
            // Reads one string and shows it through Say.
            r.ReadValueSafe(out string text);
            Say(text);
        }

        /// <summary>
        /// Answers the pending color request. Going by the buttons, 1 swaps, 0 refuses, 2 blocks
        /// this asker and 3 blocks everyone.
        /// </summary>
        private void SendColorReply(byte answer)
        {
            FastBufferWriter w = NetProtocol.Writer(8);
            try
            {
                byte to = (byte)colorAskFrom;
                w.WriteValueSafe(to, default);
                w.WriteValueSafe(answer, default);
                Send("br.colorreply", NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                w.Dispose();
            }
            // The popup closes once any answer is sent.
            colorAskFrom = -1; // on any answer the request is done
        }

        private void ColorAskPopup(GUIStyle box)
        {
            // Only a client with a pending request draws the popup.
            if (Net != Mode.Client || colorAskFrom < 0) return;
            PlayerSlot asker = SlotAt(colorAskFrom);
            // The request is dropped when it has expired, the asker's slot is empty, or the local
            // color is no longer the one asked for.
            if (Time.time > colorAskUntil || asker == null || local == null || local.ColorIndex != colorAskColor)
            {
                colorAskFrom = -1;
                return;
            }
            // Touch screens centre the popup vertically. Desktop puts it 60 px from the top.
            Rect r = new Rect(ScreenW / 2 - 200, touchUi ? ScreenH / 2 - 69 : 60, 400, 138);
            GUI.Box(r, GUIContent.none, box);
            string yours = "<color=#" + ColorUtility.ToHtmlStringRGB(ColorOf(colorAskColor)) + ">■</color>";
            string theirs = "<color=#" + ColorUtility.ToHtmlStringRGB(ColorOf(colorAskOffer)) + ">■</color>";
            // Removing the background lets the label text sit on the popup box without a second
            // box drawn behind it.
            GUIStyle text = new GUIStyle(box) { alignment = TextAnchor.UpperCenter, fontSize = 15,
                normal = { background = null } };
            GUI.Label(new Rect(r.x + 8, r.y + 8, r.width - 16, 50),
                      "<b>" + asker.Name + "</b> would like your color " + yours
                      + "\nOK to change yours to " + theirs + "?  (" + Mathf.CeilToInt(colorAskUntil - Time.time) + " s)", text);
            // Yes or no, or stop further requests: from this player, or from anyone.
            if (GUI.Button(new Rect(r.x + 60, r.y + 64, 130, 28), "Yes, swap")) { SendColorReply(1); return; }
            // Each button returns after replying, so no further button is handled once the request
            // is cleared.
            if (GUI.Button(new Rect(r.x + 210, r.y + 64, 130, 28), "No, keep mine")) { SendColorReply(0); return; }
            if (GUI.Button(new Rect(r.x + 10, r.y + 100, 186, 26),
                    "Don't let " + Short(asker.Name) + " ask again")) { SendColorReply(2); return; }
            if (GUI.Button(new Rect(r.x + 204, r.y + 100, 186, 26), "Don't let anyone ask again")) { SendColorReply(3); return; }
        }

        /// <summary>
        /// Names up to 10 characters stay as they are. Longer ones keep 9 characters plus an
        /// ellipsis, so the result is still 10 characters.
        /// </summary>
        private static string Short(string name)
        {
            if (name.Length <= 10) return name;
            return name.Substring(0, 9) + "…";
        }

        // ----------------------------------------------------------- host tools

        /// <summary>Sends a host action about one player slot to the server.</summary>
        private void SendAdmin(byte action, int slot)
        {
            FastBufferWriter w = NetProtocol.Writer(8);
            try
            {
                w.WriteValueSafe(action, default);
                byte s = (byte)slot;
                w.WriteValueSafe(s, default);
                Send("br.admin", NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                w.Dispose();
            }
        }

        // ------------------------------------------------------------- welcome

        /// <summary>Connect to a server. All remote players are added when the welcome arrives.</summary>
        public void JoinRoom(string address, string name)
        {
            // Leaves any current room before starting a new connection.
            LeaveRoom();
            menuNotice = "";
            // Port 7777 unless the address carries its own.
            ushort port = 7777;
            // "203.0.113.4:7777" and IPv6 "[::1]:7777" both carry the port in the address.
            int colon = address.LastIndexOf(':');
            // Only text after the last colon that parses as a port is split off. "[::1]:7777"
            // becomes "[::1]" with port 7777.
            if (colon > 0 && ushort.TryParse(address.Substring(colon + 1), out ushort parsed))
            {
                port = parsed;
                address = address.Substring(0, colon);
            }
            // The transport takes an IPv6 address without its brackets.
            if (address.StartsWith("[") && address.EndsWith("]")) address = address.Substring(1, address.Length - 2);
            // Nothing is left to connect to, so the menu shows a prompt instead.
            if (string.IsNullOrEmpty(address))
            {
                menuNotice = "Type the server's address.";
                return;
            }

            NetworkManager network = EnsureNetwork();
            transport.SetConnectionData(true, address, port);
            // The connection payload carries the player name and preferred color for the server to
            // read.
            network.NetworkConfig.ConnectionData = NetProtocol.ConnectPayload(name, PreferredColor);
            // Subscribed before StartClient so early disconnects are caught. It is unsubscribed
            // again if the start fails.
            network.OnClientDisconnectCallback += ClientDisconnected;
            if (!network.StartClient())
            {
                network.OnClientDisconnectCallback -= ClientDisconnected;
                menuNotice = "Couldn't connect to " + address + ".";
                return;
            }
            // In client mode from here on. With welcomed false, OnRoom ignores messages until the
            // welcome arrives. With hostKnown false, the first host assignment isn't announced.
            Net = Mode.Client;
            welcomed = false;
            hostKnown = false;
            hostSlot = 255;
            // Clears every slot's player and pose bookkeeping from any earlier room.
            for (int i = 0; i < remote.Length; i++)
            {
                remote[i] = null;
                poseSeenAt[i] = 0;
                poseSkipped[i] = null;
            }

            // Handlers are registered only after the client has started.
            CustomMessagingManager m = network.CustomMessagingManager;
            m.RegisterNamedMessageHandler("br.welcome", OnWelcome);
            m.RegisterNamedMessageHandler("br.room", OnRoom);
            m.RegisterNamedMessageHandler("br.design", OnDesign);
            m.RegisterNamedMessageHandler("br.cars", OnCars);
            m.RegisterNamedMessageHandler("br.colorask", OnColorAsk);
            m.RegisterNamedMessageHandler("br.notice", OnNotice);
            colorAskFrom = -1;
        }

        private void ClientDisconnected(ulong id)
        {
            // Ignored unless this machine is still a client.
            if (Net != Mode.Client) return;
            // The reason and the welcome state are captured now, before the deferred LeaveRoom
            // runs.
            string reason = network ? network.DisconnectReason : "";
            network.OnClientDisconnectCallback -= ClientDisconnected;
            // Later, not immediately: this can fire from inside the network
            // manager's own processing.
            bool wasIn = welcomed;
            Later(() =>
            {
                LeaveRoom();
                // The server's reason wins. Otherwise the message depends on whether the welcome
                // had arrived.
                menuNotice = !string.IsNullOrEmpty(reason) ? reason
                             : wasIn ? "Lost the connection to the server."
                             : "Couldn't reach the server.";
            });
        }

        /// <summary>
        /// The server's first reply: the slot, the color and the room settings. The read order is
        /// the wire layout. Bots is set to 0 here; OnRoom fills it in later.
        /// </summary>
        private void OnWelcome(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte slot, default);
            r.ReadValueSafe(out byte color, default);
            r.ReadValueSafe(out byte dirt, default);
            r.ReadValueSafe(out byte cores, default);
            r.ReadValueSafe(out byte mins, default);
            r.ReadValueSafe(out byte laps, default);
            r.ReadValueSafe(out int modules);
            r.ReadValueSafe(out byte modCount, default);
            Settings = new RoomSettings
            {
                Bots = 0, DirtLevel = dirt, PowerCores = cores,
                BuildMinutes = mins, Laps = laps, Modules = modules, ModuleCount = modCount
            };
            ApplySettings();

            // The builder moves into the assigned slot's garage.
            MoveBuilderToGarage(slot);

            // The local name comes from PlayerPrefs, with "You" as the default.
            local = new PlayerSlot { Index = slot, Garage = Lobby.Garages[slot], IsLocal = true, Name = PlayerPrefs.GetString("BlockRacers.PlayerName", "You")};
            SetSlotColor(local, color);
            // The local player sits in the remote table at its own slot, so OnRoom updates it like
            // any other slot.
            remote[slot] = local;
            welcomed = true;
            // -1 makes the next design send start from scratch.
            sentRevision = -1;
            if (DesktopCamera) DesktopCamera.Pivot = Builder.transform;
            // Sends this player's design as soon as the slot is known.
            SendMyDesign();
        }

        private void OnRoom(ulong sender, FastBufferReader r)
        {
            // Before the welcome there is no local slot to apply this to.
            if (!welcomed) return;
            r.ReadValueSafe(out byte phase, default);
            r.ReadValueSafe(out float timeLeft, default);
            r.ReadValueSafe(out double raceStart, default);
            r.ReadValueSafe(out float endsIn, default);
            r.ReadValueSafe(out int seed, default);
            // Compared before it is stored. A race start still waiting for its course is asked
            // again on each update, as it is from the lobby.
            bool newRace = seed != CourseSeed || waitingForRaceCourse;
            CourseSeed = seed;
            r.ReadValueSafe(out byte dirt, default);
            r.ReadValueSafe(out byte laps, default);
            r.ReadValueSafe(out byte cores, default);
            r.ReadValueSafe(out byte mins, default);
            r.ReadValueSafe(out byte bots, default);
            r.ReadValueSafe(out int modules);
            r.ReadValueSafe(out byte modCount, default);
            // ReadPlan takes the reader by ref, so the fields after it are read from where it
            // stops.
            ReadPlan(ref r);
            r.ReadValueSafe(out byte hostId, default);
            r.ReadValueSafe(out string code, false);
            r.ReadValueSafe(out byte count, default);
            roomCode = code;

            // Announced only on a change of host after the host was already known. The first room
            // message just records it.
            bool wasHost = IsHost;
            hostSlot = hostId;
            if (IsHost && !wasHost && hostKnown) Say("You are the host now: you decide the room settings");
            hostKnown = true;
            // Right after this machine sent its own settings, the old ones coming
            // back are ignored so taps in flight don't bounce back.
            if (Time.time >= ignoreSettingsUntil)
            {
                // Only power cores, build minutes and laps trigger ApplySettings. Bots, dirt and
                // modules are stored without it.
                bool changed = Settings.PowerCores != cores || Settings.BuildMinutes != mins
                               || Settings.Laps != laps;
                Settings.Bots = bots;
                Settings.DirtLevel = dirt;
                Settings.PowerCores = cores;
                Settings.BuildMinutes = mins;
                Settings.Laps = laps;
                Settings.Modules = modules;
                Settings.ModuleCount = modCount;
                if (changed) ApplySettings();
            }
            else if ((Phase)phase == Phase.Race)
            {
                Settings.Modules = modules;
            }
            // The lap count and race-end timer always follow the server, even inside the ignore
            // window.
            Laps = laps;
            clientEndsIn = endsIn;

            // One entry per slot, occupied or not.
            for (int i = 0; i < count && i < remote.Length; i++)
            {
                r.ReadValueSafe(out bool occupied, default);
                PlayerSlot p = remote[i];
                if (!occupied)
                {
                    // An emptied slot is removed unless it is the local player's.
                    if (p != null && !p.IsLocal)
                    {
                        RemoveSlot(p);
                        remote[i] = null;
                    }
                    continue;
                }
                r.ReadValueSafe(out string name, false);
                r.ReadValueSafe(out byte color, default);
                r.ReadValueSafe(out bool bot, default);
                r.ReadValueSafe(out bool ready, default);
                r.ReadValueSafe(out bool testing, default);
                r.ReadValueSafe(out byte unused, default);
                r.ReadValueSafe(out byte grid, default);
                r.ReadValueSafe(out bool racing, default);
                r.ReadValueSafe(out byte place, default);
                r.ReadValueSafe(out byte lap, default);
                r.ReadValueSafe(out bool finished, default);
                r.ReadValueSafe(out float finishTime, default);
                r.ReadValueSafe(out float bestLap, default);
                // A slot seen for the first time is created with its lobby garage.
                if (p == null)
                {
                    p = new PlayerSlot { Index = i, Garage = Lobby.Garages[i] };
                    remote[i] = p;
                }
                if (p.ColorIndex != color) SetSlotColor(p, color);
                // The name is set before AddSlot, so the slot joins under its real name.
                if (!slots.Contains(p))
                {
                    p.Name = name;
                    AddSlot(p);
                }
                // A rename also relabels the garage.
                if (p.Name != name) { p.Name = name; p.Garage.SetLabel(name, Color.white); }
                if (p.IsLocal) p.Name = name;
                p.IsBot = bot;
                p.Ready = ready;
                p.Testing = testing;
                p.GridIndex = grid;
                // The result is rebuilt from every message. Its lap count is the room's.
                p.Result = new RaceResult
                {
                    Racing = racing,
                    Finished = finished,
                    Time = finishTime,
                    BestLap = bestLap,
                    Place = place,
                    Lap = lap,
                    Laps = laps
                };
                if (!p.IsLocal)
                {
                    // A remote garage door is open while that player is testing. In the lobby, a
                    // car that is no longer testing is removed.
                    p.Garage.Open = testing;
                    if ((Phase)phase == Phase.Lobby && !testing && p.Car) RemoveCar(p);
                }
            }

            Phase incoming = (Phase)phase;
            // Phase handling runs on a phase change, or on a race that is new by seed or still
            // waiting for its course.
            if (incoming != State || (incoming == Phase.Race && newRace))
            {
                switch (incoming)
                {
                    case Phase.Lobby: ClientEnterLobby(); break;
                    case Phase.Race: ClientStartRace(seed, raceStart); break;
                    // Results only change the state. Cars and the course are left as they are.
                    case Phase.Results: State = Phase.Results; break;
                }
            }
            TimeLeft = timeLeft;
            // The race start time is refreshed from every race message.
            if (incoming == Phase.Race) clientRaceStart = raceStart;
            UpdateStandings();
        }

        // ------------------------------------------------------------- designs

        private void OnDesign(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte slot, default);
            r.ReadValueSafe(out byte version, default);
            r.ReadValueSafe(out byte[] bytes);

            // A design that fails to unpack, or an out-of-range slot, is ignored.
            VehicleDesign design = NetProtocol.Unpack(bytes);
            if (design == null || slot >= remote.Length) return;

            PlayerSlot p = remote[slot];
            if (p == null)
            {
                // A slot known only from its design gets a color by slot index and the name
                // "Player" until a room message fills it in.
                p = new PlayerSlot { Index = slot, Color = ColorOf(slot), Garage = Lobby.Garages[slot], Name = "Player" };
                remote[slot] = p;
            }
            p.Design = design;
            p.DesignVersion = version;
            if (!p.IsLocal && p.Car && p.Proxy) RemoveCar(p); // rebuilt from the new design when its next pose arrives
        }

        // -------------------------------------------------------------- poses

        private void OnCars(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte count, default);
            for (int i = 0; i < count; i++)
            {
                // Every state is read before it is checked, so skipped entries don't shift the
                // reader.
                CarState state = CarState.Read(ref r);
                if (state.Slot >= remote.Length) continue;
                PlayerSlot p = remote[state.Slot];
                if (p == null || p.IsLocal) continue;

                // Arrival time and version are kept for LogNetState even when the pose is skipped.
                poseSeenAt[state.Slot] = Now;
                poseVersion[state.Slot] = state.DesignVersion;
                if (p.Design == null)
                {
                    poseSkipped[state.Slot] = "no design yet";
                    continue;
                }
                if (state.DesignVersion != p.DesignVersion)
                {
                    poseSkipped[state.Slot] = "pose for design " + state.DesignVersion + ", have " + p.DesignVersion;
                    continue;
                }
                // A car is out while testing in the lobby, or while racing during the race and
                // results. Any other pose is dropped.
                bool isOut = State == Phase.Lobby ? p.Testing
                            : (State == Phase.Race || State == Phase.Results) && p.Result.Racing;
                if (!isOut)
                {
                    poseSkipped[state.Slot] = "server says not out";
                    continue;
                }
                // The skip reason is cleared once a pose is accepted.
                poseSkipped[state.Slot] = null;
                // A missing car is spawned at the pose's position and rotation, then fed the pose.
                if (!p.Car) SpawnCar(p, p.Design, state.Position, state.Rotation);
                p.Proxy?.Push(state);
            }
        }

        private void LogNetState(float dt)
        {
            // Writes a report at most every 10 seconds, and only with a local slot.
            netLogTimer -= dt;
            if (netLogTimer > 0f || local == null) return;
            netLogTimer = 10f;

            double now = Now;
            StringBuilder b = new StringBuilder();
            b.Append("[net] ").Append(State).Append(", me garage ").Append(local.Index + 1)
             .Append(local.Car ? " (driving)" : " (in garage)")
             .Append(", sent ").Append(posesSent).Append(" poses, ping ")
             .Append(transport != null ? transport.GetCurrentRtt(NetworkManager.ServerClientId).ToString() : "?")
             .Append(" ms, clock ").Append(now.ToString("0.0"));
            // Reset after each report, so the count covers one interval.
            posesSent = 0;

            foreach (PlayerSlot p in slots)
            {
                if (p.IsLocal || p.IsBot) continue;
                int i = p.Index;
                b.Append(" | ").Append(p.Name)
                 .Append(": server says ").Append(p.Testing ? "out" : "in garage")
                 .Append(p.Ready ? ", ready" : "")
                 .Append(", design ").Append(p.Design != null ? "v" + p.DesignVersion : "none")
                 .Append(", car ").Append(p.Car ? "shown" : "none");
                // Milliseconds since the last pose from that slot, with the design version it
                // carried.
                if (poseSeenAt[i] > 0)
                    b.Append(", last pose ").Append(((now - poseSeenAt[i]) * 1000).ToString("0"))
                     .Append(" ms ago (v").Append(poseVersion[i]).Append(")");
                else
                    b.Append(", no pose yet");
                if (poseSkipped[i] != null) b.Append(", skipped: ").Append(poseSkipped[i]);
                // Replay statistics are shown only for slots with a proxy.
                if (p.Proxy)
                    b.Append(", replay ").Append(p.Proxy.Received).Append(" in / ")
                     .Append(p.Proxy.Dropped).Append(" dropped, buffer ").Append(p.Proxy.BufferCount)
                     .Append(", their clock ").Append((p.Proxy.ClockOffset * 1000).ToString("0"))
                     .Append(" ms behind");
            }
            Debug.Log(b.ToString());
        }

        // --------------------------------------------------- client phase walks

        /// <summary>
        /// Back in the garage for a (new) round. Doors open for every other
        /// player who is out testing.
        /// </summary>
        private void ClientEnterLobby()
        {
            // Entering the lobby removes every car and hides the course.
            SetCourseLoading(false);

            // Cars are removed before the state switches to the lobby.
            foreach (PlayerSlot p in slots) RemoveCar(p);
            State = Phase.Lobby;
            // Car-to-car collisions are off in the lobby.
            VehicleBody.SetCarCollisions(false);
            if (Course) Course.SetVisible(false);
            foreach (PlayerSlot p in slots)
            {
                // Doors open for other players who are out testing. Snap applies the door state at
                // once.
                p.Garage.Open = p.Testing && !p.IsLocal;
                p.Garage.Snap(p.Garage.Open);
            }
            // The standings from the last race are cleared for the new round.
            standings.Clear();
            Builder.ClearForNewRound();
            Builder.SetActive(true);
            PlacePlayerInGarage();
            sentRevision = -1; // send again from scratch
        }
    }
}
