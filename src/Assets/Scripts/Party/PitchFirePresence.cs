/*
 * Publishes this client's PitchFire status to Steam rich presence and turns a friend's rich
 * presence back into a short activity label. A single persistent instance is created after the
 * first scene loads. Its Update polls practice, party, match and lobby state every two seconds to
 * build a status string and a pair of watch keys. The activity key is rewritten only when the
 * status changes or fifteen seconds have passed, and the Activity method reads that key back for
 * another player.
 */
using Steamworks;
using UnityEngine;
using Unity.FPS.Gameplay;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Publishes PitchFire-specific rich presence on every client. Also reads what a
    /// friend is playing so the Friends panel can show their current activity.
    /// </summary>
    public sealed class PitchFirePresence : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads. If an instance already exists, it returns early,
        /// so there is only ever one presence object, and that object survives scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (FindFirstObjectByType<PitchFirePresence>() != null) return;
            DontDestroyOnLoad(new GameObject("PitchFire presence")
                .AddComponent<PitchFirePresence>().gameObject);
        }

        /// <summary>
        /// Next unscaled time at which Update may poll again. Unscaled time keeps the polling going
        /// while the game is paused or time-scaled.
        /// </summary>
        float nextUpdate;
        string lastStatus;
        /// <summary>
        /// Deadline after which the status is pushed again even if it has not changed.
        /// </summary>
        float nextRepublish;

        void Update()
        {
            if (!SteamClient.IsValid || Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + 2f;

            string status;
            MatchSocialSession match = MatchSocialSession.Instance;

            // Checks run in priority order: practice, then a started match, then a lobby, then the
            // menu. For example, a ranked match with RankedMode 2 gives "Playing Ranked 2v2", and
            // a lobby of 3 gives "In Party 3/6".
            if (PracticeSession.IsActive)
                status = "Playing Practice";
            else if (PartySession.MatchStarted)
                status = MatchUiState.Spectating ? "Spectating"
                    : match != null && match.State.Ranked
                        ? $"Playing Ranked {match.State.RankedMode}v{match.State.RankedMode}"
                        : "Playing Casual";
            else if (SteamLobby.CurrentLobby.Id.IsValid)
                status = $"In Party {SteamLobby.CurrentLobby.MemberCount}/6";
            else
                status = "In Main Menu";

            // A backend custom match, not the public Spectate feed: someone who
            // has access to it can watch it.
            bool watchable = PartySession.MatchStarted
                && !PartySession.StartedFromMatchmaking && !PracticeSession.IsActive
                && !MatchUiState.Spectating && SteamLobby.CurrentLobby.Id.IsValid;
            // Both watch keys are written on every poll, not only when the status changes, and
            // they are set to null whenever the match is not watchable.
            SteamFriends.SetRichPresence("pitchfire_watch_session",
                watchable ? match?.State.SessionId : null);
            SteamFriends.SetRichPresence("pitchfire_watch_host",
                watchable ? SteamLobby.CurrentLobby.Owner.Id.ToString() : null);

            // Skips the write when the status is unchanged and the fifteen-second deadline has not
            // passed.
            if (status == lastStatus && Time.unscaledTime < nextRepublish) return;
            nextRepublish = Time.unscaledTime + 15f;
            SteamFriends.SetRichPresence("pitchfire_game", "1");
            SteamFriends.SetRichPresence("pitchfire_activity", status);
            lastStatus = status;
        }

        /// <summary>
        /// Returns "Offline", then "Online" for a friend who is not in this game or has no game
        /// marker. Otherwise it returns their published activity.
        /// </summary>
        public static string Activity(Friend friend)
        {
            if (!friend.IsOnline) return "Offline";
            if (!friend.IsPlayingThisGame || friend.GetRichPresence("pitchfire_game") != "1")
                return "Online";
            string activity = friend.GetRichPresence("pitchfire_activity");
            // An empty activity, or one longer than 64 characters, falls back to "In Main Menu"
            // instead of being shown as it is.
            return string.IsNullOrEmpty(activity) || activity.Length > 64 ? "In Main Menu" : activity;
        }

        void OnApplicationQuit()
        {
            if (!SteamClient.IsValid) return;
            // Only the game marker and the activity are set to null here.
            SteamFriends.SetRichPresence("pitchfire_game", null);
            SteamFriends.SetRichPresence("pitchfire_activity", null);
        }
    }
}
