/*
 * Serializable data for a player's stored state: the profile, coins earned, a RejectThroughUtc
 * time, match receipts (id, fingerprint, timestamp) and an optional pending outbox. The outbox
 * groups named statistic deltas under one transaction id, and its lists start empty rather than
 * null.
 */
using System;
using System.Collections.Generic;

namespace Unity.FPS.Party.Backend
{
    [Serializable]
    public sealed class TrustedPlayerDocument
    {
        public int Schema = 1;
        public BackendProfile Profile;
        public int CoinsEarned;
        public long RejectThroughUtc;
        public List<MatchReceipt> Receipts = new List<MatchReceipt>();
        public StatisticsOutbox Pending;
    }

    [Serializable]
    public sealed class MatchReceipt
    {
        public string Id;
        public string Fingerprint;
        public long Timestamp;
    }

    [Serializable]
    public sealed class StatisticsOutbox
    {
        public string TransactionId;
        public string Metadata;
        public List<StatisticDelta> Deltas = new List<StatisticDelta>();
    }

    [Serializable]
    public sealed class StatisticDelta
    {
        public string Name;
        public long Value;
        public string Metadata;
    }
}
