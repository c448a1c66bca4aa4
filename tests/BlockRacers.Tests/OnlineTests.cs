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
        [Fact]
        public void AServerRefusesOneClientWithItsReasonAndTalksWithTheOther()
        {
            Host.Start();
            ushort port = (ushort)FreePort();
            NetworkManager server = Manager(port), stranger = Manager(port), player = Manager(port);
            server.ConnectionApprovalCallback = (request, response) =>
            {
                response.Approved = NetProtocol.ReadPayload(request.Payload, out int version, out _, out _, out _) && version == 12;
                if (!response.Approved) response.Reason = "This doesn't look like Block Racers.";
            };
            var heard = new List<string>();
            var dropped = new List<ulong>();
            ulong from = 99;
            server.OnClientDisconnectCallback += id => dropped.Add(id);
            server.CustomMessagingManager.RegisterNamedMessageHandler("br.test", (sender, r) => { from = sender; r.ReadValueSafe(out string s); heard.Add(s); });
            player.CustomMessagingManager.RegisterNamedMessageHandler("br.test", (sender, r) => { r.ReadValueSafe(out string s); heard.Add(s); });
            bool strangerLeft = false, playerLeft = false;
            stranger.OnClientDisconnectCallback += _ => strangerLeft = true;
            player.OnClientDisconnectCallback += _ => playerLeft = true;
            stranger.NetworkConfig.ConnectionData = new byte[] { 1, 2, 3 };
            player.NetworkConfig.ConnectionData = NetProtocol.ConnectPayload("Ann", 2);

            Assert.True(server.StartServer());
            Assert.True(stranger.StartClient());
            Assert.True(player.StartClient());
            Until(() => strangerLeft && server.ConnectedClientsIds.Count == 1 && player.LocalClientId != 0);

            Assert.Equal("This doesn't look like Block Racers.", stranger.DisconnectReason);
            Assert.False(stranger.IsListening);
            Assert.Equal(player.LocalClientId, server.ConnectedClientsIds[0]);
            Send(server, "br.test", player.LocalClientId, "one");
            Send(server, "br.test", player.LocalClientId, "two");
            Send(player, "br.test", NetworkManager.ServerClientId, "three");
            Until(() => heard.Count == 3);
            Assert.Equal(new[] { "one", "two" }, heard.FindAll(s => s != "three"));
            Assert.Equal(player.LocalClientId, from);
            // The client's clock follows the server's, not its own start.
            Until(() => Math.Abs(player.ServerTime.Time - server.ServerTime.Time) < 0.05);

            server.DisconnectClient(player.LocalClientId, "The host removed you from the room.");
            Until(() => playerLeft && dropped.Count == 1);
            Assert.Equal("The host removed you from the room.", player.DisconnectReason);
            Assert.Empty(server.ConnectedClientsIds);
        }

        [Fact]
        public void TheConnectPayloadCarriesProtocolNameColorAndDevice()
        {
            byte[] payload = NetProtocol.ConnectPayload("Ann", -1);

            Assert.True(NetProtocol.ReadPayload(payload, out int version, out string name, out int color, out string device));
            Assert.Equal((12, "Ann", -1, SystemInfo.deviceUniqueIdentifier), (version, name, color, device));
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
            Assert.True(w.Length <= 63);
            // A second state follows the first, as in br.cars.
            state.Write(ref w);
            var r = new FastBufferReader(w, Allocator.Temp);

            for (int i = 0; i < 2; i++)
            {
                CarState back = CarState.Read(ref r);
                Assert.Equal((state.Slot, state.DesignVersion, state.Time), (back.Slot, back.DesignVersion, back.Time));
                Assert.Equal((state.Position, state.Velocity), (back.Position, back.Velocity));
                Assert.Equal((state.Rotation.x, state.Rotation.y, state.Rotation.z, state.Rotation.w), (back.Rotation.x, back.Rotation.y, back.Rotation.z, back.Rotation.w));
            }
            Assert.Equal(r.Length, r.Position);
        }

        [Fact(Skip = "needs the Build a car issue")]
        public void APackedDesignUnpacksToTheSameBlocks()
        {
            var design = new VehicleDesign();
            design.blocks.Add(new BlockData { type = BlockType.Seat, min = new Vector3Int(-1, 0, -2), size = new Vector3Int(2, 3, 2), orientation = 5, color = new Color(1f, 0f, 0f, 1f) });
            design.blocks.Add(new BlockData { type = BlockType.RoadWheel, min = new Vector3Int(3, 0, 0), size = new Vector3Int(1, 2, 2), orientation = 0, color = Color.white });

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
            Assert.Null(NetProtocol.Unpack(null));
            Assert.Null(NetProtocol.Unpack(new byte[0]));
            Assert.Null(NetProtocol.Unpack(new byte[] { 0xff, 0xfe, 0x01, 0x02, 0x03 }));
        }

        static NetworkManager Manager(ushort port)
        {
            var holder = new GameObject("Network");
            holder.SetActive(false);
            var transport = holder.AddComponent<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", port, "127.0.0.1");
            var network = holder.AddComponent<NetworkManager>();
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

        // Frames of 1/60 s until done, a few real seconds at most.
        static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 5, "Timed out waiting");
                Host.Step(1f / 60f);
                Thread.Sleep(1);
            }
        }

        // A port nothing on this machine uses right now, for TCP and UDP alike.
        static int FreePort()
        {
            while (true)
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                tcp.Stop();
                try
                {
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
