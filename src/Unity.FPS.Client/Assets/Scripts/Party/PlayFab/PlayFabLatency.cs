/*
 * Finds a latency for each allowed PlayFab region and turns the results into matchmaking ticket
 * attributes. The region's QoS servers are listed first, with one server kept per allowed region.
 * Each kept server is then probed over UDP at the same time as the others. Each region's result is
 * the median of its valid round trips. The whole measurement fails unless at least one region
 * lands between 1 and the limit. TicketAttributes is then used to format the measured dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.MultiplayerModels;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Unity.FPS.Party.Backend
{
    /// <summary>
    /// Measures the title's PlayFab Multiplayer (QoS) probe endpoints over UDP. At least one of the
    /// configured regions must score at or below 100 ms.
    /// </summary>
    public static class PlayFabLatency
    {
        /// <summary>
        /// Inclusive upper bound used by RequirePlayableRegion; a region measuring exactly 100 ms
        /// still counts as playable.
        /// </summary>
        public const int MaximumMatchLatencyMs = 100;

        public static async Task<Dictionary<string, int>> MeasureAsync(PlayFabMultiplayerInstanceAPI api,
            string[] allowedRegions, CancellationToken cancellation)
        {
            // Between one and four region names are accepted; an empty list or a list of five or
            // more both throw.
            if (api == null || allowedRegions == null || allowedRegions.Length == 0 || allowedRegions.Length > 4)
            {
                throw new InvalidOperationException("No server regions configured");
            }

            var listed = new TaskCompletionSource<ListQosServersForTitleResponse>();
            // The callback-style PlayFab call is bridged into a task; TrySet avoids throwing if a
            // callback fires after the task has already completed.
            api.ListQosServersForTitle(new ListQosServersForTitleRequest { IncludeAllRegions = true },
                value => listed.TrySetResult(value),
                error => listed.TrySetException(new InvalidOperationException("Cannot retrieve server latency probes: " + error.Error)));
            var response = await BackendAsync.WithTimeout(listed.Task, TimeSpan.FromSeconds(10), cancellation);
            // A null server list becomes empty. When a region has several servers, only the first
            // one listed is probed.
            var probes = (response.QosServers ?? new List<QosServer>())
                .Where(server => allowedRegions.Contains(server.Region))
                .GroupBy(server => server.Region)
                .Select(group => group.First())
                .ToArray();

            // All probes run concurrently, so the total wait is about as long as the slowest
            // region rather than the sum of all regions.
            var measurements = await Task.WhenAll(probes.Select(async server =>
            {
                var latency = await Probe(server.ServerUrl, cancellation);
                return (server.Region, latency);
            }));
            // Cancellation is rethrown here so it is not reported as the unreachable-region error
            // below.
            cancellation.ThrowIfCancellationRequested();
            // Regions whose probe returned null are dropped rather than failing the whole
            // measurement.
            var values = measurements.Where(measurement => measurement.latency.HasValue)
                .ToDictionary(measurement => measurement.Region, measurement => measurement.latency.Value);
            if (values.Count == 0)
            {
                throw new InvalidOperationException("Cannot reach the game server region over UDP. Check your connection and try again.");
            }
            RequirePlayableRegion(values);
            return values;
        }

        public static void RequirePlayableRegion(Dictionary<string, int> latencies)
        {
            // Zero or negative values never count as playable, and neither does a null dictionary.
            if (latencies == null || !latencies.Any(value => value.Value > 0 && value.Value <= MaximumMatchLatencyMs))
            {
                throw new InvalidOperationException("No available server region is below the 100 ms latency limit. Check your connection and try again.");
            }
        }

        private static async Task<int?> Probe(string host, CancellationToken cancellation)
        {
            try
            {
                var addresses = await BackendAsync.WithTimeout(Dns.GetHostAddressesAsync(host), TimeSpan.FromSeconds(3), cancellation);
                // Only IPv4 addresses are used, because the UDP client below is created for
                // InterNetwork.
                var address = addresses.FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork);
                if (address == null) return null;

                return await Task.Run(() =>
                {
                    var samples = new List<int>(5);
                    for (int i = 0; i < 5; i++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        using var client = new UdpClient(AddressFamily.InterNetwork);
                        // Each attempt waits at most 350 ms, so a silent server gives up on a
                        // sample instead of blocking the loop.
                        client.Client.ReceiveTimeout = 350;
                        client.Client.SendTimeout = 350;
                        client.Connect(address, 3075);
                        var packet = new byte[18];
                        packet[0] = 255;
                        packet[1] = 255;
                        Buffer.BlockCopy(Guid.NewGuid().ToByteArray(), 0, packet, 2, 16);
                        try
                        {
                            var timer = Stopwatch.StartNew();
                            client.Send(packet, packet.Length);
                            var endpoint = (IPEndPoint)null;
                            var reply = client.Receive(ref endpoint);
                            timer.Stop();
                            if (ValidReply(packet, reply))
                            {
                                // Elapsed time is rounded up and clamped to at least 1 ms. For
                                // example, 0.4 ms becomes 1 and 42.1 ms becomes 43.
                                samples.Add(Math.Max(1, (int)Math.Ceiling(timer.Elapsed.TotalMilliseconds)));
                            }
                        }
                        catch (SocketException) { /* packet loss or an unavailable probe */ }
                    }

                    // At least three of the five attempts must succeed, otherwise the region
                    // yields no value.
                    if (samples.Count < 3) return (int?)null;
                    samples.Sort();
                    // The middle sample after sorting is taken. Five samples 20, 22, 25, 40, 90
                    // give index 2, which is 25; four samples take the upper-middle one.
                    return (int?)samples[samples.Count / 2];
                }, cancellation);
            }
            catch (SocketException) { return null; }
            catch (TimeoutException) { return null; }
        }

        // PlayFab's QoS response is this same 16-byte GUID prefixed by two zero bytes.
        public static bool ValidReply(byte[] sent, byte[] reply)
        {
            return sent != null && reply != null && sent.Length == 18 && reply.Length == sent.Length &&
                   reply[0] == 0 && reply[1] == 0 && sent.Skip(2).SequenceEqual(reply.Skip(2));
        }

        public static List<Dictionary<string, object>> TicketAttributes(Dictionary<string, int> latencies)
        {
            // Blank region names and values below 1 are rejected, matching the minimum of 1 that
            // Probe produces.
            if (latencies == null || latencies.Count == 0 || latencies.Any(v => string.IsNullOrWhiteSpace(v.Key) || v.Value < 1))
            {
                throw new InvalidOperationException("Measured server latency is required");
            }
            // Entries are ordered from fastest to slowest. For example, {eu: 40, us: 25} becomes
            // [{region us, latency 25}, {region eu, latency 40}].
            return latencies.OrderBy(v => v.Value).Select(v => new Dictionary<string, object>
            {
                { "region", v.Key }, { "latency", v.Value }
            }).ToList();
        }
    }
}
