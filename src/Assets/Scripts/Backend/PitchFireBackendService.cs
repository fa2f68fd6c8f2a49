/*
 * Keeps one PlayFab client session tied to the current Steam login, on an object created before
 * the first scene and kept across scene loads. A coroutine runs once per real-time second and
 * decides whether to sign in, drop the session, or send pending profile writes. Sign-in runs as an
 * async task, and its result is kept only if the generation counter has not moved meanwhile. The
 * PlayFab calls here go through Request, which turns callbacks into a task with a timeout and
 * rejects results from a changed session. On top of this sit profile, friend-profile and
 * leaderboard reads with short time-based caches, match offer, decision and admission exchanges
 * through user data keys, and a listener that turns finished match broadcasts into a result
 * record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.ClientModels;
using PlayFab.ProgressionModels;
using Steamworks;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    /// <summary>
    /// One process-wide PlayFab session for the Steam identity.
    /// Development account data and the untrusted backup remain capability-flagged and inert.
    /// </summary>
    public sealed class PitchFireBackendService : MonoBehaviour, IPlayerDataProvider, IStatsProvider, ILeaderboardProvider
    {
        /// <summary>
        /// Read-only user data key that holds the server profile; BackupKey names the private key
        /// that the development backup writes and restores.
        /// </summary>
        public const string ProfileKey = "PitchFire.Profile.v1";
        public const string BackupKey = "PitchFire.UntrustedDevelopment.v1";
        public static PitchFireBackendService Instance { get; private set; }
        /// <summary>
        /// Clears the singleton at subsystem registration, so that entering play mode without a
        /// domain reload does not leave Boot and Awake seeing the previous run's instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics() => Instance = null;
        /// <summary>
        /// Statistic names that GetLeaderboardAsync accepts; any other name is rejected with
        /// ArgumentException before a request is made.
        /// </summary>
        public static readonly string[] Leaderboards = { "MMR_1v1", "MMR_2v2", "MMR_3v3", "Wins",
            "Goals", "Kills", "Saves" };
        /// <summary>
        /// Key under which the player's profile is published with public permission;
        /// LoadFriendProfileAsync reads it as a fallback when no read-only profile validates.
        /// </summary>
        public const string PublicProfileKey = "PitchFire.PublicProfile.v1";
        public PitchFireBackendConfig Configuration;
        public BackendStatus Status { get; private set; } = BackendStatus.WaitingForSteam;
        public string StatusMessage { get; private set; } = "Waiting for Steam";
        public string PlayFabId { get; private set; }
        public string SteamId { get; private set; }
        public string EntityId { get; private set; }
        /// <summary>
        /// Builds a new multiplayer API object on each access from the signed-in client's settings
        /// and auth context; it is null whenever IsAuthenticated is false, so callers must check.
        /// </summary>
        internal PlayFabMultiplayerInstanceAPI MultiplayerApi => IsAuthenticated ? new PlayFabMultiplayerInstanceAPI(client.apiSettings, client.authenticationContext) : null;
        public BackendProfile Profile { get; private set; }
        /// <summary>Last finished match observed from the match flow.</summary>
        public BackendMatchResult LastObservedMatch { get; private set; }
        /// <summary>
        /// Signed in means both a client and a PlayFab id are present; a failed login attempt and
        /// ClearSession both null them.
        /// </summary>
        public bool IsAuthenticated => client != null && !string.IsNullOrEmpty(PlayFabId);
        /// <summary>No client aggregate is the game's source of truth.</summary>
        public static bool UsesAuthoritativeProgression => false;
        /// <summary>
        /// Session ticket of the current client, or null when signed out.
        /// </summary>
        internal string AdministrationSessionTicket => IsAuthenticated ? client.authenticationContext.ClientSessionTicket : null;
        public event Action ProfileChanged;
        public event Action StatusChanged;

        /// <summary>
        /// Client of the current session, assigned only after a login succeeds and CheckSession
        /// passes. Methods copy it to a local before awaiting, so a later ClearSession does not
        /// change which client the rest of their call uses.
        /// </summary>
        PlayFabClientInstanceAPI client;
        /// <summary>
        /// Running login task, shared by concurrent LoginAsync callers; it is reset in
        /// LoginCoreAsync's outer finally or by ClearSession.
        /// </summary>
        Task loginTask;
        /// <summary>
        /// Cancelled and disposed in OnDestroy; it cuts short retry delays, request timeouts and
        /// admission polling.
        /// </summary>
        CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Session epoch: each async operation captures it at start. ClearSession and OnDestroy
        /// increment it, so results that belong to an older session are thrown away by CheckSession
        /// or ignored in catch blocks.
        /// </summary>
        int generation;
        /// <summary>
        /// Set when a development backup should be written; Monitor checks it every tick.
        /// </summary>
        bool dirty;
        /// <summary>
        /// applying makes MarkDirty ignore changes while backend data is pushed into the local
        /// stores; saving and publishing keep one write of each kind in flight.
        /// </summary>
        bool applying, saving;
        /// <summary>
        /// publicDirty starts true and nextPublic starts at zero, so the first tick after sign-in
        /// publishes the public profile.
        /// </summary>
        bool publicDirty = true, publishing;
        /// <summary>
        /// Earliest Time.unscaledTime values at which Monitor may publish, save, or start another
        /// login.
        /// </summary>
        float nextPublic;
        float nextSave, nextRetry;
        /// <summary>
        /// The match currently being timed, keyed as session id and round, together with the real
        /// time at which it was first seen.
        /// </summary>
        string observedMatch;
        double observedStart;
        /// <summary>
        /// Whether the current session signed in through the custom-ID path; it is compared with
        /// UsesDevelopmentLogin to detect a mode switch.
        /// </summary>
        bool sessionDevelopment;
        /// <summary>
        /// Development login is used exactly when the hosted-test command-line flag is set.
        /// </summary>
        public bool UsesDevelopmentLogin => DevelopmentHostedTest;

        /// <summary>Explicit controlled-test identity. Never enabled merely because Unity was
        /// launched from the Editor; production and hosted client sessions still require Steam.</summary>
        public bool DevelopmentHostedTest { get; private set; }
        /// <summary>
        /// Steam id captured at hosted-test login, and the Title ID the session was opened with; a
        /// mismatch with the live values ends the session.
        /// </summary>
        string developmentSteamId, sessionTitle;
        /// <summary>
        /// Friend profiles by Steam id together with fetch time; entries, null results included,
        /// are reused for 60 seconds.
        /// </summary>
        readonly Dictionary<ulong, (float Time, BackendProfile Profile)> friendProfiles = new Dictionary<ulong, (float, BackendProfile)>();
        /// <summary>
        /// Leaderboard pages keyed as statistic and start, reused for 30 seconds and cleared by
        /// ClearSession.
        /// </summary>
        readonly Dictionary<string, (float Time, IReadOnlyList<BackendLeaderboardEntry> Rows)> boards =
            new Dictionary<string, (float, IReadOnlyList<BackendLeaderboardEntry>)>();

        /// <summary>
        /// Creates the service object before the first scene loads, unless one already exists or
        /// the player runs in batch mode, where no backend starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (Instance != null || Application.isBatchMode) return;
            GameObject g = new GameObject("PitchFire Backend");
            g.AddComponent<PitchFireBackendService>();
        }
        void Awake()
        {
            // Only the first instance survives; a duplicate destroys its own GameObject and
            // returns before subscribing to anything.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this; DontDestroyOnLoad(gameObject);
            if (Configuration == null) Configuration = PitchFireBackendConfig.Load();
            // Hosted test mode is turned on only by this exact command-line argument.
            DevelopmentHostedTest = Array.IndexOf(Environment.GetCommandLineArgs(), "-pitchfire-playfab-dev") >= 0;
            if (DevelopmentHostedTest && Configuration != null)
            {
                // Works on a copy, so these overrides do not change the loaded configuration asset
                // itself.
                Configuration = Instantiate(Configuration);
                Configuration.DevelopmentLogin = true;
                Configuration.UsePlayFabMatchmaking = true;
                Configuration.DevelopmentBackup = false;
            }
            // Changes in either store both flag the private backup and schedule a public profile
            // publish; OnDestroy removes these same handlers.
            PlayerProgressStore.Changed += MarkDirty;
            PlayerCareerStatsStore.Changed += MarkDirty;
            PlayerProgressStore.Changed += MarkPublicDirty;
            PlayerCareerStatsStore.Changed += MarkPublicDirty;
            MatchSocialSession.StateUpdated += ObserveMatch;
            StartCoroutine(Monitor());
        }
        /// <summary>
        /// Runs for the object's lifetime and performs one check per tick; it never awaits the
        /// tasks it starts.
        /// </summary>
        IEnumerator Monitor()
        {
            while (true)
            {
                // A disabled configuration or a blank Title ID drops any session and reports
                // Disabled.
                if (Configuration == null || !Configuration.Enabled || string.IsNullOrWhiteSpace(Configuration.TitleId))
                    { if (client != null || loginTask != null) ClearSession(); SetStatus(BackendStatus.Disabled, "Backend disabled or Title ID missing"); }
                else if ((UsesDevelopmentLogin && !DevelopmentHostedTest) || (SteamClient.IsValid && SteamClient.IsLoggedOn))
                {
                    // Drops an existing session when the login mode, Title ID or Steam account has
                    // changed since sign-in, so the login step below starts fresh under the new
                    // identity.
                    if (SteamId != null && (sessionDevelopment != UsesDevelopmentLogin || sessionTitle != Configuration.TitleId
                        || (!UsesDevelopmentLogin && SteamId != SteamClient.SteamId.ToString())
                        || (DevelopmentHostedTest && developmentSteamId != SteamClient.SteamId.ToString())))
                        ClearSession();
                    // A login starts only when none is running and nextRetry has passed; nextRetry
                    // is 60 seconds after the last finished login round, or zero after
                    // ClearSession.
                    if (!IsAuthenticated && loginTask == null && Time.unscaledTime >= nextRetry) _ = LoginAsync();
                    // The backup and the publish wait for their scheduled times, so a burst of
                    // store changes leads to one write of each.
                    if (dirty && !saving && IsAuthenticated && Time.unscaledTime >= nextSave) _ = SaveDevelopmentBackupAsync();
                    if (publicDirty && !publishing && IsAuthenticated && Time.unscaledTime >= nextPublic) _ = PublishPublicProfileAsync();
                }
                else
                { if (client != null || loginTask != null) ClearSession(); SetStatus(BackendStatus.WaitingForSteam, "Steam offline — local play remains available"); }
                // Uses real time, so a zero timeScale does not stall sign-in or saves.
                yield return new WaitForSecondsRealtime(1f);
            }
        }
        /// <summary>
        /// Returns the in-flight login if there is one, so concurrent callers share one attempt;
        /// without a usable Steam login it completes at once without signing in.
        /// </summary>
        public Task LoginAsync()
        {
            if (loginTask != null) return loginTask;
            if (IsAuthenticated) return Task.CompletedTask;
            if (Configuration == null || !Configuration.Enabled ||
                (!(UsesDevelopmentLogin && !DevelopmentHostedTest) && !(SteamClient.IsValid && SteamClient.IsLoggedOn)))
                return Task.CompletedTask;
            // Binds the attempt to the current generation, so a ClearSession during login causes
            // its results to be dropped.
            return loginTask = LoginCoreAsync(generation);
        }
        /// <summary>
        /// Tries up to LoginAttempts times. The outer finally runs after success, after all
        /// attempts fail, or after cancellation; if the generation is unchanged, it clears
        /// loginTask and sets the 60-second retry cooldown.
        /// </summary>
        async Task LoginCoreAsync(int epoch)
        {
            // Yields first, so LoginAsync assigns loginTask before any of the body runs; the
            // finally that clears it therefore cannot run ahead of that assignment.
            await Task.Yield();
            try
            {
                // Records the mode and title this session belongs to; CheckSession and Monitor
                // compare the live values against them.
                sessionDevelopment = UsesDevelopmentLogin; sessionTitle = Configuration.TitleId;
                developmentSteamId = DevelopmentHostedTest ? SteamClient.SteamId.ToString() : null;
                PlayFabSettings.TitleId = Configuration.TitleId;
                PlayFabSettings.DisableDeviceInfo = true;
                PlayFabSettings.DisableFocusTimeCollection = true;
                // Development sessions carry an empty SteamId, so profiles are validated against
                // it, and CacheKey uses the PlayFab id instead.
                SteamId = sessionDevelopment ? string.Empty : SteamClient.SteamId.ToString();
                int attempt = 0;
                // Retries with exponential back-off: with three attempts, the failures wait 2 s
                // and then 4 s, and the last failure waits no further.
                while (attempt < Configuration.LoginAttempts)
                {
                    AuthTicket ticket = null;
                    try
                    {
                        SetStatus(BackendStatus.SigningIn, $"Signing in with {(sessionDevelopment ? "DEVELOPMENT account" : "Steam")} ({attempt + 1}/{Configuration.LoginAttempts})");
                        // Each attempt builds a fresh client with its own empty authentication
                        // context; it becomes the session client only after login succeeds.
                        var api = new PlayFabClientInstanceAPI(new PlayFabApiSettings
                        {
                            TitleId = Configuration.TitleId, DisableDeviceInfo = true, DisableFocusTimeCollection = true
                        }, new PlayFabAuthenticationContext());
                        LoginResult login;
                        if (sessionDevelopment)
                        {
                            // The custom id is a random GUID kept in PlayerPrefs per Title ID, and
                            // also per Steam id in hosted tests, so later runs on the same machine
                            // reuse one PlayFab player.
                            string idKey = "PitchFire.Backend.DevLogin." + Configuration.TitleId;
                            if (DevelopmentHostedTest) idKey = idKey + ".hosted." + developmentSteamId;
                            string id = PlayerPrefs.GetString(idKey, "");
                            if (string.IsNullOrEmpty(id))
                            {
                                id = Guid.NewGuid().ToString("N");
                                PlayerPrefs.SetString(idKey, id);
                                PlayerPrefs.Save();
                            }
                            login = await Request<LoginResult>((ok, fail) => api.LoginWithCustomID(new LoginWithCustomIDRequest
                            {
                                TitleId = Configuration.TitleId, CustomId = id,
                                CreateAccount = true
                            }, ok, fail), epoch);
                        }
                        else
                        {
                            // Requests a Steam auth session ticket; a null or empty ticket is
                            // treated as a timeout and counts as a failed attempt.
                            ticket = await SteamUser.GetAuthSessionTicketAsync(Configuration.TimeoutSeconds);
                            CheckSession(epoch);
                            if (ticket?.Data == null || ticket.Data.Length == 0) throw new TimeoutException();
                            // The ticket bytes are sent as uppercase hex with no separators:
                            // BitConverter.ToString output with its dashes removed.
                            login = await Request<LoginResult>((ok, fail) => api.LoginWithSteam(new LoginWithSteamRequest
                            {
                                TitleId = Configuration.TitleId, CreateAccount = true, TicketIsServiceSpecific = false,
                                SteamTicket = BitConverter.ToString(ticket.Data).Replace("-", "")
                            }, ok, fail), epoch);
                        }
                        // Checks again after the await: if the Steam account, mode or generation
                        // changed, this throws OperationCanceledException and the session is never
                        // installed.
                        CheckSession(epoch);
                        client = api;
                        PlayFabId = login.PlayFabId;
                        EntityId = login.EntityToken?.Entity?.Id;
                        // Hosted tests write the new identity as indented JSON into the persistent
                        // data folder, replacing any earlier file.
                        if (DevelopmentHostedTest)
                        {
                            DevelopmentAdmission.Record enrollment = new DevelopmentAdmission.Record
                            { PlayFabId = PlayFabId, EntityId = EntityId, SteamId = developmentSteamId,
                              Name = SteamClient.Name };
                            File.WriteAllText(Path.Combine(Application.persistentDataPath,
                                "PitchFireDevelopmentEnrollment.json"), JsonUtility.ToJson(enrollment, true));
                        }
                        // The cached profile, if it validates for this identity, is applied first,
                        // so listeners get data while the server read is still running.
                        RestoreCache();
                        // A failure here falls into the catch below and counts as a failed
                        // attempt, with client and PlayFabId cleared.
                        await LoadProfileAsync();
                        return;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception e)
                    {
                        // A changed generation means the session was cleared meanwhile, so the
                        // attempt ends without touching newer state.
                        if (epoch != generation) return;
                        client = null; PlayFabId = null;
                        SetStatus(BackendStatus.Offline, SafeError(e));
                        // The back-off wait uses the lifetime token, so destroying the service
                        // ends it through the cancellation catch.
                        if (attempt + 1 < Configuration.LoginAttempts) await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt + 1)), lifetime.Token);
                    }
                    finally { if (ticket != null && SteamClient.IsValid) ticket.Cancel(); }
                    attempt++;
                }
            }
            catch (OperationCanceledException) { return; }
            finally { if (epoch == generation) { loginTask = null; nextRetry = Time.unscaledTime + 60; } }
        }
        /// <summary>
        /// Returns the offer from read-only data only when its MatchId equals matchId; a missing
        /// key, or an offer for another match, yields null.
        /// </summary>
        public async Task<MatchOffer> ReadMatchOfferAsync(string matchId, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!IsAuthenticated) throw new InvalidOperationException("Backend disconnected");
            int epoch = generation;
            var result = await Request<GetUserDataResult>((ok, fail) => client.GetUserReadOnlyData(
                new GetUserDataRequest { Keys = new List<string> { MatchOffer.DataKey } }, ok, fail), epoch);
            cancellation.ThrowIfCancellationRequested();
            if (result.Data == null || !result.Data.TryGetValue(MatchOffer.DataKey, out var record)) return null;
            var offer = JsonUtility.FromJson<MatchOffer>(record.Value);
            return offer != null && offer.MatchId == matchId ? offer : null;
        }
        public async Task SubmitMatchDecisionAsync(string matchId, string decision, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // Only Ready, Accept and Decline are accepted, compared case-sensitively; any other
            // value, a blank matchId, or no session throws before a request is sent.
            if (!IsAuthenticated || string.IsNullOrWhiteSpace(matchId) ||
                (decision != "Ready" && decision != "Accept" &&
                 decision != "Decline"))
                throw new InvalidOperationException("Invalid match decision");
            int epoch = generation;
            // Writes the decision as private user data under MatchDecision.DataKey, replacing any
            // earlier decision stored there.
            await Request<UpdateUserDataResult>((ok, fail) => client.UpdateUserData(
                new UpdateUserDataRequest
                {
                    Data = new Dictionary<string, string>
                    { { MatchDecision.DataKey, JsonUtility.ToJson(new MatchDecision
                        { MatchId = matchId, Decision = decision }) } },
                    Permission = UserDataPermission.Private
                }, ok, fail), epoch);
            cancellation.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// Polls read-only data every 1.5 seconds until a credential appears that is valid for this
        /// match, the signed-in entity and the current Unix time, for at most 120 seconds.
        /// </summary>
        public async Task<AdmissionCredential> LoadAdmissionAsync(string matchId, CancellationToken cancellation)
        {
            if (!IsAuthenticated || string.IsNullOrWhiteSpace(matchId))
                throw new InvalidOperationException("An authenticated match is required");
            int epoch = generation;
            // Client and entity id are captured once, so every poll uses the identity the wait
            // started with.
            var api = client;
            string entity = EntityId;
            // The linked token ends polling on caller cancellation, on the 120-second limit, or on
            // OnDestroy, and each case surfaces as OperationCanceledException.
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
            {
                attempt.CancelAfter(TimeSpan.FromSeconds(120));
                while (true)
                {
                    attempt.Token.ThrowIfCancellationRequested();
                    var result = await Request<GetUserDataResult>((ok, fail) => api.GetUserReadOnlyData(
                        new GetUserDataRequest { Keys = new List<string> { "PitchFire.Admission.v1" } }, ok, fail), epoch);
                    attempt.Token.ThrowIfCancellationRequested();
                    if (epoch != generation)
                        throw new OperationCanceledException("Backend identity changed");
                    if (result.Data != null && result.Data.TryGetValue("PitchFire.Admission.v1", out var record))
                    {
                        var credential = JsonUtility.FromJson<AdmissionCredential>(record.Value);
                        if (credential != null && credential.ValidFor(matchId, entity,
                            DateTimeOffset.UtcNow.ToUnixTimeSeconds())) return credential;
                    }
                    await Task.Delay(1500, attempt.Token);
                }
            }
        }
        /// <summary>
        /// Reads the server profile, checks its identity and revision, then caches and applies it.
        /// On failure it sets Error status only if the session is still current, and it rethrows.
        /// </summary>
        public async Task<BackendProfile> LoadProfileAsync()
        {
            if (!IsAuthenticated) throw new InvalidOperationException("Backend is not connected");
            int epoch = generation; var api = client;
            SetStatus(BackendStatus.LoadingProfile, "Loading player profile");
            try
            {
                var result = await Request<GetUserDataResult>((ok, fail) => api.GetUserReadOnlyData(
                    new GetUserDataRequest { Keys = new List<string> { ProfileKey } }, ok, fail), epoch);
                if (result.Data != null && result.Data.TryGetValue(ProfileKey, out var record))
                {
                    var profile = JsonUtility.FromJson<BackendProfile>(record.Value);
                    if (profile == null || !profile.ValidFor(SteamId, PlayFabId)) throw new InvalidOperationException("Invalid profile schema or identity");
                    // Example: with a current profile at revision 7, a server copy at revision 5
                    // is rejected, so an older read never replaces newer data.
                    if (Profile != null && profile.Revision < Profile.Revision) throw new InvalidOperationException("Profile revision is stale");
                    Profile = profile;
                    // The raw JSON is cached under CacheKey, so RestoreCache can apply it at the
                    // next sign-in.
                    PlayerPrefs.SetString(CacheKey, record.Value);
                    PlayerPrefs.Save();
                    ApplyProfile();
                    SetStatus(BackendStatus.Ready, "Connected — server profile loaded");
                }
                else SetStatus(BackendStatus.Ready, (sessionDevelopment ? "DEVELOPMENT account connected" : "Connected") + " — no server profile yet; local development data retained");
                // While backups are disallowed this leaves dirty false; nextSave keeps any backup
                // at least 15 seconds after the load.
                dirty = DevelopmentBackupsAllowed;
                nextSave = Time.unscaledTime + 15;
                return Profile;
            }
            catch (Exception e)
            {
                if (epoch == generation) SetStatus(BackendStatus.Error, SafeError(e));
                throw;
            }
        }

        /// <summary>
        /// Example: title T and Steam id S give PitchFire.Backend.T.S.profile; development sessions
        /// use dev followed by the PlayFab id in place of the Steam id.
        /// </summary>
        string CacheKey => $"PitchFire.Backend.{Configuration.TitleId}.{(sessionDevelopment ? "dev." + PlayFabId : SteamId)}.profile";
        /// <summary>
        /// Applies the locally cached profile when it parses and validates for the current
        /// identity; parse errors are swallowed, so a bad cache does not stop login.
        /// </summary>
        void RestoreCache()
        {
            if (UsesAuthoritativeProgression) return;
            try
            {
                var cached = JsonUtility.FromJson<BackendProfile>(PlayerPrefs.GetString(CacheKey, ""));
                if (cached != null && cached.ValidFor(SteamId, PlayFabId)) { Profile = cached; ApplyProfile(); }
            }
            catch { }
        }
        /// <summary>
        /// Raises ProfileChanged for the current Profile. The stores are overwritten only when
        /// progression is authoritative, and applying stops MarkDirty from reacting to those
        /// writes.
        /// </summary>
        void ApplyProfile()
        {
            if (Profile == null) return;
            applying = true;
            try
            {
                if (UsesAuthoritativeProgression)
                {
                    PlayerProgressStore.ApplyBackendProgress(Profile.TotalXp, Profile.Ranks);
                    PlayerCareerStatsStore.ApplyBackendData(Profile.Career);
                }
                ProfileChanged?.Invoke();
            }
            finally { applying = false; }
        }
        /// <summary>
        /// Constant false: while it holds, MarkDirty and SaveDevelopmentBackupAsync return early,
        /// and RestoreDevelopmentBackupAsync throws.
        /// </summary>
        bool DevelopmentBackupsAllowed => false;
        /// <summary>
        /// Schedules a backup at least 10 seconds out; Max keeps a time that is already later, so
        /// frequent changes never pull the save closer.
        /// </summary>
        void MarkDirty()
        {
            if (applying || !DevelopmentBackupsAllowed) return;
            dirty = true; nextSave = Mathf.Max(nextSave, Time.unscaledTime + 10);
        }
        public async Task SaveDevelopmentBackupAsync()
        {
            // Clears dirty when it cannot save, so Monitor does not call it again every second.
            if (!DevelopmentBackupsAllowed || !IsAuthenticated || saving) { dirty = false; return; }
            // dirty is cleared before the write, so changes made during the request set it again
            // and lead to another save.
            saving = true; dirty = false; int epoch = generation; var api = client;
            try
            {
                var profile = new BackendProfile
                {
                    SteamId = SteamId, PlayFabId = PlayFabId,
                    TotalXp = PlayerProgressStore.TotalXp,
                    Ranks = Enumerable.Range(1, 3).Select(PlayerProgressStore.GetRank).ToArray(),
                    Career = PlayerCareerStatsStore.ExportBackendData()
                };
                string json = JsonUtility.ToJson(profile);
                // Payloads over 9000 UTF-8 bytes are refused before sending. Like any failure in a
                // still-current session, this sets dirty again and delays the next save by 60
                // seconds.
                if (Encoding.UTF8.GetByteCount(json) > 9000) throw new InvalidOperationException("Development backup exceeds data limit");
                await Request<UpdateUserDataResult>((ok, fail) => api.UpdateUserData(new UpdateUserDataRequest
                { Data = new Dictionary<string, string> { { BackupKey, json } }, Permission = UserDataPermission.Private }, ok, fail), epoch);
            }
            catch (Exception) { if (epoch == generation) { dirty = true; nextSave = Time.unscaledTime + 60; } }
            finally { saving = false; }
        }
        /// <summary>
        /// Each change pushes the publish to at least 20 seconds later. Example: changes at 100 s
        /// and 110 s set nextPublic to 120 and then 130.
        /// </summary>
        void MarkPublicDirty() { publicDirty = true; nextPublic = Mathf.Max(nextPublic, Time.unscaledTime + 20f); }
        /// <summary>
        /// Reads one key of the player's own read-only data; returns null when signed out or when
        /// the key is absent.
        /// </summary>
        public async Task<string> ReadOwnReadOnlyDataAsync(string key)
        {
            if (!IsAuthenticated) return null;
            int epoch = generation; var api = client;
            var r = await Request<GetUserDataResult>((ok, fail) => api.GetUserReadOnlyData(new GetUserDataRequest { Keys = new List<string> { key } }, ok, fail), epoch);
            return r?.Data != null && r.Data.TryGetValue(key, out var record) ? record.Value : null;
        }
        /// <summary>
        /// Publishes a snapshot of progress and career under PublicProfileKey with public
        /// permission. After success the next publish waits 60 seconds; after a failure in a
        /// current session it retries after 120.
        /// </summary>
        public async Task PublishPublicProfileAsync()
        {
            if (!IsAuthenticated || publishing) return;
            publishing = true; publicDirty = false; int epoch = generation; var api = client;
            try
            {
                var career = PlayerCareerStatsStore.ExportBackendData();
                // Keeps only the first ten recent matches, which shrinks the payload before the
                // 9000-byte check below.
                if (career?.RecentMatches != null && career.RecentMatches.Count > 10) career.RecentMatches.RemoveRange(10, career.RecentMatches.Count - 10);
                var profile = new BackendProfile { SteamId = SteamId, PlayFabId = PlayFabId, TotalXp = PlayerProgressStore.TotalXp,
                    Ranks = Enumerable.Range(1, 3).Select(PlayerProgressStore.GetRank).ToArray(), Career = career };
                string json = JsonUtility.ToJson(profile);
                if (Encoding.UTF8.GetByteCount(json) > 9000) throw new InvalidOperationException("Public profile exceeds data limit");
                await Request<UpdateUserDataResult>((ok, fail) => api.UpdateUserData(new UpdateUserDataRequest
                { Data = new Dictionary<string, string> { { PublicProfileKey, json } }, Permission = UserDataPermission.Public }, ok, fail), epoch);
                nextPublic = Time.unscaledTime + 60f;
            }
            catch (Exception)
            { if (epoch == generation) { publicDirty = true; nextPublic = Time.unscaledTime + 120f; } }
            finally { publishing = false; }
        }
        /// <summary>
        /// Resolves a friend's Steam id to a PlayFab id, then reads their read-only profile,
        /// falling back to their public profile; the result is cached for 60 seconds, including
        /// null.
        /// </summary>
        public async Task<BackendProfile> LoadFriendProfileAsync(ulong steamId)
        {
            if (!IsAuthenticated) throw new InvalidOperationException("Backend is not connected");
            // Steam id zero returns null with no request and no cache entry.
            if (steamId == 0) return null;
            if (friendProfiles.TryGetValue(steamId, out var c) && Time.unscaledTime - c.Time < 60f) return c.Profile;
            int epoch = generation; var api = client;
            var ids = await Request<GetPlayFabIDsFromSteamIDsResult>((ok, fail) => api.GetPlayFabIDsFromSteamIDs(
                new PlayFab.ClientModels.GetPlayFabIDsFromSteamIDsRequest { SteamStringIDs = new List<string> { steamId.ToString() } }, ok, fail), epoch);
            // The mapping row is matched on the exact Steam id string; if none matches, profile
            // stays null.
            string playFabId = ids.Data?.FirstOrDefault(p => p.SteamStringId == steamId.ToString())?.PlayFabId;
            BackendProfile profile = null;
            if (!string.IsNullOrEmpty(playFabId))
            {
                var data = await Request<GetUserDataResult>((ok, fail) => api.GetUserReadOnlyData(
                    new GetUserDataRequest { PlayFabId = playFabId, Keys = new List<string> { ProfileKey } }, ok, fail), epoch);
                if (data.Data != null && data.Data.TryGetValue(ProfileKey, out var record)) profile = Parse(record.Value, steamId, playFabId);
                if (profile == null)
                {
                    var publicData = await Request<GetUserDataResult>((ok, fail) => api.GetUserData(
                        new GetUserDataRequest { PlayFabId = playFabId, Keys = new List<string> { PublicProfileKey } }, ok, fail), epoch);
                    if (publicData.Data != null && publicData.Data.TryGetValue(PublicProfileKey, out var published))
                        profile = Parse(published.Value, steamId, playFabId);
                }
            }
            friendProfiles[steamId] = (Time.unscaledTime, profile);
            return profile;
        }
        /// <summary>
        /// Any parse error or identity mismatch yields null, so a malformed profile falls through
        /// to the next source.
        /// </summary>
        static BackendProfile Parse(string json, ulong steamId, string playFabId)
        {
            try { var p = JsonUtility.FromJson<BackendProfile>(json); return p != null && p.ValidFor(steamId.ToString(), playFabId) ? p : null; } catch { return null; }
        }
        /// <summary>
        /// Pulls the private backup, checks its identity and writes it into the local stores;
        /// applying stops MarkDirty from reacting, but MarkPublicDirty does not check that flag.
        /// </summary>
        public async Task RestoreDevelopmentBackupAsync()
        {
            if (!DevelopmentBackupsAllowed || !IsAuthenticated)
                throw new InvalidOperationException("Enable development backup and sign in first");
            int epoch = generation; var api = client;
            var result = await Request<GetUserDataResult>((ok, fail) => api.GetUserData(
                new GetUserDataRequest { Keys = new List<string> { BackupKey } }, ok, fail), epoch);
            if (result.Data == null || !result.Data.TryGetValue(BackupKey, out var record))
                throw new InvalidOperationException("No development backup exists");
            var profile = JsonUtility.FromJson<BackendProfile>(record.Value);
            if (profile == null || !profile.ValidFor(SteamId, PlayFabId))
                throw new InvalidOperationException("Development backup identity/schema mismatch");
            applying = true;
            try
            {
                PlayerProgressStore.ApplyBackendProgress(profile.TotalXp, profile.Ranks);
                PlayerCareerStatsStore.ApplyBackendData(profile.Career);
            }
            finally { applying = false; }
            SetStatus(BackendStatus.Ready, "Untrusted development backup restored for this session");
        }
        /// <summary>
        /// Returns one page of 20 rows from a zero-based start. Example: start 40 asks the service
        /// for positions 41 to 60.
        /// </summary>
        public async Task<IReadOnlyList<BackendLeaderboardEntry>> GetLeaderboardAsync(string statistic, int start = 0)
        {
            if (!Leaderboards.Contains(statistic) || start < 0) throw new ArgumentException("Unknown leaderboard");
            if (!IsAuthenticated) throw new InvalidOperationException("Connect to Steam and PlayFab to view leaderboards");
            string key = statistic + ":" + start;
            // Each statistic and start pair is served from the cache for 30 seconds after a fetch.
            if (boards.TryGetValue(key, out var cached) && Time.unscaledTime - cached.Time < 30f) return cached.Rows;
            int epoch = generation;
            // The progression API is built from the current client's settings and auth context for
            // this call only.
            var api = new PlayFabProgressionInstanceAPI(client.apiSettings, client.authenticationContext);
            var result = await Request<GetEntityLeaderboardResponse>((ok, fail) => api.GetLeaderboard(new GetEntityLeaderboardRequest
            { LeaderboardName = statistic, StartingPosition = checked((uint)start + 1), PageSize = 20 }, ok, fail), epoch);
            // A null ranking list becomes an empty page, which is cached like any other.
            var rows = (result.Rankings ?? new List<EntityLeaderboardEntry>()).Select(r => ModernLeaderboard.Parse(r, statistic)).ToList();
            boards[key] = (Time.unscaledTime, rows);
            return rows;
        }

        /// <summary>
        /// Adapts PlayFab's success and failure callbacks to a task: success completes it, and
        /// PlayFab errors become BackendApiException carrying the error code.
        /// </summary>
        async Task<T> Request<T>(Action<Action<T>, Action<PlayFabError>> begin, int epoch)
        {
            var tcs = new TaskCompletionSource<T>();
            begin(value => tcs.TrySetResult(value),
                error => tcs.TrySetException(new BackendApiException(error.Error)));
            try
            {
                // Waits under the configured timeout and the lifetime token, then rejects the
                // result if the session changed during the wait.
                var result = await BackendAsync.WithTimeout(tcs.Task, TimeSpan.FromSeconds(Configuration.TimeoutSeconds), lifetime.Token);
                CheckSession(epoch); return result;
            }
            catch (BackendApiException e)
            {
                // An expired or invalid session in the current generation clears the session, and
                // Monitor signs in again on a later tick; the error is still rethrown to the
                // caller.
                if (epoch == generation && IsAuthenticated &&
                    (e.Code == PlayFabErrorCode.NotAuthenticated || e.Code == PlayFabErrorCode.InvalidSessionTicket))
                { ClearSession(); SetStatus(BackendStatus.Offline, "Backend session expired — signing in again"); }
                throw;
            }
        }
        /// <summary>
        /// Throws OperationCanceledException if the generation moved, lifetime was cancelled, or
        /// the mode or Title ID changed. It also throws if a Steam session's account no longer
        /// matches, or a hosted test lost its Steam login or account.
        /// </summary>
        void CheckSession(int epoch)
        {
            if (epoch != generation || lifetime.IsCancellationRequested || sessionDevelopment != UsesDevelopmentLogin ||
                sessionTitle != Configuration.TitleId ||
                (!sessionDevelopment && (!SteamClient.IsValid || SteamClient.SteamId.ToString() != SteamId)) ||
                (DevelopmentHostedTest && (!SteamClient.IsValid || !SteamClient.IsLoggedOn ||
                    SteamClient.SteamId.ToString() != developmentSteamId)))
                throw new OperationCanceledException();
        }
        /// <summary>
        /// Increments generation so pending operations of the old session discard their results,
        /// drops identity and leaderboard caches, and sets nextRetry to zero so Monitor may log in
        /// at once.
        /// </summary>
        void ClearSession()
        {
            generation++; client = null; PlayFabId = null; SteamId = null; EntityId = null; Profile = null;
            loginTask = null; dirty = false; boards.Clear(); nextRetry = 0;
        }
        /// <summary>
        /// Raises StatusChanged only when the status or message differs, so Monitor can call it
        /// every second without repeated events.
        /// </summary>
        void SetStatus(BackendStatus status, string message)
        {
            if (Status == status && StatusMessage == message) return;
            Status = status; StatusMessage = message; StatusChanged?.Invoke();
        }
        /// <summary>
        /// Maps an exception to a user-facing message: player-creation-disabled errors get setup
        /// guidance, other PlayFab errors show their code, and timeouts get their own message.
        /// </summary>
        static string SafeError(Exception e)
        {
            if (e is BackendApiException backendError && backendError.Code.ToString() == "PlayerCreationDisabled")
                return "Development login blocked: PlayFab Settings → API Features → allow Client/LoginWithCustomID player creation for testing";
            if (e is BackendApiException apiError) return "PlayFab request failed: " + apiError.Code;
            return e is TimeoutException ? "Backend timed out — retrying; local play remains available" :
                "Backend unavailable; retry or check configuration";
        }
        /// <summary>
        /// Carries the PlayFab error code from Request's failure callback, so callers can react to
        /// specific codes.
        /// </summary>
        sealed class BackendApiException : Exception
        {
            public PlayFabErrorCode Code;
            public BackendApiException(PlayFabErrorCode code) { Code = code; }
        }
        /// <summary>
        /// Calls are compiled away outside the Editor and development builds, argument evaluation
        /// included.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR"), System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
        static void DevLog(string message) => Debug.Log("[PitchFire Backend] " + message);
        /// <summary>
        /// Times each session and round from the first broadcast seen for it. Once a broadcast says
        /// that round ended, it records one result for that key; practice sessions and broadcasts
        /// without a session id are ignored.
        /// </summary>
        void ObserveMatch(MatchFlowBroadcast state)
        {
            if (PracticeSession.IsActive || string.IsNullOrEmpty(state.SessionId)) return;
            string key = state.SessionId + ":" + state.Round;
            if (observedMatch != key)
            {
                observedMatch = key; observedStart = Time.unscaledTimeAsDouble;
            }
            // A repeated end broadcast for the key already recorded is skipped.
            if (!state.Ended || LastObservedMatch?.MatchId == key || state.Players == null) return;
            // The MVP is picked from the winning team, or from all players when Winner is
            // negative: highest MvpScore, then fewest deaths, then lowest ObjectId. Example: two
            // winners on 30 points with 2 and 4 deaths give the MVP to the one with 2.
            MatchResultPlayer[] ordered = state.Players.Where(p => state.Winner < 0 || p.Team == state.Winner)
                .OrderByDescending(p => p.MvpScore).ThenBy(p => p.Deaths).ThenBy(p => p.ObjectId).ToArray();
            // int.MinValue marks that no candidate was found.
            int mvp = ordered.Length > 0 ? ordered[0].ObjectId : int.MinValue;
            LastObservedMatch = new BackendMatchResult
            {
                MatchId = key,
                TeamSize = state.Ranked ? state.RankedMode : CustomMatchSettings.TeamSize,
                Ranked = state.Ranked,
                RedScore = state.Red,
                BlueScore = state.Blue,
                Winner = state.Winner,
                DurationSeconds = Math.Max(0, Time.unscaledTimeAsDouble - observedStart),
                TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Players = state.Players.Select(p => new BackendMatchPlayer
                {
                    SteamId = p.SteamId.ToString(), PlayFabId = p.SteamId.ToString() == SteamId ? PlayFabId : null,
                    Name = p.Name, Team = p.Team, Goals = p.Goals, Assists = p.Assists, Saves = p.Saves,
                    Kills = p.Kills, Deaths = p.Deaths, Bot = p.Bot, Mvp = p.ObjectId == mvp
                }).ToArray()
            };
        }
        /// <summary>
        /// Only the registered instance tears down: raising generation and cancelling lifetime end
        /// pending logins, delays and requests, and then each handler added in Awake is removed.
        /// </summary>
        void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null; generation++; lifetime.Cancel(); lifetime.Dispose();
            PlayerProgressStore.Changed -= MarkDirty; PlayerCareerStatsStore.Changed -= MarkDirty;
            PlayerProgressStore.Changed -= MarkPublicDirty; PlayerCareerStatsStore.Changed -= MarkPublicDirty;
            MatchSocialSession.StateUpdated -= ObserveMatch;
        }
    }
}
