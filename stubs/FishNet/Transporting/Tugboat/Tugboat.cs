// Stand-in for FishNet (the network library): Tugboat, the UDP transport. In this one-process stand-in no socket
// is bound, so the port, client limit and bind address that the game sets go nowhere; its client reaches the server
// of this process.
using FishNet.Transporting;

namespace FishNet.Transporting.Tugboat
{
    public class Tugboat : Transport
    {
        public void SetPort(ushort port)
        {
        }

        public void SetMaximumClients(int value)
        {
        }

        public void SetServerBindAddress(string address, IPAddressType addressType)
        {
        }
    }
}
