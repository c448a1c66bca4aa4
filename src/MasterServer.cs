/*
 * Runs a UDP master on one port that starts room servers as child processes and keeps them by
 * four-letter code. A CREATE starts a process on a free port and keeps the asker's endpoint; the
 * room's REG reports, accepted only from this machine, fill in its report, and the first one
 * answers that asker. FIND and LIST answer only from rooms that have reported. Begin must open the
 * socket first: until it does, Update does nothing, and each frame it reads every waiting datagram
 * and then drops rooms whose time has run out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = System.Random;

namespace BlockRacers
{
    /// <summary>Lists rooms, makes new ones and finds them by code.</summary>
    public class MasterServer : MonoBehaviour
    {
        /// <summary>A room that hasn't reported for this long is forgotten (it reports every 2 s).</summary>
        const float Silence = 10f;
        /// <summary>How long a new room has to report before its CREATE fails.</summary>
        const float StartTime = 30f;

        class Room
        {
            public string Code;
            public int Port;
            public Process Process;
            /// <summary>Who asked for it, answered once it reports; null after that.</summary>
            public IPEndPoint Asker;
            /// <summary>
            /// Unscaled time of creation, then of each report; Update measures a room's silence
            /// from it.
            /// </summary>
            public float Since;
            /// <summary>Its last report from host to laps, in the report's order; null until the first.</summary>
            public string[] Report;
            public bool Private;
        }

        /// <summary>
        /// Keyed by Code; a room is added only once its process has started.
        /// </summary>
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly Random random = new Random();
        UdpClient socket;
        int port;

        public void Begin(int port)
        {
            this.port = port;
            // On failure the socket stays null, so Update returns early and the master stays
            // silent.
            try
            {
                socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            }
            catch (SocketException e)
            {
                Debug.LogError("[master] couldn't listen on port " + port + ": " + e.Message);
                return;
            }
            Debug.Log("[master] listening on port " + port);
        }

        void Update()
        {
            if (socket == null) return;
            // Reads every datagram waiting this frame; a failed receive skips just that one.
            while (socket.Available > 0)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = socket.Receive(ref from); }
                catch (SocketException) { continue; }
                Handle(Encoding.UTF8.GetString(data).Split('|'), from);
            }
            // Iterates a copy because expired rooms are removed from the dictionary inside the
            // loop.
            foreach (Room room in new List<Room>(rooms.Values))
            {
                // A room that hasn't reported gets 30 s from creation; one that has gets 10 s from
                // its last report. For example, a room last reported at t = 5 is dropped on the
                // first frame after t = 15.
                if (Time.unscaledTime - room.Since <= (room.Report == null ? StartTime : Silence)) continue;
                rooms.Remove(room.Code);
                if (room.Report == null)
                {
                    Debug.LogWarning("[master] room " + room.Code + " never reported: giving up on it");
                    // The asker is still set here, because Registered clears it on the first
                    // report and no report came.
                    Answer(room.Asker, "ERR|The new room didn't start. Try again.");
                    // The process may exit between the check and the Kill; that exception is
                    // caught and ignored.
                    try { if (room.Process != null && !room.Process.HasExited) room.Process.Kill(); }
                    catch (InvalidOperationException) { }
                }
                else Debug.Log("[master] room " + room.Code + " stopped reporting: forgotten");
                room.Process?.Dispose();
            }
        }

        void OnDestroy()
        {
            socket?.Close();
            socket = null;
        }

        // Every datagram starts with the tag; anything else is ignored.
        void Handle(string[] f, IPEndPoint from)
        {
            if (f.Length < 2 || f[0] != MasterClient.Tag) return;
            switch (f[1])
            {
                // A REG needs 12 fields: tag, REG, code, eight report fields and the private flag.
                case "REG":
                    // Only rooms on this machine report, and only the ones made here are kept.
                    if (f.Length >= 12 && IPAddress.IsLoopback(from.Address) && rooms.TryGetValue(f[2], out Room room))
                        Registered(room, f);
                    break;
                case "FIND":
                    // A missing code becomes empty, which never matches one from NewCode, so the
                    // asker gets ERR.
                    string code = f.Length > 2 ? f[2] : "";
                    Answer(from, rooms.TryGetValue(code, out Room found) && found.Report != null
                        ? "OK|" + found.Code + "|" + found.Port
                        : "ERR|There's no room with the code " + code + ".");
                    break;
                case "LIST":
                    var list = new StringBuilder("LIST");
                    foreach (Room r in rooms.Values)
                        if (r.Report != null && !r.Private) list.Append('\n').Append(r.Code).Append('|').Append(string.Join("|", r.Report));
                    Answer(from, list.ToString());
                    break;
                case "CREATE":
                    Create(f, from);
                    break;
            }
        }

        void Registered(Room room, string[] f)
        {
            if (room.Report == null) Debug.Log("[master] room " + room.Code + " is up on port " + room.Port);
            // A new array on each report, so what LIST sends reflects only the latest report.
            room.Report = new string[8];
            Array.Copy(f, 3, room.Report, 0, 8);
            room.Private = f[11] == "1";
            room.Since = Time.unscaledTime;
            // A later report only refreshes Since; the OK goes out once.
            if (room.Asker == null) return;
            Answer(room.Asker, "OK|" + room.Code + "|" + room.Port);
            room.Asker = null;
        }

        // CREATE|name|bots|dirt|powerCores|buildMinutes|laps|private|modules|moduleCount
        void Create(string[] f, IPEndPoint from)
        {
            var numbers = new int[8];
            // Exactly 11 fields: tag, CREATE, name and eight integers, all of which must parse.
            bool readable = f.Length == 11;
            for (int i = 0; readable && i < numbers.Length; i++) readable = int.TryParse(f[i + 3], out numbers[i]);
            if (!readable)
            {
                Answer(from, "ERR|The master couldn't read that request.");
                return;
            }
            var room = new Room { Code = NewCode(), Port = FreePort(), Asker = from, Since = Time.unscaledTime };
            // FreePort gives 0 when every port above the master's is held or busy.
            if (room.Port == 0)
            {
                Answer(from, "ERR|The master has no free port for a room.");
                return;
            }
            // The name, f[2], is only logged; the private field, f[8], becomes the -private switch
            // below rather than a value.
            var switches = new List<string>
            {
                "-batchmode", "-server", "-port", room.Port.ToString(), "-code", room.Code, "-master", port.ToString(),
                "-bots", f[3], "-dirt", f[4], "-cores", f[5], "-build", f[6], "-laps", f[7], "-modules", f[9], "-sections", f[10],
            };
            // numbers[5] is f[8], the private field.
            if (numbers[5] != 0) switches.Add("-private");
            try
            {
                room.Process = StartRoom(switches);
            }
            catch (Exception e)
            {
                Debug.LogError("[master] couldn't start a room: " + e.Message);
                Answer(from, "ERR|The master couldn't start a room.");
                return;
            }
            // Kept only after the process starts, so a failed start leaves nothing to expire.
            rooms[room.Code] = room;
            Debug.Log("[master] starting room " + room.Code + " on port " + room.Port + " for " + f[2]);
        }

        /// <summary>Starts this program again with the switches, as a room server of its own.</summary>
        protected virtual Process StartRoom(List<string> switches)
        {
            // The child runs the same executable as this one.
            var start = new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false, RedirectStandardInput = true };
            // Run through "dotnet", the program is the entry assembly that dotnet was given.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                start.ArgumentList.Add(Assembly.GetEntryAssembly().Location);
            foreach (string s in switches) start.ArgumentList.Add(s);
            return Process.Start(start);
        }

        /// <summary>
        /// Draws four letters A to Z again until the code is unused, out of 26^4 = 456,976.
        /// </summary>
        string NewCode()
        {
            string code;
            do
            {
                var letters = new char[4];
                for (int i = 0; i < letters.Length; i++) letters[i] = (char)('A' + random.Next(26));
                code = new string(letters);
            } while (rooms.ContainsKey(code));
            return code;
        }

        // The first port above the master's that no room holds and nothing else listens on; 0 when none.
        int FreePort()
        {
            // Ports of known rooms are skipped even if their process hasn't bound yet.
            var taken = new HashSet<int>();
            foreach (Room r in rooms.Values) taken.Add(r.Port);
            for (int p = port + 1; p <= IPEndPoint.MaxPort; p++)
            {
                if (taken.Contains(p)) continue;
                try
                {
                    // A TCP listener that starts shows nothing on this machine holds the port for
                    // TCP; the UDP side isn't probed.
                    var probe = new TcpListener(IPAddress.Any, p);
                    probe.Start();
                    probe.Stop();
                    return p;
                }
                catch (SocketException)
                {
                }
            }
            return 0;
        }

        /// <summary>
        /// A failed send is only logged, so one bad endpoint can't stop the loop in Update.
        /// </summary>
        void Answer(IPEndPoint to, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            try { socket.Send(data, data.Length, to); }
            catch (SocketException e) { Debug.LogWarning("[master] couldn't answer " + to + ": " + e.Message); }
        }
    }
}
