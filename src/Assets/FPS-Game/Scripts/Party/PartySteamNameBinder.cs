/*
 * Makes each locally owned, non-bot networked player carry the local Steam name and id. Register
 * subscribes OnPlayerStarted to NetworkPlayer.OnNetworkPlayerStarted, either after the first scene
 * load or when a binder is enabled, guarded by a shared static flag. For each started player, a
 * coroutine running on that player checks once per real-time second while it stays spawned. It
 * resends the identity when the networked values differ and asks PartyCharacterAppearance to push
 * the local save while CharacterSetupJson is empty.
 */
using Steamworks;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Keeps pushing the local Steam name and id to owned player pawns while they are spawned.
    /// </summary>
    public class PartySteamNameBinder : MonoBehaviour
    {
        /// <summary>
        /// Shared by AutoHook and every instance's OnEnable, so the subscription happens at most
        /// once.
        /// </summary>
        private static bool s_Hooked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoHook()
        {
            Register();
        }

        private void OnEnable()
        {
            Register();
        }

        private static void Register()
        {
            if (s_Hooked)
                return;
            s_Hooked = true;
            // Removing before adding keeps at most one copy of the handler attached.
            NetworkPlayer.OnNetworkPlayerStarted -= OnPlayerStarted;
            NetworkPlayer.OnNetworkPlayerStarted += OnPlayerStarted;
        }

        private static void OnPlayerStarted(NetworkPlayer player)
        {
            if (player == null || player.IsBot)
                return;

            // The coroutine runs on the player's own object, so it stops when that object is
            // destroyed or deactivated.
            player.StartCoroutine(RetryPushSteamIdentity(player));
        }

        private static System.Collections.IEnumerator RetryPushSteamIdentity(NetworkPlayer player)
        {
            while (player != null && player.IsSpawned)
            {
                if (player.IsOwner && SteamClient.IsValid && !string.IsNullOrWhiteSpace(SteamClient.Name))
                {
                    // Sends only on mismatch, so after the replicated values catch up the
                    // one-second ticks send nothing.
                    if (player.SteamIdValue != SteamClient.SteamId.Value || player.DisplayName != SteamClient.Name)
                        PushSteamIdentity(player);
                    if (string.IsNullOrEmpty(player.CharacterSetupJson))
                        player.GetComponent<PartyCharacterAppearance>()?.PushLocalSaveToNetwork();
                }

                // Real-time wait, so pausing via timeScale does not stall the retries.
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        private static void PushSteamIdentity(NetworkPlayer player)
        {
            if (!SteamClient.IsValid)
                return;
            string name = SteamClient.Name;
            if (string.IsNullOrWhiteSpace(name))
                return;

            player.Cmd_SetSteamIdentity(name, SteamClient.SteamId.Value);

            // Zero means no incoming party id; the claim is sent only before the match starts and
            // only alongside an identity push.
            if (PartySession.IncomingMatchPartyId != 0UL && !PartySession.MatchStarted)
                player.Cmd_ClaimMatchPartyId(PartySession.IncomingMatchPartyId);
        }
    }
}
