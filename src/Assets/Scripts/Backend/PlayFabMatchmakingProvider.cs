/*
 * Runs PlayFab matchmaking for one party at a time. StartAsync creates a ticket for the leader,
 * listing the other members to match with, and JoinAsync adds a member to a ticket announced
 * through TicketCreated. Both paths measure region latency first. Poll then reads the ticket every
 * six seconds until it is matched or canceled, and on a match it fetches and validates the roster
 * before returning the match id. The fields search, api, ticket and queue describe the single
 * active attempt. Every PlayFab callback goes through Call, and Cleanup in each finally block
 * cancels the server ticket unless a match was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.MultiplayerModels;

namespace Unity.FPS.Party.Backend
{
    public sealed class PlayFabMatchmakingProvider : IMatchmakingProvider
    {
        /// <summary>
        /// Non-null while an attempt runs, so a second Start or Join throws; Cleanup clears it only
        /// if it still refers to the same attempt.
        /// </summary>
        CancellationTokenSource search;
        PlayFabMultiplayerInstanceAPI api;
        /// <summary>
        /// Together with queue, identifies the server-side ticket that Poll reads and CancelTicket
        /// removes.
        /// </summary>
        string ticket;
        string queue;
        public bool IsAvailable
        {
            get
            {
                var backend = PitchFireBackendService.Instance;
                // Both the configuration switch and a signed-in entity id are required; a missing
                // backend or configuration reads as unavailable instead of throwing.
                return backend?.Configuration?.UsePlayFabMatchmaking == true && !string.IsNullOrEmpty(PitchFireBackendService.Instance.EntityId);
            }
        }
        /// <summary>
        /// Raised with the ticket id and queue name as soon as the leader's ticket exists, so other
        /// members can pass them to JoinAsync.
        /// </summary>
        public event Action<string, string> TicketCreated;
        /// <summary>
        /// Set only after a Matched ticket's match has been fetched; Cleanup checks it to decide
        /// whether the ticket still needs canceling.
        /// </summary>
        public GetMatchResult Match { get; private set; }
        public string Status { get; private set; }

        // One managed queue per normal and development title × roster size.
        public static string QueueFor(int teamSize, bool development = false)
        {
            // For example, QueueFor(2, true) gives "pitchfire_dev_2v2" and QueueFor(3) gives
            // "pitchfire_3v3"; any size outside 1 to 3 throws.
            if (teamSize < 1 || teamSize > 3)
                throw new ArgumentOutOfRangeException(nameof(teamSize));
            return $"pitchfire_{(development ? "dev_" : "")}{teamSize}v{teamSize}";
        }

        public async Task<string> StartAsync(MatchmakingRequest request)
        {
            if (search != null)
                throw new InvalidOperationException("Already searching");
            if (!IsAvailable)
                throw new InvalidOperationException("Sign in to PlayFab and enable the configured queues first");
            // The whole party must fit on one team, so a party of 3 in a 2v2 queue is rejected.
            if (request.PartySize < 1 || request.PartySize > request.TeamSize)
                throw new ArgumentException("Party cannot fit on one team");
            var members = request.PartyEntityIds ?? Array.Empty<string>();
            // The id list must hold exactly PartySize entries with no empty or repeated ids,
            // because each id becomes an entity on the ticket.
            if (members.Length != request.PartySize || members.Any(string.IsNullOrEmpty) ||
                members.Distinct().Count() != members.Length)
                throw new ArgumentException("Every party member must have a unique authenticated entity");

            var backend = PitchFireBackendService.Instance;
            api = backend.MultiplayerApi;
            queue = QueueFor(request.TeamSize, backend.UsesDevelopmentLogin);
            // Cleared so that a result from an earlier search cannot stop Cleanup from canceling
            // this attempt's ticket.
            Match = null;
            var attempt = search = new CancellationTokenSource();
            // The overall deadline is the ticket's give-up time plus 15 seconds; with 120 seconds
            // configured, the attempt is canceled after 135 seconds.
            attempt.CancelAfter(TimeSpan.FromSeconds(backend.Configuration.MatchmakingTimeoutSeconds + 15));
            // Local copies let a late creation callback cancel its ticket against this attempt's
            // api and queue, even if the fields have changed by then.
            var attemptApi = api;
            var attemptQueue = queue;
            var attemptToken = attempt.Token;
            try
            {
                Status = "Measuring server latency";
                // Stored on the request because Member copies the latencies into the ticket
                // attributes.
                request.RegionLatencyMs = await PlayFabLatency.MeasureAsync(api, backend.Configuration.ServerRegions, attempt.Token);
                Status = "Creating ticket";
                var result = await Call<CreateMatchmakingTicketResult>((ok, fail) =>
                    api.CreateMatchmakingTicket(new CreateMatchmakingTicketRequest
                    {
                        Creator = Member(backend.EntityId, request),
                        MembersToMatchWith = members.Where(id => id != backend.EntityId).Select(Key).ToList(),
                        QueueName = queue,
                        GiveUpAfterSeconds = backend.Configuration.MatchmakingTimeoutSeconds
                    }, r =>
                    {
                        // If the attempt was canceled before PlayFab answered, Cleanup has already
                        // run without this ticket id, so the ticket is canceled here without
                        // awaiting.
                        if (attemptToken.IsCancellationRequested)
                            _ = CancelTicket(attemptApi, attemptQueue, r.TicketId);
                        ok(r);
                    }, fail), attempt.Token);
                // Set before TicketCreated fires and before polling, so Poll and Cleanup both see
                // the new ticket.
                ticket = result.TicketId;
                TicketCreated?.Invoke(ticket, queue);
                return await Poll(request, attempt.Token);
            }
            finally
            {
                // Runs on success, failure and cancellation alike.
                await Cleanup(attempt);
            }
        }


        public async Task<string> JoinAsync(string id, string queueName, MatchmakingRequest request)
        {
            if (search != null)
                throw new InvalidOperationException("Already searching");
            // The queue must match what this member's own team size and login type would produce,
            // so a mismatched announcement is refused.
            if (!IsAvailable || queueName != QueueFor(request.TeamSize, PitchFireBackendService.Instance.UsesDevelopmentLogin))
                throw new InvalidOperationException("Invalid party queue");
            var backend = PitchFireBackendService.Instance;
            api = backend.MultiplayerApi;
            // This ticket belongs to the leader, yet Cleanup here will still cancel it if no match
            // was stored.
            ticket = id; queue = queueName; Match = null;
            var attempt = search = new CancellationTokenSource();
            attempt.CancelAfter(TimeSpan.FromSeconds(backend.Configuration.MatchmakingTimeoutSeconds + 15));
            try
            {
                Status = "Measuring server latency";
                request.RegionLatencyMs = await PlayFabLatency.MeasureAsync(api, backend.Configuration.ServerRegions, attempt.Token);
                await Call<JoinMatchmakingTicketResult>((ok, fail) =>
                    api.JoinMatchmakingTicket(new JoinMatchmakingTicketRequest
                    {
                        TicketId = ticket,
                        QueueName = queue,
                        Member = Member(backend.EntityId, request)
                    }, ok, fail), attempt.Token);
                // After joining, polling follows the same path as the ticket creator.
                return await Poll(request, attempt.Token);
            }
            finally { await Cleanup(attempt); }
        }

        /// <summary>
        /// Every entity uses the title player account type, and ValidateTeams rejects any member of
        /// another type.
        /// </summary>
        static EntityKey Key(string id) =>
            new EntityKey { Id = id, Type = "title_player_account" };

        /// <summary>
        /// PartyId and Region fall back to empty strings. The latency attribute reads
        /// RegionLatencyMs, so both callers measure latency before building a member.
        /// </summary>
        static MatchmakingPlayer Member(string id, MatchmakingRequest request) =>
            new MatchmakingPlayer
            {
                Entity = Key(id),
                Attributes = new MatchmakingPlayerAttributes
                {
                    DataObject = new Dictionary<string, object>
                    {
                        ["PartyId"] = request.PartyId ?? "",
                        ["Region"] = request.Region ?? "",
                        ["MMR"] = request.Mmr,
                        ["Ranked"] = request.Ranked,
                        ["Latencies"] = PlayFabLatency.TicketAttributes(request.RegionLatencyMs)
                    }
                }
            };

        /// <summary>
        /// Each pass checks cancellation first and publishes the ticket status through Status. A
        /// Canceled status throws with its reason, and Matched fetches the match with member
        /// attributes; any other status waits and polls again.
        /// </summary>
        async Task<string> Poll(MatchmakingRequest request, CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var result = await Call<GetMatchmakingTicketResult>((ok, fail) =>
                    api.GetMatchmakingTicket(new GetMatchmakingTicketRequest
                    {
                        TicketId = ticket,
                        QueueName = queue
                    }, ok, fail), token);
                Status = result.Status;
                if (result.Status == "Canceled")
                    throw new InvalidOperationException("Matchmaking canceled: " + result.CancellationReasonString);
                if (result.Status == "Matched")
                {
                    Match = await Call<GetMatchResult>((ok, fail) =>
                        api.GetMatch(new GetMatchRequest
                        {
                            MatchId = result.MatchId,
                            QueueName = queue,
                            ReturnMemberAttributes = true
                        }, ok, fail), token);
                    ValidateTeams(Match, request);
                    return result.MatchId;
                }
                // The six-second wait also ends early when the token is canceled.
                await Task.Delay(6000, token);
            }
        }

        // A malformed assignment is rejected before it is used.
        public static void ValidateTeams(GetMatchResult match, MatchmakingRequest request)
        {
            // A roster is rejected if the team size is outside 1 to 3, the match id or members are
            // missing, the member count is not twice the team size, any member lacks an id, has
            // another type or a team other than Red or Blue, or ids repeat. For example, a 2v2
            // match needs exactly four distinct members.
            if (request == null || request.TeamSize < 1 || request.TeamSize > 3 ||
                match?.Members == null || string.IsNullOrWhiteSpace(match.MatchId) ||
                match.Members.Count != request.TeamSize * 2 ||
                match.Members.Any(p => p.Entity == null || string.IsNullOrWhiteSpace(p.Entity.Id) ||
                    p.Entity.Type != "title_player_account" ||
                    (p.TeamId != "Red" && p.TeamId != "Blue")) ||
                match.Members.Select(p => p.Entity.Id).Distinct().Count() != match.Members.Count)
                throw new InvalidOperationException("Invalid matchmaking roster");
            // Only Red and Blue can appear, and each must hold TeamSize players, so 3 Red and 1
            // Blue in a 2v2 match fails.
            var teams = match.Members.GroupBy(m => m.TeamId).ToArray();
            if (teams.Length != 2 || teams.Any(t => t.Count() != request.TeamSize))
                throw new InvalidOperationException("Queue team sizes are incorrect");
            // The party is checked again by the same rules as StartAsync, because this public
            // static method can be called directly.
            var party = request.PartyEntityIds ?? Array.Empty<string>();
            if (request.PartySize < 1 || request.PartySize > request.TeamSize || party.Length != request.PartySize ||
                party.Any(string.IsNullOrWhiteSpace) || party.Distinct().Count() != party.Length)
                throw new InvalidOperationException("Invalid party roster");
            // Every party member must appear in the match, and all of them must share one team id.
            var found = match.Members.Where(m => party.Contains(m.Entity.Id)).ToArray();
            if (found.Length != request.PartySize || found.Select(m => m.TeamId).Distinct().Count() != 1)
                throw new InvalidOperationException("Queue attempted to split the party");
        }

        /// <summary>
        /// The success and error callbacks settle one task; TrySet makes a second callback
        /// harmless. An error is wrapped with its PlayFab error code, and the task goes to
        /// BackendAsync.WithTimeout with 15 seconds and the token.
        /// </summary>
        static Task<T> Call<T>(Action<Action<T>, Action<PlayFabError>> invoke, CancellationToken token)
        {
            var source = new TaskCompletionSource<T>();
            invoke(result => source.TrySetResult(result), error =>
                source.TrySetException(new InvalidOperationException("PlayFab matchmaking: " + error.Error)));
            return BackendAsync.WithTimeout(source.Task, TimeSpan.FromSeconds(15), token);
        }

        /// <summary>
        /// Cancellation is best effort: a null api or empty id does nothing, and a failure is only
        /// logged. CancellationToken.None lets the request run even after the attempt's token has
        /// been canceled.
        /// </summary>
        static async Task CancelTicket(PlayFabMultiplayerInstanceAPI api, string queue, string id)
        {
            if (api == null || string.IsNullOrEmpty(id)) return;
            try
            {
                await Call<CancelMatchmakingTicketResult>((ok, fail) =>
                    api.CancelMatchmakingTicket(new CancelMatchmakingTicketRequest
                    {
                        QueueName = queue,
                        TicketId = id
                    }, ok, fail), CancellationToken.None);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("Ticket cleanup failed; ticket will expire. " + exception.Message);
            }
        }



        async Task Cleanup(CancellationTokenSource attempt)
        {
            // Canceling first lets a creation callback still in flight see the cancellation and
            // cancel its own ticket.
            attempt.Cancel();
            // If allocation completes around cancellation/timeout, never
            // retain a ticket nobody can see or live against.
            if (Match == null)
                await CancelTicket(api, queue, ticket);
            attempt.Cancel();
            // The shared fields are cleared only if they still belong to this attempt.
            if (ReferenceEquals(search, attempt))
            {
                search = null;
                ticket = null;
            }
            attempt.Dispose();
        }
        /// <summary>
        /// Canceling the token makes the running Start or Join throw into its finally block, and
        /// the ticket is also canceled on the server directly; with no search running, nothing
        /// happens.
        /// </summary>
        public async Task CancelAsync()
        {
            var attempt = search;
            if (attempt == null) return;
            attempt.Cancel();
            await CancelTicket(api, queue, ticket);
        }
    }
}
