/*
 * Implements a challenge-response admission check for a FishNet match, with the server half and
 * the client half in one component. The server is set up once with a match id and a roster. For
 * each new connection it gets a nonce from the roster, holds the connection as pending for 15
 * seconds, and sends a challenge. The client, set up with its match id, entity id and credential,
 * answers a challenge for its own match with a proof and disconnects otherwise. The server accepts
 * only one response per pending entry and verifies it against the roster. It raises MemberAdmitted
 * before reporting success to FishNet. Expiry in Update, connection-stop events and OnDestroy
 * release the roster's state for a client id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Authenticating;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using PlayFab;
using PlayFab.MultiplayerModels;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    /// <summary>
    /// PlayFab match admission. A connecting client is admitted only after it answers the server's
    /// challenge with a proof of the allocation-issued credential for this match.
    /// </summary>
    public sealed class PlayFabMatchAuthenticator : Authenticator
    {
        /// <summary>
        /// Connections that were challenged but have not answered yet, keyed by FishNet client id.
        /// An entry leaves when its response arrives, when its deadline passes in Update, or when
        /// the connection stops.
        /// </summary>
        private readonly Dictionary<int, (NetworkConnection Connection, DateTime ExpiresUtc)> pending =
            new Dictionary<int, (NetworkConnection, DateTime)>();
        private MatchAdmission admission;
        private string serverMatch;
        private string clientMatch, clientEntity, clientCredential;
        public override event Action<NetworkConnection, bool> OnAuthenticationResult;
        public event Action<NetworkConnection, string, int> MemberAdmitted;

        /// <summary>Configures the server before FishNet starts, using only the match's verified roster.</summary>
        public void ConfigureServer(string matchId, MatchAdmission roster)
        {
            // A second call throws, and so does a null roster or a blank match id, so the server's
            // match and roster stay fixed once set.
            if (admission != null || roster == null || string.IsNullOrWhiteSpace(matchId))
            {
                throw new InvalidOperationException("An allocation can only be configured once.");
            }
            admission = roster;
            serverMatch = matchId;
        }

        /// <summary>Allows the client to prove membership without accepting traffic from another allocation.</summary>
        public void ConfigureClient(string matchId, string entityId, string credential)
        {
            // The credential must be exactly 44 characters long. On any failed check the method
            // throws before assigning anything, so earlier client settings are kept.
            if (string.IsNullOrWhiteSpace(matchId) || string.IsNullOrWhiteSpace(entityId) ||
                credential == null || credential.Length != 44)
            {
                throw new ArgumentException("An allocated match credential is required.");
            }
            clientMatch = matchId;
            clientEntity = entityId;
            clientCredential = credential;
        }

        public override void InitializeOnce(NetworkManager manager)
        {
            if (Initialized) return;
            base.InitializeOnce(manager);
            // The false argument lets responses arrive from connections that are not yet
            // authenticated, which every answering client is.
            manager.ServerManager.RegisterBroadcast<AdmissionResponse>(OnResponse, false);
            manager.ServerManager.OnRemoteConnectionState += OnRemoteState;
            manager.ClientManager.RegisterBroadcast<AdmissionChallenge>(OnChallenge);
        }

        public override void OnRemoteConnection(NetworkConnection connection)
        {
            // Nothing is accepted before ConfigureServer. A client id that already has a challenge
            // outstanding is refused rather than challenged again.
            if (admission == null || pending.ContainsKey(connection.ClientId))
            {
                OnAuthenticationResult?.Invoke(connection, false);
                return;
            }
            try
            {
                // An InvalidOperationException from Begin rejects the connection, and no pending
                // entry is left behind.
                string nonce = admission.Begin(connection.ClientId, DateTime.UtcNow);
                pending.Add(connection.ClientId, (connection, DateTime.UtcNow.AddSeconds(15)));
                NetworkManager.ServerManager.Broadcast(connection,
                    new AdmissionChallenge { MatchId = serverMatch, Nonce = nonce }, false, Channel.Reliable);
            }
            catch (InvalidOperationException)
            {
                OnAuthenticationResult?.Invoke(connection, false);
            }
        }

        private void OnChallenge(AdmissionChallenge challenge, Channel channel)
        {
            // An unconfigured client, or a challenge naming another match, ends the connection
            // without sending any proof.
            if (clientCredential == null || challenge.MatchId != clientMatch)
            {
                NetworkManager.ClientManager.StopConnection();
                return;
            }
            try
            {
                // The proof is computed from the credential, match id, entity id and this
                // challenge's nonce. A bad credential or nonce format drops the connection.
                string proof = MatchAdmission.Prove(clientCredential, clientMatch, clientEntity, challenge.Nonce);
                NetworkManager.ClientManager.Broadcast(new AdmissionResponse
                {
                    EntityId = clientEntity, Proof = proof
                }, Channel.Reliable);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException)
            {
                NetworkManager.ClientManager.StopConnection();
            }
        }

        private void OnResponse(NetworkConnection connection, AdmissionResponse response, Channel channel)
        {
            // Removing the entry first allows one verification per challenge. A repeated or
            // unsolicited response is ignored and raises no result.
            if (!pending.Remove(connection.ClientId)) return;
            int clientId = -1;
            bool allowed = admission != null && admission.Verify(connection.ClientId, response.EntityId,
                response.Proof, DateTime.UtcNow, out clientId);
            if (allowed)
            {
                // Gameplay state must exist before FishNet reports a successful authentication.
                try { MemberAdmitted?.Invoke(connection, response.EntityId, clientId); }
                catch (Exception)
                {
                    // If a MemberAdmitted handler throws, the roster entry is released and the
                    // connection is reported as failed rather than admitted.
                    admission.Disconnect(connection.ClientId);
                    allowed = false;
                    Debug.LogError("Unable to initialize the verified match member.");
                }
            }
            OnAuthenticationResult?.Invoke(connection, allowed);
        }

        private void Update()
        {
            if (pending.Count == 0) return;
            // Expired ids are gathered first because the dictionary cannot be changed while it is
            // being enumerated.
            var expired = new List<int>();
            foreach (var pair in pending) if (DateTime.UtcNow >= pair.Value.ExpiresUtc) expired.Add(pair.Key);
            foreach (int id in expired)
            {
                var pending = this.pending[id];
                this.pending.Remove(id);
                admission?.Disconnect(id);
                // Failure is reported only for a connection that is still active.
                if (pending.Connection.IsActive) OnAuthenticationResult?.Invoke(pending.Connection, false);
            }
        }

        private void OnRemoteState(NetworkConnection connection, RemoteConnectionStateArgs state)
        {
            // Only the Stopped state matters: a closed connection loses both its pending challenge
            // and its roster entry.
            if (state.ConnectionState != RemoteConnectionState.Stopped) return;
            pending.Remove(connection.ClientId);
            admission?.Disconnect(connection.ClientId);
        }

        private void OnDestroy()
        {
            // Handlers are unregistered only if InitializeOnce registered them.
            if (Initialized && NetworkManager != null)
            {
                NetworkManager.ServerManager.UnregisterBroadcast<AdmissionResponse>(OnResponse);
                NetworkManager.ServerManager.OnRemoteConnectionState -= OnRemoteState;
                NetworkManager.ClientManager.UnregisterBroadcast<AdmissionChallenge>(OnChallenge);
            }
            admission?.Dispose();
            pending.Clear();
            clientCredential = null;
        }
    }
}
