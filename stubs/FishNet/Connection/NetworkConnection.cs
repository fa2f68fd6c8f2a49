// Stand-in for FishNet (the network library): NetworkConnection, one client as the server sees it (and the
// local client's own connection). Compared by reference; an unset owner is an empty, invalid connection.
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine.SceneManagement;

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal static readonly NetworkConnection Empty = new NetworkConnection(null, -1, -1, null);

        readonly HashSet<NetworkObject> m_Objects = new HashSet<NetworkObject>();
        readonly HashSet<Scene> m_Scenes = new HashSet<Scene>();
        bool m_Disconnecting;

        internal NetworkConnection(NetworkManager networkManager, int clientId, int transportIndex, string remoteAddress)
        {
            NetworkManager = networkManager;
            ClientId = clientId;
            TransportIndex = transportIndex;
            RemoteAddress = remoteAddress;
        }

        public NetworkManager NetworkManager { get; }

        /// <summary>The id the server gave this client (numbered from 0 per server start); -1 when unset.</summary>
        public int ClientId { get; }

        public int TransportIndex { get; }

        /// <summary>Address of a simulated remote peer; null for the host's own client.</summary>
        internal string RemoteAddress { get; }

        internal bool Connected;
        internal bool StartScenesLoaded;

        /// <summary>True while connected and not disconnecting.</summary>
        public bool IsActive => ClientId >= 0 && Connected && !m_Disconnecting;

        public bool IsValid => ClientId >= 0;

        public bool IsAuthenticated { get; internal set; }

        /// <summary>True for the local client's own connection while that client is started.</summary>
        public bool IsLocalClient
            => NetworkManager != null && ClientId >= 0 && NetworkManager.ClientManager.Started
               && ReferenceEquals(NetworkManager.ClientManager.Connection, this);

        /// <summary>The first object spawned with this connection as owner that is still owned by it.</summary>
        public NetworkObject FirstObject { get; internal set; }

        /// <summary>Spawned objects owned by this connection.</summary>
        public HashSet<NetworkObject> Objects => m_Objects;

        /// <summary>The scenes this connection has loaded (the server's view).</summary>
        public HashSet<Scene> Scenes => m_Scenes;

        public bool LoadedStartScenes() => StartScenesLoaded;

        public bool LoadedStartScenes(bool asServer) => StartScenesLoaded;

        public string GetAddress()
        {
            if (NetworkManager == null || ClientId < 0)
                return string.Empty;
            return NetworkManager.TransportManager.Transport.GetConnectionAddress(ClientId);
        }

        /// <summary>Disconnects this client from the server (raises OnRemoteConnectionState Stopped, despawns
        /// its objects, and stops the local client when it is the host's own connection).</summary>
        public void Disconnect(bool immediately)
        {
            if (NetworkManager == null || !IsActive)
                return;
            NetworkManager.ServerManager.DisconnectClient(this);
        }

        readonly List<object> m_SimulatedBroadcasts = new List<object>();

        /// <summary>Stand-in only: broadcasts the server sent to a simulated remote client (see
        /// ServerManager.ConnectSimulatedRemoteClient), oldest first.</summary>
        public IReadOnlyList<object> SimulatedBroadcasts => m_SimulatedBroadcasts;

        /// <summary>Stand-in only: a simulated remote client sends a broadcast to the server.</summary>
        public void SimulateBroadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (RemoteAddress == null || NetworkManager == null)
                return;
            NetworkManager.ServerManager.Receive(this, message, channel);
        }

        internal void RecordSimulatedBroadcast<T>(T message)
        {
            if (RemoteAddress != null)
                m_SimulatedBroadcasts.Add(message);
        }

        internal void SetDisconnecting(bool value) => m_Disconnecting = value;

        internal void AddObject(NetworkObject networkObject)
        {
            m_Objects.Add(networkObject);
            if (FirstObject == null)
                FirstObject = networkObject;
        }

        internal void RemoveObject(NetworkObject networkObject)
        {
            m_Objects.Remove(networkObject);
            if (!ReferenceEquals(FirstObject, networkObject))
                return;
            FirstObject = null;
            foreach (NetworkObject other in m_Objects)
            {
                if (other != null)
                {
                    FirstObject = other;
                    break;
                }
            }
        }

        public override string ToString() => "Id [" + ClientId + "] Address [" + GetAddress() + "]";
    }
}
