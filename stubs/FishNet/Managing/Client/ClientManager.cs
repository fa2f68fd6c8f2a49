// Stand-in for FishNet (the network library): ClientManager, the local client of this process. Starting it
// connects to this process's server when that is started (host mode: Starting, then Started, with the server
// seeing a new connection); with no server it goes Starting then Stopped. Broadcasts are delivered synchronously.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        readonly NetworkManager m_NetworkManager;
        readonly Dictionary<Type, List<Delegate>> m_Handlers = new Dictionary<Type, List<Delegate>>();
        NetworkConnection m_Connection = NetworkConnection.Empty;

        internal ClientManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        public NetworkManager NetworkManager => m_NetworkManager;

        /// <summary>True while the local client is connected.</summary>
        public bool Started { get; private set; }

        /// <summary>This client's connection on the server (an empty, invalid connection while not connected).</summary>
        public NetworkConnection Connection => m_Connection;

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        public bool StartConnection() => m_NetworkManager.TransportManager.Transport.StartConnection(false);

        /// <summary>Sets the client address on the transport (for FishyFacepunch the host's SteamID) and connects.</summary>
        public bool StartConnection(string address)
        {
            m_NetworkManager.TransportManager.Transport.SetClientAddress(address);
            return StartConnection();
        }

        public bool StartConnection(string address, ushort port)
        {
            // In this stub the port is applied only when the transport is Tugboat; FishNet passes
            // it to the SetPort method of whichever transport is active.
            if (m_NetworkManager.TransportManager.Transport is FishNet.Transporting.Tugboat.Tugboat tugboat)
                tugboat.SetPort(port);
            return StartConnection(address);
        }

        public bool StopConnection() => m_NetworkManager.TransportManager.Transport.StopConnection(false);

        // ---- broadcasts ----

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler == null)
                return;
            if (!m_Handlers.TryGetValue(typeof(T), out var list))
                m_Handlers[typeof(T)] = list = new List<Delegate>();
            list.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handler == null || !m_Handlers.TryGetValue(typeof(T), out var list))
                return;
            int index = list.FindIndex(d => d.Equals(handler));
            if (index >= 0)
                list.RemoveAt(index);
        }

        /// <summary>Sends msg to the server, whose handlers get this client's connection.</summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || !m_Connection.IsActive)
            {
                Debug.LogWarning("[FishNet] Cannot send a broadcast to the server: the client is not started.");
                return;
            }
            // In this stub the message goes straight into this process's server handlers during
            // the call, instead of being sent through the transport as FishNet does.
            m_NetworkManager.ServerManager.Receive(m_Connection, message, channel);
        }

        internal void Receive<T>(T message, Channel channel) where T : struct, IBroadcast
        {
            if (!Started || !m_Handlers.TryGetValue(typeof(T), out var list))
                return;
            foreach (Delegate d in list.ToArray())
            {
                var handler = (Action<T, Channel>)d;
                Guard(() => handler(message, channel));
            }
        }

        // ---- internal: state ----

        internal void HandleTransportState(LocalConnectionState state, int transportIndex)
        {
            var server = m_NetworkManager.ServerManager;
            switch (state)
            {
                case LocalConnectionState.Started:
                    if (Started)
                    {
                        Raise(state, transportIndex);
                        return;
                    }
                    // In this stub the client can connect only to the server running in the same
                    // process, and it shares the server's connection object for itself.
                    NetworkConnection connection = server.AcceptConnection(transportIndex, null);
                    m_Connection = connection;
                    Started = true;
                    server.RaiseRemoteState(connection, RemoteConnectionState.Started);
                    if (!connection.IsActive)
                        return;
                    Raise(LocalConnectionState.Started, transportIndex);
                    if (connection.IsActive && Started)
                        server.BeginAuthentication(connection);
                    return;

                case LocalConnectionState.Stopping:
                    if (Started)
                    {
                        Started = false;
                        Raise(LocalConnectionState.Stopping, transportIndex);
                    }
                    return;

                case LocalConnectionState.Stopped:
                    Started = false;
                    NetworkConnection previous = m_Connection;
                    if (previous.IsValid)
                    {
                        foreach (NetworkObject networkObject in m_NetworkManager.ServerManager.Objects.SpawnedInOrder())
                            networkObject.StopOnClient();
                        m_Connection = NetworkConnection.Empty;
                        m_NetworkManager.ServerManager.RemoveConnection(previous);
                    }
                    Raise(LocalConnectionState.Stopped, transportIndex);
                    return;

                default:
                    Raise(state, transportIndex);
                    return;
            }
        }

        void Raise(LocalConnectionState state, int transportIndex)
        {
            var handler = OnClientConnectionState;
            if (handler == null)
                return;
            ClientConnectionStateArgs args = new ClientConnectionStateArgs(state, transportIndex);
            foreach (Delegate d in handler.GetInvocationList())
                Guard(() => ((Action<ClientConnectionStateArgs>)d)(args));
        }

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
