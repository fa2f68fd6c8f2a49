/*
 * Keeps the host's match rules in static fields that are read from PlayerPrefs once, on first
 * access, and written back on every change. Each getter and setter calls EnsureLoaded first, so no
 * field is used or overwritten before the saved values are read. The index helpers convert between
 * stored values and positions in a choice list: team sizes 1..3 become indices 0..2, and match
 * lengths map to the four entries of s_DurationSeconds.
 */
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// The host's rules for custom and queued matches, kept in PlayerPrefs: team size 1..3,
    /// fill with bots, golden goal, friendly fire and the match length (0 seconds = unlimited).
    /// </summary>
    public static class CustomMatchSettings
    {
        /// <summary>
        /// These are the PlayerPrefs keys. Renaming one makes its saved choice fall back to the
        /// default in EnsureLoaded.
        /// </summary>
        const string KeyTeamSize = "PitchFire.CustomMatch.TeamSize";
        const string KeyFillBots = "PitchFire.CustomMatch.FillBots";
        const string KeyGoldenGoal = "PitchFire.CustomMatch.GoldenGoal";
        const string KeyFriendlyFire = "PitchFire.CustomMatch.FriendlyFire";
        const string KeyDuration = "PitchFire.CustomMatch.DurationSeconds";

        const int MinTeamSize = 1;
        const int MaxTeamSize = 3;

        /// <summary>Match length per choice index: 3, 5, 10 minutes, unlimited.</summary>
        static readonly int[] s_DurationSeconds = { 180, 300, 600, 0 };

        /// <summary>
        /// False until EnsureLoaded runs; the other fields hold nothing meaningful before then.
        /// </summary>
        static bool s_Loaded;
        static int s_TeamSize;
        static bool s_FillBots;
        static bool s_GoldenGoal;
        static bool s_FriendlyFire;
        static int s_DurationSecondsValue;

        /// <summary>
        /// Runs when play starts, before any scene loads. With domain reload off in the editor, the
        /// next access then rereads PlayerPrefs instead of keeping values from an earlier play
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void ResetStatics()
        {
            s_Loaded = false;
        }

        public static void EnsureLoaded()
        {
            if (s_Loaded)
                return;
            s_Loaded = true;
            // Defaults when nothing is saved: 3 per team, bots on, golden goal on, friendly fire
            // off, 300 seconds. A saved team size of 7 reads back as 3.
            s_TeamSize = Mathf.Clamp(PlayerPrefs.GetInt(KeyTeamSize, MaxTeamSize), MinTeamSize, MaxTeamSize);
            s_FillBots = PlayerPrefs.GetInt(KeyFillBots, 1) != 0;
            s_GoldenGoal = PlayerPrefs.GetInt(KeyGoldenGoal, 1) != 0;
            s_FriendlyFire = PlayerPrefs.GetInt(KeyFriendlyFire, 0) != 0;
            s_DurationSecondsValue = Mathf.Max(0, PlayerPrefs.GetInt(KeyDuration, 300));
        }

        /// <summary>Players per team.</summary>
        public static int TeamSize { get { EnsureLoaded(); return s_TeamSize; } }

        public static void SetTeamSize(int size)
        {
            EnsureLoaded();
            // Out-of-range sizes are stored clamped: 0 becomes 1 and 5 becomes 3.
            s_TeamSize = Mathf.Clamp(size, MinTeamSize, MaxTeamSize);
            PlayerPrefs.SetInt(KeyTeamSize, s_TeamSize);
            PlayerPrefs.Save();
        }

        public static bool FillBots { get { EnsureLoaded(); return s_FillBots; } }

        public static void SetFillBots(bool value)
        {
            EnsureLoaded();
            s_FillBots = value;
            PlayerPrefs.SetInt(KeyFillBots, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static bool GoldenGoalEnabled { get { EnsureLoaded(); return s_GoldenGoal; } }

        public static void SetGoldenGoal(bool value)
        {
            EnsureLoaded();
            s_GoldenGoal = value;
            PlayerPrefs.SetInt(KeyGoldenGoal, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static bool FriendlyFireEnabled { get { EnsureLoaded(); return s_FriendlyFire; } }

        public static void SetFriendlyFire(bool value)
        {
            EnsureLoaded();
            s_FriendlyFire = value;
            PlayerPrefs.SetInt(KeyFriendlyFire, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>Match length in seconds; 0 = unlimited.</summary>
        public static int MatchDurationSeconds { get { EnsureLoaded(); return s_DurationSecondsValue; } }

        public static void SetMatchDurationSeconds(int seconds)
        {
            EnsureLoaded();
            // Any non-negative length is kept, not only the listed choices. Negative lengths
            // become 0, which UnlimitedTime treats as unlimited.
            s_DurationSecondsValue = Mathf.Max(0, seconds);
            PlayerPrefs.SetInt(KeyDuration, s_DurationSecondsValue);
            PlayerPrefs.Save();
        }

        public static bool UnlimitedTime => MatchDurationSeconds <= 0;

        /// <summary>The choice index of a match length (the closest one; 0 or less is Unlimited).</summary>
        public static int MatchDurationIndexFromSeconds(int seconds)
        {
            if (seconds <= 0)
                return s_DurationSeconds.Length - 1;
            int best = 0;
            // The loop skips index 0, which is already best, and the last, unlimited entry, so a
            // positive length never maps to Unlimited. For 400: 180 is off by 220, 300 by 100 and
            // 600 by 200, so the result is index 1. A tie such as 240 keeps the earlier index 0
            // because the comparison is strict.
            for (int i = 1; i < s_DurationSeconds.Length - 1; i++)
            {
                if (Mathf.Abs(s_DurationSeconds[i] - seconds) < Mathf.Abs(s_DurationSeconds[best] - seconds))
                    best = i;
            }
            return best;
        }

        public static int MatchDurationSecondsFromIndex(int index)
        {
            // Out-of-range indices clamp to the ends: -2 gives 180 and 9 gives 0 (unlimited).
            return s_DurationSeconds[Mathf.Clamp(index, 0, s_DurationSeconds.Length - 1)];
        }

        /// <summary>Choice index of a team size (1v1 = 0).</summary>
        public static int TeamSizeIndexFromSize(int size)
        {
            // Size 2 gives index 1; size 5 is clamped to 3 and gives 2.
            return Mathf.Clamp(size, MinTeamSize, MaxTeamSize) - MinTeamSize;
        }

        public static int TeamSizeFromIndex(int index)
        {
            return Mathf.Clamp(index + MinTeamSize, MinTeamSize, MaxTeamSize);
        }
    }
}
