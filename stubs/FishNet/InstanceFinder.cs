// Stand-in for FishNet (the network library): InstanceFinder, static access to the first live NetworkManager
// and its managers (null when there is none).
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.FirstLive();

        public static ServerManager ServerManager => NetworkManager?.ServerManager;

        public static ClientManager ClientManager => NetworkManager?.ClientManager;

        public static TimeManager TimeManager => NetworkManager?.TimeManager;

        public static TransportManager TransportManager => NetworkManager?.TransportManager;

        public static FishNet.Managing.Scened.SceneManager SceneManager => NetworkManager?.SceneManager;

        public static bool IsServerStarted => NetworkManager?.IsServerStarted ?? false;

        public static bool IsClientStarted => NetworkManager?.IsClientStarted ?? false;

        public static bool IsHostStarted => IsServerStarted && IsClientStarted;

        public static bool IsServerOnlyStarted => IsServerStarted && !IsClientStarted;

        public static bool IsClientOnlyStarted => !IsServerStarted && IsClientStarted;

        public static bool IsOffline => !IsServerStarted && !IsClientStarted;
    }
}
