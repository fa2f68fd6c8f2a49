/*
 * Serializable data classes that carry one finished match's result: the match scores, the winner,
 * flags and timing, plus an array of per-player identities and stats.
 */
using System;

namespace Unity.FPS.Party.Backend
{
    [Serializable] public sealed class BackendMatchPlayer { public string SteamId, PlayFabId, Name; public int Team, Goals, Assists, Saves, Kills, Deaths; public bool Bot, Mvp, Abandoned; }
    [Serializable] public sealed class BackendMatchResult { public string MatchId; public int TeamSize, RedScore, BlueScore, Winner; public bool Ranked, Forfeit; public double DurationSeconds; public long TimestampUtc; public BackendMatchPlayer[] Players; }
}
