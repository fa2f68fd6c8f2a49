// Stand-in for FishNet (the network library): ServerManager, the server side of this process. It follows the
// transport's server state, keeps the connected clients (numbered from 0 per server start), admits them through
// authentication (every client passes), spawns and despawns NetworkObjects and delivers broadcasts synchronously.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Authenticating;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        readonly NetworkManager m_NetworkManager;
        readonly Dictionary<int, NetworkConnection> m_Clients = new Dictionary<int, NetworkConnection>();
        readonly Dictionary<Type, List<(Delegate Handler, bool RequireAuthentication)>> m_Handlers =
            new Dictionary<Type, List<(Delegate, bool)>>();
        int m_NextClientId;

        internal ServerManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
            Objects = new ServerObjects(networkManager);
        }

        public NetworkManager NetworkManager => m_NetworkManager;

        /// <summary>True while the server is started on at least one transport.</summary>
        public bool Started { get; private set; }

        /// <summary>The connected clients by ClientId (the host's own client included).</summary>
        public Dictionary<int, NetworkConnection> Clients => m_Clients;

        public ServerObjects Objects { get; }

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;

        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        public event Action<NetworkConnection, bool> OnAuthenticationResult;

        // ---- starting and stopping ----

        public bool StartConnection() => m_NetworkManager.TransportManager.Transport.StartConnection(true);

        public bool StartConnection(ushort port)
        {
            if (m_NetworkManager.TransportManager.Transport is FishNet.Transporting.Tugboat.Tugboat tugboat)
                tugboat.SetPort(port);
            return StartConnection();
        }

        /// <summary>
        /// The sendDisconnectMessage argument is ignored here; in FishNet, passing true sends
        /// clients a disconnect message before the server stops.
        /// </summary>
        public bool StopConnection(bool sendDisconnectMessage) => m_NetworkManager.TransportManager.Transport.StopConnection(true);

        /// <summary>None: nothing in the game sets a server authenticator (its server half is not here), so every client is admitted.</summary>
        public Authenticator GetAuthenticator() => null;

        // ---- spawning ----

        public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection = null)
        {
            if (networkObject == null)
            {
                Debug.LogWarning("[FishNet] Spawn called with a null NetworkObject.");
                return;
            }
            if (!Started)
            {
                Debug.LogWarning("[FishNet] Cannot spawn " + networkObject.name + ": the server is not started.");
                return;
            }
            if (networkObject.IsSpawned)
            {
                Debug.LogWarning("[FishNet] " + networkObject.name + " is already spawned.");
                return;
            }
            // Here the observers are every active, authenticated client; FishNet instead filters
            // them through the object's observer conditions.
            Objects.Spawn(networkObject, ownerConnection, ObserverConnections());
        }

        public void Spawn(GameObject target, NetworkConnection ownerConnection = null)
        {
            NetworkObject networkObject = target != null ? target.GetComponent<NetworkObject>() : null;
            if (networkObject == null)
            {
                Debug.LogWarning("[FishNet] Spawn: the GameObject has no NetworkObject.");
                return;
            }
            Spawn(networkObject, ownerConnection);
        }

        /// <summary>Despawns the object: stop callbacks, then it is destroyed (a scene object is deactivated).</summary>
        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned)
                return;
            networkObject.DespawnOnServer(true);
        }

        public void Despawn(GameObject target)
        {
            if (target != null)
                Despawn(target.GetComponent<NetworkObject>());
        }

        // ---- broadcasts ----

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true)
            where T : struct, IBroadcast
        {
            if (handler == null)
                return;
            if (!m_Handlers.TryGetValue(typeof(T), out var list))
                m_Handlers[typeof(T)] = list = new List<(Delegate, bool)>();
            list.Add((handler, requireAuthentication));
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler == null || !m_Handlers.TryGetValue(typeof(T), out var list))
                return;
            int index = list.FindIndex(entry => entry.Handler.Equals(handler));
            if (index >= 0)
                list.RemoveAt(index);
        }

        /// <summary>Sends msg to every connected client (authenticated ones only when requireAuthenticated).</summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable)
            where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning("[FishNet] Cannot broadcast to clients: the server is not started.");
                return;
            }
            foreach (NetworkConnection connection in m_Clients.Values.ToArray())
                Broadcast(connection, message, requireAuthenticated, channel);
        }

        /// <summary>Sends msg to one client.</summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true,
            Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || connection == null || !connection.IsActive)
                return;
            if (requireAuthenticated && !connection.IsAuthenticated)
                return;
            if (connection.IsLocalClient)
                m_NetworkManager.ClientManager.Receive(message, channel);
            else
                connection.RecordSimulatedBroadcast(message);
        }

        /// <summary>A client's broadcast arriving at the server's handlers.</summary>
        internal void Receive<T>(NetworkConnection sender, T message, Channel channel) where T : struct, IBroadcast
        {
            if (!Started || sender == null || !sender.IsActive)
                return;
            if (!m_Handlers.TryGetValue(typeof(T), out var list))
                return;
            foreach (var entry in list.ToArray())
            {
                if (entry.RequireAuthentication && !sender.IsAuthenticated)
                    continue;
                var handler = (Action<NetworkConnection, T, Channel>)entry.Handler;
                Guard(() => handler(sender, message, channel));
            }
        }

        // ---- host/test API of the stand-in ----

        /// <summary>Stand-in only: a client from another machine connects with the given address (for
        /// FishyFacepunch its SteamID string). It is admitted like any client; broadcasts sent to it are kept in
        /// NetworkConnection.SimulatedBroadcasts; NetworkConnection.SimulateBroadcast sends one from it.</summary>
        public NetworkConnection ConnectSimulatedRemoteClient(string address)
        {
            if (!Started)
                return null;
            int transportIndex = m_NetworkManager.TransportManager.Transport is FishNet.Transporting.Multipass.Multipass multipass
                ? Math.Max(0, multipass.StartedServerIndex()) : 0;
            NetworkConnection connection = AcceptConnection(transportIndex, address ?? string.Empty);
            RaiseRemoteState(connection, RemoteConnectionState.Started);
            if (connection.IsActive)
                BeginAuthentication(connection);
            return connection;
        }

        // ---- internal: connections ----

        internal IEnumerable<NetworkConnection> ObserverConnections()
            => m_Clients.Values.Where(c => c.IsActive && c.IsAuthenticated).ToArray();

        internal NetworkConnection AcceptConnection(int transportIndex, string remoteAddress)
        {
            // ClientId comes from a counter in this stub; in FishNet it is the connection id that
            // the transport assigns.
            NetworkConnection connection = new NetworkConnection(m_NetworkManager, m_NextClientId++, transportIndex, remoteAddress);
            connection.Connected = true;
            m_Clients[connection.ClientId] = connection;
            return connection;
        }

        internal void RaiseRemoteState(NetworkConnection connection, RemoteConnectionState state)
        {
            var handler = OnRemoteConnectionState;
            if (handler == null)
                return;
            RemoteConnectionStateArgs args = new RemoteConnectionStateArgs(state, connection.ClientId, connection.TransportIndex);
            foreach (Delegate d in handler.GetInvocationList())
                Guard(() => ((Action<NetworkConnection, RemoteConnectionStateArgs>)d)(connection, args));
        }

        /// <summary>Admits a new client (see GetAuthenticator): raises OnAuthenticationResult and
        /// shows it the spawned objects.</summary>
        internal void BeginAuthentication(NetworkConnection connection)
        {
            if (connection == null || !connection.IsActive || !m_Clients.ContainsKey(connection.ClientId))
                return;
            if (connection.IsAuthenticated)
                return;
            connection.IsAuthenticated = true;
            // This stub sets StartScenesLoaded at once; in FishNet the server sets it only when
            // the client reports that its start scenes have loaded.
            connection.StartScenesLoaded = true;
            m_NetworkManager.SceneManager.AddLoadedScenesTo(connection);

            var handler = OnAuthenticationResult;
            if (handler != null)
            {
                foreach (Delegate d in handler.GetInvocationList())
                    Guard(() => ((Action<NetworkConnection, bool>)d)(connection, true));
            }

            if (!connection.IsActive)
                return;
            foreach (NetworkObject networkObject in Objects.SpawnedInOrder())
                networkObject.ObserverAdded(connection);
        }

        /// <summary>Removes a client: OnRemoteConnectionState Stopped, then its owned objects are despawned; the
        /// local client is stopped too when it was the host's own connection.</summary>
        internal void DisconnectClient(NetworkConnection connection)
        {
            bool wasLocal = ReferenceEquals(m_NetworkManager.ClientManager.Connection, connection)
                            && m_NetworkManager.ClientManager.Started;
            RemoveConnection(connection);
            if (wasLocal)
                m_NetworkManager.ClientManager.StopConnection();
        }

        internal void RemoveConnection(NetworkConnection connection)
        {
            if (connection == null || !m_Clients.TryGetValue(connection.ClientId, out var known) || !ReferenceEquals(known, connection))
                return;
            connection.SetDisconnecting(true);
            RaiseRemoteState(connection, RemoteConnectionState.Stopped);
            m_Clients.Remove(connection.ClientId);
            foreach (NetworkObject owned in connection.Objects.ToArray())
            {
                if (owned != null && owned.IsSpawned)
                    Despawn(owned);
            }
            connection.Connected = false;
            connection.IsAuthenticated = false;
            connection.StartScenesLoaded = false;
            connection.Scenes.Clear();
        }

        // ---- internal: transport state ----

        internal void HandleTransportState(LocalConnectionState state, int transportIndex)
        {
            bool anyStarted = m_NetworkManager.TransportManager.Transport.GetConnectionState(true) == LocalConnectionState.Started;
            if (state == LocalConnectionState.Started && !Started)
            {
                Started = true;
                m_NextClientId = 0;
                Objects.SpawnSceneObjects();
            }
            else if ((state == LocalConnectionState.Stopping || state == LocalConnectionState.Stopped) && Started && !anyStarted)
            {
                Started = false;
                RaiseServerState(state == LocalConnectionState.Stopped ? LocalConnectionState.Stopping : state, transportIndex);
                TearDown();
                if (state == LocalConnectionState.Stopping)
                    return;
            }
            RaiseServerState(state, transportIndex);
        }

        void TearDown()
        {
            foreach (NetworkConnection connection in m_Clients.Values.ToArray())
                DisconnectClient(connection);
            Objects.DespawnAll();
        }

        void RaiseServerState(LocalConnectionState state, int transportIndex)
        {
            var handler = OnServerConnectionState;
            if (handler == null)
                return;
            ServerConnectionStateArgs args = new ServerConnectionStateArgs(state, transportIndex);
            foreach (Delegate d in handler.GetInvocationList())
                Guard(() => ((Action<ServerConnectionStateArgs>)d)(args));
        }

        /// <summary>
        /// This stub runs each handler in its own try block, so a handler that throws is logged and
        /// the remaining handlers still run. FishNet invokes its events directly, so there an
        /// exception stops the handlers after it.
        /// </summary>
        static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
