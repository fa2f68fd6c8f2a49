/*
 * Drives FishNet's transport latency simulator for network testing and publishes a status line
 * that the diagnostics overlay prints. On the first Update after a NetworkManager exists, it sets
 * one-way latency to half the round trip, applies the loss rate, turns off reordering and enables
 * the simulator. After that it re-randomizes the latency every 0.1 seconds to add jitter.
 */
using System;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Transporting;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    public sealed class NetworkTestConditions : MonoBehaviour
    {
        public static string Status { get; private set; } = "Artificial network delay: OFF";
        /// <summary>
        /// The fixed seed makes the jitter sequence the same on every run.
        /// </summary>
        LatencySimulator simulator; readonly System.Random random = new System.Random(7419);
        int rtt; int jitter; float loss; float next;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
        }
        static int Read(string[] args, string key, int fallback)
        {
            var index = Array.IndexOf(args, key);
            // Returns the integer that follows key, else fallback. With args {"-rtt","120"} this
            // yields 120, while a missing key, a key in last position or a non-numeric value gives
            // fallback.
            return index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out var value) ? value : fallback;
        }

        void Update()
        {
            if (simulator == null)
            {
                var manager = InstanceFinder.NetworkManager; if (manager == null) return;
                simulator = manager.TransportManager.LatencySimulator;
                simulator.SetLatency(rtt / 2); simulator.SetPacketLoss(loss); simulator.SetOutOfOrder(0d); simulator.SetEnabled(true);
                Debug.Log(Status);
            }
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .1f;
            // Next excludes its upper bound, so the +1 makes the range symmetric. With rtt 100 and
            // jitter 20 the latency falls between 30 and 70. With rtt 10 and jitter 20 it can
            // reach -15, which Math.Max clamps to 0.
            simulator.SetLatency(Math.Max(0, rtt / 2 + (jitter == 0 ? 0 : random.Next(-jitter, jitter + 1))));
        }
    }
}
