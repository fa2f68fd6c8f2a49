// Stand-in for FishNet (the network library): TransportManager (which transport the NetworkManager uses) and
// its LatencySimulator, whose settings are kept (no packets travel in this one-process stand-in).
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Transporting
{
    public class TransportManager
    {
        readonly NetworkManager m_NetworkManager;
        Transport m_Transport;

        internal TransportManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
            LatencySimulator = new LatencySimulator();
        }

        public NetworkManager NetworkManager => m_NetworkManager;

        public LatencySimulator LatencySimulator { get; }

        /// <summary>The transport in use: the one set, else a Multipass on the NetworkManager, else its first
        /// transport, else a Tugboat added to it (as FishNet does).</summary>
        public Transport Transport
        {
            get
            {
                if (m_Transport == null && m_NetworkManager != null && m_NetworkManager.gameObject != null)
                {
                    Transport found = m_NetworkManager.GetComponent<FishNet.Transporting.Multipass.Multipass>();
                    if (found == null)
                        found = m_NetworkManager.GetComponent<Transport>();
                    if (found == null)
                        found = m_NetworkManager.gameObject.AddComponent<FishNet.Transporting.Tugboat.Tugboat>();
                    Assign(found);
                }
                return m_Transport;
            }
            set => Assign(value);
        }

        public T GetTransport<T>() where T : Transport
        {
            if (Transport is T direct)
                return direct;
            if (m_Transport is FishNet.Transporting.Multipass.Multipass multipass)
            {
                foreach (Transport transport in multipass.Transports)
                {
                    if (transport is T match)
                        return match;
                }
            }
            return null;
        }

        void Assign(Transport value)
        {
            m_Transport = value;
            if (value != null)
                value.AssignedNetworkManager = m_NetworkManager;
        }
    }

    /// <summary>Nothing travels over a wire in this one-process stand-in, so the conditions set here go nowhere.</summary>
    public class LatencySimulator
    {
        /// <summary>
        /// These setters are empty here, so nothing is delayed, dropped or reordered. FishNet's
        /// latency simulator applies these settings to the packets it sends.
        /// </summary>
        public void SetEnabled(bool value)
        {
        }

        public void SetLatency(long value)
        {
        }

        public void SetPacketLoss(double value)
        {
        }

        public void SetOutOfOrder(double value)
        {
        }
    }
}
