// Stand-in for FishNet (the network library): IBroadcast, the marker of broadcast message structs.
namespace FishNet.Broadcast
{
    public interface IBroadcast
    {
    }
}
