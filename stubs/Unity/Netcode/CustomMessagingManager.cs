// Stand-in for Unity.Netcode.CustomMessagingManager: named messages through its NetworkManager, in the order sent.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        internal readonly Dictionary<string, HandleNamedMessageDelegate> namedHandlers =
            new Dictionary<string, HandleNamedMessageDelegate>();

        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            namedHandlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            namedHandlers.Remove(name);
        }

        /// <summary>Every delivery arrives, in the order sent: the stand-in's transport is a stream.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The networkDelivery argument is ignored in this stub, unlike Unity, which sends by
            // the delivery type given; here every message arrives reliably and in order.
            manager.SendNamed(messageName, clientId, messageStream.ToArray());
        }

        /// <summary>From the server to every approved client.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!manager.IsServer) return;
            byte[] payload = messageStream.ToArray();
            foreach (ulong id in manager.ConnectedClientsIds) manager.SendNamed(messageName, id, payload);
        }
    }
}
