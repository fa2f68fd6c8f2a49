// Stand-in for the PlayFab service: matchmaking queues, matches, their server details and the QoS beacon of the
// in-process backend. Servers and QoS point at this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using PlayFab.Json;
using PlayFab.MultiplayerModels;

namespace PlayFab
{
    public static partial class PlayFabStandInBackend
    {
        public const string WaitingForPlayers = "WaitingForPlayers";
        public const string WaitingForMatch = "WaitingForMatch";
        public const string Matched = "Matched";
        public const string Canceled = "Canceled";
        /// <summary>UDP port of PlayFab's QoS beacons (the game probes this port).</summary>
        public const int QosPort = 3075;

        static readonly string[] DefaultQosRegions = { "FranceCentral", "AustriaEast", "PolandCentral", "NorthEurope", "WestEurope" };

        /// <summary>UDP port named "game" in every match's ServerDetails (the dedicated match server on this machine,
        /// 127.0.0.1). 0: matches come without ServerDetails (no server allocated).</summary>
        public static int GameServerPort = 7770;

        /// <summary>Region reported in every match's ServerDetails.</summary>
        public static string GameServerRegion = "FranceCentral";

        /// <summary>Regions that ListQosServersForTitle lists, each with ServerUrl 127.0.0.1.</summary>
        public static string[] QosRegions = (string[])DefaultQosRegions.Clone();

        /// <summary>Raised when a queue forms a match (match id, queue name, member entity ids).</summary>
        public static event Action<string, string, string[]> MatchCreated;

        sealed class Member
        {
            public string EntityId, EntityType, AttributesJson;
        }

        sealed class Ticket
        {
            public string Id, Queue, Status, CancellationReason, MatchId;
            public int TeamSize, GiveUpAfterSeconds;
            public DateTime Created;
            public long Order;
            public readonly List<Member> Joined = new List<Member>();
            public readonly List<string> Expected = new List<string>();
            public bool Waiting => Status == WaitingForPlayers || Status == WaitingForMatch;
            public bool Involves(string entityId) => Joined.Any(m => m.EntityId == entityId) || Expected.Contains(entityId);
        }

        sealed class FormedMatch
        {
            public string Id, Queue;
            public readonly List<(Member Player, string Team)> Members = new List<(Member, string)>();
            public ServerDetails Server;
        }

        static readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>(StringComparer.Ordinal);
        static readonly Dictionary<string, FormedMatch> matches = new Dictionary<string, FormedMatch>(StringComparer.Ordinal);
        static long ticketOrder;
        static Thread qosBeacon;

        static void ResetMultiplayer()
        {
            tickets.Clear(); matches.Clear(); ticketOrder = 0;
            MatchCreated = null;
            GameServerPort = 7770;
            GameServerRegion = "FranceCentral";
            QosRegions = (string[])DefaultQosRegions.Clone();
        }

        /// <summary>Players per match of a queue: a queue named "..._NvN" (pitchfire_1v1, pitchfire_dev_3v3) holds
        /// two teams of N.</summary>
        public static int TeamSizeOf(string queueName)
        {
            // The team size comes from the queue's name here, while PlayFab reads it from the
            // queue's configuration: a name ending "_3v3" gives 3, but "_2v3", "_0v0", a null name
            // or any other ending gives 0, which the callers report as MatchmakingQueueNotFound.
            System.Text.RegularExpressions.Match name = Regex.Match(queueName ?? "", @"_(\d{1,2})v(\d{1,2})$");
            if (!name.Success || name.Groups[1].Value != name.Groups[2].Value) return 0;
            int size = int.Parse(name.Groups[1].Value);
            return size >= 1 ? size : 0;
        }

        static Member CopyPlayer(MatchmakingPlayer player)
        {
            string json = player.Attributes?.EscapedDataObject;
            if (string.IsNullOrEmpty(json) && player.Attributes?.DataObject != null) json = PlayFabSimpleJson.SerializeObject(player.Attributes.DataObject);
            return new Member { EntityId = player.Entity.Id, EntityType = player.Entity.Type, AttributesJson = json };
        }

