/*
 * Holds a static, server-side set of client connections. Begin fills the set, and TryConsume hands
 * over a copy and resets it; Clear resets it without returning anything. TryPeek reads a copy and
 * leaves the set in place. Begin marks the state active only when at least one connection was
 * kept, so IsPending implies a non-empty list until the set is consumed or cleared.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Server-side list of client connections waiting for an arena respawn.
    /// </summary>
    public static class PartyArenaTransition
    {
        static readonly List<NetworkConnection> s_PendingConnections = new List<NetworkConnection>(8);
        static bool s_Active;

        /// <summary>True between Begin and consume/clear — callers should not reload again.</summary>
        public static bool IsPending => s_Active;

        public static void Begin(IReadOnlyList<NetworkConnection> connections)
        {
            // Begin replaces any earlier pending set rather than merging with it. Null, inactive
            // and repeated connections are dropped, so an input of [a, a, null] stores only a.
            s_PendingConnections.Clear();
            if (connections != null)
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    NetworkConnection conn = connections[i];
                    if (conn == null || !conn.IsActive || ContainsConnection(conn))
                        continue;
                    s_PendingConnections.Add(conn);
                }
            }

            // Active only when something was kept, so Begin with null or all-filtered input leaves
            // nothing pending.
            s_Active = s_PendingConnections.Count > 0;
        }

        public static bool TryPeek(out List<NetworkConnection> connections)
        {
            if (!s_Active || s_PendingConnections.Count == 0)
            {
                connections = null;
                return false;
            }

            // Returns a copy, so the caller cannot change the pending list.
            connections = new List<NetworkConnection>(s_PendingConnections);
            return true;
        }

        /// <summary>Claim clients for arena spawn broadcast. Returns false if nothing pending.</summary>
        public static bool TryConsume(out List<NetworkConnection> connections)
        {
            if (!s_Active)
            {
                connections = null;
                return false;
            }

            // The list is copied before clearing, so the caller keeps the connections after the
            // shared list is emptied.
            connections = new List<NetworkConnection>(s_PendingConnections);
            s_PendingConnections.Clear();
            s_Active = false;
            return connections.Count > 0;
        }

        public static void Clear()
        {
            s_PendingConnections.Clear();
            s_Active = false;
        }

        static bool ContainsConnection(NetworkConnection conn)
        {
            for (int i = 0; i < s_PendingConnections.Count; i++)
            {
                if (s_PendingConnections[i] == conn)
                    return true;
            }

            return false;
        }
    }
}
