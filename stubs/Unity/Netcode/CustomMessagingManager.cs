// Stand-in for Unity.Netcode.CustomMessagingManager: keeps the named handlers; sends go nowhere yet.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        internal readonly Dictionary<string, HandleNamedMessageDelegate> namedHandlers =
            new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager()
        {
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            namedHandlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            namedHandlers.Remove(name);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
        }
    }
}
