/*
 * Builds each race course on a worker thread and keeps the result until the seed, dirt level,
 * module mask or module plan changes. It also draws the desktop and touch menus with
 * immediate-mode GUI, sends room requests to the master server as pipe-separated text, and edits
 * room settings. Course work is split in two: EnsureCourseGenerated starts a task for the current
 * key, and TryGetGeneratedCourse is polled to collect the task's result. QueueRaceBuild shows a
 * loading message and lets two frames draw before the heavy build runs. The menu allows one
 * request in flight at a time: Ask records the pending task and a callback, and the "OK"/"ERR"
 * replies are parsed into a join or a notice. Settings panels edit a copy of Settings and only
 * pass it on when a field really changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.XR;
using Unity.XR.CoreUtils;
using Debug = UnityEngine.Debug;

namespace BlockRacers
{
    public partial class GarageGame : MonoBehaviour
    {
        /// <summary>
        /// The worker task in flight. generationKey records the course key it was started for, so a
        /// finished task can be matched against the key that is current now.
        /// </summary>
        Task<CourseData> courseGeneration;
        string generationKey;
        /// <summary>
        /// The last finished course and the key it was built for. It is reused as long as
        /// CurrentCourseKey still gives the same string.
        /// </summary>
        CourseData generatedCourse;
        string generatedKey;
        bool waitingForRaceCourse;
        /// <summary>
        /// Set from the moment a build is queued until it has run. Any further QueueRaceBuild calls
        /// made in that time are dropped, not deferred.
        /// </summary>
        bool raceBuildQueued;

        public BlockBuilder Builder;
        public DesktopCamera DesktopCamera;
        public XROrigin XrOrigin;
        [Tooltip("Locomotion providers on the XR rig, switched off while seated in the car.")]
        public GameObject Locomotion;
        public CourseBuilder Course;
        public LobbyBuilder Lobby;

        PlayerSlot local;
        Transform menuView;
        VehicleInput driveInput;
        UnityEngine.InputSystem.InputAction toggle;
        UnityEngine.InputSystem.InputAction skip;
        bool xr;
        TouchControls touchControls;
        TouchBuilder touchBuilder;
        bool touchUi;
        float messageUntil;
        float raceClock;
        float countdown;
        float nextSave;
        Action later;
        string loadingText;
        string loadingSub;
        bool loadingPass;           // One idle frame has been drawn under the loading screen.
        CourseBuilder strip;
        float readyLogAt;
        float frameWorst;           // Slowest frame since the perf line.

        string menuNotice;
        double clientRaceStart;
        bool clientRaceBegun;
        bool welcomed;
        float designTimer;
        bool hostKnown;
        float ignoreSettingsUntil;

        int colorAskColor;
        int colorAskOffer;
        float colorAskUntil;

        int posesSent;

        NetworkManager network;
        UnityTransport transport;
        float sendTimer;
        float roomTimer;

        bool autoDrive;
        float autoReverse;
        float autoStuck;
        float autoParkTimer;
        bool autoPark;

        double raceStartTime;               // Server: race-clock reading at the green lights.

        int masterPort;
        bool privateRoom;
        bool closing;

        float registerTimer;
        float emptyFor;
        UdpClient registrar;

        /// <summary>
        /// Any change to the seed, the dirt level, the module mask or the plan gives a new key and
        /// so a new generation. For example, seed 42, dirt 1, mask 255 and plan [3,0,5] give
        /// "42:1:255:3,0,5".
        /// </summary>
        string CurrentCourseKey(int seed) =>
            seed + ":" + Settings.DirtLevel + ":" + Settings.Modules + ":" +
            string.Join(",", ModulePlan);

        void EnsureCourseGenerated()
        {
            // A seed of zero or below, or missing settings, means there is no course to build yet.
            if (CourseSeed <= 0 || Settings == null) return;
            string key = CurrentCourseKey(CourseSeed);
            // Nothing to do if the result for this key is already cached, or a task for this same
            // key is already running.
            if (generatedKey == key || (generationKey == key && courseGeneration != null)) return;
            if (courseGeneration != null)
            {
                // A task for an older key is still working. Rather than start a second one beside
                // it, the call waits until it completes, then drops its result and starts over for
                // the new key.
                if (!courseGeneration.IsCompleted) return;
                courseGeneration = null;
                generationKey = null;
            }

            // The plan and the settings are copied into locals so the worker reads a snapshot.
            // Fields the main thread changes later can't alter a build that is already running.
            List<int> plan = new List<int>(ModulePlan);
            int seed = CourseSeed, settingsDirt = Settings.DirtLevel, modules = Settings.Modules;
            bool log = DedicatedServer;
            generationKey = key;
            // The lambda runs on a thread-pool thread and reads only the captured locals.
            courseGeneration = Task.Run(() =>
            {
                Stopwatch t = Stopwatch.StartNew();
                CourseData course = CourseGenerator.Generate(seed, settingsDirt, modules, plan);
                if (log) Debug.Log("[perf] course generated in " + t.ElapsedMilliseconds + " ms (worker thread; " +
                                   plan.Count + " planned, " + course.Modules.Count + " placed)");
                return course;
            });
        }

        /// <summary>
        /// Polled until it returns true. Each call also starts generation if needed, so a caller
        /// only has to keep asking.
        /// </summary>
        bool TryGetGeneratedCourse(out CourseData data)
        {
            EnsureCourseGenerated();
            string key = CurrentCourseKey(CourseSeed);
            if (generatedKey == key && generatedCourse != null) { data = generatedCourse; return true; }
            if (generationKey == key && courseGeneration != null && courseGeneration.IsCompleted)
            {
                // A failed build is logged and cleared. With both task fields null, the next call
                // starts a fresh attempt for the same key.
                if (courseGeneration.IsFaulted)
                {
                    Debug.LogException(courseGeneration.Exception.GetBaseException());
                    courseGeneration = null;
                    generationKey = null;
                    data = null;
                    return false;
                }
                if (!courseGeneration.IsCanceled)
                {
                    // Result is read only after IsCompleted is true, so this line never blocks the
                    // main thread.
                    generatedCourse = courseGeneration.Result;
                    generatedKey = key;
                    courseGeneration = null;
                    generationKey = null;
                    data = generatedCourse;
                    return true;
                }
            }
            data = null;
            return false;
        }

        void SetCourseLoading(bool show)
        {
            waitingForRaceCourse = show;
            // The message is shown only in the flat-screen client. XR and the dedicated server get
            // no loading text.
            if (show && !xr && !DedicatedServer)
            {
                loadingText = "Preparing the course…";
                loadingSub = "Building the road, mountains and tunnels";
            }
            else if (!show && loadingText == "Preparing the course…")
            {
                loadingText = null;
                loadingSub = null;
            }
        }

        void QueueRaceBuild(Action build)
        {
            // A build that is already pending wins; this call's build action is discarded.
            if (raceBuildQueued) return;
            raceBuildQueued = true;
            SetCourseLoading(true);
            StartCoroutine(RaceBuildAfterScreen(build));
        }

        IEnumerator RaceBuildAfterScreen(Action build)
        {
            // The coroutine resumes on the next frame, which gives Unity a chance to draw the
            // loading text before the build stalls it.
            yield return null;              // Let Unity draw this loading text…
            yield return null;              // …with a full frame to spare before building.
            loadingPass = true;
            // The finally block resets both flags even when build throws. Without it,
            // raceBuildQueued would stay true and block every later race build.
            try { build(); }
            finally { loadingPass = false; raceBuildQueued = false; }
        }

        // ---- Menu ----

        void Ask(string request, int timeoutMs, int attempts, string what,
                 Action<string> done)
        {
            // Only one request at a time. A second call made while one is pending is ignored
            // without any notice.
            if (pendingAsk != null) return;
            string master; int port;
            MasterClient.Split(joinAddress, out master, out port);
            // An address with no host part stops here with a hint in the menu, and nothing is
            // sent.
            if (master.Length == 0) { menuNotice = "Type the server's address."; return; }
            askHost = master;
            askWhat = what;
            pendingAsk = MasterClient.Ask(master, port, request, timeoutMs, attempts);
            // The callback first clears askWhat, so the menu's status line drops the "working"
            // text before done runs.
            askDone = (string answer) => { askWhat = ""; done(answer); };
        }

        /// <summary>
        /// Takes the message from an "ERR|message" reply. For example, "ERR|Room is full" gives
        /// "Room is full", while "ERR" alone or "OK|…" gives the fallback.
        /// </summary>
        static string ErrorText(string answer, string fallback)
        {
            string[] parts = answer.Split('|');
            if (parts.Length <= 1 || parts[0] != "ERR") return fallback;
            return parts[1];
        }

        void RememberMenu()
        {
            // Saves the address trimmed and the name cleaned, so the next launch starts with the
            // same values.
            PlayerPrefs.SetString("BlockRacers.JoinAddress", joinAddress.Trim());
            PlayerPrefs.SetString("BlockRacers.PlayerName", NetProtocol.Clean(playerName));
        }

        void CreateOnlineRoom()
        {
            RememberMenu();
            Settings.Save();
            RoomSettings s = Settings;
            // The fields go in a fixed order separated by pipes, with a literal 0 between the laps
            // and the module mask. The call waits up to 40 s and makes a single attempt.
            Ask("CREATE|" + NetProtocol.Clean(playerName) + "|" + s.Bots + "|" + s.DirtLevel + "|" +
                s.PowerCores + "|" + s.BuildMinutes + "|" + s.Laps + "|0|" + s.Modules + "|" + s.ModuleCount,
                40000, 1, "Making a room…", JoinFromAnswer);
        }

        void JoinWithCode()
        {
            RememberMenu();
            // Codes are matched in capitals, the same form CodeLetters produces.
            Ask("FIND|" + joinCode.Trim().ToUpperInvariant(), 1500, 3,
                "Looking for the room…", JoinFromAnswer);
        }

        /// <summary>
        /// Fills in the listing's code, then takes the same FIND path as a typed code.
        /// </summary>
        void JoinListed(RoomListing room)
        {
            joinCode = room.Code;
            JoinWithCode();
        }

        void JoinFromAnswer(string answer)
        {
            string[] parts = answer.Split('|');
            // The third field is the room's port, and the host is the one the question was sent
            // to. For example, "OK|ABCD|7781" asked of "host.example" joins "host.example:7781".
            if (parts.Length >= 3 && parts[0] == "OK")
                JoinRoom(askHost + ":" + parts[2], NetProtocol.Clean(playerName));
            else menuNotice = ErrorText(answer, "The server gave an answer this game doesn't understand.");
        }

        void RefreshRooms()
        {
            // Schedules the next automatic refresh 3 s from now, whether or not this request
            // succeeds.
            nextRefresh = Time.time + 3f;
            // An empty status string keeps the list page from showing "working" text while it
            // refreshes.
            Ask("LIST", 1500, 2, "", answer =>
            {
                string[] lines = answer.Split('\n');
                // A reply is only read as a list when its first line is exactly "LIST". Anything
                // else becomes a notice, and the current listings are left alone.
                if (lines[0] != "LIST")
                {
                    menuNotice = ErrorText(answer, "Couldn't read the room list.");
                    return;
                }
                listings.Clear();
                for (int i = 1; i < lines.Length; i++)
                {
                    // Each later line is parsed on its own. Lines that Parse rejects are skipped,
                    // so one bad row doesn't lose the rest.
                    RoomListing room = RoomListing.Parse(lines[i]);
                    if (room != null) listings.Add(room);
                }
                listed = true;
                menuNotice = "";
            });
        }

        MenuPage menuPage;

        string joinAddress;
        string playerName;
        bool listed;
        float nextRefresh;
        Task<string> pendingAsk;
        Action<string> askDone;
        string askHost;
        bool showModules;
        Vector2 moduleScroll;
        Vector2 planScroll;

        void MenuGui()
        {
            // The saved address and name are loaded on the first draw only; a null joinAddress
            // marks that first draw.
            if (joinAddress == null)
            {
                joinAddress = PlayerPrefs.GetString("BlockRacers.JoinAddress", "racing-server.example");
                playerName = PlayerPrefs.GetString("BlockRacers.PlayerName", "Player");
            }

            Matrix4x4 saved = GUI.matrix;
            bool wide = touchUi;
            float col = 480f, width = wide ? 2f * col : col, h = wide ? 460 : 700;
            Rect box;
            if (wide)
            {
                // Sized to the window, centred and kept inside the safe area.
                Rect safe = Screen.safeArea;
                // GUI coordinates count y from the top while safeArea counts from the bottom. This
                // converts the safe area's top edge into a GUI-space offset.
                float bottom = Screen.height - safe.yMax;
                float margin = 16f;
                // Fits the 960×460 two-column layout inside the safe area with 16 px margins. For
                // a 1920×1080 full safe area, scale is min(1888/960, 1048/460) ≈ 1.97, which
                // leaves about 16 px at each side.
                float scale = Mathf.Min((safe.width - 2f * margin) / width,
                                        (safe.height - 2f * margin) / h);
                GUI.matrix = Matrix4x4.TRS(new Vector3(safe.x + (safe.width - width * scale) / 2f,
                                                       bottom + (safe.height - h * scale) / 2f, 0f),
                                           Quaternion.identity, new Vector3(scale, scale, 1f));
                box = new Rect(0f, 0f, width, h);
            }
            else box = new Rect(Screen.width / 2f - width / 2f, Screen.height / 2f - h / 2f, width, h);
            MenuContents(box, wide, col);
            // Restores the matrix so GUI drawn after the menu is not scaled or offset.
            GUI.matrix = saved;
        }

        void MenuContents(Rect area, bool wide, float col)
        {
            RoomSettings s = Settings;
            float w = area.width, height = area.height;
            GUI.Box(area, GUIContent.none);
            // The browse page uses the full box width. Every other page stays within one column.
            GUILayout.BeginArea(new Rect(area.x + 24, area.y + 14,
                                         (menuPage == MenuPage.Browse ? w : col) - 48, height - 28));
            var title = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold,
                                                       alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = Color.white;
            GUILayout.Label("Block Racers", title, GUILayout.Height(46));
            var version = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            version.normal.textColor = new Color(1, 1, 1, 0.55f);
            GUILayout.Label("Version 12.2", version, GUILayout.Height(18));

            var label = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true };
            label.normal.textColor = Color.white;
            var hint = new GUIStyle(label) { fontSize = 13, wordWrap = true };
            hint.normal.textColor = new Color(1, 1, 1, 0.7f);
            var button = new GUIStyle(GUI.skin.button) { fontSize = 18, fontStyle = FontStyle.Bold };
            var field = new GUIStyle(GUI.skin.textField) { fontSize = 16 };

            // busy covers both a connection in progress and an unanswered master-server request.
            bool busy = Net == Mode.Client || pendingAsk != null;
            // With the module list open in the wide layout, the list covers the left column, so
            // that column's controls are disabled.
            bool editModules = wide && showModules && menuPage == MenuPage.Main;
            bool idle = !busy && !editModules;   // Greyed out while it works.

            GUI.enabled = idle;
            GUILayout.Label("<b>Play online</b>", new GUIStyle(label) { fontSize = 18 });
            GUILayout.BeginHorizontal();
            GUILayout.Label("Your name", label, GUILayout.Width(110), GUILayout.Height(28));
            playerName = GUILayout.TextField(playerName, 16, field,
                                             GUILayout.Height(26));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Server", label, GUILayout.Width(110), GUILayout.Height(28));
            joinAddress = GUILayout.TextField(joinAddress, 64, field, GUILayout.Height(26));
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            // The browse page replaces the rest of the menu. It closes the layout area itself and
            // returns early.
            if (menuPage == MenuPage.Browse)
            {
                BrowseGui(label, hint, button, busy);
                GUI.enabled = true;
                GUILayout.EndArea();
                return;
            }

            if (GUILayout.Button("Browse rooms", button, GUILayout.Height(40)))
            {
                RememberMenu();
                menuPage = MenuPage.Browse;
                listed = false;
                listings.Clear();
                // Clearing nextRefresh to zero marks a refresh as already due on the browse page.
                nextRefresh = 0f;
                menuNotice = "";
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Room code", label, GUILayout.Width(110), GUILayout.Height(28));
            // The field takes up to 4 characters, and CodeLetters strips anything that isn't a
            // letter.
            joinCode = CodeLetters(GUILayout.TextField(joinCode, 4, field,
                                                     GUILayout.Height(26), GUILayout.Width(80)));
            // Join with code is only enabled for a full four-letter code.
            GUI.enabled = idle && joinCode.Length == 4;
            if (GUILayout.Button("Join with code", GUILayout.Height(26))) Later(JoinWithCode);
            GUI.enabled = idle;
            GUILayout.EndHorizontal();
            if (busy) GUILayout.Label(Net == Mode.Client ? "Connecting…" : askWhat, hint);
            else if (!string.IsNullOrEmpty(menuNotice))
                GUILayout.Label("<color=#ff8a80>" + menuNotice + "</color>", hint);

            if (wide)
            {
                GUILayout.FlexibleSpace();
                TestServerButton();
                GUILayout.EndArea();
                GUILayout.BeginArea(new Rect(area.x + col + 24, area.y + 14, col - 48, height - 28));
                // The right column is greyed out only while busy. An open module list in the left
                // column doesn't disable it.
                GUI.enabled = !busy;
            }
            else GUILayout.Space(10);

            GUILayout.Label("<b>New room</b>   (you decide these; as host you can change them in the lobby)",
                            new GUIStyle(label) { fontSize = 16, wordWrap = true });
            GUILayout.Space(2);
            // Each stepper returns the new value, which is written straight into Settings.
            s.Bots = Stepper("Bots", s.Bots, 0, 7,
                             s.Bots == 0 ? "none (race alone)" : s.Bots.ToString(), label);
            s.DirtLevel = Stepper("Dirt sections", s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1,
                                  CourseGenerator.DirtLevels[s.DirtLevel], label);
            s.PowerCores = Stepper("Power core limit", s.PowerCores, 1, 8,
                                   s.PowerCores.ToString(), label);
            s.BuildMinutes = Stepper("Build time", s.BuildMinutes, 1, 10,
                                     s.BuildMinutes + " min", label);
            s.Laps = Stepper("Laps", s.Laps, 1, 5,
                             s.Laps.ToString(), label);
            s.ModuleCount = Stepper("Modules in the course", s.ModuleCount,
                                    RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount,
                                    s.ModuleCount.ToString(), label);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Course sections", label, GUILayout.Width(150), GUILayout.Height(28));
            GUILayout.Label(CourseModules.CountIn(s.Modules) + " of " + CourseModules.All.Length,
                            label, GUILayout.Height(28));
            if (GUILayout.Button(showModules ? "Done" : "Choose", GUILayout.Width(90), GUILayout.Height(26)))
                showModules = !showModules;
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            if (GUILayout.Button("Create online room", button, GUILayout.Height(40))) Later(CreateOnlineRoom);
            if (GUILayout.Button("Play offline (practice with bots)", GUILayout.Height(30))) Later(CreateRoom);

            GUILayout.Label("The server sends a room code to share with friends. Rooms close when everyone has left.", hint);
            if (!wide)
            {
                GUILayout.FlexibleSpace();
                TestServerButton();
            }

            GUI.enabled = true;
            GUILayout.EndArea();

            // In the wide layout the list is drawn over the left column. In the narrow layout it
            // sits to the right of the menu box.
            if (showModules)
            {
                var mbox = new GUIStyle(GUI.skin.box)
                { richText = true, alignment = TextAnchor.UpperLeft, fontSize = 14,
                  padding = new RectOffset(8, 8, 6, 6) };
                mbox.normal.textColor = Color.white;
                GUI.enabled = !busy;
                // Side by side with the controls rather than floating over
                // them, so both are clickable.
                if (wide)
                {
                    Rect list = new Rect(area.x + 4, area.y + 4, col - 8, height - 8);
                    GUI.Box(list, GUIContent.none);              // Opaque, so the skybox doesn't show through.
                    GUI.Box(list, GUIContent.none);
                    s.Modules = ModulesPanel(area.x + (col - 240) / 2, area.y + 30, mbox, true);
                }
                else s.Modules = ModulesPanel(area.xMax + 10, area.y, mbox, true);
                GUI.enabled = true;
            }
        }

        void TestServerButton()
        {
            // Always offers the fixed port 7777.
            if (GUILayout.Button("Run a test server here (port " + 7777 + ")",
                                 GUILayout.Height(24)))
                Later(() => StartServerRoom(7777));
        }

        // Only letters, and always capitals, so a code can be read out or spoken.
        static string CodeLetters(string typed)
        {
            // Keeps only A–Z after uppercasing. For example, "ab-1c" becomes "ABC".
            var sb = new System.Text.StringBuilder();
            string upper = typed.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
                if (upper[i] >= 'A' && upper[i] <= 'Z') sb.Append(upper[i]);
            return sb.ToString();
        }
        void BrowseGui(GUIStyle label, GUIStyle hint, GUIStyle button, bool busy)
        {
            GUILayout.Space(4);
            GUILayout.Label("<b>Rooms</b>", new GUIStyle(label) { fontSize = 18 });

            // Status lines follow a fixed order: error notice first, then connecting, then waiting
            // for the first list, then an empty list.
            if (!string.IsNullOrEmpty(menuNotice))
                GUILayout.Label("<color=#ff8a80>" + menuNotice + "</color>", hint);
            else if (busy && Net == Mode.Client) GUILayout.Label("Connecting…", hint);
            else if (!listed) GUILayout.Label("Looking for rooms…", hint);
            else if (listings.Count == 0) GUILayout.Label("No rooms open right now. Go back and create one.", hint);

            var roomLabel = new GUIStyle(label) { fontSize = 15 };
            foreach (RoomListing room in listings)
            {
                string text = "<b>" + room.Code + "</b>   " + room.Host + "'s room   " +
                    room.Humans + "/8 players" +
                    (room.Bots > 0 ? " + " + room.Bots + " bots" : "") +
                    "\n<size=12><color=#ffffffb0>" + room.PhaseName + "   " + room.Laps + " laps   " +
                    CourseGenerator.DirtLevels[Mathf.Clamp(room.Dirt, 0, CourseGenerator.DirtLevels.Length - 1)] +
                    " dirt   " + room.Build + " min build   " + room.Cores +
                    " power cores</color></size>";
                GUILayout.BeginHorizontal();
                GUILayout.Label(text, roomLabel, GUILayout.Height(40));
                // A room is treated as full at 8 human players, and its button turns into a
                // disabled "Full".
                GUI.enabled = !busy && room.Humans < 8;
                if (GUILayout.Button(room.Humans < 8 ? "Join" : "Full",
                                     GUILayout.Width(70), GUILayout.Height(36)))
                    Later(() => JoinListed(room));
                GUI.enabled = !busy;
                GUILayout.EndHorizontal();
            }

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // Back works while a list request is pending, as on the VR page: a server that never
            // answers keeps one pending nearly all the time.
            GUI.enabled = true;
            if (GUILayout.Button("Back", GUILayout.Height(30)))
            {
                menuPage = MenuPage.Main;
                menuNotice = "";
            }
            GUI.enabled = !busy;
            // Setting nextRefresh to zero makes a refresh due now instead of waiting out the 3 s
            // timer.
            if (GUILayout.Button("Refresh", GUILayout.Height(30))) nextRefresh = 0f;
            GUILayout.EndHorizontal();
        }

        // ---- Lobby ----

        bool CanEditSettings => Net == Mode.Offline || IsHost;

        // ---- VR menu (worldspace) ----

        VrPage vrPage;
        VrKey vrKey;
        VrTab vrTab;                        // Which tab of the settings room is showing.
        VrMenu vrMenu;
        VrMenu vrWall;
        VrMenu vrPalette;
        VrMenu vrTools;
        VrCockpit vrCockpit;
        Transform vrLeft, vrRight;
        Transform vrWallGarage;

        const int VrKeyColumns = 8;         // A QWERTY keyboard is ten wide; this isn't.
        const int VrBrowseRows = 5;         // Rooms shown on one page.

        /// <summary>
        /// Returns the height it drew so the caller can place what comes below it. Players who
        /// can't edit see a 200 px read-only summary. Editors get steppers inside a 252 px box.
        /// </summary>
        float RoomSettingsPanel(float x, float y, GUIStyle box)
        {
            RoomSettings s = Settings;
            int modules = CourseModules.CountIn(s.Modules);
            string modulesLine = modules + " of " + CourseModules.All.Length;

            if (!CanEditSettings)
            {
                // Settings may have come from the host, so the index is clamped before lookup.
                string dirt = CourseGenerator.DirtLevels[Mathf.Clamp(s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1)];
                float summaryHeight = 200;
                GUI.Box(new Rect(x, y, 240, summaryHeight), "<b>Room settings</b> (host decides)\nBots " + s.Bots +
                        "\nDirt sections " + dirt + "\nPower core limit " + s.PowerCores +
                        "\nBuild time " + s.BuildMinutes + " min\nLaps " + s.Laps +
                        "\nModules in the course " + s.ModuleCount + "\nCourse sections " + modulesLine, box);
                if (GUI.Button(new Rect(x + 140, y + summaryHeight - 26, 92, 20), showModules ? "Hide list" : "Show list"))
                    showModules = !showModules;
                if (showModules) ModulesPanel(x - 250, y, box, false);
                return summaryHeight;
            }

            float height = 252;
            GUI.Box(new Rect(x, y, 240, height), "<b>Room settings</b>" + (Net == Mode.Offline ? "" : " (you're the host)"), box);
            GUILayout.BeginArea(new Rect(x + 8, y + 34, 224, height - 42));
            var smallLabel = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true };
            smallLabel.normal.textColor = Color.white;

            // Two copies are made. The steppers read the current Settings and write into now, and
            // before is only used for the comparison below.
            RoomSettings before = s.Copy();
            RoomSettings now = s.Copy();
            // Values can only change between races, but the module list button stays usable.
            GUI.enabled = BetweenRaces;
            now.Bots      = SmallStepper("Bots", s.Bots, 0, 7, s.Bots.ToString(), smallLabel);
            now.DirtLevel = SmallStepper("Dirt", s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1,
                                         CourseGenerator.DirtLevels[s.DirtLevel], smallLabel);
            now.PowerCores = SmallStepper("Power cores", s.PowerCores, 1,
                                          8, s.PowerCores.ToString(), smallLabel);
            now.BuildMinutes = SmallStepper("Build time", s.BuildMinutes, 1,
                                            10, s.BuildMinutes + " min", smallLabel);
            now.Laps      = SmallStepper("Laps", s.Laps, 1, 5,
                                         s.Laps.ToString(), smallLabel);
            now.ModuleCount = SmallStepper("Modules", s.ModuleCount,
                                           RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount,
                                           s.ModuleCount.ToString(), smallLabel);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Sections", smallLabel, GUILayout.Width(84), GUILayout.Height(24));
            GUILayout.Label(modulesLine, new GUIStyle(smallLabel) { alignment = TextAnchor.MiddleCenter },
                            GUILayout.Width(62), GUILayout.Height(24));
            GUI.enabled = true;
            if (GUILayout.Button(showModules ? "Done" : "Choose", GUILayout.Width(62), GUILayout.Height(22)))
                showModules = !showModules;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // The module list can only be edited between races. At other times it is shown
            // read-only.
            if (showModules) now.Modules = ModulesPanel(x - 250, y, box, BetweenRaces);

            // Passes settings on only when a field actually changed. Without this check, the panel
            // would send settings on every GUI event.
            if (now.Bots != before.Bots || now.DirtLevel != before.DirtLevel ||
                now.PowerCores != before.PowerCores || now.BuildMinutes != before.BuildMinutes ||
                now.Laps != before.Laps || now.Modules != before.Modules || now.ModuleCount != before.ModuleCount)
                UseSettings(now);
            return height;
        }

        void UseSettings(RoomSettings next)
        {
            // Offline there is no host, so the change is applied through ChangeSettings and not
            // sent anywhere.
            if (Net == Mode.Offline) { ChangeSettings(next); return; }
            Settings = next;
            ApplySettings();        // Show it now; the real change comes back from the host.
            SendSettings();
        }

        /// <summary>
        /// Changes a copy, so Settings isn't altered in place before UseSettings decides how to
        /// apply it.
        /// </summary>
        void SetSettings(Action<RoomSettings> change)
        {
            var next = Settings.Copy();
            change(next);
            UseSettings(next);
        }

        /// <summary>
        /// The mask keeps bit i for CourseModules.All[i]. The method returns the edited mask and
        /// leaves storing it to the caller. At most 14 rows are visible at 22 px each, so the box
        /// is at most 64 + 14 × 22 = 372 px tall.
        /// </summary>
        int ModulesPanel(float x, float y, GUIStyle box, bool edit)
        {
            int selected = Settings.Modules;
            int count = CourseModules.All.Length;
            float shown = Mathf.Min(count, 14);             // The rest scroll into view.
            float height = 64 + shown * 22;
            GUI.Box(new Rect(x, y, 240, height), "<b>Course sections</b>\n<size=11>Each race picks a few of these</size>", box);
            var toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 13, richText = true };
            toggle.normal.textColor = toggle.onNormal.textColor =
                toggle.hover.textColor = toggle.onHover.textColor = Color.white;
            moduleScroll = GUI.BeginScrollView(new Rect(x + 6, y + 50, 232, height - 56), moduleScroll,
                                               new Rect(0, 0, 210, count * 22));
            bool wasEnabled = GUI.enabled;
            // Toggles are disabled when edit is false or the surrounding GUI is already disabled.
            GUI.enabled = wasEnabled && edit;
            for (int i = 0; i < count; i++)
            {
                bool on = (selected & (1 << i)) != 0;
                CourseModule m = CourseModules.All[i];
                bool next = GUI.Toggle(new Rect(4, i * 22, 200, 20), on,
                                       " " + m.Name + (m.IsArea ? "  <size=11>(open area)</size>" : ""), toggle);
                if (next != on)
                {
                    int trial = next ? selected | (1 << i) : selected & ~(1 << i);
                    // Unticking the last enabled module is refused. For example, a mask of 0b0100
                    // with bit 2 unticked gives 0, so the mask stays 0b0100.
                    if ((trial & CourseModules.AllMask) != 0) selected = trial;   // Keep at least one on.
                }
            }
            // Restores the caller's enabled state, so the setting above doesn't leak into later
            // controls.
            GUI.enabled = wasEnabled;
            GUI.EndScrollView();
            // All switches on every module, and only while editing.
            if (edit && GUI.Button(new Rect(x + 176, y + 6, 56, 20), "All")) selected = CourseModules.AllMask;
            return selected;
        }
    }
}
