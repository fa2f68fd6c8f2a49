/*
 * A single persistent tracker is created after the first scene loads, except in batch mode. While
 * the player is in a live matchmaking match, Update writes the current Unix time to PlayerPrefs
 * once a second. When the match ends normally the key is removed. If the player is gone from the
 * match for GraceSeconds and is not reconnecting, the key is removed and a penalty is applied.
 * Because the key lives in PlayerPrefs, quitting mid-match leaves it in place, so the next launch
 * applies the penalty once the grace time has passed. An intentional leave applies the penalty at
 * once.
 */
namespace Unity.FPS.Party
{
    using System;
    using UnityEngine;
    using Unity.FPS.Gameplay;

    public sealed class LeaverPenaltyTracker : MonoBehaviour
    {
        private const string Key = "PitchFire.MatchmakingInProgress";
        /// <summary>
        /// With a last heartbeat at 1000, a check at 1074 gives 74 &lt; 75 and waits, while a check
        /// at 1075 penalizes.
        /// </summary>
        public const long GraceSeconds = 75L;
        private static LeaverPenaltyTracker s_Instance;
        /// <summary>
        /// Time of the next allowed check, which throttles Update to one pass per unscaled second.
        /// </summary>
        private float m_NextCheck;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (s_Instance != null || Application.isBatchMode)
            {
                return;
            }

            GameObject holder = new GameObject("Leaver penalty tracker");
            DontDestroyOnLoad(holder);
            s_Instance = holder.AddComponent<LeaverPenaltyTracker>();
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static bool InLiveMatchmakingMatch()
        {
            FootballGameManager manager = FootballGameManager.Instance;
            return PartySession.MatchStarted
                && PartySession.StartedFromMatchmaking
                && !PracticeSession.IsActive
                && manager != null
                && !manager.MatchEnded
                && NetworkPlayer.FindLocalHumanPlayer() != null;
        }

        public static void NotifyIntentionalLeave()
        {
            if (!InLiveMatchmakingMatch())
            {
                return;
            }
            // Clearing first stops Update from penalizing the same match a second time.
            Clear();
            Penalize("You left the match before it finished.");
        }

        private void Update()
        {
            if (Time.unscaledTime < m_NextCheck)
            {
                return;
            }
            m_NextCheck = Time.unscaledTime + 1f;
            FootballGameManager manager = FootballGameManager.Instance;

            if (InLiveMatchmakingMatch())
            {
                PlayerPrefs.SetString(Key, Now.ToString());
                PlayerPrefs.Save();
                return;
            }

            if (!PlayerPrefs.HasKey(Key))
            {
                return;
            }
            // The match finished while the session still counts it as started, which is a normal
            // completion, so the player is not a leaver.
            if (manager != null && manager.MatchEnded && PartySession.MatchStarted)
            {
                Clear();
                return;
            }
            // During connection recovery, or while a match is started but not live by the check
            // above, the key is kept and no penalty is applied yet.
            if (MatchUiState.ConnectionRecoveryActive || PartySession.MatchStarted)
            {
                return;
            }
            // An unparseable value returns without clearing, so the key stays.
            if (!long.TryParse(PlayerPrefs.GetString(Key, "0"), out long leftAt) || Now - leftAt < GraceSeconds)
            {
                return;
            }
            Clear();
            Penalize("You did not return to your matchmaking match in time.");
        }

        private static void Clear()
        {
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
        }

        private static void Penalize(string reason)
        {
            if (!PlayerProgressStore.LeaverPenaltiesEnabled)
            {
                Debug.Log("[PitchFire] Leaver penalty skipped (development build): " + reason);
                return;
            }
            // Returns the lock length in minutes shown to the player.
            int minutes = PlayerProgressStore.ApplyLeaverPenalty();
            // The penalty is applied even when no popup manager exists to report it.
            if (PopupManager.Instance != null)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "LEAVER PENALTY",
                    $"{reason}\n\nYou counted as a loss and matchmaking is locked for {minutes} minutes. " +
                    "Repeated leaving increases the lock.",
                    true, null, null));
            }
        }

        private void OnApplicationQuit()
        {
            PlayerPrefs.Save();
        }
    }
}
