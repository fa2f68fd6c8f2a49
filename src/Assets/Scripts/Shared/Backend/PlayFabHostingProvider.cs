/*
 * Resolves a game server endpoint for a match through the PlayFab multiplayer API. AllocateAsync
 * looks the match up by id in the configured queue and turns the callback-style GetMatch into a
 * task with a 15 second timeout. It then passes the server details to ResolveEndpoint, which
 * validates them and builds a ServerEndpoint.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.MultiplayerModels;

namespace Unity.FPS.Party.Backend
{
    public sealed class PlayFabHostingProvider : IHostingProvider
    {
        private readonly PlayFabMultiplayerInstanceAPI api;
        private readonly string queue;
        private readonly string portName;
        public PlayFabHostingProvider(PlayFabMultiplayerInstanceAPI api = null, string queue = null, string portName = "game")
        { this.api = api; this.queue = queue; this.portName = portName; }
        /// <summary>
        /// Allocation needs both an API instance and a queue name, so with the constructor's
        /// defaults it reports unavailable.
        /// </summary>
        public bool IsAvailable => api != null && !string.IsNullOrEmpty(queue);
        public async Task<ServerEndpoint> AllocateAsync(string matchId, string region)
        {
            if (!IsAvailable) throw new NotSupportedException("Dedicated allocation is not configured.");
            var source = new TaskCompletionSource<GetMatchResult>();
            // GetMatch reports through a success callback and an error callback. The TrySet calls
            // settle the task from whichever one fires and do not throw if the task is already
            // completed.
            api.GetMatch(new GetMatchRequest { MatchId = matchId, QueueName = queue }, r => source.TrySetResult(r), e => source.TrySetException(new InvalidOperationException("Server lookup failed: " + e.Error)));
            var result = await BackendAsync.WithTimeout(source.Task, TimeSpan.FromSeconds(15), CancellationToken.None);
            return ResolveEndpoint(result.ServerDetails, matchId, portName);
        }
        public static ServerEndpoint ResolveEndpoint(ServerDetails server, string matchId, string portName = "game")
        {
            if (string.IsNullOrWhiteSpace(matchId)) throw new InvalidOperationException("Match identity is missing");
            // Because && binds tighter than ||, a server is rejected only when it is null or when
            // both its IPv4 address and its Fqdn are blank.
            if (server == null || string.IsNullOrWhiteSpace(server.IPV4Address) && string.IsNullOrWhiteSpace(server.Fqdn)) throw new InvalidOperationException("Match has no allocated server endpoint");
            var port = server.Ports?.Find(p => p.Name == portName);
            // The port must carry the exact configured name, lie in 1 to 65535 so the ushort cast
            // cannot wrap, and use UDP.
            if (port == null || port.Num < 1 || port.Num > 65535 || port.Protocol != ProtocolType.UDP) throw new InvalidOperationException("Configure the named UDP gameplay port on the server build");
            // The IPv4 address is preferred, and Fqdn is used only when no IPv4 address is
            // present.
            return new ServerEndpoint { Address = string.IsNullOrWhiteSpace(server.IPV4Address) ? server.Fqdn : server.IPV4Address, Port = (ushort)port.Num, Region = server.Region, ServerId = server.ServerId, MatchId = matchId };
        }
    }
}
