using FishNet;
using FishNet.Object;

namespace Unity.FPS.Gameplay
{
    public static class NetworkDespawnUtil
    {
        /// <summary>Despawns on the server; a null or already despawned object is ignored.</summary>
        public static void SafeDespawn(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned || !InstanceFinder.IsServerStarted)
                return;
            InstanceFinder.ServerManager.Despawn(networkObject);
        }
    }
}
