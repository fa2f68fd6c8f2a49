/*
 * Checks a JSON development enrollment record against the caller's account and entity ids and the
 * current time. It returns the parsed record or throws InvalidOperationException, and reads
 * nothing beyond its arguments.
 */
using System;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    /// Pure validation for the built-in DEV key contract.
    public static class DevelopmentAdmission
    {
        public const string RecordKey = "PitchFire.DevelopmentAdmission.v1";

        [Serializable]
        public sealed class Record
        {
            public string PlayFabId;
            public string EntityId;
            public string SteamId;
            public string Name;
            public long ExpiresUtc;
        }

        public static Record Validate(string json, string account, string entity, DateTime now)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidOperationException("Development account is not enrolled.");
            Record record = JsonUtility.FromJson<Record>(json);
            long utc = new DateTimeOffset(now.ToUniversalTime()).ToUnixTimeSeconds();
            // Expiry must be strictly after now and at most 31 days (2,678,400 s) later: with now
            // at 1,000,000 the accepted range is 1,000,001 to 3,678,400. SteamId must parse as a
            // nonzero unsigned 64-bit number.
            if (record == null || record.PlayFabId != account || record.EntityId != entity || string.IsNullOrWhiteSpace(account) ||
                string.IsNullOrWhiteSpace(entity) || !ulong.TryParse(record.SteamId, out ulong steam) || steam == 0 ||
                record.ExpiresUtc <= utc || record.ExpiresUtc > utc + 31L * 24L * 3600L)
            {
                throw new InvalidOperationException("Development enrollment is invalid or expired.");
            }
            return record;
        }

        public static bool ServerEnabled => false;
    }
}
