/*
 * Plain data carriers for matchmaking: a request describing the party, its ranking and measured
 * latency per region, and the server endpoint a match resolves to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    [System.Serializable]
    public sealed class MatchmakingRequest
    {
        public int Mmr;
        public int TeamSize=3;
        public bool Ranked;
        public string PartyId;
        public string Region;
        public int PartySize=1;
        public string[] PartyPlayFabIds;
        public string[] PartyEntityIds;
        /// <summary>
        /// Initialized to an empty dictionary so a request has a usable latency map even when no
        /// regions were measured.
        /// </summary>
        public Dictionary<string,int> RegionLatencyMs=new Dictionary<string,int>();
    }
    public sealed class ServerEndpoint
    {
        public string Address;public ushort Port;public string Region;public string ServerId,MatchId;
    }
}
