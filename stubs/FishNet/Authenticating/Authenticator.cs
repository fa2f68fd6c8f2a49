// Stand-in for FishNet (the network library): Authenticator, the base of a server's admission check (the members
// that PlayFabMatchAuthenticator overrides).
using System;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Authenticating
{
    public abstract class Authenticator : MonoBehaviour
    {
        [field: NonSerialized]
        public bool Initialized { get; private set; }

        [field: NonSerialized]
        protected NetworkManager NetworkManager { get; private set; }

        /// <summary>Raised with a connection and whether it passed.</summary>
        public abstract event Action<NetworkConnection, bool> OnAuthenticationResult;

        public virtual void InitializeOnce(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
            Initialized = true;
        }

        /// <summary>Called on the server when a client connects; the authenticator answers through OnAuthenticationResult.</summary>
        public virtual void OnRemoteConnection(NetworkConnection connection)
        {
        }
    }
}
