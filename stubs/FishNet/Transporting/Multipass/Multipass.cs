// Stand-in for FishNet (the network library): Multipass, the transport that runs several transports at once
// (servers on any of them, the client on the chosen one). The list lives in the private field _transports.
using System.Collections.Generic;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Transporting.Multipass
{
    public class Multipass : Transport
    {
        [SerializeField]
        private List<Transport> _transports = new List<Transport>();

        [System.NonSerialized] Transport m_ClientTransport;

        /// <summary>The transports, in the order they were added (the list behind _transports).</summary>
        public IList<Transport> Transports => _transports;

        public void SetClientTransport(Transport transport)
        {
            m_ClientTransport = transport;
        }

        public void SetClientTransport<T>() where T : Transport
        {
            foreach (Transport transport in _transports)
            {
                if (transport is T)
                {
                    m_ClientTransport = transport;
                    return;
                }
            }
        }

        /// <summary>
        /// With no client transport chosen, this stub falls back to the first listed transport
        /// (null on an empty list). FishNet's Multipass does not fall back: it logs that the client
        /// transport is not set and leaves the client unstarted.
        /// </summary>
        Transport CurrentClientTransport()
        {
            if (m_ClientTransport != null)
                return m_ClientTransport;
            return _transports.Count > 0 ? _transports[0] : null;
        }

        public override string GetClientAddress() => CurrentClientTransport()?.GetClientAddress() ?? string.Empty;

        public override void SetClientAddress(string address)
        {
            CurrentClientTransport()?.SetClientAddress(address);
        }

        public override LocalConnectionState GetConnectionState(bool server)
        {
            if (!server)
            {
                Transport client = CurrentClientTransport();
                return client != null ? client.GetConnectionState(false) : LocalConnectionState.Stopped;
            }

            // Without an index, this stub reports the server as Started if any listed transport is
            // Started, else Starting, else Stopping, else Stopped. FishNet's Multipass does not
            // support this for the server: it logs an error, returns Stopped and points to the
            // overload that takes an index.
            bool starting = false, stopping = false;
            foreach (Transport transport in _transports)
            {
                if (transport == null)
                    continue;
                LocalConnectionState state = transport.GetConnectionState(true);
                if (state == LocalConnectionState.Started)
                    return LocalConnectionState.Started;
                starting |= state == LocalConnectionState.Starting;
                stopping |= state == LocalConnectionState.Stopping;
            }
            if (starting)
                return LocalConnectionState.Starting;
            return stopping ? LocalConnectionState.Stopping : LocalConnectionState.Stopped;
        }

        /// <summary>Server: starts every listed transport's server. Client: starts the client transport.</summary>
        public override bool StartConnection(bool server)
        {
            if (!server)
            {
                Transport client = CurrentClientTransport();
                return client != null && client.StartConnection(false);
            }

            bool any = false;
            foreach (Transport transport in _transports.ToArray())
            {
                if (transport != null && transport.StartConnection(true))
                    any = true;
            }
            return any;
        }

        /// <summary>Starts the server (or the client) on the transport at index.</summary>
        public bool StartConnection(bool server, int index)
        {
            if (index < 0 || index >= _transports.Count || _transports[index] == null)
                return false;
            if (!server)
            {
                m_ClientTransport = _transports[index];
                return m_ClientTransport.StartConnection(false);
            }
            return _transports[index].StartConnection(true);
        }

        public override bool StopConnection(bool server)
        {
            if (!server)
            {
                Transport client = CurrentClientTransport();
                return client != null && client.StopConnection(false);
            }

            bool any = false;
            foreach (Transport transport in _transports.ToArray())
            {
                if (transport != null && transport.StopConnection(true))
                    any = true;
            }
            return any;
        }

        public bool StopConnection(bool server, int index)
        {
            if (index < 0 || index >= _transports.Count || _transports[index] == null)
                return false;
            return _transports[index].StopConnection(server);
        }

        public override string GetConnectionAddress(int connectionId)
        {
            NetworkManager manager = ResolveNetworkManager();
            if (manager != null && manager.ServerManager.Clients.TryGetValue(connectionId, out var connection)
                && connection.TransportIndex >= 0 && connection.TransportIndex < _transports.Count
                && _transports[connection.TransportIndex] != null)
            {
                return _transports[connection.TransportIndex].GetConnectionAddress(connectionId);
            }
            return base.GetConnectionAddress(connectionId);
        }

        /// <summary>The index of the first transport whose server is started (-1 when none is).</summary>
        internal int StartedServerIndex()
        {
            for (int i = 0; i < _transports.Count; i++)
            {
                if (_transports[i] != null && _transports[i].GetConnectionState(true) == LocalConnectionState.Started)
                    return i;
            }
            return -1;
        }

        internal void HandleChildState(Transport child, bool server, LocalConnectionState state)
        {
            NetworkManager manager = ResolveNetworkManager();
            if (manager == null || manager.TransportManager.Transport != this)
                return;
            if (!server && child != CurrentClientTransport())
                return;
            manager.HandleTransportState(server, state, _transports.IndexOf(child));
        }
    }
}
