// Stand-in for Mirror: the server's view of one client (a socket, or the host's own client in process).
using System.Collections.Generic;

namespace Mirror
{
    public class NetworkConnectionToClient
    {
        public readonly int connectionId;
        public NetworkIdentity identity { get; internal set; }
        public bool isReady { get; internal set; }

        internal readonly Link link; // null: the host's local client
        internal readonly HashSet<NetworkIdentity> observing = new HashSet<NetworkIdentity>();

        internal NetworkConnectionToClient(int connectionId, Link link)
        {
            this.connectionId = connectionId;
            this.link = link;
        }

        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            var payload = Wire.UserMessage(message);
            if (link != null) link.Send(payload);
            else NetworkClient.localMessages.Enqueue(payload);
        }

        public void Disconnect()
        {
            if (link != null) link.Close();
            else NetworkServer.DisconnectLocal();
        }

        public override string ToString() => $"connection({connectionId})";
    }
}
