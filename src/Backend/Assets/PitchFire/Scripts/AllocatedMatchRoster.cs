/*
 * Builds a roster for an allocated match by cross-checking three PlayFab inputs: the initial
 * player list, the match's team assignments and the entity profiles. Any disagreement throws
 * InvalidOperationException, so a constructed instance always holds exactly teamSize players on
 * each of the two teams. Members are ordered by entity id, and slots are numbered within each team
 * in that order.
 */
using System;
using System.Collections.Generic;
using PlayFab.MultiplayerModels;
using PlayFab.ProfilesModels;

namespace Unity.FPS.Party.Backend
{
    public sealed class AllocatedMatchRoster
    {
        public sealed class Member
        {
            public string EntityId { get; }
            public string PlayFabId { get; }
            public int Team { get; }
            public int Slot { get; }
            internal Member(string entity, string account, int team, int slot)
            { EntityId=entity; PlayFabId=account; Team=team; Slot=slot; }
        }

        public string MatchId { get; }
        public IReadOnlyList<Member> Members { get; }

        public AllocatedMatchRoster(string titleId, string sessionId, int teamSize,
            IReadOnlyList<string> initialPlayers, GetMatchResult match,
            IReadOnlyList<EntityProfileBody> profiles)
        {
            // Team size must be 1 to 3, and the match must be the same session being hosted.
            if (string.IsNullOrWhiteSpace(titleId) || string.IsNullOrWhiteSpace(sessionId)
                || teamSize < 1 || teamSize > 3 || match == null || match.MatchId != sessionId)
                throw new InvalidOperationException("Invalid allocated match roster.");
            // Every list must hold exactly both full teams; with teamSize 3 each needs 6 entries.
            if (match.Members == null || match.Members.Count != teamSize * 2
                || initialPlayers == null || initialPlayers.Count != teamSize * 2
                || profiles == null || profiles.Count != teamSize * 2)
                throw new InvalidOperationException("Invalid allocated match roster.");

            // Ordinal set of expected players; blank or repeated ids are rejected, and each entry
            // is later removed once as it is matched.
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            foreach (string player in initialPlayers)
                if (string.IsNullOrWhiteSpace(player) || !allowed.Add(player))
                    throw new InvalidOperationException("Invalid hosting roster.");

            var accounts = new Dictionary<string, string>(StringComparer.Ordinal);
            var masterIds = new HashSet<string>(StringComparer.Ordinal);
            // Each profile must be a title player account in the expected list, belong to this
            // title (case-insensitive id comparison), point back to itself, and map to a distinct
            // master account.
            foreach (EntityProfileBody profile in profiles)
            {
                EntityKey entity = profile?.Entity;
                EntityLineage lineage = profile?.Lineage;
                if (entity == null || entity.Type != "title_player_account" || string.IsNullOrWhiteSpace(entity.Id)
                    || !allowed.Contains(entity.Id) || lineage == null || !string.Equals(lineage.TitleId, titleId, StringComparison.OrdinalIgnoreCase)
                    || lineage.TitlePlayerAccountId != entity.Id || string.IsNullOrWhiteSpace(lineage.MasterPlayerAccountId)
                    || accounts.ContainsKey(entity.Id) || !masterIds.Add(lineage.MasterPlayerAccountId))
                    throw new InvalidOperationException("Allocated identity lineage is invalid.");
                accounts.Add(entity.Id, lineage.MasterPlayerAccountId);
            }

            var sorted = new List<MatchmakingPlayerWithTeamAssignment>(match.Members);
            if (sorted.Exists(m => m == null || m.Entity == null || string.IsNullOrWhiteSpace(m.Entity.Id)))
                throw new InvalidOperationException("Missing match member identity.");
            // Sorting by entity id makes slot numbering independent of the order the match service
            // returns members.
            sorted.Sort((a, b) => StringComparer.Ordinal.Compare(a.Entity.Id, b.Entity.Id));

            var counts = new int[2];
            var roster = new List<Member>();
            foreach (MatchmakingPlayerWithTeamAssignment m in sorted)
            {
                // Only "Red" maps to team 0 and "Blue" to team 1; any other label becomes -1 and
                // is rejected.
                int team = m.TeamId == "Red" ? 0 : (m.TeamId == "Blue" ? 1 : -1);
                // Remove fails for players not expected or already placed, which catches
                // duplicates within the match.
                if (team < 0 || m.Entity.Type != "title_player_account" || !allowed.Remove(m.Entity.Id)
                    || !accounts.TryGetValue(m.Entity.Id, out string account) || counts[team] >= teamSize)
                    throw new InvalidOperationException("Match members or teams differ from the allocation.");
                // The post-increment gives the current count as the slot, so three Red players
                // receive slots 0, 1 and 2.
                roster.Add(new Member(m.Entity.Id, account, team, counts[team]++));
            }
            // An empty set confirms every expected player appeared in the match.
            if (allowed.Count != 0 || counts[0] != teamSize || counts[1] != teamSize)
                throw new InvalidOperationException("Incomplete allocated teams.");
            MatchId = sessionId;
            Members = roster.AsReadOnly();
        }
    }
}