        static void CheckPlayer(Account caller, MatchmakingPlayer player)
        {
            if (string.IsNullOrWhiteSpace(player?.Entity?.Id) || player.Entity.Type != TitlePlayerAccount)
                throw Fail(PlayFabErrorCode.InvalidParams, "A title player entity is required");
            if (player.Entity.Id != caller.EntityId)
                throw Fail(PlayFabErrorCode.InvalidParams, "The player must be the signed-in entity");
        }

        /// <summary>
        /// A ticket's give-up time is checked against Clock only inside the create, join, get and
        /// cancel calls, so a timed-out ticket stays waiting until one of them arrives, whereas the
        /// service cancels it by itself.
        /// </summary>
        static void ExpireTickets()
        {
            DateTime now = Clock();
            foreach (Ticket ticket in tickets.Values)
            {
                if (ticket.Waiting && now >= ticket.Created.AddSeconds(ticket.GiveUpAfterSeconds))
                { ticket.Status = Canceled; ticket.CancellationReason = "Timeout"; }
            }
        }

        static void CheckNotQueued(string queue, string entityId, Ticket except)
        {
            if (tickets.Values.Any(t => t != except && t.Queue == queue && t.Waiting && t.Joined.Any(m => m.EntityId == entityId)))
                throw Fail(PlayFabErrorCode.MatchmakingPlayerAlreadyInTicket, "The player is already in a ticket of this queue");
        }

        static Ticket FindTicket(string ticketId, string queueName, Account caller)
        {
            if (ticketId == null || !tickets.TryGetValue(ticketId, out Ticket ticket) || ticket.Queue != queueName)
                throw Fail(PlayFabErrorCode.MatchmakingTicketNotFound, "Ticket not found");
            if (!ticket.Involves(caller.EntityId))
                throw Fail(PlayFabErrorCode.MatchmakingNotTicketMember, "The caller is not a member of this ticket");
            return ticket;
        }

        internal static CreateMatchmakingTicketResult CreateMatchmakingTicket(PlayFabAuthenticationContext context,
            CreateMatchmakingTicketRequest request)
        {
            lock (gate)
            {
                Account caller = Caller(context);
                int teamSize = TeamSizeOf(request?.QueueName);
                if (teamSize == 0) throw Fail(PlayFabErrorCode.MatchmakingQueueNotFound, "Queue not found: " + request?.QueueName);
                CheckPlayer(caller, request.Creator);
                if (request.GiveUpAfterSeconds < 1 || request.GiveUpAfterSeconds > 3600)
                    throw Fail(PlayFabErrorCode.InvalidParams, "GiveUpAfterSeconds must be 1 to 3600");
                var expected = new List<string>();
                foreach (EntityKey key in request.MembersToMatchWith ?? new List<EntityKey>())
                {
                    if (string.IsNullOrWhiteSpace(key?.Id) || key.Type != TitlePlayerAccount || key.Id == caller.EntityId || expected.Contains(key.Id))
                        throw Fail(PlayFabErrorCode.InvalidParams, "Invalid member to match with");
                    expected.Add(key.Id);
                }
                if (expected.Count + 1 > teamSize) throw Fail(PlayFabErrorCode.InvalidParams, "The ticket's players do not fit on one team");
                ExpireTickets();
                CheckNotQueued(request.QueueName, caller.EntityId, null);
                var ticket = new Ticket
                {
                    Id = Guid.NewGuid().ToString(), Queue = request.QueueName, TeamSize = teamSize,
                    GiveUpAfterSeconds = request.GiveUpAfterSeconds, Created = Clock(), Order = ++ticketOrder,
                    Status = expected.Count == 0 ? WaitingForMatch : WaitingForPlayers
                };
                ticket.Joined.Add(CopyPlayer(request.Creator));
                ticket.Expected.AddRange(expected);
                tickets.Add(ticket.Id, ticket);
                FormMatches(ticket.Queue);
                return new CreateMatchmakingTicketResult { TicketId = ticket.Id };
            }
        }

