// Stand-in for the PlayFab Unity SDK: the Multiplayer models (PlayFab.MultiplayerModels: matchmaking, servers, QoS)
// that the game uses.
using System.Collections.Generic;

namespace PlayFab.MultiplayerModels
{
    public class EntityKey
    {
        public string Id;
        public string Type;
    }

    public class MatchmakingPlayerAttributes
    {
        public object DataObject;
        public string EscapedDataObject;
    }

    public class MatchmakingPlayer
    {
        public EntityKey Entity;
        public MatchmakingPlayerAttributes Attributes;
    }

    public class MatchmakingPlayerWithTeamAssignment
    {
        public EntityKey Entity;
        public string TeamId;
        public MatchmakingPlayerAttributes Attributes;
    }

    public class CreateMatchmakingTicketRequest
    {
        public MatchmakingPlayer Creator;
        public List<EntityKey> MembersToMatchWith;
        public string QueueName;
        public int GiveUpAfterSeconds;
    }

    public class CreateMatchmakingTicketResult
    {
        public string TicketId;
    }

    public class JoinMatchmakingTicketRequest
    {
        public string TicketId;
        public string QueueName;
        public MatchmakingPlayer Member;
    }

    public class JoinMatchmakingTicketResult
    {
    }

    public class GetMatchmakingTicketRequest
    {
        public string TicketId;
        public string QueueName;
    }

    /// <summary>
    /// PlayFab's result also reports TicketId, QueueName, Creator, Members, Created and more; this
    /// stub carries only Status, CancellationReasonString and MatchId.
    /// </summary>
    public class GetMatchmakingTicketResult
    {
        public string Status;
        public string CancellationReasonString;
        public string MatchId;
    }

    public class CancelMatchmakingTicketRequest
    {
        public string QueueName;
        public string TicketId;
    }

    public class CancelMatchmakingTicketResult
    {
    }

    public class GetMatchRequest
    {
        public string MatchId;
        public string QueueName;
        public bool? ReturnMemberAttributes;
    }

    public enum ProtocolType
    {
        TCP,
        UDP
    }

    public class Port
    {
        public string Name;
        public int Num;
        public ProtocolType Protocol;
    }

    public class ServerDetails
    {
        public string IPV4Address;
        public string Fqdn;
        public string Region;
        public string ServerId;
        public List<Port> Ports;
    }

    public class GetMatchResult
    {
        public string MatchId;
        public List<MatchmakingPlayerWithTeamAssignment> Members;
        public ServerDetails ServerDetails;
    }

    public class ListQosServersForTitleRequest
    {
        public bool? IncludeAllRegions;
    }

    public class QosServer
    {
        public string Region;
        public string ServerUrl;
    }

    public class ListQosServersForTitleResponse
    {
        public List<QosServer> QosServers;
    }
}
