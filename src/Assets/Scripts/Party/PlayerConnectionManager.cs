/*
 * Keeps a list of live NetworkPlayer objects and relays FishNet server connection events through
 * two static actions. Players are added and removed through NetworkPlayer's static started and
 * stopped events. Server callbacks are hooked at most once per registration, guarded by a flag,
 * and hooking is tried when events are registered, in Start, and again when the server reaches
 * Started. A disconnect is reported for any connection, but a connect is reported only after the
 * client authenticates, is not banned, and has passed spectator routing.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Transporting;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Tracks which clients are connected and which NetworkPlayer objects exist.
    /// </summary>
    public class PlayerConnectionManager : PartyBehaviour
    {
        /// <summary>
        /// Holds no duplicates and no nulls, because RegisterPlayer filters both out.
        /// </summary>
        public readonly List<NetworkPlayer> AllClients = new List<NetworkPlayer>();

        /// <summary>
        /// Set once the remote connection and authentication handlers are attached. It is cleared
        /// in UnregisterEvents so that a later registration hooks them again.
        /// </summary>
        bool m_ServerEventsRegistered;

        public static PlayerConnectionManager Instance { get; private set; }

        // Fired on the server when a remote client connects/disconnects.
        public static Action<NetworkConnection> S_OnConnect;
        /// <summary>
        /// Raised for every remote state other than Started, even for clients that never
        /// authenticated and so never raised S_OnConnect.
        /// </summary>
        public static Action<NetworkConnection> S_OnDisconnect;

        protected override void RegisterEvents()
        {
            Instance = this;
            NetworkPlayer.OnNetworkPlayerStarted += RegisterPlayer;
            NetworkPlayer.OnNetworkPlayerStopped += UnregisterPlayer;

            // The ServerManager may not exist yet at this point. If so, this call returns without
            // hooking anything, and hooking is tried again in Start or when the server starts.
            TryRegisterServerEvents();
        }

        void Start()
        {
            TryRegisterServerEvents();

            if (InstanceFinder.ServerManager != null)
            {
                // Removing the handler before adding it keeps repeated Start calls from attaching
                // it twice.
                InstanceFinder.ServerManager.OnServerConnectionState -= OnServerConnectionState;
                InstanceFinder.ServerManager.OnServerConnectionState += OnServerConnectionState;
            }
        }

        protected override void UnregisterEvents()
        {
            if (InstanceFinder.ServerManager != null)
            {
                InstanceFinder.ServerManager.OnServerConnectionState -= OnServerConnectionState;
                InstanceFinder.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
                InstanceFinder.ServerManager.OnAuthenticationResult -= OnAuthenticationResult;
            }
            NetworkPlayer.OnNetworkPlayerStarted -= RegisterPlayer;
            NetworkPlayer.OnNetworkPlayerStopped -= UnregisterPlayer;

            if (Instance == this)
                Instance = null;

            // Without this reset, TryRegisterServerEvents would skip the next registration and the
            // handlers would stay detached.
            m_ServerEventsRegistered = false;
        }

        void OnServerConnectionState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started)
                TryRegisterServerEvents();
        }

        void TryRegisterServerEvents()
        {
            if (m_ServerEventsRegistered || InstanceFinder.ServerManager == null)
            {
                return;
            }

            // Each handler is removed before it is added, so hooking twice never leads to
            // duplicate calls.
            InstanceFinder.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
            InstanceFinder.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
            // Connected players are only announced once the client authenticates.
            InstanceFinder.ServerManager.OnAuthenticationResult -= OnAuthenticationResult;
            InstanceFinder.ServerManager.OnAuthenticationResult += OnAuthenticationResult;

            m_ServerEventsRegistered = true;
        }

        void OnRemoteConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState == RemoteConnectionState.Started)
            {
                Debug.Log($"[Party] Remote client connected: {connection.ClientId}");
            }
            else
            {
                Debug.Log($"[Party] Remote client disconnected: {connection.ClientId}");
                S_OnDisconnect?.Invoke(connection);
            }
        }

        void OnAuthenticationResult(NetworkConnection connection, bool authenticated)
        {
            // A banned identity is removed and returns before the connect relay, so it never
            // raises S_OnConnect.
            if (authenticated && Backend.MatchBanEnforcement.IsBanned(Backend.MatchBanEnforcement.Identity(connection)))
            {
                Backend.MatchBanEnforcement.Remove(connection);
                return;
            }

            // Null or inactive connections, and failed authentications, are ignored here.
            if (authenticated && connection != null && connection.IsActive)
            {
                // When RouteArrival returns true, S_OnConnect is left to the callback passed to it
                // and is not raised here.
                if (Backend.CustomMatchSpectator.RouteArrival(connection, () =>
                {
                    S_OnConnect?.Invoke(connection);
                }))
                    return;
                S_OnConnect?.Invoke(connection);
            }
        }

        /// <summary>
        /// Adding a player that is already listed does nothing.
        /// </summary>
        public void RegisterPlayer(NetworkPlayer player)
        {
            if (player != null && !AllClients.Contains(player))
            {
                AllClients.Add(player);
            }
        }

        public void UnregisterPlayer(NetworkPlayer player)
        {
            // Removing a player that is not listed does nothing.
            AllClients.Remove(player);
        }
    }
}
