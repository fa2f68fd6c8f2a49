/*
 * Turns one PlayFab entity leaderboard row into a BackendLeaderboardEntry. It validates the row,
 * parses the first score as an invariant-culture integer, and adds StartingRating for statistics
 * whose names start with MMR_. Optional JSON metadata supplies ids, name, rating and ranked game
 * count. Malformed rows, scores or counts throw InvalidOperationException, while malformed
 * metadata is ignored.
 */
using System;
using System.Globalization;
using PlayFab.ProgressionModels;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    /// <summary>Parses authoritative title-player leaderboard rows without requiring rated history.</summary>
    public static class ModernLeaderboard
    {
        /// <summary>
        /// MMR_ statistics store the rating minus this value, so a stored -50 reads back as 550.
        /// </summary>
        public const int StartingRating = 600;

        /// <summary>
        /// Shape of the row's metadata JSON; JsonUtility leaves missing fields at their defaults,
        /// so an absent Rating or RankedGames reads as 0.
        /// </summary>
        [Serializable]
        public sealed class Metadata
        {
            public string SteamId;
            public string PlayFabId;
            public string Name;
            public int Rating; // optional in older v3 rows
            public int RankedGames; // absent means zero rated completions
        }

        public static BackendLeaderboardEntry Parse(EntityLeaderboardEntry row, string statistic)
        {
            // A null Entity fails the type comparison and throws, so the later Entity.Id access
            // only runs with an entity present.
            if (row == null || row.Rank < 1 || (row.Entity?.Type != "title_player_account") || string.IsNullOrWhiteSpace(row.Entity.Id) || row.Scores == null || row.Scores.Count == 0) throw new InvalidOperationException("Invalid leaderboard row.");

            bool modern = statistic.StartsWith("MMR_", StringComparison.Ordinal);
            long score = Score(row.Scores[0]);
            // checked turns a long overflow into an OverflowException. The result must then fit in
            // 0..int.MaxValue, so a stored -700, which gives -100, is rejected.
            long transmitted = modern ? checked(score + StartingRating) : score;
            if (transmitted < 0 || transmitted > int.MaxValue) throw new InvalidOperationException("Leaderboard score is out of range.");
            Metadata metadata = null;
            if (!string.IsNullOrEmpty(row.Metadata))
            {
                // Invalid metadata JSON is swallowed; the entry then has no ids and takes its name
                // from the row's display name.
                try { metadata = JsonUtility.FromJson<Metadata>(row.Metadata); }
                catch (ArgumentException) { }
            }
            // Null when there is no metadata, so a missing count stays distinct from zero.
            int? games = metadata == null ? (int?)null : metadata.RankedGames;
            if (games < 0) throw new InvalidOperationException("Invalid ranked match count.");
            return new BackendLeaderboardEntry
            {
                EntityId = row.Entity.Id,
                PlayFabId = metadata == null ? null : metadata.PlayFabId,
                Position = row.Rank - 1,
                Value = (int)transmitted,
                Name = (metadata == null ? null : metadata.Name) ?? row.DisplayName,
                Rating = modern ? (int)transmitted : metadata == null ? (int?)null : metadata.Rating,
                SteamId = metadata == null ? null : metadata.SteamId,
                RankedGames = games
            };
        }

        private static long Score(string text)
        {
            long value;
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw new InvalidOperationException("Invalid leaderboard score.");
            return value;
        }
    }
}
