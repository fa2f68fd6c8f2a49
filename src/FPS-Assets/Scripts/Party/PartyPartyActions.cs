/*
 * Static party actions for the menu UI: leaving a party and rebuilding a solo Steam lobby,
 * rebuilding after a lobby drop, and host-only kicks. Both rebuild paths leave the current lobby,
 * then start a local host when Steam is unavailable or logged off, or otherwise ensure a
 * searchable Steam lobby, and finish by refreshing the member list. Because the class is static,
 * its coroutines run on a MonoBehaviour borrowed from the scene or returned to the caller.
 */
using System.Collections;
using FishNet;
using FishNet.Connection;
using Steamworks;
using UnityEngine;
using Unity.FPS.Gameplay;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Party UI actions: host kick / leave party, keeping solo lobbies discoverable after a disband.
    /// </summary>
    public static class PartyPartyActions
    {
        // ───────────────────────────── leave party ─────────────────────────────

        /// <summary>
        /// Leave the current party and rebuild a solo Steam lobby for this client.
        /// Never disbands another player's party.
        /// </summary>
        public static void LeaveParty()
        {
            // Hosts are refused here, so a host never tears down a party that others are in.
            if (InstanceFinder.IsServerStarted && IsLocalSteamLobbyHost())
            {
                PopupManager.Popup_Show(new PopupContent(
                    "HOST",
                    "You are the party host. Disband by leaving only after transferring host, or close the lobby.",
                    true,
                    null,
                    null));
                return;
            }

            // The coroutine runs on the friends sidebar or else a PartyMatchmaking object; with
            // neither present, only a warning is logged.
            MonoBehaviour runner = PartyFriendsSidebar.Instance != null
                ? PartyFriendsSidebar.Instance
                : Object.FindFirstObjectByType<PartyMatchmaking>();
            if (runner == null)
            {
                Debug.LogWarning("[Party] LeaveParty — no runner to start coroutine.");
                return;
            }

            runner.StartCoroutine(LeavePartyRoutine());
        }

        static IEnumerator LeavePartyRoutine()
        {
            // Suppression stops the connection handler from treating this deliberate disconnect as
            // a drop; it is lifted before rebuilding.
            PartySession.SuppressLobbyAutoRebuild = true;
            PartyMatchmaking.Instance?.StopSearch();

            try
            {
                if (InstanceFinder.ClientManager != null && InstanceFinder.IsClientStarted)
                    InstanceFinder.ClientManager.StopConnection();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[Party] LeaveParty stop client: " + ex.Message);
            }

            SteamLobby.LeaveLobby();
            // Two frames let the disconnect and the lobby leave settle.
            yield return null;
            yield return null;

            PartySession.SuppressLobbyAutoRebuild = false;
            if (!SteamClient.IsValid || !SteamClient.IsLoggedOn)
                Object.FindFirstObjectByType<PartyNetworkBootstrap>()?.StartLocalHost();
            else if (SteamLobby.Singleton != null)
                yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();

            PartyMemberListManager.RequestRefresh();
            var friendsList = Object.FindFirstObjectByType<FriendListManager>(FindObjectsInactive.Include);
            friendsList?.ReloadFriendsListAsync();
        }

        /// <summary>
        /// After the lobby was dropped outside a match, leaves any stale lobby and rebuilds a solo one.
        /// </summary>
        public static IEnumerator RebuildSoloPartyAfterLobbyDropRoutine()
        {
            // Does nothing while suppressed, while hosting or during a match, and gives up again
            // if a connection starts during the two-frame wait.
            if (PartySession.SuppressLobbyAutoRebuild) yield break;
            if (InstanceFinder.IsServerStarted) yield break;
            if (PartySession.MatchStarted) yield break;

            yield return null;
            yield return null;
            if (InstanceFinder.IsClientStarted || InstanceFinder.IsServerStarted) yield break;

            SteamLobby.LeaveLobby();
            yield return null;

            if (!SteamClient.IsValid || !SteamClient.IsLoggedOn)
                Object.FindFirstObjectByType<PartyNetworkBootstrap>()?.StartLocalHost();
            else if (SteamLobby.Singleton != null)
                yield return SteamLobby.Singleton.EnsureSearchableLobbyRoutine();

            PartyMemberListManager.RequestRefresh();
        }

        // ───────────────────────────── kick / host ─────────────────────────────

        public static void KickMember(NetworkPlayer target)
        {
            if (target == null || !target.IsSpawned)
                return;
            // Kicks need both a running server and Steam lobby ownership, and the local player is
            // never kicked.
            if (!InstanceFinder.IsServerStarted || !IsLocalSteamLobbyHost())
            {
                PopupManager.Popup_Show(new PopupContent("HOST ONLY", "Only the party host can kick players.", true, null, null));
                return;
            }
            if (target.Owner != null && target.Owner.IsLocalClient)
                return;

            NetworkConnection conn = target.Owner;
            if (conn == null || !conn.IsActive)
                return;

            string name = string.IsNullOrWhiteSpace(target.DisplayName) ? "Player" : target.DisplayName;
            Debug.Log($"[Party] Kicking {name} (client {conn.ClientId}).");
            try
            {
                // Disconnects immediately; a failure is only logged and the member list is
                // refreshed either way.
                conn.Disconnect(immediately: true);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[Party] Kick disconnect failed: " + ex.Message);
            }

            PartyMemberListManager.RequestRefresh();
        }

        public static bool IsLocalSteamLobbyHost()
        {
            // Without Steam or a lobby, host status falls back to whether the FishNet server is
            // running; otherwise the lobby owner is compared with this account.
            if (!SteamClient.IsValid || !SteamLobby.CurrentLobby.Id.IsValid)
                return InstanceFinder.IsServerStarted;
            return (ulong)SteamLobby.CurrentLobby.Owner.Id ==
                   (ulong)Steamworks.SteamClient.SteamId;
        }
    }
}
