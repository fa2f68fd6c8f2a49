/*
 * Tracks a dedicated-server session, which counts as active while SessionId is set. While active,
 * Update compares real time with the last player report and with the allocation time. It requests
 * shutdown after 180 seconds without players or an hour after allocation. StopServer raises
 * ShutdownRequested at most once, because stopping stays set. Initialize throws outside a
 * dedicated server build. MarkReady throws unless hosting is initialized, not yet ready or active,
 * and an Allocated handler is registered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    public sealed class PlayFabServerLifecycle : MonoBehaviour
    {
        bool ready;
        bool stopping;
        float allocatedAt, lastPlayersAt;
        public event Action<string, string[]> Allocated;
        public event Action ShutdownRequested;
        public string SessionId { get; private set; }
        public ushort ListeningPort { get; private set; }
        public bool Initialized { get; private set; }
        public bool Active => !string.IsNullOrEmpty(SessionId);
        public void Initialize()
        {
            throw new PlatformNotSupportedException(
                "The GSDK lifecycle is available only in a dedicated server build.");
        }

        public void MarkReady()
        {
            if (!Initialized || ready || Active || Allocated == null)
                throw new InvalidOperationException(
                    "Initialize hosting and register allocation handling before becoming ready.");
        }


        public void ReportPlayers(IReadOnlyList<string> verifiedEntityIds)
        {
            if (!Active || verifiedEntityIds == null) return;
            // An empty list leaves the idle timer running, so a session that reports no verified
            // players still stops after 180 seconds.
            if (verifiedEntityIds.Count > 0)
                lastPlayersAt = Time.realtimeSinceStartup;
        }

        // Restarts the idle timer as soon as players begin to arrive.
        public void BeginPlayerArrival()
        {
            if (Active && !stopping) lastPlayersAt = Time.realtimeSinceStartup;
        }
        void OnActive() { }

        void Update()
        {
            if (!Active || stopping) return;
            float now = Time.realtimeSinceStartup;
            if (now - lastPlayersAt > 180f || now - allocatedAt > 3600f) StopServer();
        }
        public void StopServer()
        {
            if (stopping) return;
            stopping = true;
            ShutdownRequested?.Invoke();
        }

        void OnDestroy() { }
    }
}
