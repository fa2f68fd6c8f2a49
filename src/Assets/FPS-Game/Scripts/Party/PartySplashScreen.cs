/*
 * Keeps a full-screen blackout overlay up at boot until the local player exists, and reuses the
 * same overlay as the match loading screen. GuardianLoop polls Evaluate every _statusPollSeconds.
 * Evaluate turns internet reachability, Steam client state, FishNet client/server state and the
 * Steam lobby into a GuardState and a status line. Failure states retry Steam and, after
 * _allowOfflineAfterSeconds, allow an offline fallback. Once ready, the loop waits out
 * _minVisibleSeconds, then waits for three consecutive frames of a ready body animator (at most 12
 * seconds), then fades out. The static entry points re-show the overlay for party joins.
 * BeginMatchTransition detaches the overlay onto its own persistent canvas, and
 * ReleaseMatchTransition later fades and destroys it. The flags m_Closing, m_MatchTransition and
 * m_BootCleared decide which coroutine may run and what the static properties report.
 */
using System.Collections;
using FishNet;
using Steamworks;
using TMPro;
using Unity.FPS.Gameplay;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Hides all menu/lobby UI until the game is really ready: local player pawn spawned,
    /// connection healthy or intentionally offline-party, and no Steam guard failure.
    /// If the app opened without Steam, shows instructions and keeps polling.
    /// </summary>
    public class PartySplashScreen : MonoBehaviour
    {
        /// <summary>
        /// The single live splash. Awake replaces an older instance unless that older one is in the
        /// middle of a match transition.
        /// </summary>
        public static PartySplashScreen Instance { get; private set; }

        /// <summary>
        /// True when no splash exists, when the boot guard has been cleared by GuardianLoop or
        /// FadeOut, or while a match transition is running.
        /// </summary>
        public static bool CanStartParty =>
            Instance == null || Instance.m_BootCleared || Instance.m_MatchTransition;

        public static bool IsMatchTransition => Instance != null && Instance.m_MatchTransition;

        /// <summary>HUD / menus should stay hidden while the boot blackout is fading out.</summary>
        public static bool IsFadingToMenu => Instance != null && Instance.m_Closing && !Instance.m_MatchTransition;

        /// <summary>True after the first blackout fade-out finishes.</summary>
        public static bool BootSplashFinished { get; private set; }

        /// <summary>
        /// Evaluate's verdict. GuardianLoop handles NoInternet, SteamClosed and SteamFailed as
        /// failures, and Checking, StartingParty and Connecting as waiting. StartingOffline waits
        /// for a player, and Ready proceeds at once.
        /// </summary>
        private enum GuardState
        {
            Checking,
            NoInternet,
            SteamClosed,
            SteamFailed,
            StartingParty,
            Connecting,
            Ready,
            StartingOffline
        }

        [SerializeField] private GameObject _root;
        [SerializeField] private CanvasGroup _canvasGroup;

        /// <summary>
        /// Measured from m_ShownAt. For example, if readiness comes 0.5 s after showing, the
        /// overlay stays 1.25 s longer before fading.
        /// </summary>
        [SerializeField] private float _minVisibleSeconds = 1.75f;
        [SerializeField] private float _fadeOutSeconds = 0.45f;
        [SerializeField] private float _statusPollSeconds = 0.35f;
        [SerializeField] private float _steamRetrySeconds = 2f;
        /// <summary>
        /// Seconds since m_ShownAt after which missing internet or a missing Steam client becomes
        /// StartingOffline instead of a blocking failure.
        /// </summary>
        [SerializeField] private float _allowOfflineAfterSeconds = 12f;
        [SerializeField] private TMP_Text _statusLabel;

        private float m_ShownAt;
        /// <summary>
        /// Starts at 0, so the first Steam retry runs as soon as unscaledTime reaches
        /// _steamRetrySeconds.
        /// </summary>
        private float m_LastSteamRetry;
        private bool m_BootCleared;
        /// <summary>
        /// Once set by Evaluate's offline branch, GuardianLoop or MaybeEnableOfflineFallback, this
        /// stays true for the life of the splash.
        /// </summary>
        private bool m_AllowOfflineFallback;
        private bool m_PartyReady;
        /// <summary>
        /// True only while FadeOut runs. It stops a second fade from starting and ends
        /// GuardianLoop's polling.
        /// </summary>
        private bool m_Closing;
        private bool m_MatchTransition;
        /// <summary>
        /// Set once the overlay is detached to the scene root. After that,
        /// ReleaseMatchTransitionRoutine destroys the object instead of hiding _root.
        /// </summary>
        private bool m_PersistAcrossScenes;
        /// <summary>
        /// The running guardian or fade coroutine. ShowPartyJoin and BeginMatchTransition stop it
        /// before taking over.
        /// </summary>
        private Coroutine m_Routine;

        private void Awake()
        {
            // A newly loaded copy destroys itself while the persistent overlay is still covering a
            // match transition. Otherwise the newer copy wins and the old one is destroyed.
            if (Instance != null && Instance != this && Instance.m_MatchTransition)
            {
                Destroy(gameObject);
                return;
            }

            if (Instance != null && Instance != this)
                Destroy(Instance.gameObject);

            Instance = this;
            if (_root == null)
                _root = gameObject;
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // Starts the minimum-visible timer and the offline timeout, and marks the boot splash
            // as not yet finished.
            m_ShownAt = Time.unscaledTime;
            m_BootCleared = false;
            BootSplashFinished = false;
            ShowImmediate();
            SetStatus("CHECKING CONNECTION");

            // Subscribing first and then checking LocalPartyPlayer catches a player that already
            // exists as well as one that appears later.
            NetworkPlayer.OnLocalPartyClientChanged += OnLocalPartyReady;
            if (NetworkPlayer.LocalPartyPlayer != null)
                MarkPartyReady();
        }

        private void OnDestroy()
        {
            NetworkPlayer.OnLocalPartyClientChanged -= OnLocalPartyReady;
            if (Instance == this)
                Instance = null;
        }

        private void Start()
        {
            // If BeginMatchTransition ran before Start, the boot guardian is skipped entirely.
            if (m_MatchTransition)
                return;
            if (m_Routine == null)
                m_Routine = StartCoroutine(GuardianLoop());
        }

        private void OnLocalPartyReady(NetworkPlayer player)
        {
            if (player != null)
                MarkPartyReady();
        }

        public void MarkPartyReady()
        {
            m_PartyReady = true;
        }

        /// <summary>Update phase text on the boot blackout panel.</summary>
        public void SetStatus(string text)
        {
            if (_statusLabel != null && !string.IsNullOrEmpty(text))
                _statusLabel.text = text;
        }

        /// <summary>Re-show the blackout panel while a startup menu operation runs.</summary>
        public static void ShowPartyJoin()
        {
            PartySplashScreen splash = Instance;
            if (splash == null)
                return;
            // Stopping the running coroutine, guardian or fade, keeps the overlay at full alpha.
            // The guardian is not restarted, so HidePartyJoin is the way out.
            if (splash.m_Routine != null)
                splash.StopCoroutine(splash.m_Routine);
            splash.m_Routine = null;
            // A fade stopped mid-way would leave m_Closing true, which would make every later
            // FadeOut return immediately.
            splash.m_Closing = false;
            splash.ShowImmediate();
            splash.SetStatus("JOINING PARTY — LOADING PLAYER PROFILES");
        }

        public static void HidePartyJoin()
        {
            PartySplashScreen splash = Instance;
            if (splash == null || splash.m_MatchTransition)
                return;
            // Clearing m_Closing lets FadeOut run. That fade deactivates _root and marks
            // BootSplashFinished.
            splash.m_Closing = false;
            splash.m_Routine = splash.StartCoroutine(splash.FadeOut());
        }

        /// <summary>
        /// Shows the match loading overlay.
        /// Release happens once the match roster is locked.
        /// </summary>
        public static void ShowMatchTransition(string status)
        {
            MenuMusicPlayer.KeepPlayingInMatch();

            PartySplashScreen splash = Instance;
            if (splash == null)
            {
                // A splash whose object was never active has not run Awake, so Instance is still
                // null. This search includes inactive objects and adopts the first one it finds.
                splash = UnityEngine.Object.FindFirstObjectByType<PartySplashScreen>(FindObjectsInactive.Include);
                if (splash != null)
                    Instance = splash;
            }

            if (splash == null)
            {
                Debug.LogWarning("[Party] No PartySplashScreen — cannot show match loading overlay.");
                return;
            }

            splash.BeginMatchTransition(status);
        }

        public static void SetMatchStatus(string status)
        {
            if (Instance != null)
                Instance.SetStatus(status);
        }

        public static void ReleaseMatchTransition()
        {
            // Returns without effect while the roster is still pending, so the caller must call
            // again once it is locked.
            if (DedicatedMatchClient.WaitingForRoster)
            {
                // Roster not locked yet — keep overlay.
                return;
            }

            if (Instance == null || !Instance.m_MatchTransition)
                return;

            // Coroutines cannot start on an inactive object, so the object is reactivated first.
            if (!Instance.isActiveAndEnabled)
                Instance.gameObject.SetActive(true);
            Instance.StartCoroutine(Instance.ReleaseMatchTransitionRoutine());
        }

        private void BeginMatchTransition(string status)
        {
            if (m_Routine != null)
            {
                StopCoroutine(m_Routine);
                m_Routine = null;
            }

            // Setting m_BootCleared keeps CanStartParty true, and resetting m_ShownAt restarts the
            // minimum-visible timer for the release.
            m_MatchTransition = true;
            m_Closing = false;
            m_BootCleared = true;
            m_ShownAt = Time.unscaledTime;

            gameObject.SetActive(false);
            EnsureStandaloneOverlayCanvas();
            gameObject.SetActive(true);

            if (_root != null && !_root.activeSelf)
                _root.SetActive(true);
            SetStatus(string.IsNullOrEmpty(status) ? "LOADING" : status);
            ShowImmediate();

            // Guarantee the overlay actually paints before scene load hitches the main thread.
            foreach (Graphic g in GetComponentsInChildren<Graphic>(true))
            {
                g.canvasRenderer.SetAlpha(1f);
                g.SetAllDirty();
            }
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Promote the splash root to its own top-level overlay canvas and keep it alive
        /// across the match scene load.
        /// </summary>
        private void EnsureStandaloneOverlayCanvas()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null)
                canvas = gameObject.AddComponent<Canvas>();

            canvas.enabled = true;
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // With overrideSorting, order 5000 draws the overlay above overlay canvases that use a
            // lower sorting order.
            canvas.sortingOrder = 5000;
            canvas.pixelPerfect = false;

            if (GetComponent<CanvasScaler>() == null)
            {
                CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
                // Only added when absent, so an existing scaler keeps its settings. A match of 0.5
                // weights width and height equally against 1920x1080.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
            }

            if (GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();

            // Remove leftover parent-canvas scale from RectTransform.
            RectTransform rt = transform as RectTransform;
            if (rt != null)
            {
                // Stretches the rect to fill its parent with no offset, scale or rotation, so it
                // covers the whole screen once detached.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = Vector2.zero;
                rt.localScale = Vector3.one;
                rt.localRotation = Quaternion.identity;
            }

            if (!m_PersistAcrossScenes)
            {
                m_PersistAcrossScenes = true;
                // DontDestroyOnLoad only applies to root objects, so the overlay is unparented
                // first. Passing false keeps the local values that were just normalised.
                transform.SetParent(null, false);
                DontDestroyOnLoad(gameObject);
            }
        }

        private IEnumerator ReleaseMatchTransitionRoutine()
        {
            // For example, if the transition began 0.6 s ago, the routine waits another 1.15 s
            // before fading.
            float elapsed = Time.unscaledTime - m_ShownAt;
            float wait = _minVisibleSeconds - elapsed;
            if (wait > 0f)
                yield return new WaitForSecondsRealtime(wait);

            // deactivate is false here, and m_MatchTransition is still true during this fade, so
            // FadeOut does not set BootSplashFinished.
            yield return FadeOut(deactivate: false);

            m_MatchTransition = false;
            if (m_PersistAcrossScenes)
                Destroy(gameObject);
            else if (_root != null)
                _root.SetActive(false);
        }

        /// <summary>
        /// Restores full alpha and input blocking. SetAsLastSibling makes the overlay draw after
        /// its siblings.
        /// </summary>
        private void ShowImmediate()
        {
            if (_root != null)
                _root.SetActive(true);
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
                if (_canvasGroup == null)
                    _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            _canvasGroup.alpha = 1f;
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
            transform.SetAsLastSibling();
        }

        private IEnumerator GuardianLoop()
        {
            bool proceed = false;
            // The loop ends when a state allows proceeding, or when a fade or match transition
            // takes over.
            while (!proceed && !m_Closing && !m_MatchTransition)
            {
                GuardState state = Evaluate(out string message);
                SetStatus(message);

                switch (state)
                {
                    case GuardState.NoInternet:
                    case GuardState.SteamClosed:
                    case GuardState.SteamFailed:
                        // Failure states clear m_BootCleared, so CanStartParty turns false again
                        // until the problem resolves.
                        m_BootCleared = false;
                        TryRecoverSteam();
                        MaybeEnableOfflineFallback();
                        yield return new WaitForSecondsRealtime(_statusPollSeconds);
                        break;

                    case GuardState.StartingOffline:
                        m_BootCleared = true;
                        m_AllowOfflineFallback = true;
                        yield return new WaitForSecondsRealtime(_statusPollSeconds);
                        // Offline mode proceeds only once a local player exists. Until then it
                        // keeps polling after each wait.
                        if (m_PartyReady || NetworkPlayer.LocalPartyPlayer != null || NetworkPlayer.FindLocalHumanPlayer() != null)
                        {
                            MarkPartyReady();
                            proceed = true;
                        }

                        break;

                    case GuardState.Checking:
                    case GuardState.StartingParty:
                    case GuardState.Connecting:
                        m_BootCleared = true;
                        if (m_PartyReady || NetworkPlayer.LocalPartyPlayer != null || NetworkPlayer.FindLocalHumanPlayer() != null)
                        {
                            MarkPartyReady();
                            SetStatus("READY");
                            proceed = true;
                            // This break leaves the switch only. The while loop then ends because
                            // proceed is true.
                            break;
                        }

                        yield return new WaitForSecondsRealtime(_statusPollSeconds);
                        break;

                    case GuardState.Ready:
                        m_BootCleared = true;
                        MarkPartyReady();
                        SetStatus("READY");
                        proceed = true;
                        break;
                }
            }

            // A match transition started during polling owns the overlay now, so the boot fade is
            // abandoned.
            if (m_MatchTransition)
            {
                m_Routine = null;
                yield break;
            }

            float elapsed = Time.unscaledTime - m_ShownAt;
            float wait = _minVisibleSeconds - elapsed;
            if (wait > 0f)
                yield return new WaitForSecondsRealtime(wait);

            // Do not remove the splash until the local body is rendered and animating
            // on the correct anim tree. Otherwise the world briefly shows T-pose or the wrong controller.
            const float poseTimeout = 12f;
            float poseDeadline = Time.unscaledTime + poseTimeout;
            int readyFrames = 0;
            // Requires three consecutive ready frames. After 12 seconds the overlay fades
            // regardless of animator state.
            while (readyFrames < 3 && Time.unscaledTime < poseDeadline)
            {
                NetworkPlayer player = NetworkPlayer.FindLocalHumanPlayer();
                Unity.FPS.Gameplay.PlayerAnimDriver drv = player ? player.GetComponent<Unity.FPS.Gameplay.PlayerAnimDriver>() : null;
                Animator body = drv ? drv.BodyAnimator : null;

                bool profileSynced = player && PartyCharacterAppearance.IsProfileReady(player);
                // Passes when there is no anim driver or no lobby controller configured. Otherwise
                // the body must already run the lobby controller.
                bool correctTree = drv == null || drv.LobbyAnimatorController == null ||
                    (body != null && body.runtimeAnimatorController == drv.LobbyAnimatorController);
                bool animReady = profileSynced && body != null && body.isActiveAndEnabled &&
                                 body.isInitialized && correctTree;

                // Any frame that is not ready resets the streak. For example, ready, ready, not
                // ready, ready leaves a count of 1.
                readyFrames = animReady ? readyFrames + 1 : 0;
                yield return null;
            }

            yield return FadeOut(deactivate: true);
            m_Routine = null;
        }

        private GuardState Evaluate(out string message)
        {
            // The checks run in order and the first match wins, so an existing local player beats
            // every network problem.
            if (m_PartyReady || NetworkPlayer.LocalPartyPlayer != null || NetworkPlayer.FindLocalHumanPlayer() != null)
            {
                message = "READY";
                return GuardState.Ready;
            }

            bool offline = Application.internetReachability == NetworkReachability.NotReachable;
            if (offline)
            {
                // With the default 12 s, losing internet 5 s after showing gives NoInternet, while
                // at 12 s it gives StartingOffline.
                if (m_AllowOfflineFallback || Time.unscaledTime - m_ShownAt >= _allowOfflineAfterSeconds)
                {
                    message = "NO INTERNET — STARTING LOCAL PARTY";
                    return GuardState.StartingOffline;
                }

                message = "NO INTERNET CONNECTION";
                return GuardState.NoInternet;
            }

            bool steamNow = SteamClient.IsValid;
            bool steamOnStartup = PartyMainMenu.SteamAvailable;

            if (!steamNow && !steamOnStartup)
            {
                if (m_AllowOfflineFallback || Time.unscaledTime - m_ShownAt >= _allowOfflineAfterSeconds)
                {
                    message = "STEAM NOT FOUND — STARTING LOCAL PARTY";
                    return GuardState.StartingOffline;
                }

                message = "OPEN STEAM CLIENT";
                return GuardState.SteamClosed;
            }

            // Steam was up at startup but is gone now. Once offline fallback is allowed this check
            // is skipped and evaluation falls through to the later states.
            if (steamOnStartup && !steamNow && !m_AllowOfflineFallback)
            {
                message = "STEAM DISCONNECTED — REOPEN STEAM";
                return GuardState.SteamFailed;
            }

            // Both client and server are running, meaning this process is hosting.
            if (InstanceFinder.IsClientStarted && InstanceFinder.IsServerStarted)
            {
                message = "CONNECTING";
                return GuardState.Connecting;
            }

            if (SteamLobby.CurrentLobby.Id.IsValid)
            {
                message = "STARTING PARTY";
                return GuardState.StartingParty;
            }

            if (SteamClient.IsValid || PartyMainMenu.SteamAvailable)
            {
                message = "STARTING PARTY";
                return GuardState.StartingParty;
            }

            message = "LOADING";
            return GuardState.Checking;
        }

        private void TryRecoverSteam()
        {
            // Throttles retries to one per _steamRetrySeconds, even though the loop polls faster.
            if (Time.unscaledTime - m_LastSteamRetry < _steamRetrySeconds)
                return;
            m_LastSteamRetry = Time.unscaledTime;

            // If Steam came back on its own, this reports it as available and starts the relay
            // without re-initialising.
            if (SteamClient.IsValid)
            {
                PartyMainMenu.NotifySteamAvailable(true);
                SteamRelayBootstrap.KickOff();
                return;
            }

            try
            {
                // A failed Init can throw. The catch reports Steam as unavailable, and polling
                // continues.
                SteamClient.Init(SteamLobby.SteamAppId, true);
                bool ok = SteamClient.IsValid;
                PartyMainMenu.NotifySteamAvailable(ok);
                if (ok)
                    SteamRelayBootstrap.KickOff();
            }
            catch (System.Exception ex)
            {
                PartyMainMenu.NotifySteamAvailable(false);
                Debug.LogWarning("[Party] Splash Steam retry failed: " + ex.Message);
            }
        }

        private void MaybeEnableOfflineFallback()
        {
            if (Time.unscaledTime - m_ShownAt >= _allowOfflineAfterSeconds)
                m_AllowOfflineFallback = true;
        }

        /// <summary>
        /// Fades from the current alpha to zero in unscaled time. For example, 0.45 s at 60 fps is
        /// about 27 frames. The 0.05 s floor keeps t / dur finite when _fadeOutSeconds is zero or
        /// negative.
        /// </summary>
        private IEnumerator FadeOut(bool deactivate = true)
        {
            if (m_Closing)
                yield break;
            m_Closing = true;
            m_BootCleared = true;

            float start = _canvasGroup != null ? _canvasGroup.alpha : 1f;
            float t = 0f;
            float dur = Mathf.Max(0.05f, _fadeOutSeconds);

            while (t < dur)
            {
                t += Time.unscaledDeltaTime;
                float a = Mathf.Lerp(start, 0f, t / dur);
                if (_canvasGroup != null)
                    _canvasGroup.alpha = a;
                yield return null;
            }

            // Forces exact zero and turns off input blocking, because the last lerp step may stop
            // just short of zero.
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }

            if (_root != null && deactivate)
                _root.SetActive(false);

            // Only a fade outside a match transition counts as finishing the boot splash.
            if (!m_MatchTransition)
                BootSplashFinished = true;
            m_Closing = false;
        }
    }
}