        internal static JoinMatchmakingTicketResult JoinMatchmakingTicket(PlayFabAuthenticationContext context,
            JoinMatchmakingTicketRequest request)
        {
            lock (gate)
            {
                Account caller = Caller(context);
                CheckPlayer(caller, request?.Member);
                ExpireTickets();
                Ticket ticket = FindTicket(request.TicketId, request.QueueName, caller);
                if (ticket.Status != WaitingForPlayers || !ticket.Expected.Contains(caller.EntityId))
                    throw Fail(PlayFabErrorCode.InvalidParams, "The ticket is not waiting for this player (" + ticket.Status + ")");
                CheckNotQueued(ticket.Queue, caller.EntityId, ticket);
                ticket.Expected.Remove(caller.EntityId);
                ticket.Joined.Add(CopyPlayer(request.Member));
                if (ticket.Expected.Count == 0) ticket.Status = WaitingForMatch;
                FormMatches(ticket.Queue);
                return new JoinMatchmakingTicketResult();
            }
        }

        internal static GetMatchmakingTicketResult GetMatchmakingTicket(PlayFabAuthenticationContext context,
            GetMatchmakingTicketRequest request)
        {
            lock (gate)
            {
                Account caller = Caller(context);
                ExpireTickets();
                Ticket ticket = FindTicket(request?.TicketId, request?.QueueName, caller);
                FormMatches(ticket.Queue);
                // The result carries only the status, cancellation reason and match id, while the
                // service's result also gives the ticket's members, queue, creation time and
                // give-up time; polling also runs matching here.
                return new GetMatchmakingTicketResult
                {
                    Status = ticket.Status, CancellationReasonString = ticket.CancellationReason, MatchId = ticket.MatchId
                };
            }
        }

        internal static CancelMatchmakingTicketResult CancelMatchmakingTicket(PlayFabAuthenticationContext context,
            CancelMatchmakingTicketRequest request)
        {
            lock (gate)
            {
                Account caller = Caller(context);
                ExpireTickets();
                Ticket ticket = FindTicket(request?.TicketId, request?.QueueName, caller);
                if (ticket.Waiting) { ticket.Status = Canceled; ticket.CancellationReason = "Requested"; }
                return new CancelMatchmakingTicketResult();
            }
        }

        internal static GetMatchResult GetMatch(PlayFabAuthenticationContext context, GetMatchRequest request)
        {
            lock (gate)
            {
                Account caller = Caller(context);
                if (request?.MatchId == null || !matches.TryGetValue(request.MatchId, out FormedMatch match) || match.Queue != request.QueueName)
                    throw Fail(PlayFabErrorCode.MatchNotFound, "Match not found");
                if (!match.Members.Any(m => m.Player.EntityId == caller.EntityId))
                    throw Fail(PlayFabErrorCode.MatchNotFound, "Match not found for this player");
                bool attributes = request.ReturnMemberAttributes == true;
                return new GetMatchResult
                {
                    MatchId = match.Id,
                    Members = match.Members.Select(m => new MatchmakingPlayerWithTeamAssignment
                    {
                        Entity = new EntityKey { Id = m.Player.EntityId, Type = m.Player.EntityType },
                        TeamId = m.Team,
                        Attributes = attributes && m.Player.AttributesJson != null ? new MatchmakingPlayerAttributes
                        {
                            EscapedDataObject = m.Player.AttributesJson,
                            DataObject = PlayFabSimpleJson.DeserializeObject<Dictionary<string, object>>(m.Player.AttributesJson)
                        } : null
                    }).ToList(),
                    ServerDetails = match.Server == null ? null : new ServerDetails
                    {
                        IPV4Address = match.Server.IPV4Address, Fqdn = match.Server.Fqdn, Region = match.Server.Region,
                        ServerId = match.Server.ServerId,
                        Ports = match.Server.Ports.Select(p => new Port { Name = p.Name, Num = p.Num, Protocol = p.Protocol }).ToList()
                    }
                };
            }
        }

