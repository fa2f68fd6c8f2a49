/*
 * Sets up a FishNet network manager whose Multipass transport holds a Steam relay transport
 * (FishyFacepunch) and a UDP transport (Tugboat), then starts host, client or dedicated sessions
 * on one of them. Awake runs before other scripts, keeps the manager and this object alive across
 * scene loads, attaches and registers the transports, forces the tick settings, makes Tugboat the
 * default client transport and subscribes to client connection changes. Each start method picks a
 * client transport, then either refuses or stops earlier connections, and starts the server by its
 * index inside Multipass and/or starts the client. The connection callback spawns the host's
 * player a few frames later, or shows a popup when a pending local join stops.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using FishyFacepunch;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using System.Collections;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Creates network when player chooses host/join.
    /// Fishy (Steam P2P) for friends; Tugboat (UDP localhost) for local testing.
    /// </summary>
    [DefaultExecutionOrder(int.MinValue)]
    public class PartyNetworkBootstrap : MonoBehaviour
    {
        /// <summary>
        /// If left unassigned, Awake searches the scene for one. Many methods below dereference it
        /// without a null check, so they rely on a manager being present.
        /// </summary>
        [SerializeField]
        NetworkManager NetworkManager;

        /// <summary>
        /// Set only by StartLocalClient. It lets OnClientState tell a failed local join from other
        /// disconnects; it is cleared on Started, on the first Stopped that raises the popup, and
        /// by the host and dedicated-client starts.
        /// </summary>
        bool m_LocalJoinPending;

        void Awake()
        {
            // Runs before the manager lookup, so UI input is fixed even in scenes without a
            // NetworkManager.
            FixEventSystemInput();
            if (NetworkManager == null)
            {
                NetworkManager = FindFirstObjectByType<NetworkManager>();
            }

            if (NetworkManager == null)
            {
                return;
            }

            // The subscription made below is removed only in OnDestroy, so both objects must
            // outlive scene changes for it to stay valid.
            DontDestroyOnLoad(NetworkManager.gameObject);
            DontDestroyOnLoad(gameObject);

            // Order matters: the transports must exist and be registered before PreferTugboat can
            // choose one. PreferTugboat repeats EnsureTransports, which reuses existing components
            // and skips registered entries.
            EnsureTransports();
            EnsureServerTiming();
            PreferTugboat();

            if (NetworkManager.ClientManager != null)
            {
                NetworkManager.ClientManager.OnClientConnectionState += OnClientState;
            }
        }

        void OnDestroy()
        {
            if (NetworkManager != null && NetworkManager.ClientManager != null)
            {
                NetworkManager.ClientManager.OnClientConnectionState -= OnClientState;
            }
        }

        /// <summary>
        /// Sets 60 ticks per second and lets TimeManager step physics. It then writes two private
        /// fields by reflection to turn off tick dropping and allow up to 15 ticks per frame (250
        /// ms of catch-up at 60 Hz). If a field name is missing, GetField returns null and the
        /// write is skipped silently.
        /// </summary>
        void EnsureServerTiming()
        {
            if (NetworkManager?.TimeManager == null)
            {
                return;
            }

            NetworkManager.TimeManager.SetTickRate(60);
            NetworkManager.TimeManager.SetPhysicsMode(PhysicsMode.TimeManager);
            var t = NetworkManager.TimeManager.GetType();
            t.GetField("_allowTickDropping", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .SetValue(NetworkManager.TimeManager, false);
            t.GetField("_maximumFrameTicks", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .SetValue(NetworkManager.TimeManager, (byte)15);
        }

        /// <summary>
        /// Every host and server start calls this just before starting the server, so these
        /// settings hold even if something changed them after Awake.
        /// </summary>
        public void ConfigureServerTiming()
        {
            EnsureServerTiming();
        }

        /// <summary>
        /// Reuses Multipass, Tugboat and FishyFacepunch when they are already on the manager's
        /// object and adds only the missing ones, so repeated calls add no duplicates.
        /// </summary>
        void EnsureTransports()
        {
            var multipass = ResolveMultipass();
            if (multipass == null)
            {
                Debug.LogError("[Party] NetworkManager is missing Multipass.");
                return;
            }

            var tugboat = NetworkManager.GetComponent<Tugboat>();
            if (tugboat == null)
            {
                tugboat = NetworkManager.gameObject.AddComponent<Tugboat>();
            }

            var facepunch = NetworkManager.GetComponent<FishyFacepunch.FishyFacepunch>();
            if (facepunch == null)
            {
                facepunch = NetworkManager.gameObject.AddComponent<FishyFacepunch.FishyFacepunch>();
            }

            RegisterMultipassTransports(multipass, facepunch, tugboat);

            // ResolveMultipass may return a component that is not the active transport yet. This
            // assignment makes it the one FishNet uses.
            if (NetworkManager.TransportManager != null && NetworkManager.TransportManager.Transport != multipass)
            {
                NetworkManager.TransportManager.Transport = multipass;
            }
        }

        /// <summary>
        /// Returns the Multipass that is already active, otherwise one on the manager's object,
        /// creating one if needed. It returns null only when there is no manager.
        /// </summary>
        Multipass ResolveMultipass()
        {
            if (NetworkManager == null)
            {
                return null;
            }

            if (NetworkManager.TransportManager != null &&
                NetworkManager.TransportManager.Transport is Multipass tm)
            {
                return tm;
            }

            var local = NetworkManager.GetComponent<Multipass>();
            if (local == null)
            {
                local = NetworkManager.gameObject.AddComponent<Multipass>();
            }

            return local;
        }

        /// <summary>
        /// Writes straight into Multipass's private _transports list. Servers are started by their
        /// index in this list. With an empty list, Fishy becomes index 0 and Tugboat index 1;
        /// otherwise missing entries are appended after the existing ones. Because indexes depend
        /// on what was already there, callers look them up with IndexOfTransport.
        /// </summary>
        internal static void RegisterMultipassTransports(
            Multipass multipass,
            Transport fishy,
            Transport tugboat)
        {
            if (multipass == null)
            {
                return;
            }

            var list =
                typeof(Multipass).GetField(
                    "_transports",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)?.GetValue(multipass)
                    as System.Collections.Generic.List<Transport>;
            // When the field is absent or has another type, nothing is registered.
            // IndexOfTransport then returns -1, and the host and server starts return false.
            if (list == null)
            {
                return;
            }

            if (list.Count == 0)
            {
                if (fishy != null)
                {
                    list.Add(fishy);
                }
                if (tugboat != null)
                {
                    list.Add(tugboat);
                }

                return;
            }

            EnsureTransportListed(list, fishy);
            EnsureTransportListed(list, tugboat);
        }

        /// <summary>
        /// Compares by reference, skips null and appends only when absent. Calling it twice with
        /// the same transport leaves one entry.
        /// </summary>
        static void EnsureTransportListed(System.Collections.Generic.List<Transport> transports, Transport transport)
        {
            if (transport == null)
            {
                return;
            }

            for (int i = 0; i < transports.Count; i++)
            {
                if (transports[i] == transport)
                {
                    return;
                }
            }

            transports.Add(transport);
        }

        /// <summary>
        /// Changes only the client transport. The client address is left as it was.
        /// </summary>
        public void PreferFishy()
        {
            EnsureTransports();
            var fishy = NetworkManager.GetComponent<FishyFacepunch.FishyFacepunch>();
            var multipass = ResolveMultipass();
            if (multipass != null && fishy != null)
            {
                multipass.SetClientTransport(fishy);
            }
        }

        public void PreferTugboat()
        {
            EnsureTransports();
            var tugboat = NetworkManager.GetComponent<Tugboat>();
            var multipass = ResolveMultipass();
            if (multipass != null && tugboat != null)
            {
                multipass.SetClientTransport(tugboat);
                // The Tugboat client dials localhost unless a later call changes the address, as
                // StartDedicatedClient does.
                multipass.SetClientAddress("localhost");
            }
        }

        /// <summary>Steam friend invite — packets routed through Steam relay.</summary>
        public bool StartSteamHost()
        {
            // Cleared so that a state change of this host's own client is not reported as a failed
            // local join.
            m_LocalJoinPending = false;
            PreferFishy();
            var multipass = ResolveMultipass();
            var fishy = NetworkManager.GetComponent<FishyFacepunch.FishyFacepunch>();
            if (multipass == null || fishy == null)
            {
                return false;
            }

            int fishyIndex = IndexOfTransport(multipass, fishy);
            if (fishyIndex < 0)
            {
                return false;
            }

            // Stops earlier sessions first, so the new server does not start while another client
            // or server is still up.
            StopPriorConnections();
            ConfigureServerTiming();
            FishyFacepunch.FishyFacepunch.EnsureRelayNetworkAccess();

            bool serverOk;
            try
            {
                serverOk = multipass.StartConnection(true, fishyIndex);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[Party] StartSteamHost: Fishy server threw: {ex.Message}");
                // Stops anything partly started before returning.
                StopPriorConnections();
                return false;
            }

            if (!serverOk)
            {
                Debug.LogError("[Party] StartSteamHost: Fishy server failed to start.");
                StopPriorConnections();
                return false;
            }

            multipass.SetClientAddress(string.Empty);
            bool clientOk = InstanceFinder.ClientManager.StartConnection();
            Debug.Log($"[Party] StartSteamHost serverOk={serverOk} clientOk={clientOk} fishyIndex={fishyIndex}");
            // The server is already known to be running, so the result reflects only the host's
            // own client.
            return clientOk;
        }

        /// <summary>
        /// Returns true without changes if a client is already running. PreferFishy runs before the
        /// ID check, so even a rejected call switches the client transport. The Steam ID is passed
        /// as the connection address.
        /// </summary>
        public bool StartSteamClient(string hostSteamId)
        {
            if (InstanceFinder.IsClientStarted)
            {
                Debug.LogWarning("[Party] Client already connected.");
                return true;
            }

            PreferFishy();

            if (string.IsNullOrEmpty(hostSteamId))
            {
                Debug.LogError("[Party] StartSteamClient missing host SteamId.");
                return false;
            }

            Debug.Log($"[Party] StartSteamClient host={hostSteamId}");
            return InstanceFinder.ClientManager.StartConnection(hostSteamId);
        }

        /// <summary>Local test — host and join via UDP localhost (no Steam).</summary>
        public bool StartLocalHost()
        {
            m_LocalJoinPending = false;
            PreferTugboat();
            var multipass = ResolveMultipass();
            var tugboat = NetworkManager.GetComponent<Tugboat>();
            if (multipass == null || tugboat == null)
            {
                return false;
            }

            int tugIndex = IndexOfTransport(multipass, tugboat);
            if (tugIndex < 0)
            {
                return false;
            }

            StopPriorConnections();
            ConfigureServerTiming();
            // The address is set before both starts, so the host's client dials its own UDP
            // server.
            multipass.SetClientAddress("localhost");
            bool serverOk = multipass.StartConnection(true, tugIndex);
            if (!serverOk)
            {
                StopPriorConnections();
                return false;
            }

            bool clientOk = InstanceFinder.ClientManager.StartConnection();
            Debug.Log($"[Party] StartLocalHost serverOk={serverOk} clientOk={clientOk}");
            // True only when both the server and the host's client started.
            return serverOk && clientOk;
        }

        /// <summary>
        /// Returns true whatever StartConnection reports. A failed join is detected later, when
        /// OnClientState sees Stopped while m_LocalJoinPending is set.
        /// </summary>
        public bool StartLocalClient()
        {
            if (InstanceFinder.IsClientStarted)
            {
                Debug.LogWarning("[Party] Client already connected.");
                return true;
            }

            PreferTugboat();

            var multipass = ResolveMultipass();
            multipass?.SetClientAddress("localhost");
            // Set before connecting so the Stopped event from a failed attempt finds the flag
            // already raised.
            m_LocalJoinPending = true;
            Debug.Log("[Party] Connecting to local host on Tugboat (localhost:7770)...");
            InstanceFinder.ClientManager.StartConnection();
            return true;
        }

        /// <summary>
        /// Accepts a nonzero port and 2 to 6 players inclusive. For example, port 7770 with 6
        /// players passes, while 7 players throws.
        /// </summary>
        public bool StartDedicatedServer(ushort listeningPort, int maximumPlayers)
        {
            if (listeningPort == 0 || maximumPlayers < 2 || maximumPlayers > 6)
            {
                throw new System.ArgumentOutOfRangeException(nameof(listeningPort));
            }

            // Refuses to start unless an authenticator is registered on ServerManager, so every
            // connection goes through admission.
            if (NetworkManager == null || NetworkManager.ServerManager.GetAuthenticator() == null)
            {
                throw new System.InvalidOperationException(
                    "Dedicated hosting requires an admission authenticator.");
            }

            // Unlike the host starts, this throws instead of stopping connections that are still
            // running.
            RequireStoppedTransports();
            EnsureTransports();
            var multipass = ResolveMultipass();
            var tugboat = NetworkManager.GetComponent<Tugboat>();
            int tugIndex = IndexOfTransport(multipass, tugboat);
            if (tugIndex < 0)
            {
                return false;
            }

            tugboat.SetPort(listeningPort);
            tugboat.SetMaximumClients(maximumPlayers);
            // Listens on every IPv4 interface, not just localhost.
            tugboat.SetServerBindAddress("0.0.0.0", FishNet.Transporting.IPAddressType.IPv4);
            ConfigureServerTiming();
            return multipass.StartConnection(true, tugIndex);
        }

        /// <summary>
        /// Throws on a null endpoint, a blank address or match ID, or port zero.
        /// </summary>
        public bool StartDedicatedClient(Unity.FPS.Party.Backend.ServerEndpoint endpoint)
        {
            if (endpoint == null || string.IsNullOrWhiteSpace(endpoint.Address) ||
                endpoint.Port == 0 || string.IsNullOrWhiteSpace(endpoint.MatchId))
            {
                throw new System.ArgumentException(
                    "A validated PlayFab match endpoint is required.");
            }

            // Throws if any transport is still running; then selects Tugboat.
            RequireStoppedTransports();
            PreferTugboat();
            var tugboat = NetworkManager.GetComponent<Tugboat>();
            // These calls come after PreferTugboat, which wrote localhost, so the endpoint's
            // address is the last one set.
            tugboat.SetPort(endpoint.Port);
            tugboat.SetClientAddress(endpoint.Address);
            m_LocalJoinPending = false;
            return NetworkManager.ClientManager.StartConnection();
        }

        /// <summary>
        /// Checks both the server side (true) and the client side (false) of each registered
        /// transport. Any state other than Stopped throws, including Starting and Stopping.
        /// </summary>
        void RequireStoppedTransports()
        {
            if (NetworkManager == null)
            {
                throw new System.InvalidOperationException("Network manager is unavailable.");
            }

            foreach (var transport in ResolveMultipass().Transports)
            {
                if (transport == null) continue;
                if (transport.GetConnectionState(true) != LocalConnectionState.Stopped ||
                    transport.GetConnectionState(false) != LocalConnectionState.Stopped)
                {
                    throw new System.InvalidOperationException(
                        "Wait for the previous connection to stop before changing transports.");
                }
            }
        }

        /// <summary>
        /// First asks the client and server managers to stop. Then it stops directly any transport
        /// side that is still not Stopped, which covers transports the managers did not stop.
        /// </summary>
        void StopPriorConnections()
        {
            if (NetworkManager == null)
            {
                return;
            }

            if (InstanceFinder.ClientManager != null && InstanceFinder.IsClientStarted)
            {
                InstanceFinder.ClientManager.StopConnection();
            }

            if (InstanceFinder.ServerManager != null && InstanceFinder.IsServerStarted)
            {
                InstanceFinder.ServerManager.StopConnection(true);
            }

            var multipass = ResolveMultipass();
            if (multipass == null)
            {
                return;
            }

            for (int i = 0; i < multipass.Transports.Count; i++)
            {
                var transport = multipass.Transports[i];
                if (transport == null)
                {
                    continue;
                }

                if (transport.GetConnectionState(true) != LocalConnectionState.Stopped)
                {
                    transport.StopConnection(true);
                }
                if (transport.GetConnectionState(false) != LocalConnectionState.Stopped)
                {
                    transport.StopConnection(false);
                }
            }
        }

        /// <summary>
        /// Linear search by reference that returns the index used by Multipass.StartConnection, or
        /// -1 when the transport is absent.
        /// </summary>
        static int IndexOfTransport(Multipass multipass, Transport transport)
        {
            int count = multipass.Transports.Count;
            for (int i = 0; i < count; i++)
            {
                if (multipass.Transports[i] == transport)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Searches inactive EventSystems too. It removes legacy StandaloneInputModule components
        /// and makes sure each EventSystem has an InputSystemUIInputModule, assigning the default
        /// actions when none are set. Unity's Destroy runs at the end of the frame, so both modules
        /// exist briefly.
        /// </summary>
        static void FixEventSystemInput()
        {
            var eventSystems = FindObjectsByType<EventSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var es in eventSystems)
            {
                if (es == null)
                {
                    continue;
                }

                var oldModules = es.GetComponents<StandaloneInputModule>();
                for (int i = 0; i < oldModules.Length; i++)
                {
                    if (oldModules[i] != null)
                    {
                        Destroy(oldModules[i]);
                    }
                }

                var uiModule = es.GetComponent<InputSystemUIInputModule>();
                if (uiModule == null)
                {
                    uiModule = es.gameObject.AddComponent<InputSystemUIInputModule>();
                }

                if (uiModule.actionsAsset == null)
                {
                    uiModule.AssignDefaultActions();
                }
            }
        }

        /// <summary>
        /// Ignores every state change unless PartySession.IsActive. On Started it spawns the host's
        /// player only when this process is also the server. On Stopped it shows the popup only if
        /// a local join was pending.
        /// </summary>
        void OnClientState(ClientConnectionStateArgs args)
        {
            if (!PartySession.IsActive)
            {
                return;
            }

            if (args.ConnectionState == LocalConnectionState.Started)
            {
                m_LocalJoinPending = false;
                Debug.Log("[Party] Client connected to host.");
                if (InstanceFinder.IsServerStarted)
                {
                    StartCoroutine(SpawnHostNextFrame());
                }
                return;
            }

            if (args.ConnectionState == LocalConnectionState.Stopped && m_LocalJoinPending)
            {
                // Cleared before the popup so a later Stopped event does not show it again.
                m_LocalJoinPending = false;
                Debug.LogWarning("[Party] Local join failed — no host listening on localhost:7770.");
                PopupManager.Popup_Show(new PopupContent(
                    "JOIN FAILED",
                    "No local host found.\n\n1) On the host: click Create Local Party first.\n" +
                    "2) On this machine: use a ParrelSync clone or a second build, then Join Local Party.",
                    true));
            }
        }

        /// <summary>
        /// Checks once per frame for up to 10 frames and stops waiting as soon as the server, the
        /// client and an active client connection are all present. If the connection never becomes
        /// ready, the spawn is still tried after the tenth frame.
        /// </summary>
        IEnumerator SpawnHostNextFrame()
        {
            // Wait up to a few frames for the host's client connection to become active before spawning.
            for (int i = 0; i < 10; i++)
            {
                yield return null;
                if (InstanceFinder.IsServerStarted && InstanceFinder.IsClientStarted &&
                    InstanceFinder.ClientManager.Connection != null &&
                    InstanceFinder.ClientManager.Connection.IsActive)
                {
                    break;
                }
            }

            // The spawn manager is looked up only after the wait, so one created during those
            // frames is still found.
            var spawnManager = FindFirstObjectByType<PlayerSpawnManager>();
            if (spawnManager != null)
            {
                spawnManager.TrySpawnHostIfNeeded();
            }
            else
            {
                Debug.LogError("[Party] PlayerSpawnManager missing — cannot spawn host.");
            }
        }
    }
}
