/*
 * Checks the networking code over real loopback sockets: Netcode managers approving, refusing and
 * messaging each other, the master server's room bookkeeping over UDP, a client following room
 * updates into the next race, the master client's retries and address parsing, and the byte
 * formats of the connect payload, car states and packed designs. Game time only advances through
 * Host.Step, while sockets deliver in real time. Until and Step therefore interleave frames with
 * short real sleeps, and Until gives up after five real seconds. FreePort chooses the ports, and
 * Report sends the REG datagrams that stand for a running room.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;
using Debug = UnityEngine.Debug;

namespace BlockRacers.Tests
{
    public class OnlineTests : Scene
    {
        /// <summary>A master whose rooms are only recorded, not started.</summary>
        internal class RecordingMaster : MasterServer
        {
            /// <summary>
            /// Null until StartRoom runs; tests wait for it to turn non-null to know a CREATE got
            /// as far as starting a room, and reset it to null before waiting on the next one.
            /// </summary>
            public List<string> Switches;

            protected override Process StartRoom(List<string> switches)
            {
                Switches = switches;
                // No process is started, so the tests send the room's reports themselves with
                // Report.
                return null;
            }

            /// <summary>
            /// A switch's value is the entry right after its name, as with -code followed by the
            /// code.
            /// </summary>
            public string Arg(string name) => Switches[Switches.IndexOf(name) + 1];
        }

        [Fact]
        public void AServerRefusesOneClientWithItsReasonAndTalksWithTheOther()
        {
            Host.Start();
            // One free port is shared by the server and both clients, all on loopback.
            ushort port = (ushort)FreePort();
            NetworkManager server = Manager(port), stranger = Manager(port), player = Manager(port);
            server.ConnectionApprovalCallback = (request, response) =>
            {
                // Approval needs a payload that parses and carries protocol version 12, the
                // version ConnectPayload writes; any other connection gets the reason string back.
                response.Approved = NetProtocol.ReadPayload(request.Payload, out int version, out _, out _, out _) && version == 12;
                if (!response.Approved) response.Reason = "This doesn't look like Block Racers.";
            };
            var heard = new List<string>();
            var dropped = new List<ulong>();
            ulong from = 99;
            server.OnClientDisconnectCallback += id => dropped.Add(id);
            // The server's and the player's handlers append to the same list, and the server also
            // records who sent to it.
            server.CustomMessagingManager.RegisterNamedMessageHandler("br.test", (sender, r) => { from = sender; r.ReadValueSafe(out string s); heard.Add(s); });
            player.CustomMessagingManager.RegisterNamedMessageHandler("br.test", (sender, r) => { r.ReadValueSafe(out string s); heard.Add(s); });
            bool strangerLeft = false, playerLeft = false;
            stranger.OnClientDisconnectCallback += _ => strangerLeft = true;
            player.OnClientDisconnectCallback += _ => playerLeft = true;
            // Three bytes that don't parse as a connect payload, so the stranger is refused.
            stranger.NetworkConfig.ConnectionData = new byte[] { 1, 2, 3 };
            player.NetworkConfig.ConnectionData = NetProtocol.ConnectPayload("Ann", 2);

            Assert.True(server.StartServer());
            Assert.True(stranger.StartClient());
            Assert.True(player.StartClient());
            // Waits until the stranger is dropped, the server holds a single client, and the
            // player has a client id other than 0.
            Until(() => strangerLeft && server.ConnectedClientsIds.Count == 1 && player.LocalClientId != 0);

            Assert.Equal("This doesn't look like Block Racers.", stranger.DisconnectReason);
            // A refused client stops listening and keeps the server's reason.
            Assert.False(stranger.IsListening);
            Assert.Equal(player.LocalClientId, server.ConnectedClientsIds[0]);
            Send(server, "br.test", player.LocalClientId, "one");
            Send(server, "br.test", player.LocalClientId, "two");
            Send(player, "br.test", NetworkManager.ServerClientId, "three");
            Until(() => heard.Count == 3);
            // ReliableSequenced keeps the server's two messages in order, and filtering out
            // "three", which went to the server, leaves only what the player heard.
            Assert.Equal(new[] { "one", "two" }, heard.FindAll(s => s != "three"));
            Assert.Equal(player.LocalClientId, from);
            // The client's clock follows the server's, not its own start.
            Until(() => Math.Abs(player.ServerTime.Time - server.ServerTime.Time) < 0.05);

            // Kicking with a reason ends the connection on both sides: the player's disconnect
            // fires with that reason and the server's client list empties.
            server.DisconnectClient(player.LocalClientId, "The host removed you from the room.");
            Until(() => playerLeft && dropped.Count == 1);
            Assert.Equal("The host removed you from the room.", player.DisconnectReason);
            Assert.Empty(server.ConnectedClientsIds);
        }

        [Fact]
        public void TheMasterMakesARoomThenFindsAndListsItFromItsReports()
        {
            Host.Start();
            int port = FreePort();
            var master = new GameObject("Master").AddComponent<RecordingMaster>();
            // Begin opens the master on the free port for UDP requests.
            master.Begin(port);

            // The task stays pending until the room reports; it makes a single try with a 5000 ms
            // timeout.
            var created = MasterClient.Ask("127.0.0.1", port, "CREATE|Ann|3|1|4|3|2|0|7|6", 5000, 1);
            Until(() => master.Switches != null);
            // The code given to the room is four capital letters.
            string code = master.Arg("-code");
            Assert.Matches("^[A-Z]{4}$", code);
            Assert.Equal(port.ToString(), master.Arg("-master"));
            // The CREATE fields land in the room's switches: 3 as -bots, 2 as -laps, 7 as -modules
            // and 6 as -sections.
            Assert.Equal(("3", "2", "7", "6"), (master.Arg("-bots"), master.Arg("-laps"), master.Arg("-modules"), master.Arg("-sections")));
            // The answer waits for the room's first report.
            Step(30);
            // 30 frames, half a second of game time, with no report leave the CREATE unanswered.
            Assert.False(created.IsCompleted);
            Report(port, code + "|Ann|1|3|1|1|4|3|2|0");

            // The answer carries the code and the port the room was started on.
            string found = "OK|" + code + "|" + master.Arg("-port");
            Assert.Equal(found, Answer(created));
            Assert.Equal(found, Ask(port, "FIND|" + code));
            // An unknown code gets ERR; ABCE is asked only when the real code happens to be ABCD,
            // so the asked code never matches.
            Assert.StartsWith("ERR|", Ask(port, "FIND|" + (code == "ABCD" ? "ABCE" : "ABCD")));
            // LIST answers with a header line, then one line per listed room, here one.
            string[] lines = Ask(port, "LIST").Split('\n');
            Assert.Equal(2, lines.Length);
            Assert.Equal("LIST", lines[0]);
            RoomListing room = RoomListing.Parse(lines[1]);
            // RoomListing reads the reported fields back: one human, three bots, the Lobby phase,
            // and dirt, cores, build and laps of 1, 4, 3 and 2.
            Assert.Equal((code, "Ann", 1, 3, "Lobby"), (room.Code, room.Host, room.Humans, room.Bots, room.PhaseName));
            Assert.Equal((1, 4, 3, 2), (room.Dirt, room.Cores, room.Build, room.Laps));
            // Lines that don't parse, with a word where a count belongs or an error answer, give
            // null.
            Assert.Null(RoomListing.Parse("ABCD|Ann|one|3|1|1|4|3|2"));
            Assert.Null(RoomListing.Parse("ERR|No"));
        }

        [Fact]
        public void PrivateRoomsAreFoundButNotListedAndSilentRoomsAreForgotten()
        {
            Host.Start();
            int port = FreePort();
            var master = new GameObject("Master").AddComponent<RecordingMaster>();
            master.Begin(port);
            // This CREATE has a 1 where the public one has a 0, and the room's switches carry
            // -private.
            var created = MasterClient.Ask("127.0.0.1", port, "CREATE|Ann|3|1|4|3|2|1|7|6", 5000, 1);
            Until(() => master.Switches != null);
            string code = master.Arg("-code");
            Assert.Contains("-private", master.Switches);
            Report(port, code + "|-|0|3|1|1|4|3|2|1");
            Assert.StartsWith("OK|", Answer(created));

            // The private room leaves LIST with only its header line, yet FIND by code still
            // answers OK.
            Assert.Equal("LIST", Ask(port, "LIST"));
            Assert.StartsWith("OK|", Ask(port, "FIND|" + code));
            // Reports come every 2 s; after 10 s without one the room is gone.
            for (int i = 0; i < 11; i++) Host.Step(1f);
            Assert.StartsWith("ERR|", Ask(port, "FIND|" + code));

            // A room that never reports fails its CREATE.
            master.Switches = null;
            var lost = MasterClient.Ask("127.0.0.1", port, "CREATE|Ann|3|1|4|3|2|0|7|6", 5000, 1);
            Until(() => master.Switches != null);
            // After 31 one-second frames with no report for the new room, the pending CREATE has
            // been answered with ERR.
            for (int i = 0; i < 31; i++) Host.Step(1f);
            Assert.StartsWith("ERR|", Answer(lost));
        }

        [Fact]
        public void AClientInARaceStartsTheNextRaceWhenItsCourseComesNew()
        {
            Play(3);
            var game = Host.Find<GarageGame>();
            ushort port = (ushort)FreePort();
            NetworkManager server = Manager(port);
            server.ConnectionApprovalCallback = (request, response) => response.Approved = true;
            ulong client = 0;
            server.OnClientConnectedCallback += id => client = id;
            Assert.True(server.StartServer());
            // The game connects as a client named Ann; the server approves every request and
            // records the id the client gets.
            game.JoinRoom("127.0.0.1:" + port, "Ann");
            Until(() => client != 0);
            // The welcome: garage 1, colour 2, dirt 0, 4 power cores, 1 min, 1 lap, two sections, 2 modules.
            using (var w = NetProtocol.Writer(64))
            {
                foreach (byte b in new byte[] { 0, 2, 0, 4, 1, 1 }) w.WriteValueSafe(b);
                // 0b11 is an int literal, so it goes out as four bytes, not one.
                w.WriteValueSafe(0b11);
                w.WriteValueSafe((byte)2);
                server.CustomMessagingManager.SendNamedMessage("br.welcome", client, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            // Game.Local appearing shows the welcome was read.
            Until(() => game.Local != null);

            // Room updates come five times a second, as the server sends them.
            int frame = 0;
            // Each Until frame bumps the counter, and every 12th frame of 1/60 s sends an update,
            // five a second, until the check passes.
            void Race(int seed, Func<bool> done) => Until(() => { if (frame++ % 12 == 0) SendRace(server, client, seed); return done(); });
            // Seed 11 brings the game into the race phase with a course built.
            Race(11, () => game.State == GarageGame.Phase.Race && game.Course.Course != null);
            CourseData first = game.Course.Course;
            // The next race comes before this client saw the results or the lobby.
            Race(12, () => game.Course.Course != first);
            // The new course came from seed 12, with no results or lobby phase between the two
            // races.
            Assert.Equal(12, game.CourseSeed);
        }

        // A room update in the race phase on course seed, with the settings of the welcome, a plan
        // of modules 0 and 1 with no votes, host slot 0, code ABCD and no players listed.
        static void SendRace(NetworkManager server, ulong to, int seed)
        {
            // Fields are written in the order the game reads br.room, each at its own type's size;
            // ServerTime.Time + 60 is a double and takes eight bytes.
            using var w = NetProtocol.Writer(128);
            w.WriteValueSafe((byte)GarageGame.Phase.Race);
            w.WriteValueSafe(60f);
            w.WriteValueSafe(server.ServerTime.Time + 60);
            w.WriteValueSafe(120f);
            w.WriteValueSafe(seed);
            foreach (byte b in new byte[] { 0, 1, 4, 1, 0 }) w.WriteValueSafe(b);
            w.WriteValueSafe(0b11);
            foreach (byte b in new byte[] { 2, 2, 0, 0, 1, 0, 0 }) w.WriteValueSafe(b);
            w.WriteValueSafe("ABCD");
            w.WriteValueSafe((byte)0);
            server.CustomMessagingManager.SendNamedMessage("br.room", to, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        [Fact]
        public async Task AskSendsAgainOnEachTimeoutThenFails()
        {
            using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // The socket receives but never answers; the 1000 ms receive timeout keeps the reads
            // below from blocking forever.
            silent.Client.ReceiveTimeout = 1000;
            int port = ((IPEndPoint)silent.Client.LocalEndPoint).Port;

            // 100 ms per try, three tries.
            var ask = MasterClient.Ask("127.0.0.1", port, "LIST", 100, 3);

            await Assert.ThrowsAsync<TimeoutException>(() => ask);
            var from = new IPEndPoint(IPAddress.Any, 0);
            // Exactly three sends of the tagged request, one per timeout, and no fourth.
            for (int i = 0; i < 3; i++) Assert.Equal(MasterClient.Tag + "|LIST", Encoding.UTF8.GetString(silent.Receive(ref from)));
            Assert.Equal(0, silent.Available);
        }

        [Fact]
        public void SplitTakesThePortOffTheAddress()
        {
            // Spaces are trimmed, a host:port pair splits at the colon and a bare host gets port
            // 7777; an IPv6 address needs brackets to carry a port, since bare ::1 is taken whole
            // as the host.
            MasterClient.Split(" rooms.example:7700 ", out string host, out int port);
            Assert.Equal(("rooms.example", 7700), (host, port));
            MasterClient.Split("rooms.example", out host, out port);
            Assert.Equal(("rooms.example", 7777), (host, port));
            MasterClient.Split("[::1]:7700", out host, out port);
            Assert.Equal(("::1", 7700), (host, port));
            MasterClient.Split("::1", out host, out port);
            Assert.Equal(("::1", 7777), (host, port));
        }

        [Fact]
        public void TheConnectPayloadCarriesProtocolNameColorAndDevice()
        {
            // Colour -1 goes through unchanged, along with the name and the device id.
            byte[] payload = NetProtocol.ConnectPayload("Ann", -1);

            Assert.True(NetProtocol.ReadPayload(payload, out int version, out string name, out int color, out string device));
            Assert.Equal((12, "Ann", -1, SystemInfo.deviceUniqueIdentifier), (version, name, color, device));
            // Five bytes that don't make a payload fail, and so does a real payload one byte
            // short.
            Assert.False(NetProtocol.ReadPayload(new byte[] { 3, 0, 0, 0, 66 }, out _, out _, out _, out _));
            Assert.False(NetProtocol.ReadPayload(payload.AsSpan(0, payload.Length - 1).ToArray(), out _, out _, out _, out _));
        }

        [Fact]
        public void ACarStateReadsBackWhatWasWritten()
        {
            var state = new CarState
            {
                Slot = 7, DesignVersion = 249, Time = 1234.5678,
                Position = new Vector3(1f, 2f, -3f), Rotation = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f), Velocity = new Vector3(-4f, 0.5f, 59f),
            };
            var w = NetProtocol.Writer(64);
            state.Write(ref w);
            // One state must fit within 63 bytes of the 64-byte writer.
            Assert.True(w.Length <= 63);
            // A second state follows the first, as in br.cars.
            state.Write(ref w);
            // The reader takes what the writer holds, both states back to back.
            var r = new FastBufferReader(w, Allocator.Temp);

            for (int i = 0; i < 2; i++)
            {
                CarState back = CarState.Read(ref r);
                Assert.Equal((state.Slot, state.DesignVersion, state.Time), (back.Slot, back.DesignVersion, back.Time));
                Assert.Equal((state.Position, state.Velocity), (back.Position, back.Velocity));
                // Rotation is compared component by component.
                Assert.Equal((state.Rotation.x, state.Rotation.y, state.Rotation.z, state.Rotation.w), (back.Rotation.x, back.Rotation.y, back.Rotation.z, back.Rotation.w));
            }
            // Reading both states uses up every byte, so a state reads exactly as many bytes as it
            // writes.
            Assert.Equal(r.Length, r.Position);
        }

        [Fact]
        public void APackedDesignUnpacksToTheSameBlocks()
        {
            var design = new VehicleDesign();
            design.blocks.Add(new BlockData { type = BlockType.Seat, min = new Vector3Int(-1, 0, -2), size = new Vector3Int(2, 3, 2), orientation = 5, color = new Color(1f, 0f, 0f, 1f) });
            design.blocks.Add(new BlockData { type = BlockType.RoadWheel, min = new Vector3Int(3, 0, 0), size = new Vector3Int(1, 2, 2), orientation = 0, color = Color.white });

            // The round trip through Pack and Unpack must keep each block's type, min corner,
            // size, orientation and colour, in order.
            VehicleDesign back = NetProtocol.Unpack(NetProtocol.Pack(design));

            Assert.Equal(design.blocks.Count, back.blocks.Count);
            for (int i = 0; i < design.blocks.Count; i++)
            {
                BlockData a = design.blocks[i], b = back.blocks[i];
                Assert.Equal((a.type, a.min, a.size, a.orientation, a.color), (b.type, b.min, b.size, b.orientation, b.color));
            }
        }

        [Fact]
        public void BytesThatArentADesignUnpackToNull()
        {
            // Null, empty and junk bytes all give null rather than a design.
            Assert.Null(NetProtocol.Unpack(null));
            Assert.Null(NetProtocol.Unpack(new byte[0]));
            Assert.Null(NetProtocol.Unpack(new byte[] { 0xff, 0xfe, 0x01, 0x02, 0x03 }));
        }

        [Fact]
        public void TheMonitorLogsFrameRateSlowFramesAndExtra()
        {
            Host.Start();
            var monitor = new GameObject("Monitor").AddComponent<ServerMonitor>();
            monitor.Label = "room ABCD";
            monitor.Interval = 2f;
            monitor.Extra = () => "Lobby";
            var lines = new List<string>();
            // Only lines with the [perf] prefix are kept.
            Action<LogType, string> log = (type, text) => { if (text.StartsWith("[perf]")) lines.Add(text); };
            Debug.Logged += log;
            try
            {
                Host.Step(0.25f);
                Host.Step(0.75f);
                // Steps of 0.25, 0.75 and four of 0.25 reach 2 s in six frames, 3.0 fps, with the
                // 0.75 s frame the only one over 0.5 s; the seventh step starts an interval that
                // never completes, so exactly one line is logged.
                for (int i = 0; i < 5; i++) Host.Step(0.25f);
            }
            finally
            {
                // Removed in finally, so a failing step doesn't leave the handler attached for
                // later tests.
                Debug.Logged -= log;
            }

            Assert.Equal(new[] { "[perf] room ABCD: 3.0 fps, 1 frames over 0.5 s, Lobby" }, lines);
        }

        static NetworkManager Manager(ushort port)
        {
            var holder = new GameObject("Network");
            // The holder is inactive while the components are added, so NetworkManager's Awake
            // waits until the transport and config are set.
            holder.SetActive(false);
            var transport = holder.AddComponent<UnityTransport>();
            // Client and server share the loopback address and port; the third argument is the
            // address the server listens on.
            transport.SetConnectionData("127.0.0.1", port, "127.0.0.1");
            var network = holder.AddComponent<NetworkManager>();
            // Approval is on, so the server's ConnectionApprovalCallback decides each connection.
            network.NetworkConfig = new NetworkConfig { NetworkTransport = transport, ConnectionApproval = true };
            holder.SetActive(true);
            return network;
        }

        static void Send(NetworkManager from, string name, ulong to, string text)
        {
            using var w = NetProtocol.Writer(64);
            w.WriteValueSafe(text);
            from.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// A single 2000 ms try, waited out with frames.
        /// </summary>
        static string Ask(int port, string request) => Answer(MasterClient.Ask("127.0.0.1", port, request, 2000, 1));

        static string Answer(Task<string> ask)
        {
            // Steps frames while waiting instead of blocking, so game-side work keeps running
            // until the task completes.
            Until(() => ask.IsCompleted);
            return ask.Result;
        }

        internal static void Report(int port, string fields)
        {
            using var udp = new UdpClient();
            // The tag, REG and the room's fields joined by bars, sent once from a throwaway
            // socket.
            byte[] b = Encoding.UTF8.GetBytes(MasterClient.Tag + "|REG|" + fields);
            udp.Send(b, b.Length, "127.0.0.1", port);
        }

        // Frames of 1/60 s until done, a few real seconds at most.
        internal static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // Five real seconds, not game time, bound the wait.
                Assert.True(clock.Elapsed.TotalSeconds < 5, "Timed out waiting");
                Host.Step(1f / 60f);
                // The millisecond sleep lets real time pass between frames for socket traffic.
                Thread.Sleep(1);
            }
        }

        static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Host.Step(1f / 60f);
                Thread.Sleep(1);
            }
        }

        // A port nothing on this machine uses right now, for TCP and UDP alike.
        internal static int FreePort()
        {
            while (true)
            {
                // Port 0 lets the OS choose a free TCP port, which is released at once.
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                tcp.Stop();
                try
                {
                    // The same port must also bind for UDP; if it is taken, the loop asks the OS
                    // for another.
                    new UdpClient(new IPEndPoint(IPAddress.Any, port)).Dispose();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }
    }
}