        /// <summary>Forms matches while the queue's waiting tickets (oldest first) fill two teams of the queue's size,
        /// each ticket's players on one team.</summary>
        static void FormMatches(string queue)
        {
            // Matching here ignores attributes and queue rules: it only packs whole tickets until
            // both teams are exactly full, and tickets that fit nowhere are left waiting. With
            // size 2 and tickets of 2, 1 and 1 players, the first fills Red and the other two fill
            // Blue.
            while (true)
            {
                Ticket[] waiting = tickets.Values.Where(t => t.Queue == queue && t.Status == WaitingForMatch).OrderBy(t => t.Order).ToArray();
                if (waiting.Length == 0) return;
                int teamSize = waiting[0].TeamSize;
                var teams = new string[waiting.Length];
                if (!Assign(waiting, teams, 0, teamSize, teamSize)) return;
                var match = new FormedMatch { Id = Guid.NewGuid().ToString(), Queue = queue };
                // Team names are always Red and Blue here, with Red's members listed first; the
                // service takes team names from the queue's configuration.
                foreach (string team in new[] { "Red", "Blue" })
                    for (int i = 0; i < waiting.Length; i++)
                        if (teams[i] == team)
                            foreach (Member member in waiting[i].Joined) match.Members.Add((member, team));
                for (int i = 0; i < waiting.Length; i++)
                    if (teams[i] != null) { waiting[i].Status = Matched; waiting[i].MatchId = match.Id; }
                if (GameServerPort > 0)
                    match.Server = new ServerDetails
                    {
                        IPV4Address = "127.0.0.1", Fqdn = "localhost", Region = GameServerRegion,
                        ServerId = Guid.NewGuid().ToString("N"),
                        Ports = new List<Port> { new Port { Name = "game", Num = GameServerPort, Protocol = MultiplayerModels.ProtocolType.UDP } }
                    };
                matches.Add(match.Id, match);
                string id = match.Id;
                string[] members = match.Members.Select(m => m.Player.EntityId).ToArray();
                Later(() => MatchCreated?.Invoke(id, queue, members));
            }
        }

        static bool Assign(Ticket[] waiting, string[] teams, int index, int redFree, int blueFree)
        {
            if (redFree == 0 && blueFree == 0) return true;
            if (index == waiting.Length) return false;
            int size = waiting[index].Joined.Count;
            if (size <= redFree)
            {
                teams[index] = "Red";
                if (Assign(waiting, teams, index + 1, redFree - size, blueFree)) return true;
            }
            if (size <= blueFree)
            {
                teams[index] = "Blue";
                if (Assign(waiting, teams, index + 1, redFree, blueFree - size)) return true;
            }
            teams[index] = null;
            return Assign(waiting, teams, index + 1, redFree, blueFree);
        }

        internal static ListQosServersForTitleResponse ListQosServersForTitle(PlayFabAuthenticationContext context,
            ListQosServersForTitleRequest request)
        {
            lock (gate)
            {
                Caller(context);
                StartQosBeacon();
                // All listed regions share the one local beacon, so probes of every region measure
                // this machine rather than a regional host.
                return new ListQosServersForTitleResponse
                {
                    QosServers = (QosRegions ?? new string[0]).Select(region => new QosServer { Region = region, ServerUrl = "127.0.0.1" }).ToList()
                };
            }
        }

        /// <summary>PlayFab's QoS beacon on 127.0.0.1:3075 (UDP): a probe of 18 bytes starting 0xFF 0xFF is sent back
        /// with those two bytes zeroed. Runs for the life of the process once QoS servers are listed; if the port is
        /// taken (another process's beacon), that one answers instead.</summary>
        static void StartQosBeacon()
        {
            if (qosBeacon != null) return;
            UdpClient socket;
            try { socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, QosPort)); }
            catch (SocketException) { return; }
            qosBeacon = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        IPEndPoint from = null;
                        byte[] probe = socket.Receive(ref from);
                        if (probe.Length != 18 || probe[0] != 0xFF || probe[1] != 0xFF) continue;
                        probe[0] = 0; probe[1] = 0;
                        socket.Send(probe, probe.Length, from);
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { return; }
                }
            }) { IsBackground = true, Name = "PlayFab stand-in QoS beacon" };
            qosBeacon.Start();
        }
    }
}
