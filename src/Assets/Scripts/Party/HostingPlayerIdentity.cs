/*
 * Normalises a hosting identity to a bare title-player entity id. An optional
 * "title_player_account!" prefix is stripped, and the rest must be 1 to 32 hex digits, which are
 * upper-cased. Qualified adds the prefix back after the same checks.
 */
using System;

namespace Unity.FPS.Party.Backend
{
    /// Canonical PlayFab identity used by the hosting protocol. Only a
    /// title-player entity can host.
    public static class HostingPlayerIdentity
    {
        const string Prefix = "title_player_account!";

        public static string EntityId(string hostingId)
        {
            if (string.IsNullOrWhiteSpace(hostingId)) throw new InvalidOperationException("Missing hosting player identity.");
            // "title_player_account!ab12" and "ab12" both yield "AB12", while "ab-12" throws.
            string value = hostingId.StartsWith(Prefix, StringComparison.Ordinal) ? hostingId.Substring(Prefix.Length) : hostingId;
            if (value.Length == 0 || value.Length > 32) throw new InvalidOperationException("Invalid hosting player identity.");
            foreach (char c in value) if (!Uri.IsHexDigit(c)) throw new InvalidOperationException("Hosting requires a title player account identity.");
            return value.ToUpperInvariant();
        }

        public static string Qualified(string entityId) { return Prefix + EntityId(entityId); }
    }
}
