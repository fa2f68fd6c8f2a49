/*
 * Admission credential binding a key to one match and entity until an expiry time. ValidFor
 * accepts it only for version 1, non-blank matching ids, and a still-future expiry.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    [Serializable] public sealed class AdmissionCredential
    {
        public const string DataKey="PitchFire.Admission.v1";
        public int Version=1;public string MatchId,EntityId,Key;public long ExpiresUtc;
        /// <summary>
        /// A 44-character base64 string with padding encodes exactly 32 bytes; malformed text
        /// throws FormatException, which is treated as invalid.
        /// </summary>
        public bool ValidFor(string matchId,string entityId,long nowUtc)
        { if(Version!=1 || string.IsNullOrWhiteSpace(matchId) || string.IsNullOrWhiteSpace(entityId) || MatchId!=matchId || EntityId!=entityId || ExpiresUtc<=nowUtc || Key==null || Key.Length!=44) return false; try { return Convert.FromBase64String(Key).Length==32; } catch (FormatException){ return false; } }
    }
}
