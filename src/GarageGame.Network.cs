/*
 * Runs the networked side of the garage game: command-line startup, a dedicated or created room
 * server, and the client's per-frame loop. On the server, EnsureNetwork and StartServerRoom build
 * and start a NetworkManager. ApproveConnection screens each join by its payload and stashes the
 * name, colour and device, which ServerClientConnected then uses to seat the player in a free
 * garage or one taken from a robot. A client times the race countdown against server time through
 * Now, sends its pose twenty times a second, and uploads its design when the builder revision
 * changes. Connection tables such as pendingNames, joinOrder and the colour-ask maps are shared by
 * the approval, connect and disconnect callbacks, and StopNetwork clears them when it destroys the
 * network object.
 */
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace BlockRacers
{
    public partial class GarageGame : MonoBehaviour
    {
        /// <summary>
        /// Starts a race on the client in passes. If the course for the seed isn't generated yet,
        /// it only shows loading. Otherwise it queues itself through QueueRaceBuild, and it does
        /// the real work only when it is called while loadingPass is true: clearing lobby cars,
        /// building the course, and seating the local player or making them a spectator.
        /// </summary>
        void ClientStartRace(int seed, double raceStart)
        {
            // A repeat start while a build is already queued is dropped, so the course isn't
            // queued twice; the queued call itself gets through because loadingPass is true then.
            if (raceBuildQueued && !loadingPass)
                return;
            CourseSeed = seed;
            // While generation for this seed is unfinished, this call turns on the loading display
            // and sets up nothing else for the race.
            if (!TryGetGeneratedCourse(out var data))
            {
                SetCourseLoading(true);
                return;
            }
            if (!loadingPass)
            {
                QueueRaceBuild(() => ClientStartRace(seed, raceStart));
                return;
            }

            // Lobby cars are removed and garage doors snapped shut before the course is built, so
            // the race starts from a cleared lobby.
            foreach (var s in slots) RemoveCar(s);
            Builder.SetActive(false);
            foreach (var s in slots) { s.Garage.Open = false; s.Garage.Snap(false); }
            State = Phase.Race;
            Course.Build(data, seed);
            SetCourseLoading(false);
            Course.SetVisible(true);
            VehicleBody.SetCarCollisions(true);

            // clientRaceStart is a time on the Now clock, which UpdateClient compares against
            // every frame; resetting clientRaceBegun lets that loop release the car exactly once
            // for this race.
            clientRaceStart = raceStart;
            clientRaceBegun = false;

            // Only a player still racing with a grid index below 8 gets a car. For example, grid
            // index 8, or a player whose Result isn't racing, ends up spectating and following the
            // leader.
            if (local.Result.Racing && local.GridIndex < 8)
            {
                // Falls back to the builder's current design when the slot holds no stored design.
                var design = local.Design ?? Builder.Design;
                SpawnCar(local, design, Course.transform.position, Quaternion.identity);
                local.Run = new CourseRun(Course, local.Car, local.GridIndex) { Laps = Laps };
                // The car stays locked until UpdateClient sees the countdown reach zero.
                local.Car.Locked = true;
                TakeSeat(local.Car);
            }
            else
            {
                Say("You're watching this race");
                FollowLeader();
            }
        }

        /// <summary>
        /// Drives the client each frame. If the welcome never arrived, it returns to the menu.
        /// Otherwise it runs the work for the current phase: design uploads in the lobby, the
        /// countdown and run in a race, and the run update in results. It then auto-drives, logs,
        /// and sends the car's pose to the host. The dt value counts down TimeLeft, designTimer,
        /// clientEndsIn and sendTimer.
        /// </summary>
        void UpdateClient(float dt)
        {
            if (!welcomed)
            {
                // Kicked / dropped; give up gracefully to the menu.
                State = Phase.Menu;
                return;
            }
            // TimeLeft counts down in every phase, not just the lobby.
            TimeLeft -= dt;
            double now = Now;
            switch (State)
            {
                case Phase.Lobby:
                    EnsureCourseGenerated();
                    if (toggle.WasPressedThisFrame()) ToggleBuildDrive();
                    designTimer -= dt;
                    // A design goes out at most once per designTimer period, which SendMyDesign
                    // resets to one second, and only when the builder revision differs from the
                    // last one sent. For example, three edits within one second lead to a single
                    // upload once the timer runs out.
                    if (designTimer <= 0 && sentRevision != Builder.Revision) SendMyDesign();
                    break;
                case Phase.Race:
                    // countdown and raceClock mirror each other: with a race start of 100.0 and
                    // now at 97.5, countdown is 2.5 and raceClock is -2.5.
                    countdown = (float)(clientRaceStart - now);
                    raceClock = (float)(now - clientRaceStart);
                    // The flag makes Begin and the unlock happen on the first frame the countdown
                    // reaches zero, and never again for this race.
                    if (!clientRaceBegun && countdown <= 0)
                    {
                        clientRaceBegun = true;
                        if (local.Run != null) { local.Run.Begin(); local.Car.Locked = false; }
                    }
                    local.Run?.Update(dt);
                    // Without a local car, as when spectating, the camera is pointed at the leader
                    // every frame.
                    if (!local.Car) FollowLeader();
                    break;
                case Phase.Results:
                    local.Run?.Update(dt);
                    break;
            }
            // A negative clientEndsIn means no end timer is running. It is only decremented while
            // zero or above, so it stops just below zero after running out.
            if (clientEndsIn >= 0) clientEndsIn -= dt;

            AutoDrive();
            LogNetState(dt);

            // Tell the host where we are.
            sendTimer -= dt;
            // Poses are sent only for a real local car, not a proxy, and at most every 0.05 s.
            // Unreliable delivery is used because each pose is superseded by the next one.
            if (sendTimer <= 0 && local.Car && !local.Proxy)
            {
                sendTimer = 0.05f;   // 20/s
                // The writer is disposed in finally, so its native buffer is released even if
                // writing or sending throws.
                var w = NetProtocol.Writer(64);
                try
                {
                    // The pose is stamped with Now, which is server time while connected.
                    CarState.Of(local.Car, local.Index, 0, now).Write(ref w);
                    Send("br.mycar", NetworkManager.ServerClientId, w, NetworkDelivery.Unreliable);
                    posesSent++;
                }
                finally { w.Dispose(); }
            }
        }

        /// <summary>
        /// Packs the builder's design and sends it reliably to the server. It also resets
        /// designTimer to one second and records the revision, so UpdateClient won't resend until
        /// the design changes again and the timer has expired.
        /// </summary>
        void SendMyDesign()
        {
            designTimer = 1f;
            sentRevision = Builder.Revision;
            var bytes = NetProtocol.Pack(Builder.Design);
            // The capacity is the packed length plus 16 bytes of headroom, because WriteValueSafe
            // writes the array together with its length.
            var w = NetProtocol.Writer(bytes.Length + 16);
            try
            {
                w.WriteValueSafe(bytes);
                // Fragmented, sequenced reliable delivery lets a design larger than one packet
                // arrive whole and in order.
                Send("br.mydesign", NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
        }

        /// <summary>
        /// Tells the server whether the local player is test-driving. The message is a bool,
        /// followed by the packed design only when the bool is true, which is the order
        /// OnTestingMessage reads it back.
        /// </summary>
        void ClientSendTesting(bool on)
        {
            var bytes = on ? NetProtocol.Pack(Builder.Design) : null;
            var w = NetProtocol.Writer(on ? bytes.Length + 16 : 16);
            try
            {
                w.WriteValueSafe(on);
                if (on) w.WriteValueSafe(bytes);
                Send("br.testing", NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
            // The revision is recorded only when a design was actually sent, so turning testing
            // off doesn't mark the current design as delivered.
            if (on) sentRevision = Builder.Revision;
        }

        /// <summary>
        /// A dedicated server is requested explicitly with -server, or is any batch-mode run that
        /// isn't a test client. For example, a headless run with -connect joins as a client
        /// instead.
        /// </summary>
        public static bool DedicatedServer
            => HasArg("-server") || (Application.isBatchMode && !TestClient);

        public static bool TestClient
            => HasArg("-connect") || HasArg("-create") || HasArg("-joincode");

        /// <summary>
        /// Returns the value after the first exact match of name. The loop stops one before the
        /// end, so a flag given last has no value and yields the fallback.
        /// </summary>
        static string StringArg(string name, string fallback)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return fallback;
        }

        /// <summary>
        /// Sets up a test client from the command line. It reads the auto-drive flags, cleans the
        /// player name and saves it to PlayerPrefs, then chooses one of three paths: create a room
        /// (-create), join by code (-joincode), or join an address directly (-connect).
        /// </summary>
        void StartFromCommandLine()
        {
            Application.targetFrameRate = 60;
            autoDrive = HasArg("-autodrive");
            autoPark = HasArg("-park");

            string who = NetProtocol.Clean(StringArg("-name", "Tester"));
            PlayerPrefs.SetString("BlockRacers.PlayerName", who);
            playerName = who;
            if (HasArg("-create") || HasArg("-joincode"))
            {
                // With -create, the value after it is the address; with -joincode, the address
                // comes from -via. Both default to loopback.
                joinAddress = HasArg("-create") ? StringArg("-create", "127.0.0.1") : StringArg("-via", "127.0.0.1");
                if (HasArg("-create"))
                {
                    // The person who makes the room sets the rule; every other
                    // client learns the same numbers from the welcome message.
                    Settings.Bots = Mathf.Clamp(IntArg("-bots", Settings.Bots), 0, 7);
                    // These use the same clamps the dedicated server applies: bots 0–7, laps 1–5,
                    // build minutes 1–10.
                    Settings.Laps = Mathf.Clamp(IntArg("-laps", Settings.Laps), 1, 5);
                    Settings.BuildMinutes = Mathf.Clamp(IntArg("-build", Settings.BuildMinutes), 1, 10);
                    CreateOnlineRoom();
                }
                else { joinCode = StringArg("-joincode", ""); JoinWithCode(); }
            }
            else
                JoinRoom(StringArg("-connect", "127.0.0.1"), who);
        }

        // -autodrive: drives off the lot and keeps driving,
        // so a build can be checked over the network without touching the car.
        void AutoDrive()
        {
            // In the lobby, it loads the starter design if the builder is empty and can't drive,
            // then starts testing. It then steers between two points to either side of the lobby,
            // leaving the garage first and backing out when stuck. During a race, it hands the car
            // to a course autopilot.
            if (!autoDrive || local == null) return;
            if (State == Phase.Lobby && !local.Car && !Builder.CanDrive && Builder.Design.blocks.Count == 0) Builder.UseDesign(VehicleDesign.Starter());
            if (State == Phase.Lobby && !local.Car && Builder.CanDrive) StartTesting(local);
            if (!local.Car) return;
            if (State == Phase.Lobby)
            {
                VehicleBody car = local.Car;
                car.UsePlayerInput(null);
                float dt = Time.deltaTime;
                // The target is 45 units to one side and 35 forward in lobby space. Because
                // autoSide flips sign whenever the car gets within 8 units of it, the car shuttles
                // between the two points.
                Vector3 target = Lobby.transform.TransformPoint(new Vector3(autoSide * 45, 0, 35));
                // With -park, once more than 6 s have passed, the car heads for its ready spot
                // instead. Within 2 units of the spot horizontally, it stops with the handbrake on
                // and leaves the rest of the steering code unrun.
                if (autoPark && autoParkTimer > 6)
                {
                    Vector3 spot = Lobby.ReadySpot(local.Index);
                    Vector3 relative = car.transform.InverseTransformPoint(spot);
                    if (new Vector2(relative.x, relative.z).magnitude < 2)
                    {
                        car.Pedal = 0;
                        car.SteerInput = 0;
                        car.Handbrake = true;
                        return;
                    }
                    target = spot;
                }
                Vector3 fromCenter = local.Garage.transform.InverseTransformPoint(car.transform.position);
                // While the car is still inside the garage box (under 13 forward and under 14 to
                // either side of its centre), it aims at the garage's outside point first.
                if (fromCenter.z < 13 && Mathf.Abs(fromCenter.x) < 14) target = local.Garage.Outside;
                autoParkTimer += dt;
                Vector3 relativeTarget = car.transform.InverseTransformPoint(target);
                // Steering is twice this angle, clamped to ±1. For example, 0.3 rad gives 0.6
                // steer, and any angle of 0.5 rad or more gives full lock.
                float turn = Mathf.Atan2(relativeTarget.x, relativeTarget.z);   // radians toward it
                if (new Vector2(relativeTarget.x, relativeTarget.z).magnitude < 8) autoSide = -autoSide;
                float speed = car.Body.linearVelocity.magnitude;
                // While reversing, the wheel is turned opposite to the target's side so the car
                // backs round toward it.
                if (autoReverse > 0) { autoReverse -= dt; car.Pedal = -1; car.SteerInput = -Mathf.Sign(turn); return; }
                car.SteerInput = Mathf.Clamp(turn * 2, -1, 1);
                // Throttle is 0.8 below speed 10 and zero above it, which holds the car near that
                // speed.
                car.Pedal = speed < 10 ? 0.8f : 0;
                // Stuck time grows only while speed is under 0.6 and resets otherwise. After more
                // than 2 s stuck, the car reverses for 1.5 s.
                autoStuck = speed < 0.6f ? autoStuck + dt : 0;
                if (autoStuck > 2) { autoReverse = 1.5f; autoStuck = 0; }
            }
            else if (local.Run != null)
            {
                // The component check keeps a single autopilot on the car, so it is attached once
                // per car and capped at speed 24.
                if (!local.Car.GetComponent<CourseAutopilot>())
                    CourseAutopilot.Attach(local.Car, Course, local.Run).MaxSpeed = 24;
            }
        }

        /// <summary>
        /// True when any command-line argument equals name exactly, wherever it appears.
        /// </summary>
        static bool HasArg(string name)
        {
            foreach (string arg in System.Environment.GetCommandLineArgs())
                if (arg == name) return true;
            return false;
        }

        /// <summary>
        /// Returns the first value after name that parses as an int. For example, "-laps x -laps 3"
        /// yields 3, and an unparsable or missing value yields the fallback.
        /// </summary>
        static int IntArg(string name, int fallback)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name && int.TryParse(args[i + 1], out int value)) return value;
            return fallback;
        }

        // Server time while connected, local time otherwise.
        static double Now
            => NetworkManager.Singleton && NetworkManager.Singleton.IsListening
                ? NetworkManager.Singleton.ServerTime.Time
                : Time.timeAsDouble;

        /// <summary>
        /// Creates the network manager once and reuses it afterwards. The holder stays inactive
        /// while the transport and manager are added and configured, so their Awake runs only when
        /// it is activated, after the configuration is set.
        /// </summary>
        NetworkManager EnsureNetwork()
        {
            if (network) return network;
            var holder = new GameObject("Network");
            holder.SetActive(false);
            transport = holder.AddComponent<UnityTransport>();
            // The payload limit is 131072 bytes (128 KiB), the queues are enlarged, and the
            // disconnect timeout is 120 s.
            transport.MaxPayloadSize = 131072;
            transport.MaxPacketQueueSize = 512;
            transport.MaxSendQueueSize = 524288;
            transport.DisconnectTimeoutMS = 120000;
            network = holder.AddComponent<NetworkManager>();
            // With approval on, StartServerRoom's ApproveConnection callback decides each join. No
            // player objects are created and there is no scene syncing.
            network.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                ConnectionApproval = true,
                EnableSceneManagement = false,
                TickRate = 30,
                ClientConnectionBufferTimeout = 10
            };
            holder.SetActive(true);
            return network;
        }

        /// <summary>
        /// Unhooks the server and client callbacks, then destroys the manager and its holder in
        /// separate try blocks, so a failure in one is logged and the other still runs. It then
        /// clears the per-connection tables.
        /// </summary>
        void StopNetwork(Mode was)
        {
            if (!network) return;
            network.OnClientConnectedCallback -= ServerClientConnected;
            network.OnClientDisconnectCallback -= ServerClientDisconnected;
            network.OnClientDisconnectCallback -= ClientDisconnected;
            var holder = network.gameObject;
            try { DestroyImmediate(network); }
            catch (System.Exception e) { Debug.LogWarning("Closing the connection: " + e.Message); }
            try { DestroyImmediate(holder); }
            catch (System.Exception e) { Debug.LogWarning("Removing the network object: " + e.Message); }
            network = null;
            transport = null;
            pendingNames.Clear();
            lastStates.Clear();
            joinOrder.Clear();
            // The room code and host slot are reset only when leaving as a client.
            if (was == Mode.Client)
            {
                roomCode = "";
                hostSlot = 255;
            }
            if (was == Mode.Server) Debug.Log("[server] stopped");
        }

        string NetStatus
        {
            get
            {
                // Returns empty when there is no listening network, so callers can show nothing.
                if (!network || !network.IsListening) return "";
                if (Net == Mode.Server)
                    return "Server on port " + transport.ConnectionData.Port + ", " + network.ConnectedClientsIds.Count + " connected";
                return "Online, ping " + transport.GetCurrentRtt(NetworkManager.ServerClientId) + " ms";
            }
        }

        /// <summary>
        /// Sends nothing unless a network manager exists and is listening, so callers don't need to
        /// check the connection first.
        /// </summary>
        static void Send(string name, ulong to, FastBufferWriter w, NetworkDelivery delivery)
        {
            var net = NetworkManager.Singleton;
            if (net && net.IsListening) net.CustomMessagingManager.SendNamedMessage(name, to, w, delivery);
        }

        void OnCarSpawned(PlayerSlot slot)
        {
            // On the server, a spawned car is passed to ServerCarSpawned. On a client, only the
            // local player's own car spawning in the lobby is reported, as testing with its
            // design.
            if (Net == Mode.Server) { ServerCarSpawned(slot); return; }
            if (Net == Mode.Client && slot.IsLocal && State == Phase.Lobby) ClientSendTesting(true);
        }

        void OnCarRemoved(PlayerSlot slot)
        {
            if (Net == Mode.Client && slot.IsLocal) ClientSendTesting(false);
        }

        // The longest-connected player still in the room hosts it.
        PlayerSlot HostSlotOf()
        {
            // joinOrder holds ids in connect order, and the first id that still has a slot hosts.
            // For example, with [5, 7, 9] where 5 has left, client 7 hosts.
            foreach (ulong id in joinOrder)
            {
                var s = SlotOfClient(id);
                if (s != null) return s;
            }
            return null;
        }

        int HumanCount()
        {
            int humans = 0;
            // Every slot without a bot counts as human, local or remote.
            foreach (var s in slots) if (s.Bot == null) humans++;
            return humans;
        }

        void StartDedicatedServer()
        {
            // -perf sets the monitor interval, defaulting to 30; zero or less turns the monitor
            // off.
            float perf = IntArg("-perf", 30);
            // With -masterserver, this process runs a master server on -port instead of a room,
            // and returns before any room setup.
            if (HasArg("-masterserver"))
            {
                Application.targetFrameRate = 30;
                gameObject.AddComponent<MasterServer>().Begin(IntArg("-port", 7777));
                if (perf > 0)
                {
                    var monitor = gameObject.AddComponent<ServerMonitor>();
                    monitor.Label = "master";
                    monitor.Interval = perf;
                    monitor.SlowFrame = 0.5f;
                }
                return;
            }
            // -code lets a master server name this room; -private leaves it out
            // of the public list (the player only has the code).
            roomCode = StringArg("-code", "");
            // The monitor label is the room code, or the port when no code was given; its Extra
            // text comes from PerfState.
            if (perf > 0)
            {
                var monitor = gameObject.AddComponent<ServerMonitor>();
                monitor.Label = "room " + (roomCode.Length > 0 ? roomCode : "port " + IntArg("-port", 7777));
                monitor.Interval = perf;
                monitor.Extra = PerfState;
            }
            masterPort = IntArg("-master", 0);
            privateRoom = HasArg("-private");
            Application.targetFrameRate = 60;
            // Bots default to 3 here, while the other settings default to their current values.
            Settings.Bots = Mathf.Clamp(IntArg("-bots", 3), 0, 7);
            Settings.DirtLevel = Mathf.Clamp(IntArg("-dirt", Settings.DirtLevel), 0, CourseGenerator.DirtLevels.Length - 1);
            Settings.PowerCores = Mathf.Clamp(IntArg("-cores", Settings.PowerCores), 1, 8);
            Settings.BuildMinutes = Mathf.Clamp(IntArg("-build", Settings.BuildMinutes), 1, 10);
            Settings.Laps = Mathf.Clamp(IntArg("-laps", Settings.Laps), 1, 5);
            Settings.Modules = RoomSettings.CleanModules(IntArg("-modules", CourseModules.AllMask));
            Settings.ModuleCount = Mathf.Clamp(IntArg("-sections", Settings.ModuleCount), RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount);
            // The port is clamped to 1–65535 before the ushort cast, so it can't wrap. For
            // example, 70000 becomes 65535.
            StartServerRoom((ushort)Mathf.Clamp(IntArg("-port", 7777), 1, 65535));
        }

        /// <summary>
        /// Builds the one-line status the room monitor prints: phase, human, bot and car counts,
        /// whether a course is generating, and client round-trip times joined with slashes.
        /// </summary>
        string PerfState()
        {
            int robots = 0, cars = 0;
            foreach (var s in slots) { if (s.Bot != null) robots++; if (s.Car) cars++; }
            string status = State + ", " + HumanCount() + " players + " + robots + " bots, " + cars + " cars";
            if (courseGeneration != null && !courseGeneration.IsCompleted) status += ", generating a course";
            if (network && network.IsListening && transport != null && network.ConnectedClientsIds.Count > 0)
            {
                var pings = new List<string>();
                foreach (ulong id in network.ConnectedClientsIds)
                    if (id != NetworkManager.ServerClientId) pings.Add(transport.GetCurrentRtt(id).ToString());
                if (pings.Count > 0) status += ", ping " + string.Join("/", pings) + " ms";
            }
            return status;
        }

        /// <summary>
        /// Starts hosting in this order: save settings, leave any current room, build the network,
        /// bind all interfaces on the port, hook approval and connect callbacks, then StartServer.
        /// On success, it registers the message handlers, clears the per-room tables, applies
        /// settings, seats bots, and enters the lobby.
        /// </summary>
        public void StartServerRoom(ushort port)
        {
            Settings.Save();
            LeaveRoom();
            var net = EnsureNetwork();
            transport.SetConnectionData("0.0.0.0", port, "0.0.0.0");
            net.ConnectionApprovalCallback = ApproveConnection;
            net.OnClientConnectedCallback += ServerClientConnected;
            net.OnClientDisconnectCallback += ServerClientDisconnected;
            // On failure, the connect callbacks are unhooked again, so a later attempt on the same
            // manager doesn't add them twice. The menu shows a notice.
            if (!net.StartServer())
            {
                Debug.LogError("[server] couldn't listen on port " + port);
                menuNotice = "Couldn't start a server on port " + port + " (is it in use?)";
                net.OnClientConnectedCallback -= ServerClientConnected;
                net.OnClientDisconnectCallback -= ServerClientDisconnected;
                return;
            }
            // Net becomes Server only after listening succeeds.
            Net = Mode.Server;
            var messages = net.CustomMessagingManager;
            messages.RegisterNamedMessageHandler("br.testing", OnTestingMessage);
            messages.RegisterNamedMessageHandler("br.vote", OnVoteMessage);
            messages.RegisterNamedMessageHandler("br.mydesign", OnMyDesignMessage);
            messages.RegisterNamedMessageHandler("br.mycar", OnMyCarMessage);
            messages.RegisterNamedMessageHandler("br.settings", OnSettingsMessage);
            messages.RegisterNamedMessageHandler("br.color", OnColorMessage);
            messages.RegisterNamedMessageHandler("br.colorreply", OnColorReplyMessage);
            messages.RegisterNamedMessageHandler("br.admin", OnAdminMessage);
            joinOrder.Clear();
            bannedDevices.Clear();
            deviceOf.Clear();
            colorAsks.Clear();
            lastColorAsk.Clear();
            colorAskBlocked.Clear();
            colorAskBlockAll.Clear();
            ApplySettings();
            ClearSlots();
            // Bots fill garages from index 0, up to whichever is smaller, Lobby.Slots or
            // Settings.Bots.
            for (int i = 0; i < Lobby.Slots && i < Settings.Bots; i++) AddSlot(NewBot(i));
            Debug.Log("[server] listening on port " + transport.ConnectionData.Port
                + " (version 12.2, protocol 12), "
                + Settings.Bots + " bots, dirt " + CourseGenerator.DirtLevels[Settings.DirtLevel]
                + ", " + Settings.PowerCores + " power cores, " + Settings.BuildMinutes + " min build, " + Settings.Laps + " laps");
            if (DesktopCamera) DesktopCamera.Pivot = menuView;
            EnterLobby();
        }

        /// <summary>
        /// Checks each join in order: readable payload, matching protocol, device not banned, room
        /// not full. An approved join has its name, colour and device stored under its client id
        /// for ServerClientConnected to use.
        /// </summary>
        void ApproveConnection(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            response.CreatePlayerObject = false;
            if (!NetProtocol.ReadPayload(request.Payload, out int version, out string who, out int color, out string device))
            {
                response.Approved = false; response.Reason = "This doesn't look like Block Racers."; return;
            }
            if (version != NetProtocol.Protocol)
            {
                response.Approved = false;
                // A lower client protocol means the joining game is older; a higher one means this
                // server is older.
                response.Reason = version < NetProtocol.Protocol
                    ? "Your game is out of date: update it to join this room."
                    : "This server is out of date.";
                return;
            }
            // An empty device string is never checked against the ban list.
            if (device.Length > 0 && bannedDevices.Contains(device))
            {
                response.Approved = false; response.Reason = "You've been banned from this room."; return;
            }
            // Approvals still waiting to connect count as taken, and robots don't, because a
            // joining player may displace one. For example, with 8 garages, 6 remote players and 2
            // pending, the next join is refused.
            int taken = pendingNames.Count;
            foreach (var s in slots) if (s.IsRemote) taken++;
            if (taken >= Lobby.Slots)
            {
                response.Approved = false; response.Reason = "The room is full."; return;
            }
            pendingNames[request.ClientNetworkId] = who;
            pendingColors[request.ClientNetworkId] = color;
            deviceOf[request.ClientNetworkId] = device;
            response.Approved = true;
        }

        /// <summary>
        /// Seats a newly connected client. It picks the first empty garage, or else the first
        /// robot's garage, removing that robot. It then sets the colour, records the join order,
        /// sends the welcome with the room settings, and sends the designs of existing cars.
        /// </summary>
        void ServerClientConnected(ulong id)
        {
            if (id == NetworkManager.ServerClientId) return;
            // The name falls back to "Player" when no approval data was stored for this id.
            string who = pendingNames.TryGetValue(id, out string n) ? n : "Player";
            pendingNames.Remove(id);
            PlayerSlot displacedBot = null;
            int slot = -1;
            for (int i = 0; i < Lobby.Slots && slot < 0; i++) if (SlotAt(i) == null) slot = i;
            if (slot < 0)   // No free space: a robot steps aside.
                foreach (var s in slots) if (s.Bot != null) { displacedBot = s; slot = s.Index; break; }
            if (slot < 0)
            {
                network.DisconnectClient(id, "The room is full.");
                return;
            }
            if (displacedBot != null) RemoveSlot(displacedBot);
            int color = pendingColors.TryGetValue(id, out int c) ? c : -1;
            pendingColors.Remove(id);
            var seat = new PlayerSlot { Index = slot, Garage = Lobby.Garages[slot], Name = who, IsRemote = true, ClientId = id };
            // A requested colour is honoured when it is in range and either free or held by a
            // robot, which then gets another colour. For example, a colour held by a human is
            // refused, and the seat gets FreeColor for its garage.
            var holder = color >= 0 && color < LobbyBuilder.PlayerColors.Length ? SlotWithColor(color) : null;
            if (color >= 0 && color < LobbyBuilder.PlayerColors.Length && (holder == null || holder.Bot != null))
            {
                SetSlotColor(seat, color);
                if (holder != null) SetSlotColor(holder, FreeColor(holder.Index));
            }
            else SetSlotColor(seat, FreeColor(slot));
            AddSlot(seat);
            joinOrder.Add(id);
            // The host check runs after the id joins joinOrder, so the first player in the room is
            // announced as host.
            Say(who + (HostSlotOf() == seat ? " joined and is the host" : " joined"));
            Debug.Log("[server] " + who + " joined (client " + id + ", garage " + (slot + 1) + ")");
            var w = NetProtocol.Writer(256);
            try
            {
                // The welcome carries, in this order: slot, colour, dirt, power cores, build
                // minutes and laps as bytes, then the module mask as an int, then the module count
                // as a byte.
                w.WriteValueSafe((byte)slot);
                w.WriteValueSafe((byte)seat.ColorIndex);
                w.WriteValueSafe((byte)Settings.DirtLevel);
                w.WriteValueSafe((byte)Settings.PowerCores);
                w.WriteValueSafe((byte)Settings.BuildMinutes);
                w.WriteValueSafe((byte)Settings.Laps);
                w.WriteValueSafe(Settings.Modules);
                w.WriteValueSafe((byte)Settings.ModuleCount);
                Send("br.welcome", id, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
            // Everyone with a car shows it to them.
            foreach (var s in slots)
                if (s.Car && s != seat) SendDesign(s, id);
            SendRoomNow();
        }

        /// <summary>
        /// Cleans up after a client leaves. It drops every per-client entry, including colour asks
        /// to or from it and its place in other clients' block lists. It then frees its garage,
        /// passes hosting to the next in joinOrder, and may seat a replacement robot.
        /// </summary>
        void ServerClientDisconnected(ulong id)
        {
            pendingNames.Remove(id);
            pendingColors.Remove(id);
            deviceOf.Remove(id);
            lastColorAsk.Remove(id);
            colorAsks.RemoveAll(a => a.From == id || a.To == id);
            colorAskBlocked.Remove(id);
            colorAskBlockAll.Remove(id);
            foreach (var set in colorAskBlocked.Values) set.Remove(id);
            foreach (var s in slots)
            {
                if (s.IsRemote && s.ClientId == id)
                {
                    // Host status is read before the slot is removed; once the id leaves
                    // joinOrder, HostSlotOf names the heir.
                    bool wasHost = HostSlotOf() == s;
                    Say(s.Name + " left");
                    Debug.Log("[server] " + s.Name + " left (client " + id + ")");
                    RemoveSlot(s);
                    joinOrder.Remove(id);
                    var heir = wasHost ? HostSlotOf() : null;
                    if (heir != null) { Say(heir.Name + " is the host now"); Debug.Log("[server] " + heir.Name + " is the host now"); }
                    lastStates.Remove(s.Index);
                    // A robot takes the empty garage for the rest of the round.
                    int robots = 0;
                    foreach (var b in slots) if (b.Bot != null) robots++;
                    // A replacement robot is added only while robots number fewer than the
                    // setting. Outside the lobby it is restarted so it joins the round in
                    // progress.
                    if (robots < Settings.Bots)
                    {
                        var rep = NewBot(s.Index);
                        AddSlot(rep);
                        if (State != Phase.Lobby) rep.Bot.Restart();
                    }
                    SendRoomNow();
                    // Returns after the first match, since one client holds at most one slot.
                    return;
                }
            }
        }

        PlayerSlot SlotOfClient(ulong id)
        {
            foreach (var s in slots) if (s.IsRemote && s.ClientId == id) return s;
            return null;
        }

        /// <summary>
        /// Ignores senders without a slot. When testing is on, it stores a readable design of at
        /// most MaxParts parts and starts a car if there is none. When testing is off, it returns
        /// the car to the garage, but only in the lobby.
        /// </summary>
        void OnTestingMessage(ulong sender, FastBufferReader reader)
        {
            var who = SlotOfClient(sender);
            if (who == null) return;
            reader.ReadValueSafe(out bool want);
            who.WantsTesting = want;
            if (want)
            {
                reader.ReadValueSafe(out byte[] bytes);
                var design = NetProtocol.Unpack(bytes);
                // A rejected design leaves the slot's previous Design in place.
                if (design == null || design.Count > VehicleDesign.MaxParts)
                {
                    Debug.Log("[room] " + who.Name + " test drives, but their design " + (design == null ? "couldn't be read" : "has too many parts"));
                    return;
                }
                who.Design = design;
                if (!who.Car && !StartTesting(who))
                    Debug.Log("[room] " + who.Name + " test drives, but the server can't build a drivable car from their design");
            }
            else if (who.Car && State == Phase.Lobby)
            {
                Debug.Log("[room] " + who.Name + " drove back into the garage");
                StopTesting(who);
            }
            SendRoomNow();
        }

        void OnSettingsMessage(ulong sender, FastBufferReader reader)
        {
            // Only the current host may change settings, and only between races; anyone else is
            // ignored without reading the message.
            var host = HostSlotOf();
            if (host == null || host.ClientId != sender || !BetweenRaces) return;
            reader.ReadValueSafe(out byte bots);
            reader.ReadValueSafe(out byte dirt);
            reader.ReadValueSafe(out byte cores);
            reader.ReadValueSafe(out byte build);
            reader.ReadValueSafe(out byte laps);
            reader.ReadValueSafe(out int modules);
            reader.ReadValueSafe(out byte sections);
            // Values are clamped onto a copy, so ChangeSettings can compare it against the current
            // settings.
            var next = Settings.Copy();
            next.ModuleCount = Mathf.Clamp(sections, RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount);
            next.Bots = Mathf.Clamp(bots, 0, 7);
            next.DirtLevel = Mathf.Clamp(dirt, 0, CourseGenerator.DirtLevels.Length - 1);
            next.PowerCores = Mathf.Clamp(cores, 1, 8);
            next.BuildMinutes = Mathf.Clamp(build, 1, 10);
            next.Laps = Mathf.Clamp(laps, 1, 5);
            next.Modules = RoomSettings.CleanModules(modules);
            ChangeSettings(next);
            Say(host.Name + " changed the room settings");
            SendRoomNow();
        }

        // Only between events: a change never touches a laid track or a built course.
        bool BetweenRaces => !waitingForRaceCourse && (State == Phase.Lobby || State == Phase.Results);

        /// <summary>
        /// Compares the new settings with the old before replacing them. It refits the plan only
        /// when the module mask or count changed and this side owns the plan, and saves settings
        /// only when offline.
        /// </summary>
        void ChangeSettings(RoomSettings next)
        {
            bool buildChanged = next.BuildMinutes != Settings.BuildMinutes;
            bool planAffected = next.Modules != Settings.Modules || next.ModuleCount != Settings.ModuleCount;
            Settings = next;
            if (planAffected && OwnsPlan) FitPlan();
            if (Net == Mode.Offline) Settings.Save();
            ApplySettings();
            // A new build length restarts the lobby timer at BuildTime, rather than keeping the
            // time already spent.
            if (buildChanged && State == Phase.Lobby) TimeLeft = BuildTime;
            if (State == Phase.Lobby) FitBots();
        }
    }
}
