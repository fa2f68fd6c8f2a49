/*
 * Keeps one player's lifetime match totals in a single Data object that is loaded lazily from a
 * Steam Cloud file, or from PlayerPrefs when the cloud read fails, and is written to both by Save
 * after each change. Goals, kills and deaths grow through AddIncremental or AddMatchTotals.
 * RecordFinishedMatch adds the rest of a match: result, streaks, mode counts and the capped recent
 * histories. The rate properties divide these totals by MatchesPlayed. ExportBackendData and
 * ApplyBackendData copy through a JSON round trip, so callers never hold the live object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>Durable PC-scoped career totals.</summary>
    public static class PlayerCareerStatsStore
    {
        /// <summary>
        /// The same JSON text is also stored locally under PrefsKey.
        /// </summary>
        public const string CloudFileName = "pitchfire_career_stats.json";
        const string PrefsKey = "PitchFire.CareerStatsJson";

        /// <summary>
        /// RecentMatches keeps only the newest 25 records and RecentGoals the newest 14 goal
        /// counts; the oldest entries are dropped from the end.
        /// </summary>
        const int MaxRecentMatches = 25;
        const int MaxGoalsSeries = 14;

        [Serializable]
        public class MatchRecord
        {
            public int Assists;
            public int Saves;
            public long UnixUtc;
            /// <summary>
            /// Read as 1, 2 or 3 by the mode counters and GetFavoriteMode; out-of-range values are
            /// clamped when counted, but WinRateForMode only matches them exactly.
            /// </summary>
            public int Mode;
            public int Goals;
            public int Kills;
            public int Deaths;
            public int TeamScore;
            public int OpponentScore;
            /// <summary>
            /// Holds a MatchResult as an int; RecordFinishedMatch counts any value other than 0 or
            /// 1 as a draw.
            /// </summary>
            public int Result;
            public bool Mvp;
        }

        public enum MatchResult : byte { Loss = 0, Win = 1, Draw = 2 }

        [Serializable]
        public class Data
        {
            public int Assists;
            public int Saves;
            public int Goals;
            public int Kills;
            public int Deaths;
            public int MatchesPlayed;
            public int Wins;
            public int Losses;
            public int Draws;
            public int Mvps;
            public int TotalPlaytimeSeconds;
            public int CurrentWinStreak;
            public int BestWinStreak;
            /// <summary>
            /// Counts of finished matches per clamped mode, used to choose the favourite mode.
            /// </summary>
            public int Mode1v1;
            public int Mode2v2;
            public int Mode3v3;
            /// <summary>
            /// JSON parsing can leave these lists null, so every load path resets them to empty
            /// lists.
            /// </summary>
            public List<MatchRecord> RecentMatches = new List<MatchRecord>();
            public List<int> RecentGoals = new List<int>();
        }

        /// <summary>
        /// Null until the first load; s_Loaded decides whether EnsureLoaded must read storage.
        /// </summary>
        static Data s_Data;
        static bool s_Loaded;

        /// <summary>
        /// Raised after Save, ApplyBackendData and ReloadFromCloudPreferringCloud, but not after
        /// the lazy load in EnsureLoaded.
        /// </summary>
        public static event Action Changed;

        /// <summary>Snapshot of the PC total for backend persistence.</summary>
        public static Data ExportBackendData()
        {
            EnsureLoaded();
            // The JSON round trip builds a new object graph, so the caller can change the snapshot
            // without touching the live totals.
            return JsonUtility.FromJson<Data>(JsonUtility.ToJson(s_Data));
        }

        /// <summary>Adopt cloud totals (already anchored) as the active local career.</summary>
        public static void ApplyBackendData(Data data)
        {
            // Copies the input so that later changes to the caller's object do not leak in;
            // nothing is saved until the next Save.
            s_Data = JsonUtility.FromJson<Data>(JsonUtility.ToJson(data));
            s_Data.RecentMatches ??= new List<MatchRecord>();
            s_Data.RecentGoals ??= new List<int>();
            s_Loaded = true;
            Changed?.Invoke();
        }

        /// <summary>Owner-only force-set: an explicit correction, the normal
        /// monotonic recording can never lower a stat. Optionally clears the
        /// recent-match history. Persists locally and to Steam Cloud.</summary>
        public static void ApplyAdminOverride(Data totals, bool clearRecent)
        {
            EnsureLoaded();
            // Negative values become zero; playtime and the per-mode counts are left unchanged.
            int Clamp(int v) => Mathf.Max(0, v);
            s_Data.MatchesPlayed = Clamp(totals.MatchesPlayed);
            s_Data.Wins = Clamp(totals.Wins);
            s_Data.Losses = Clamp(totals.Losses);
            s_Data.Draws = Clamp(totals.Draws);
            s_Data.Goals = Clamp(totals.Goals);
            s_Data.Assists = Clamp(totals.Assists);
            s_Data.Kills = Clamp(totals.Kills);
            s_Data.Deaths = Clamp(totals.Deaths);
            s_Data.Saves = Clamp(totals.Saves);
            s_Data.Mvps = Clamp(totals.Mvps);
            // Clearing the history also resets both win streaks.
            if (clearRecent)
            {
                s_Data.RecentMatches.Clear();
                s_Data.RecentGoals.Clear();
                s_Data.CurrentWinStreak = 0;
                s_Data.BestWinStreak = 0;
            }
            Save();
        }

        /// <summary>
        /// Each getter loads the data on first access.
        /// </summary>
        public static int Goals { get { EnsureLoaded(); return s_Data.Goals; } }
        public static int Kills { get { EnsureLoaded(); return s_Data.Kills; } }
        public static int Deaths { get { EnsureLoaded(); return s_Data.Deaths; } }
        public static int MatchesPlayed { get { EnsureLoaded(); return s_Data.MatchesPlayed; } }
        public static int Wins { get { EnsureLoaded(); return s_Data.Wins; } }
        public static int Losses { get { EnsureLoaded(); return s_Data.Losses; } }
        public static int Draws { get { EnsureLoaded(); return s_Data.Draws; } }
        public static int Mvps { get { EnsureLoaded(); return s_Data.Mvps; } }
        public static int TotalPlaytimeSeconds { get { EnsureLoaded(); return s_Data.TotalPlaytimeSeconds; } }
        public static int CurrentWinStreak { get { EnsureLoaded(); return s_Data.CurrentWinStreak; } }
        public static int BestWinStreak { get { EnsureLoaded(); return s_Data.BestWinStreak; } }
        public static IReadOnlyList<MatchRecord> RecentMatches { get { EnsureLoaded(); return s_Data.RecentMatches; } }
        public static IReadOnlyList<int> RecentGoals { get { EnsureLoaded(); return s_Data.RecentGoals; } }

        public static void EnsureLoaded()
        {
            if (s_Loaded)
                return;

            Reload();
        }

        /// <summary>Reload from Steam Cloud when available (Steam is the only cloud source of truth).</summary>
        public static void ReloadFromCloudPreferringCloud()
        {
            // Clearing the flag makes Reload read storage again, replacing the in-memory totals;
            // Changed fires whether or not anything differs.
            s_Loaded = false;
            Reload();
            Changed?.Invoke();
        }

        static void Reload(bool localOnly = false)
        {
            // Starts from empty totals, which remain in place if no source exists or the text
            // cannot be parsed.
            s_Data = new Data();

            // Steam Cloud is the only source of truth: a PC save on another
            // device must carry over. PlayerPrefs stays as a last resort only
            // when Steam Cloud is unavailable.
            string json = null;
            // If the cloud read succeeds but returns empty text, the result is empty totals and
            // PlayerPrefs is not consulted.
            if (!localOnly && SteamCloudStore.TryReadText(CloudFileName, out string cloudJson))
                json = cloudJson;
            else if (PlayerPrefs.HasKey(PrefsKey))
                json = PlayerPrefs.GetString(PrefsKey, string.Empty);

            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var loaded = JsonUtility.FromJson<Data>(json);
                    if (loaded != null)
                    {
                        s_Data = loaded;
                        s_Data.RecentMatches ??= new List<MatchRecord>();
                        s_Data.RecentGoals ??= new List<int>();
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[CareerStats] Failed to parse save: {e.Message}");
                    // A damaged cloud copy falls back to the local one: empty totals would be saved over both.
                    if (!localOnly && PlayerPrefs.GetString(PrefsKey, string.Empty) != json)
                    {
                        Reload(localOnly: true);
                        return;
                    }
                }
            }

            // Marked loaded even when nothing was read, so storage is not read again until a
            // forced reload.
            s_Loaded = true;
        }

        /// <summary>Local backup write only (server records are authoritative when linked).</summary>
        public static void AddMatchTotals(int goals, int kills, int deaths)
        {
            EnsureLoaded();
            // Negative inputs are ignored, and the outer Max keeps each total non-negative.
            s_Data.Goals = Mathf.Max(0, s_Data.Goals + Mathf.Max(0, goals));
            s_Data.Kills = Mathf.Max(0, s_Data.Kills + Mathf.Max(0, kills));
            s_Data.Deaths = Mathf.Max(0, s_Data.Deaths + Mathf.Max(0, deaths));
            // MatchesPlayed rises here as well as in RecordFinishedMatch.
            s_Data.MatchesPlayed = Mathf.Max(0, s_Data.MatchesPlayed + 1);
            Save();
        }

        /// <summary>Immediate durable growth when a finisher or score event occurs.</summary>
        public static void AddIncremental(int goalsDelta, int killsDelta, int deathsDelta)
        {
            // Skips both load and save when nothing changed; negative deltas pass this check, are
            // ignored below, and still cause a Save.
            if (goalsDelta == 0 && killsDelta == 0 && deathsDelta == 0)
                return;

            EnsureLoaded();
            if (goalsDelta > 0) s_Data.Goals += goalsDelta;
            if (killsDelta > 0) s_Data.Kills += killsDelta;
            if (deathsDelta > 0) s_Data.Deaths += deathsDelta;
            Save();
        }

        public static void RecordFinishedMatch(MatchRecord record, int playtimeSeconds)
        {
            if (record == null)
                return;

            EnsureLoaded();

            // Goals, Kills and Deaths accrue incrementally at the moment of
            // the event; crediting them here again would double count.
            s_Data.Assists += Mathf.Max(0, record.Assists);
            s_Data.Saves += Mathf.Max(0, record.Saves);
            s_Data.MatchesPlayed = Mathf.Max(0, s_Data.MatchesPlayed + 1);
            s_Data.TotalPlaytimeSeconds = Mathf.Max(0, s_Data.TotalPlaytimeSeconds + Mathf.Max(0, playtimeSeconds));

            // For example, a Result of 2 or 5 falls through to the draw branch.
            var result = (MatchResult)record.Result;
            if (result == MatchResult.Win)
            {
                s_Data.Wins++;
                // For example, with a current streak of 3 and a best of 3, a win gives 4 and 4; a
                // later loss resets the current streak to 0 while the best stays 4.
                s_Data.CurrentWinStreak++;
                if (s_Data.CurrentWinStreak > s_Data.BestWinStreak)
                    s_Data.BestWinStreak = s_Data.CurrentWinStreak;
            }
            else if (result == MatchResult.Loss)
            {
                s_Data.Losses++;
                s_Data.CurrentWinStreak = 0;
            }
            else
            {
                s_Data.Draws++;
                s_Data.CurrentWinStreak = 0;
            }

            if (record.Mvp)
                s_Data.Mvps++;

            // Modes outside 1..3 are counted under the nearest standard mode.
            int mode = Mathf.Clamp(record.Mode, 1, 3);
            if (mode == 1) s_Data.Mode1v1++;
            else if (mode == 2) s_Data.Mode2v2++;
            else s_Data.Mode3v3++;

            // The newest record goes to index 0, and trimming removes from the end, so the oldest
            // records are dropped first.
            s_Data.RecentMatches.Insert(0, record);
            while (s_Data.RecentMatches.Count > MaxRecentMatches)
                s_Data.RecentMatches.RemoveAt(s_Data.RecentMatches.Count - 1);

            // Goals are clamped at zero before they enter the series.
            s_Data.RecentGoals.Insert(0, Mathf.Max(0, record.Goals));
            while (s_Data.RecentGoals.Count > MaxGoalsSeries)
                s_Data.RecentGoals.RemoveAt(s_Data.RecentGoals.Count - 1);

            Save();
        }

        public static (string Label, int MatchCount, float WinRate) GetFavoriteMode()
        {
            EnsureLoaded();
            int m1 = s_Data.Mode1v1, m2 = s_Data.Mode2v2, m3 = s_Data.Mode3v3;
            // Ties go to the first match in the order 1v1, 2v2, 3v3; with no matches counted, it
            // reports 3v3 with zero matches and a zero rate.
            int maxCount = Mathf.Max(m1, Mathf.Max(m2, m3));
            if (maxCount <= 0)
                return ("3v3 STANDARD", 0, 0f);

            if (maxCount == m1)
                return ("1v1 STANDARD", m1, WinRateForMode(1));
            if (maxCount == m2)
                return ("2v2 STANDARD", m2, WinRateForMode(2));
            return ("3v3 STANDARD", m3, WinRateForMode(3));
        }

        static float WinRateForMode(int mode)
        {
            // Only the recent history is scanned, so the rate covers at most the last 25 matches;
            // for example, 3 wins in 5 recent 2v2 matches gives 0.6.
            int n = 0, wins = 0;
            for (int i = 0; i < s_Data.RecentMatches.Count; i++)
            {
                var r = s_Data.RecentMatches[i];
                if (r.Mode != mode)
                    continue;
                n++;
                if (r.Result == (int)MatchResult.Win)
                    wins++;
            }

            if (n <= 0)
                return MatchesPlayed > 0 ? (float)Wins / MatchesPlayed : 0f;
            return (float)wins / n;
        }

        public static float WinRate
        {
            get
            {
                EnsureLoaded();
                // Returns 0 when no match has been played, avoiding division by zero; the rate
                // properties below use the same guard.
                if (s_Data.MatchesPlayed <= 0)
                    return 0f;
                return (float)s_Data.Wins / s_Data.MatchesPlayed;
            }
        }

        public static float GoalsPerMatch
        {
            get
            {
                EnsureLoaded();
                if (s_Data.MatchesPlayed <= 0)
                    return 0f;
                return (float)s_Data.Goals / s_Data.MatchesPlayed;
            }
        }

        public static float KillsPerMatch
        {
            get
            {
                EnsureLoaded();
                if (s_Data.MatchesPlayed <= 0)
                    return 0f;
                return (float)s_Data.Kills / s_Data.MatchesPlayed;
            }
        }

        public static float MvpRate
        {
            get
            {
                EnsureLoaded();
                if (s_Data.MatchesPlayed <= 0)
                    return 0f;
                return (float)s_Data.Mvps / s_Data.MatchesPlayed;
            }
        }

        static void Save()
        {
            if (s_Data == null)
                return;

            // Writes indented JSON to PlayerPrefs and flushes it before attempting the cloud
            // write; the cloud result is ignored and Changed fires either way.
            string json = JsonUtility.ToJson(s_Data, true);
            PlayerPrefs.SetString(PrefsKey, json);
            PlayerPrefs.Save();
            SteamCloudStore.TryWriteText(CloudFileName, json);
            Changed?.Invoke();
        }
    }
}
