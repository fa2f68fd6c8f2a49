/*
 * Subscribes at startup to match-flow broadcasts and settings changes, loads the local stat,
 * progress, character and settings stores, and reloads them from Steam Cloud once Steam is valid.
 * For each broadcast that contains the local human player, cumulative per-player totals are turned
 * into deltas against a tracker persisted in PlayerPrefs, so repeated broadcasts of one round
 * grant stats and rewards once. Ranked format and outcome are passed to the progress store, and
 * when a ranked match ends a match record is written with result, played duration and an MVP flag.
 * Settings changes are pushed to the cloud.
 */
using Steamworks;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>Keeps match loadout/profile state local per Steam user and hydrates after Steam boots.</summary>
    public static class SteamProfilePersistence
    {
        const string RewardKey = "PitchFire.MatchRewardTracker";
        static RewardTracker s_Tracker;
        static bool s_HydratedAfterSteam;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Removing before adding leaves a single subscription even if Boot runs more than
            // once.
            MatchSocialSession.StateUpdated -= OnFlowState;
            MatchSocialSession.StateUpdated += OnFlowState;
            GameSettingsStore.SettingsChanged -= OnSettingsChanged;
            GameSettingsStore.SettingsChanged += OnSettingsChanged;
            PlayerCareerStatsStore.EnsureLoaded();
            PlayerProgressStore.EnsureLoaded();
            PartyCharacterStore.EnsureCloudHydrated();
            GameSettingsCloud.EnsureLoadedFromCloud();
        }

        public static void HydrateAfterSteamReady()
        {
            // One-shot: a call made before Steam is valid returns without setting the flag, so a
            // later call can still hydrate.
            if (s_HydratedAfterSteam || !SteamClient.IsValid)
                return;
            s_HydratedAfterSteam = true;
            // Prefer cloud over stale PlayerPrefs when the install is reopening the same account.
            PlayerCareerStatsStore.ReloadFromCloudPreferringCloud();
            PlayerProgressStore.ReloadFromCloudPreferringCloud();
            PartyCharacterStore.EnsureCloudHydrated();
            GameSettingsCloud.ReloadFromCloud();
            // Mirror the stored character to the file copy for legacy file readers.
            string json = PartyCharacterStore.LoadJson();
            if (!string.IsNullOrEmpty(json))
                SteamCloudStore.TryWriteText("pitchfire_character.json", json);
            GameSettingsCloud.SaveToCloud();
        }

        static void OnFlowState(MatchFlowBroadcast state)
        {
            // Practice sessions and backend-owned progression skip all local tracking and rewards.
            if (PracticeSession.IsActive) return;
            if (Backend.PitchFireBackendService.UsesAuthoritativeProgression) return;
            NetworkPlayer local = NetworkPlayer.FindLocalHumanPlayer();
            if (local == null || state.Players == null || string.IsNullOrEmpty(state.SessionId)) return;
            MatchResultPlayer player = default;
            bool found = false;
            // Match by SteamId when known, otherwise by ObjectId.
            foreach (MatchResultPlayer p in state.Players)
            {
                // Bots never match; a SteamIdValue of 0 means no Steam identity, so ObjectId is
                // compared instead.
                if (!p.Bot && (local.SteamIdValue != 0
                    ? p.SteamId == local.SteamIdValue
                    : p.ObjectId == local.ObjectId))
                {
                    player = p;
                    found = true;
                    break;
                }
            }
            if (!found) return;
            if (s_Tracker == null)
            {
                // An empty or malformed stored string leaves the tracker null or throws, which is
                // swallowed, and a fresh tracker is created below.
                try { s_Tracker = JsonUtility.FromJson<RewardTracker>(PlayerPrefs.GetString(RewardKey, "")); }
                catch { }
                if (s_Tracker == null) s_Tracker = new RewardTracker();
            }
            // Ties the tracker to one user, session and round, e.g. SteamId 5, session "s", round
            // 2 gives "5:s:2"; a different key resets all counts to zero.
            string key = local.SteamIdValue + ":" + state.SessionId + ":" + state.Round;
            if (s_Tracker.Key != key)
                s_Tracker = new RewardTracker { Key = key };

            // Ranked MMR needs the format before the champion is crowned —
            // remember it while the match is still live so the deltas can be
            // awarded when the final result arrives.
            if (!state.Ended && state.Ranked && local.SteamIdValue != 0)
                PlayerProgressStore.RememberRankedMatch(key, state.RankedMode);

            // MMR + rank medals fire on the final result only.
            if (state.Ended && state.Ranked && local.SteamIdValue != 0)
                PlayerProgressStore.ApplyRankResult(key, state.RankedMode,
                    state.Winner < 0 ? 0 : (player.Team == state.Winner ? 1 : -1));

            // Unranked matches stop here, so they grant no stats or rewards and write no match
            // record through this path.
            if (!state.Ranked) return;
            if (s_Tracker.Completed) return;

            // Only growth since the last grant counts: tracker at 2 goals and broadcast at 3 gives
            // 1; a lower reported total clamps to 0 rather than going negative.
            int goals = Mathf.Max(0, player.Goals - s_Tracker.Goals);
            int kills = Mathf.Max(0, player.Kills - s_Tracker.Kills);
            int deaths = Mathf.Max(0, player.Deaths - s_Tracker.Deaths);
            // Broadcasts with nothing new are skipped unless the match has ended, so the final
            // reward and record still happen.
            if (goals + kills + deaths <= 0 && !state.Ended) return;

            // Keeping the high-water mark stops a temporarily lower total from lowering the
            // baseline and granting the same stats again.
            s_Tracker.Goals = Mathf.Max(s_Tracker.Goals, player.Goals);
            s_Tracker.Kills = Mathf.Max(s_Tracker.Kills, player.Kills);
            s_Tracker.Deaths = Mathf.Max(s_Tracker.Deaths, player.Deaths);
            PlayerCareerStatsStore.AddIncremental(goals, kills, deaths);
            PlayerProgressStore.GrantMatchRewards(goals, kills, state.Ended);
            // Completed blocks any further grants under this key once the final result is handled.
            if (state.Ended) { s_Tracker.Completed = true; RecordFinishedMatch(player, state); }
            // Saving after each grant keeps the baseline across restarts, so relaunching mid-round
            // does not re-grant.
            PlayerPrefs.SetString(RewardKey, JsonUtility.ToJson(s_Tracker));
            PlayerPrefs.Save();
        }

        static void RecordFinishedMatch(MatchResultPlayer local, MatchFlowBroadcast state)
        {
            FootballGameManager gm = FootballGameManager.Instance;
            CustomMatchSettings.EnsureLoaded();
            int red = state.Red, blue = state.Blue, winner = state.Winner;
            ArenaTeam myTeam = (ArenaTeam)local.Team;
            int teamScore = myTeam == ArenaTeam.Red ? red : blue;
            int opponentScore = myTeam == ArenaTeam.Red ? blue : red;
            PlayerCareerStatsStore.MatchResult result = PlayerCareerStatsStore.MatchResult.Draw;
            if (winner >= 0)
                result = (int)myTeam == winner
                    ? PlayerCareerStatsStore.MatchResult.Win
                    : PlayerCareerStatsStore.MatchResult.Loss;

            // With no manager or unlimited time, the configured duration is used, or 300 if it is
            // not positive. Otherwise e.g. 600 configured with 125.4 remaining gives 474.6,
            // rounded to 475; very short results are raised to 60.
            int duration = CustomMatchSettings.MatchDurationSeconds;
            if (gm != null && !CustomMatchSettings.UnlimitedTime)
            {
                // Played time: full duration minus the time remaining.
                float played = CustomMatchSettings.MatchDurationSeconds - gm.MatchTimeRemaining;
                duration = Mathf.Max(60, Mathf.RoundToInt(played));
            }
            else if (duration <= 0)
                duration = 300;

            PlayerCareerStatsStore.RecordFinishedMatch(new PlayerCareerStatsStore.MatchRecord
            {
                UnixUtc = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Mode = CustomMatchSettings.TeamSize,
                Goals = local.Goals, Assists = local.Assists, Saves = local.Saves,
                Kills = local.Kills, Deaths = local.Deaths,
                TeamScore = teamScore, OpponentScore = opponentScore,
                Result = (byte)result,
                Mvp = IsMvp(local)
            }, duration);
        }

        static bool IsMvp(MatchResultPlayer local)
        {
            // Reads the session's current state, not the broadcast handed to RecordFinishedMatch;
            // with no session the default state has null Players and the result is false.
            MatchFlowBroadcast state = MatchSocialSession.Instance != null
                ? MatchSocialSession.Instance.State : default;
            if (state.Players == null || (state.Winner >= 0 && local.Team != state.Winner))
                return false;
            foreach (MatchResultPlayer p in state.Players)
            {
                // With a winner only winning-team players compete; on a draw everyone does.
                if (state.Winner >= 0 && p.Team != state.Winner) continue;
                // Another player outranks the local one by higher MvpScore, then fewer deaths,
                // then lower ObjectId; the local entry compared with itself fails every test.
                if (p.MvpScore > local.MvpScore || (p.MvpScore == local.MvpScore &&
                    (p.Deaths < local.Deaths || (p.Deaths == local.Deaths && p.ObjectId < local.ObjectId))))
                    return false;
            }
            return true;
        }

        static void OnSettingsChanged()
        {
            GameSettingsCloud.SaveToCloud();
        }

        /// <summary>
        /// Serialized with JsonUtility, which needs the Serializable attribute and public fields.
        /// </summary>
        [System.Serializable]
        class RewardTracker
        {
            public string Key;
            public int Goals;
            public int Kills;
            public int Deaths;
            public bool Completed;
        }
    }
}
