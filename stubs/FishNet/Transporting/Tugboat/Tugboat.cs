// Stand-in for FishNet (the network library): Tugboat, the UDP transport. In this one-process stand-in it
// keeps its settings; its client reaches the server of this process.
using FishNet.Transporting;

namespace FishNet.Transporting.Tugboat
{
    public class Tugboat : Transport
    {
        ushort m_Port = 7770;
        int m_MaximumClients = 4095;
        string m_ServerBindAddressIPv4 = string.Empty;
        string m_ServerBindAddressIPv6 = string.Empty;

        public ushort GetPort() => m_Port;

        public void SetPort(ushort port) => m_Port = port;

        public int GetMaximumClients() => m_MaximumClients;

        public void SetMaximumClients(int value) => m_MaximumClients = value;

        public string GetServerBindAddress(IPAddressType addressType)
            => addressType == IPAddressType.IPv4 ? m_ServerBindAddressIPv4 : m_ServerBindAddressIPv6;

        public void SetServerBindAddress(string address, IPAddressType addressType)
        {
            if (addressType == IPAddressType.IPv4)
                m_ServerBindAddressIPv4 = address ?? string.Empty;
            else
                m_ServerBindAddressIPv6 = address ?? string.Empty;
        }
    }
}
