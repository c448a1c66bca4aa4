using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BlockRacers
{
    // The round's brain. Lobby, countdown, the race and the scoreboard all
    // live here. The same component runs offline, as the server, or as a
    // joining client (see Mode).
    public partial class GarageGame : MonoBehaviour
    {
        public enum Mode { Offline, Server, Client }
        public enum Phase { Menu, Lobby, Race, Results }

        [Header("Round")]
        public float BuildTime = 300f;
        public float CountdownTime = 3f;
        public float FinishGrace = 45f;
        public float MaxRaceTime = 600f;
        public float ResultsTime = 12f;
        public int   Laps = 3;
        public int   LocalSlot = 3;

        private readonly List<PlayerSlot> slots     = new List<PlayerSlot>();
        private readonly List<PlayerSlot> standings = new List<PlayerSlot>();

        private string message = "";
        private float  firstFinish = -1f;
        private int    savedRevision = -1;
        private float  frameAverage = 1f / 60f;
        private float  hudScale = 1f;
        private string joinCode = "";

        // Client side: when the race is over, counted from the time that
        // arrived rather than read against the host's clock, so the two
        // machines never have to agree about what time it is
        private float  clientEndsIn = -1f;
        private readonly List<RoomListing> listings = new List<RoomListing>();

        private int    sentRevision = -1;
        private readonly PlayerSlot[] remote = new PlayerSlot[8];
        private int     hostSlot = 255;

        private int    colorAskFrom = -1;
        private float  colorAskedAt = -999f;

        // an open question about a colour swap: who asked whom for which
        // colour, and until when the answer counts
        private class ColorAskOpen { public ulong From, To; public int Color; public float Until; }

        private readonly double[] poseSeenAt  = new double[8];
        private readonly int[]    poseVersion = new int[8];
        private readonly string[] poseSkipped = new string[8];
        private float netLogTimer             = 10f;
        private float autoSide                = 1f;
        private readonly Dictionary<ulong, string> pendingNames = new Dictionary<ulong, string>();
        private readonly Dictionary<int, CarState> lastStates = new Dictionary<int, CarState>();
        private readonly List<ulong> joinOrder    = new List<ulong>();

        public readonly List<int> ModulePlan   = new List<int>();
        public readonly List<int> PlanVotes    = new List<int>();
        private readonly System.Random planRng = new System.Random();

        private string roomCode = "";
        private readonly HashSet<string>                       bannedDevices    = new HashSet<string>();
        private readonly Dictionary<ulong, string>             deviceOf         = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, int>                pendingColors    = new Dictionary<ulong, int>();
        private readonly List<ColorAskOpen>                    colorAsks        = new List<ColorAskOpen>();
        private readonly Dictionary<ulong, float>              lastColorAsk     = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, HashSet<ulong>>     colorAskBlocked  = new Dictionary<ulong, HashSet<ulong>>();
        private readonly HashSet<ulong>                        colorAskBlockAll = new HashSet<ulong>();

        // a client asks for a colour: a free one is simply taken, one another
        // player holds is put to them as a swap; a player may ask at most
        // once a minute
        private void OnColorMessage(ulong sender, FastBufferReader reader)
        {
            var asker = SlotOfClient(sender);
            if (asker == null) return;
            reader.ReadValueSafe(out byte color);
            // A colour index past the palette, or the one the player already has, is dropped
            // without a notice.
            if (color >= LobbyBuilder.PlayerColors.Length || asker.ColorIndex == color) return;
            var holder = SlotWithColor(color);
            // The room goes out at once only when RequestColor reports that the colour changed.
            if (holder == null || holder.Bot != null)
            {
                // free, or only a bot has it: just take it
                if (RequestColor(asker, color)) SendRoomNow();
                return;
            }
            // Only a remote client can be asked, so a colour held by a player on this machine
            // stays where it is.
            if (!holder.IsRemote) return;
            // Blocks are checked before the rate limit, so a refused ask doesn't start the asker's
            // minute.
            if (colorAskBlockAll.Contains(holder.ClientId) ||
                (colorAskBlocked.TryGetValue(holder.ClientId, out var no) && no.Contains(sender)))
            {
                SendNotice(sender, holder.Name + " isn't taking color requests");
                return;
            }
            float now = Time.unscaledTime;
            // Asked at 100.0 and again at 135.2: 24.8 s remain, and CeilToInt shows 25 s.
            if (lastColorAsk.TryGetValue(sender, out float last) && now - last < ColorAskDelay)
            {
                SendNotice(sender, "You can ask for another player's color again in " + Mathf.CeilToInt(ColorAskDelay - (now - last)) + " s");
                return;
            }
            // The clock starts only when a question really goes out; taking a free colour never
            // starts it.
            lastColorAsk[sender] = now;
            // A new question replaces the asker's earlier one, even if it went to someone else.
            colorAsks.RemoveAll(a => a.From == sender);         // only one question at a time
            colorAsks.Add(new ColorAskOpen { From = sender, To = holder.ClientId, Color = color, Until = now + 30f });
            using (var w = NetProtocol.Writer(8))
            {
                // The asker is named by slot index, and the reply sends that index back. A missing
                // colour (-1) goes out as 0 because a byte can't hold it.
                byte from = (byte)asker.Index;
                w.WriteValueSafe(from);
                w.WriteValueSafe(color);
                w.WriteValueSafe((byte)Mathf.Max(0, asker.ColorIndex));
                Send("br.colorask", holder.ClientId, w, NetworkDelivery.ReliableSequenced);
            }
            SendNotice(sender, "Asked " + holder.Name + " to swap colors with you");
        }

        // answer 0 keeps their color; 1 swaps with the one asking; 2 keeps it
        // and won't be asked by this player again; 3 keeps it and takes no
        // more color requests at all
        private void OnColorReplyMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte asker);
            reader.ReadValueSafe(out byte answer);
            var holder = SlotOfClient(sender);
            var askerSlot = SlotAt(asker);
            // A reply counts only if it matches an open question from that asker to this sender.
            if (holder == null || askerSlot == null || !askerSlot.IsRemote) return;
            int idx = colorAsks.FindIndex(a => a.To == sender && a.From == askerSlot.ClientId);
            if (idx < 0) return;
            var open = colorAsks[idx];
            // The question is removed before the answer is acted on, so a repeated reply finds
            // nothing.
            colorAsks.RemoveAt(idx);
            if (answer == 2)
            {
                if (!colorAskBlocked.TryGetValue(sender, out var set)) colorAskBlocked[sender] = set = new HashSet<ulong>();
                set.Add(open.From);
            }
            else if (answer == 3)
            {
                colorAskBlockAll.Add(sender);
                // Answer 3 also drops every other question still open to this player, and those
                // askers get no notice.
                colorAsks.RemoveAll(a => a.To == sender);
            }
            // Any answer but 1 keeps the colour. Only 0 gets the short notice; every other value
            // gets the longer one.
            if (answer != 1)
            {
                SendNotice(open.From, holder.Name + (answer == 0 ? " kept their color" : " kept their color and isn't taking color requests"));
                return;
            }
            if (Time.unscaledTime > open.Until) return;     // the question ran out while the answer was in flight
            // The holder may have changed colour while the question was open.
            if (holder.ColorIndex != open.Color) { SendNotice(open.From, holder.Name + " doesn't have that color any more"); return; }
            int askerColor = askerSlot.ColorIndex;                   // the colour the asker has now
            SetSlotColor(askerSlot, open.Color);
            // If the asker had no colour, the holder gets a free one instead. The old colour is
            // read before the first SetSlotColor, which changes it.
            SetSlotColor(holder, askerColor >= 0 ? askerColor : FreeColor(holder.Index));
            SendNotice(open.From, holder.Name + " swapped colors with you");
            SendRoomNow();
        }

        private void SendNotice(ulong to, string text)
        {
            using var w = NetProtocol.Writer(256);
            w.WriteValueSafe(text);
            Send("br.notice", to, w, NetworkDelivery.ReliableSequenced);
        }

        // the host removing someone from the room
        private void OnAdminMessage(ulong sender, FastBufferReader reader)
        {
            var host = HostSlotOf();
            if (host == null || host.ClientId != sender) return;            // only the host may
            reader.ReadValueSafe(out byte action);
            reader.ReadValueSafe(out byte who);
            var target = SlotAt(who);
            // The host can't remove themselves, and slots without a remote client can't be
            // targeted.
            if (target == null || !target.IsRemote || target == host) return;
            // Action 2 bans; every other value kicks.
            bool ban = action == 2;
            // With no device recorded for the client, a ban only disconnects it, and nothing stops
            // a rejoin.
            if (ban && deviceOf.TryGetValue(target.ClientId, out var device) && device.Length > 0) bannedDevices.Add(device);
            Say(target.Name + (ban ? " was banned by " : " was removed by ") + host.Name);
            Debug.Log("[server] " + host.Name + (ban ? " banned " : " kicked ") + target.Name + " (client " + target.ClientId + ")");
            network.DisconnectClient(target.ClientId, ban ? "The host banned you from this room." : "The host removed you from the room.");
            ServerClientDisconnected(target.ClientId);
        }

        // keeps the number of bots at what the room asks for, in the seats
        // the humans leave free
        private void FitBots()
        {
            // 8 seats, 3 humans and 7 bots asked for: 5 bots.
            int want = Mathf.Min(Settings.Bots, Lobby.Slots - HumanCount());
            int bots = 0;
            foreach (var s in slots) if (s.Bot != null) bots++;
            for (int i = Lobby.Slots - 1; i >= 0 && bots > want; i--)        // from the far end of the strip
            {
                var s = SlotAt(i);
                // The pose is dropped along with the bot, so the next car in that seat never gets
                // the bot's last state.
                if (s != null && s.Bot != null) { RemoveSlot(s); lastStates.Remove(i); bots--; }
            }
            // New bots take the lowest empty seats, while surplus ones go from the highest.
            for (int i = 0; i < Lobby.Slots && bots < want; i++)
                if (SlotAt(i) == null) { AddSlot(NewBot(i)); bots++; }
        }

        // tells the room master on this machine about this room: the room
        // browser reads its list from there
        private void ReportToMaster()
        {
            try
            {
                // One UdpClient is made on first use and reused for every report.
                if (registrar == null) registrar = new UdpClient();
                int bots = 0;
                foreach (var s in slots) if (s.Bot != null) bots++;
                var host = HostSlotOf();
                // The fields go in a fixed order, separated by '|'; the order is the message.
                var text = MasterClient.Tag + "|REG|" + roomCode + "|" + (host != null ? host.Name : "-") + "|" + HumanCount() + "|" + bots + "|" + (int)State +
                           "|" + Settings.DirtLevel + "|" + Settings.PowerCores + "|" + Settings.BuildMinutes + "|" + Settings.Laps +
                           "|" + (privateRoom ? 1 : 0);
                var b = Encoding.UTF8.GetBytes(text);
                // Loopback only: the master is on this machine.
                registrar.Send(b, b.Length, "127.0.0.1", masterPort);
            }
            catch (Exception e)
            {
                // A failed report is only logged; the next one goes out two seconds later.
                Debug.LogWarning("[server] couldn't report to the master: " + e.Message);
            }
        }

        // A client sends the design of their car; one that can't be read or
        // has more than 300 parts is ignored.
        private void OnMyDesignMessage(ulong sender, FastBufferReader reader)
        {
            var slot = SlotOfClient(sender);
            if (slot == null) return;
            reader.ReadValueSafe(out byte[] bytes);
            var d = NetProtocol.Unpack(bytes);
            if (d == null || d.Count > VehicleDesign.MaxParts) return;        // not a design, or too big
            slot.Design = d;
        }

        // The pose a client reports for the car they drive: kept here and
        // passed on to everyone else's screens.
        private void OnMyCarMessage(ulong sender, FastBufferReader reader)
        {
            var slot = SlotOfClient(sender);
            if (slot == null) return;
            var s = CarState.Read(ref reader);
            s.Slot = (byte)slot.Index;                  // the slot is the sender's, whatever the message says
            s.DesignVersion = (byte)slot.DesignVersion; // and so is the version: one sender can't vouch for another
            // The speed is compared squared, against 3600, so no square root is taken. A message
            // that fails it is dropped whole.
            if (s.Velocity.sqrMagnitude > 60f * 60f) return;    // faster than 60 m/s: not a car
            // In the lobby, a player who is test driving but has no car on
            // the server gets it built again.
            if (State == Phase.Lobby && !slot.Car && slot.WantsTesting && slot.Design != null)
            {
                Debug.Log("[room] " + slot.Name + " is test driving but the server had no car for them: building it again");
                // If the car can't be built again, this pose is dropped.
                if (!StartTesting(slot)) return;
                // The version is read again so the pose carries the one the slot has after the
                // rebuild.
                s.DesignVersion = (byte)slot.DesignVersion;
            }
            lastStates[slot.Index] = s;
            if (slot.Proxy) slot.Proxy.Push(s);
        }

        // Host, after building or rebuilding a player's car: count up the
        // design version, forget the old pose and send the new design out
        private void ServerCarSpawned(PlayerSlot slot)
        {
            // It is sent as a byte, so it wraps below 256: 249 becomes 0.
            slot.DesignVersion = (slot.DesignVersion + 1) % 250;
            // A pose stored for the old car would be applied to the new design.
            lastStates.Remove(slot.Index);
            // every connected client but the server itself; in the lobby the
            // player who built the car already has it
            foreach (var connection in network.ConnectedClientsIds)
                if (connection != NetworkManager.ServerClientId && !(slot.IsRemote && slot.ClientId == connection && State == Phase.Lobby))
                    SendDesign(slot, connection);
        }

        private void SendDesign(PlayerSlot slot, ulong to)
        {
            var d = DesignOf(slot);
            if (d == null) return;
            var bytes = NetProtocol.Pack(d);
            using var w = NetProtocol.Writer(bytes.Length + 16);
            byte i = (byte)slot.Index;      w.WriteValueSafe(i);
            i = (byte)slot.DesignVersion;   w.WriteValueSafe(i);
            w.WriteValueSafe(bytes);
            // Fragmented delivery, because a packed design may not fit in one packet.
            Send("br.design", to, w, NetworkDelivery.ReliableFragmentedSequenced);
        }

        // the race begins once the countdown has run: that moment, on the
        // server's clock, goes out to everyone at once
        private void OnRaceStarted() { raceStartTime = Now + countdown; SendRoomNow(); }

        // ---------- server ----------

        private void UpdateServer(float dt)
        {
            if (!network || !network.IsListening) return;

            sendTimer -= dt;
            roomTimer -= dt;
            // Car poses go out 20 times a second.
            if (sendTimer <= 0f) { sendTimer = 0.05f; SendCars(); }
            // SendRoomNow sets the timer again, so the room goes out at least every 0.2 s, and
            // sooner when something changes.
            if (roomTimer <= 0f) SendRoomNow();

            // Only rooms with a master report themselves and close when empty.
            if (masterPort > 0)
            {
                registerTimer -= dt;
                if (registerTimer <= 0f) { registerTimer = 2f; ReportToMaster(); }

                // Any human in the room sets the count back to zero.
                emptyFor = HumanCount() == 0 ? emptyFor + dt : 0f;
                if (emptyFor > 30f && !closing)         // half a minute for a rejoin
                {
                    // Set first so Quit is called only once while the application shuts down.
                    closing = true;
                    Debug.Log("[server] room " + roomCode + " is empty: closing");
                    Application.Quit();
                }
            }
        }

        private void SendCars()
        {
            if (network.ConnectedClientsIds.Count == 0) return;
            var w = NetProtocol.Writer(512);
            try
            {
                var states = new List<CarState>();
                double now = Now;
                // Cars driven from elsewhere send the last state their driver
                // reported; the others are read off the server's physics.
                foreach (var s in slots)
                {
                    if (!s.Car) continue;
                    if (s.Proxy)
                    {
                        // A driven car with no reported pose yet is left out, so the count can be
                        // lower than the number of cars.
                        if (lastStates.TryGetValue(s.Index, out var held)) states.Add(held);
                    }
                    else
                        states.Add(CarState.Of(s.Car, s.Index, s.DesignVersion, now));
                }
                byte count = (byte)states.Count; w.WriteValueSafe(count);
                foreach (var s in states) s.Write(ref w);
                // Unreliable: a lost snapshot is replaced by the next one 0.05 s later.
                network.CustomMessagingManager.SendNamedMessageToAll("br.cars", w, NetworkDelivery.Unreliable);
            }
            finally
            {
                w.Dispose();
            }
        }

        private void SendRoomNow()
        {
            // The timer is set even when nothing can be sent, so a room with no clients doesn't
            // try again every frame.
            roomTimer = 0.2f;
            if (!network || !network.IsListening || network.ConnectedClientsIds.Count == 0) return;
            var w = NetProtocol.Writer(1024);
            try
            {
                // Fields are written one after another with no tags; adding, removing or moving
                // one changes the message for every client.
                byte phase = (byte)State;
                w.WriteValueSafe(phase);                                    // the phase
                float left = TimeLeft;
                w.WriteValueSafe(left);                                     // time left in it
                w.WriteValueSafe(raceStartTime);                            // the moment the race actually begins (server clock)
                // -1 outside the race.
                left = State == Phase.Race ? RaceEndsIn : -1f;
                w.WriteValueSafe(left);
                w.WriteValueSafe(CourseSeed);

                byte dirt = (byte)Settings.DirtLevel;                       // every room slider, so the joiner's lobby
                w.WriteValueSafe(dirt);                                     // reads the host's choices
                byte laps = (byte)Laps;
                w.WriteValueSafe(laps);
                byte cores = (byte)Settings.PowerCores;         w.WriteValueSafe(cores);
                byte minutes = (byte)Settings.BuildMinutes;     w.WriteValueSafe(minutes);
                byte bots = (byte)Settings.Bots;                w.WriteValueSafe(bots);
                w.WriteValueSafe(Settings.Modules);
                byte pieces = (byte)Settings.ModuleCount;       w.WriteValueSafe(pieces);
                WritePlan(ref w);

                var host = HostSlotOf();
                // 255 is written when there is no host slot.
                byte hostIndex = (byte)(host != null ? host.Index : 255);
                w.WriteValueSafe(hostIndex);
                w.WriteValueSafe(roomCode);
                byte count = (byte)Lobby.Slots; w.WriteValueSafe(count);

                for (int i = 0; i < Lobby.Slots; i++)
                {
                    var s = SlotAt(i);
                    bool occupied = s != null; w.WriteValueSafe(occupied);
                    if (s == null) continue;
                    w.WriteValueSafe(s.Name);
                    // A slot with no colour (-1) goes out as 0.
                    byte picked = (byte)Mathf.Max(0, s.ColorIndex); w.WriteValueSafe(picked);
                    bool isBot = s.Bot != null; w.WriteValueSafe(isBot);
                    w.WriteValueSafe(s.Ready);
                    // Built counts only in the lobby; in other phases it is always false.
                    bool built = State == Phase.Lobby && s.Car != null; w.WriteValueSafe(built);
                    byte dv = (byte)s.DesignVersion; w.WriteValueSafe(dv);         // which of this slot's designs is sent
                    byte grid = (byte)(s.Run != null ? s.Run.Slot : 255);          // on the race track; 255 off it
                    w.WriteValueSafe(grid);
                    var r = s.Result;
                    w.WriteValueSafe(r.Racing);
                    byte place = (byte)r.Place; w.WriteValueSafe(place);
                    byte lap = (byte)r.Lap; w.WriteValueSafe(lap);
                    w.WriteValueSafe(r.Finished);
                    w.WriteValueSafe(r.Time);
                    w.WriteValueSafe(r.BestLap);
                }

                network.CustomMessagingManager.SendNamedMessageToAll("br.room", w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally
            {
                w.Dispose();
            }
        }

        // ---------- the menu ----------

        private enum MenuPage { Main, Browse }

        private static readonly string KeyChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.:";
        private static readonly Color EmptyLabel = new Color(1f, 1f, 1f, 0.5f);

        private string   askWhat = "";

        // ---------- the course's modules ----------

        private static readonly Vector3 StripOrigin = new Vector3(1500f, 0f, -450f);

        // ---------- a headset, and the menus on it ----------

        private enum VrPage { Main, Browse, Keys }
        private enum VrTab { Garage, Room, Course, Players }
        private enum VrKey { Name, Code, Address }

        private Phase vrLastState = Phase.Race;
    }
}
