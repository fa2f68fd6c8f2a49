// Stand-in for FishNet (the network library): the Transport base class, its connection-state enums and event
// arguments. One process: a transport's server "listens" in this process, and a client start connects to the
// server of this process when it is started (host mode), otherwise it ends Stopped.
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Transporting
{
    public enum LocalConnectionState
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
    }

    public enum RemoteConnectionState
    {
        Stopped = 0,
        Started = 2,
    }

    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1,
    }

    public enum IPAddressType
    {
        IPv4 = 0,
        IPv6 = 1,
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;

        public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;

        public ServerConnectionStateArgs(LocalConnectionState connectionState, int transportIndex)
        {
            ConnectionState = connectionState;
            TransportIndex = transportIndex;
        }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;

        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex)
        {
            ConnectionState = connectionState;
            ConnectionId = connectionId;
            TransportIndex = transportIndex;
        }
    }

    /// <summary>Base of the transports. Holds the local server and client states and reports every change to
    /// the Multipass that lists it, else to the NetworkManager that uses it.</summary>
    public abstract class Transport : MonoBehaviour
    {
        // Runtime state: not copied by Instantiate.
        [System.NonSerialized] LocalConnectionState m_ServerState;
        [System.NonSerialized] LocalConnectionState m_ClientState;
        string m_ClientAddress = "localhost";

        /// <summary>The NetworkManager whose TransportManager uses this transport (set by the TransportManager).</summary>
        [System.NonSerialized] internal NetworkManager AssignedNetworkManager;

        public virtual LocalConnectionState GetConnectionState(bool server) => server ? m_ServerState : m_ClientState;

        public virtual string GetClientAddress() => m_ClientAddress;

        public virtual void SetClientAddress(string address) => m_ClientAddress = address ?? string.Empty;

        /// <summary>Starts the local server or the local client. A client reaches the server of this process.</summary>
        public virtual bool StartConnection(bool server)
        {
            if (server)
            {
                if (m_ServerState != LocalConnectionState.Stopped)
                    return false;
                SetConnectionState(true, LocalConnectionState.Starting);
                if (!CanStartServer())
                {
                    SetConnectionState(true, LocalConnectionState.Stopped);
                    return false;
                }
                SetConnectionState(true, LocalConnectionState.Started);
                return true;
            }

            if (m_ClientState != LocalConnectionState.Stopped)
                return false;
            SetConnectionState(false, LocalConnectionState.Starting);
            NetworkManager manager = ResolveNetworkManager();
            bool reachable = manager != null && manager.ServerManager.Started;
            SetConnectionState(false, reachable ? LocalConnectionState.Started : LocalConnectionState.Stopped);
            return true;
        }

        /// <summary>Stops the local server or client; false when it was already stopped.</summary>
        public virtual bool StopConnection(bool server)
        {
            LocalConnectionState current = server ? m_ServerState : m_ClientState;
            if (current == LocalConnectionState.Stopped || current == LocalConnectionState.Stopping)
                return false;
            SetConnectionState(server, LocalConnectionState.Stopping);
            SetConnectionState(server, LocalConnectionState.Stopped);
            return true;
        }

        /// <summary>Disconnects one client of the server.</summary>
        public virtual bool StopConnection(int connectionId, bool immediately)
        {
            NetworkManager manager = ResolveNetworkManager();
            if (manager == null || !manager.ServerManager.Clients.TryGetValue(connectionId, out var connection))
                return false;
            connection.Disconnect(immediately);
            return true;
        }

        /// <summary>The address of a connected client (what the transport knows the peer by).</summary>
        public virtual string GetConnectionAddress(int connectionId)
        {
            NetworkManager manager = ResolveNetworkManager();
            if (manager == null || !manager.ServerManager.Clients.TryGetValue(connectionId, out var connection))
                return string.Empty;
            if (connection.RemoteAddress != null)
                return connection.RemoteAddress;
            return LocalClientAddress();
        }

        /// <summary>How this transport names the host's own client.</summary>
        protected virtual string LocalClientAddress() => "127.0.0.1";

        /// <summary>Whether the server may start (FishyFacepunch needs Steam).</summary>
        protected virtual bool CanStartServer() => true;

        internal void SetConnectionState(bool server, LocalConnectionState state)
        {
            if (server)
                m_ServerState = state;
            else
                m_ClientState = state;

            Multipass.Multipass parent = FindParentMultipass();
            if (parent != null)
            {
                parent.HandleChildState(this, server, state);
                return;
            }

            NetworkManager manager = ResolveNetworkManager();
            if (manager != null && manager.TransportManager.Transport == this)
                manager.HandleTransportState(server, state, 0);
        }

        Multipass.Multipass FindParentMultipass()
        {
            if (this is Multipass.Multipass || gameObject == null)
                return null;
            foreach (Multipass.Multipass multipass in GetComponents<Multipass.Multipass>())
            {
                if (multipass != null && multipass.Transports.Contains(this))
                    return multipass;
            }
            return null;
        }

        internal NetworkManager ResolveNetworkManager()
        {
            if (AssignedNetworkManager != null)
                return AssignedNetworkManager;
            if (gameObject != null)
            {
                NetworkManager local = GetComponent<NetworkManager>();
                if (local != null)
                    return local;
            }
            return InstanceFinder.NetworkManager;
        }
    }
}
