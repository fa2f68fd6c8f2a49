/*
 * Drives two in-match UI components: a team scoreboard and a text chat. The scoreboard shows while
 * Tab is held during play, and stays up once match results appear. It re-binds fixed per-team row
 * pools from the match social session's broadcast state, and loads Steam avatars into static
 * caches keyed by Steam id. The chat offers a free-text composer opened with Enter and a
 * quick-chat panel opened with V, and keeps the last few received lines. Both components read and
 * write shared flags on MatchUiState to decide who owns the cursor and keyboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using Steamworks;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    public class MatchPlayerScoreboard : MonoBehaviour
    {
        /// <summary>
        /// Report may be null. Player is set by Bind on each refresh and read by the button
        /// listeners, so a click acts on whoever was last bound to that row.
        /// </summary>
        [Serializable]
        public class PlayerRow
        {
            public GameObject Root; public Image Avatar; public TMP_Text Name, Goals, Assists, Kills, Deaths, Saves, Status;
            public Button Mute;
            [Tooltip("Opens the Report Player dialog (authored under the Mute button)")]
            public Button Report;
            [NonSerialized] public MatchResultPlayer Player;
        }
        public GameObject scoreboardRoot, resultsActions, connectionStatusRoot; public TMP_Text connectionStatus, title, finalScore, voteStatus, progression;
        public Button rematch, returnToMenu; public PlayerRow[] redRows, blueRows;

        /// <summary>
        /// Authored colors are captured once so Update can rescale alpha from the original every
        /// frame instead of compounding the dimming.
        /// </summary>
        Image[] m_Backgrounds; Color[] m_BackgroundColors;
        [Range(.05f, 1)] public float tabBackgroundOpacity = .25f;

        /// <summary>
        /// m_CursorWasOpen makes Update relock the cursor only on the frame the scoreboard lets it
        /// go, rather than fighting other UI every frame.
        /// </summary>
        bool m_CursorWasOpen; float m_NextRefresh;
        static readonly Dictionary<ulong, Sprite> s_AvatarSprites = new Dictionary<ulong, Sprite>();
        /// <summary>
        /// The retry time is set before each request, so a failed or empty avatar load is retried
        /// at most once per 60 seconds.
        /// </summary>
        static readonly Dictionary<ulong, float> s_AvatarRetryAt = new Dictionary<ulong, float>();
        static readonly HashSet<ulong> s_AvatarLoading = new HashSet<ulong>();

        /// <summary>
        /// For example, a rating of 1500 with LastDelta -12 yields "... | 1500 MMR (-12)", and a
        /// delta of 0 shows "+0".
        /// </summary>
        static string RankResult(MatchFlowBroadcast state)
        {
            if (!state.Ranked || RankConfiguration.Instance?.Enabled != true) return "UNRATED MATCH";
            var progress = PlayerProgressStore.GetRank(state.RankedMode);
            return $"{PlayerProgressStore.RankTitle(state.RankedMode)} | {progress.Rating} MMR ({(progress.LastDelta >= 0 ? "+" : "")}{progress.LastDelta})";
        }
        void Awake()
        {
            // Avatar images are left out because Bind sets their color; the opacity pass would
            // otherwise overwrite the avatar tint.
            m_Backgrounds = scoreboardRoot.GetComponentsInChildren<Image>(true).Where(i => i.gameObject.name != "Avatar").ToArray();
            m_BackgroundColors = m_Backgrounds.Select(i => i.color).ToArray();
            rematch.onClick.AddListener(Vote); returnToMenu.onClick.AddListener(Leave);
            foreach (var row in redRows.Concat(blueRows))
            {
                // Zeroing m_NextRefresh forces the next Update to re-bind, so the MUTE/UNMUTE or
                // REPORTED label changes at once.
                row.Mute.onClick.AddListener(() => { MatchSocialSession.Instance?.ToggleMute(row.Player.SteamId, row.Player.ObjectId); m_NextRefresh = 0; });
                if (row.Report != null) row.Report.onClick.AddListener(() => { PlayerReportDialog.Instance?.Open(row.Player.SteamId, row.Player.Name); m_NextRefresh = 0; });
            }
            scoreboardRoot.SetActive(false);
        }
        void Vote() => MatchSocialSession.Instance?.VoteRematch(); void Leave() => PartyNetworkResilience.ReturnToMainMenu();
        /// <summary>
        /// Clears the shared flags so no other UI still thinks the scoreboard or results are open
        /// after destruction.
        /// </summary>
        void OnDestroy() => MatchUiState.ScoreboardCursorOpen = MatchUiState.ResultsOpen = MatchUiState.ScoreboardOpen = false;

        void Update()
        {
            if (connectionStatusRoot != null)
            {
                // A session connection status takes priority over the protocol warning; the banner
                // hides when both are empty.
                var message = !string.IsNullOrEmpty(MatchUiState.ConnectionStatus) ? MatchUiState.ConnectionStatus : MatchProtocol.Warning;
                connectionStatusRoot.SetActive(!string.IsNullOrEmpty(message)); connectionStatus.text = message;
            }
            // With no session, the default state has Ended false, so results never show.
            var session = MatchSocialSession.Instance; var state = session != null ? session.State : default;
            bool results = state.Ended && state.ResultsDelay <= 0;
            MatchUiState.ResultsOpen = results;
            // Results force the board open. Tab only opens it mid-match, and not while chat or the
            // pause menu is open.
            bool open = results || (Keyboard.current?.tabKey.isPressed == true && !MatchUiState.ChatOpen && !MatchUiState.PauseMenuOpen && PartySession.MatchStarted);
            MatchUiState.ScoreboardOpen = open;
            scoreboardRoot.SetActive(open); resultsActions.SetActive(results);
            // The cursor is freed throughout results, but during a Tab view only while either Alt
            // key is held.
            bool cursor = open && (results || (Keyboard.current?.leftAltKey.isPressed == true || Keyboard.current?.rightAltKey.isPressed == true));
            MatchUiState.ScoreboardCursorOpen = cursor && !results;
            if (cursor) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            else if (m_CursorWasOpen && !MatchUiState.GameplayInputBlocked) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
            m_CursorWasOpen = cursor;
            if (!open) return;
            // Runs every open frame. In the Tab view, an authored alpha of .8 becomes .8 × .25 =
            // .2; results use full color.
            for (int i = 0; i < m_Backgrounds.Length; i++) { var c = m_BackgroundColors[i]; if (!results) c.a *= tabBackgroundOpacity; m_Backgrounds[i].color = c; }
            // Text and rows re-bind at most four times a second.
            if (Time.unscaledTime < m_NextRefresh) return;
            m_NextRefresh = Time.unscaledTime + .25f;

            resultsActions.SetActive(results);
            title.text = results ? (state.Winner < 0 ? "MATCH DRAW" : state.Winner == 0 ? "RED TEAM WINS" : "BLUE TEAM WINS") : "PITCHFIRE  /  SCOREBOARD";
            finalScore.text = $"RED   {state.Red}  :  {state.Blue}   BLUE";
            voteStatus.text = state.Countdown > 0 ? $"REMATCH IN {Mathf.CeilToInt(state.Countdown)}" : $"{state.Ready}/{state.Total} Players Ready";
            var players = state.Players ?? Array.Empty<MatchResultPlayer>();
            // If the local player isn't in the list, self is the default value with Ready false,
            // so rematch stays clickable during results.
            var local = NetworkPlayer.FindLocalHumanPlayer(); var self = players.FirstOrDefault(p => local != null && p.ObjectId == local.ObjectId); rematch.interactable = results && !self.Ready;
            // XP shown is 100 per goal, 25 per kill and a base 50. For example, 2 goals and 3
            // kills give 200 + 75 + 50 = 325.
            progression.text = results ? (state.Ranked ? $"MATCH XP +{self.Goals * 100 + self.Kills * 25 + 50} • {RankResult(state)}" : "CUSTOM MATCH • NO XP OR STATS") : "HOLD TAB TO VIEW • HOLD ALT FOR MUTE CONTROLS";
            // MVP comes from the winning team, or from everyone on a draw. Ties go to fewer
            // deaths, then to the lower ObjectId.
            var mvp = players.Where(p => state.Winner < 0 || p.Team == state.Winner).OrderByDescending(p => p.MvpScore).ThenBy(p => p.Deaths).ThenBy(p => p.ObjectId).FirstOrDefault();
            Bind(redRows, players.Where(p => p.Team == 0), mvp, results, session);
            Bind(blueRows, players.Where(p => p.Team == 1), mvp, results, session);
        }

        /// <summary>
        /// Rows beyond the team's player count are hidden; players beyond the row count aren't
        /// shown.
        /// </summary>
        static void Bind(PlayerRow[] rows, IEnumerable<MatchResultPlayer> players, MatchResultPlayer mvp, bool results, MatchSocialSession session)
        {
            var ordered = players.OrderByDescending(p => p.MvpScore).ThenBy(p => p.Deaths).ToArray();
            for (int i = 0; i < rows.Length; i++)
            {
                var row = rows[i]; row.Root.SetActive(i < ordered.Length); if (i >= ordered.Length) continue;
                var player = ordered[i]; row.Player = player;
                RectTransform rect = (RectTransform)row.Root.transform;
                // Splits 0.81 of the parent height among at least three rows, stacking down from
                // 0.83. With 5 rows and 2 players each row is 0.27; with 5 players it is 0.162.
                float height = .81f / Mathf.Max(3, Mathf.Min(rows.Length, ordered.Length));
                rect.anchorMin = new Vector2(0, .83f - (i + 1) * height); rect.anchorMax = new Vector2(1, .83f - i * height);
                // Rich text is off so a player name can't inject TMP tags into the row.
                row.Name.richText = false;
                row.Name.text = player.Name; row.Goals.text = player.Goals.ToString(); row.Assists.text = player.Assists.ToString(); row.Kills.text = player.Kills.ToString(); row.Deaths.text = player.Deaths.ToString(); row.Saves.text = player.Saves.ToString();
                // Both ids must match the chosen MVP, and the label appears only in results.
                bool isMvp = results && player.ObjectId == mvp.ObjectId && player.SteamId == mvp.SteamId;
                // For example, a connected human at 42 ms who is ready in results and is MVP shows
                // "42 ms  READY  MVP". A negative ping shows "— ms", and bots show "BOT" with no
                // ready tag.
                row.Status.text = (player.Connected ? (player.Bot ? "BOT" : (player.PingMilliseconds < 0 ? "— ms" : $"{player.PingMilliseconds} ms") + (results && player.Ready ? "  READY" : "")) : "DISCONNECTED") + (isMvp ? "  MVP" : "");
                // A zero Steam id never counts as the local player here.
                bool self = SteamClient.IsValid && player.SteamId != 0 && player.SteamId == SteamClient.SteamId.Value;
                row.Mute.gameObject.SetActive(!player.Bot && !self); row.Mute.interactable = !player.Bot;
                row.Mute.GetComponentInChildren<TMP_Text>(true).text = session.IsMuted(player.SteamId, player.ObjectId) ? "UNMUTE" : "MUTE";
                if (row.Report != null)
                {
                    bool selfReport = SteamClient.IsValid && player.SteamId == SteamClient.SteamId.Value;
                    bool reportedAlready = PlayerReportDialog.AlreadyReported(player.SteamId);
                    // Report is hidden for bots, zero Steam ids and the local player, and is
                    // disabled after a report or when no dialog exists.
                    row.Report.gameObject.SetActive(!player.Bot && player.SteamId != 0 && !selfReport);
                    row.Report.interactable = !reportedAlready && PlayerReportDialog.Instance != null;
                    var label = row.Report.GetComponentInChildren<TMP_Text>();
                    if (label != null) label.text = reportedAlready ? "REPORTED" : "REPORT";
                }
                row.Avatar.sprite = player.SteamId != 0 && s_AvatarSprites.TryGetValue(player.SteamId, out var avatar) ? avatar : null;
                // Without a cached avatar, the image shows a flat red or blue team tint.
                row.Avatar.color = row.Avatar.sprite != null ? Color.white : player.Team == 0 ? new Color(.85f, .24f, .22f) : new Color(.16f, .48f, .9f);
                // Called on every refresh, but RequestAvatar returns early when the avatar is
                // cached, loading or inside its retry window.
                if (player.SteamId != 0) RequestAvatar(player.SteamId);
            }
        }

        /// <summary>
        /// Fire-and-forget async; exceptions are caught inside so they are logged rather than
        /// escaping. The finally block always clears the loading mark.
        /// </summary>
        static async void RequestAvatar(ulong steamId)
        {
            if (steamId == 0 || s_AvatarLoading.Contains(steamId) || s_AvatarSprites.ContainsKey(steamId)) return;
            if (!SteamClient.IsValid) return;
            if (s_AvatarRetryAt.TryGetValue(steamId, out float retryAt) && Time.unscaledTime < retryAt) return;
            s_AvatarRetryAt[steamId] = Time.unscaledTime + 60;
            s_AvatarLoading.Add(steamId);
            try
            {
                var image = await SteamFriends.GetLargeAvatarAsync(steamId);
                if (!image.HasValue) return;
                var texture = image.Value.GetTextureFromImage();
                if (texture == null) return;
                // Uses the full texture with a centered pivot at 100 pixels per unit; later
                // refreshes pick the sprite up from the cache.
                s_AvatarSprites[steamId] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100);
            }
            catch (Exception exception) { Debug.LogWarning($"Steam avatar load failed ({steamId}): {exception.Message}"); }
            finally { s_AvatarLoading.Remove(steamId); }
        }
    }
    /// <summary>
    /// Unity's negative execution order runs this Update before default-order scripts, so flags it
    /// sets this frame are already visible to them.
    /// </summary>
    [DefaultExecutionOrder(-150)]
    public class MatchTextChat : MonoBehaviour
    {
        public TMP_Text messages, channelLabel; public TMP_InputField input; public GameObject composer; public Button channelButton;
        [Header("Quick chat (authored hierarchy)")]
        public GameObject quickPanel;
        public Button[] quickButtons; public TMP_Text quickChannel;
        [Min(1)] public float visibleSeconds = 8f;
        /// <summary>
        /// Index i maps to quickButtons[i] and to digit key i+1 while the quick panel is open.
        /// </summary>
        public static readonly string[] QuickMessages = { "I got it!","Nice shot!","Great pass!","Nice save!","Sorry!","GG!","Rematch!","What a save!","Hahaha!" };

        /// <summary>
        /// m_QuickUntil is the quick panel's auto-close deadline, m_LastMessage drives the fade,
        /// and m_Team is the current channel.
        /// </summary>
        float m_QuickUntil, m_LastMessage; MatchSocialSession m_Session; bool m_Team;
        readonly Queue<string> m_Lines = new Queue<string>();

        /// <summary>
        /// Out-of-range indices are ignored. The consumed frame is recorded so other code reading
        /// it can tell this frame's key press went to quick chat.
        /// </summary>
        public void SendQuick(int index)
        {
            if (index < 0 || index >= QuickMessages.Length) return;
            m_Session?.SendChat(QuickMessages[index], m_Team);
            MatchUiState.QuickChatConsumedFrame = Time.frameCount;
            SetQuick(false);
        }
        /// <summary>
        /// Every call, even a close, pushes the deadline 6 seconds out and refreshes both channel
        /// labels.
        /// </summary>
        void SetQuick(bool open)
        {
            MatchUiState.QuickChatOpen = open && quickPanel != null;
            if (quickPanel != null) quickPanel.SetActive(MatchUiState.QuickChatOpen);
            m_QuickUntil = Time.unscaledTime + 6;
            if (channelLabel != null) channelLabel.text = m_Team ? "TEAM  [TAB]" : "ALL  [TAB]";
            if (quickChannel != null) quickChannel.text = (m_Team ? "TEAM" : "ALL") + "  /  T: CHANNEL   V: CLOSE";
        }
        void OnDisable() => SetQuick(false);
        void Start()
        {
            composer.SetActive(false);
            channelButton.onClick.AddListener(ToggleChannel);
            SetQuick(false);
            if (quickButtons != null)
                for (int i = 0; i < quickButtons.Length && i < QuickMessages.Length; i++)
                {
                    // The loop variable is copied so each listener captures its own index.
                    int index = i;
                    if (quickButtons[i] != null) quickButtons[i].onClick.AddListener(() => SendQuick(index));
                }
        }
        void OnDestroy()
        {
            if (m_Session != null) m_Session.ChatReceived -= Receive;
            MatchUiState.ChatOpen = false;
        }

        void Update()
        {
            // Moves the ChatReceived subscription whenever the session instance changes, so no old
            // session keeps calling Receive.
            if (m_Session != MatchSocialSession.Instance)
            {
                if (m_Session != null) m_Session.ChatReceived -= Receive;
                m_Session = MatchSocialSession.Instance;
                if (m_Session != null) m_Session.ChatReceived += Receive;
            }
            var keyboard = Keyboard.current;
            // The quick panel closes after 6 seconds without input, or when pause or the chat
            // composer opens.
            if (MatchUiState.QuickChatOpen && (Time.unscaledTime > m_QuickUntil || MatchUiState.PauseMenuOpen || MatchUiState.ChatOpen)) SetQuick(false);
            if (keyboard != null && PartySession.MatchStarted && !MatchUiState.PauseMenuOpen && !MatchUiState.ChatOpen)
            {
                if (keyboard.vKey.wasPressedThisFrame) SetQuick(!MatchUiState.QuickChatOpen);
                if (MatchUiState.QuickChatOpen)
                {
                    if (keyboard.tKey.wasPressedThisFrame) { m_Team = !m_Team; SetQuick(true); }
                    if (keyboard.escapeKey.wasPressedThisFrame) { MatchUiState.ChatEscapeFrame = Time.frameCount; SetQuick(false); }
                    for (int i = 0; i < QuickMessages.Length; i++)
                        if (keyboard[Key.Digit1 + i].wasPressedThisFrame) { SendQuick(i); break; }
                }
            }
            if (keyboard != null && !MatchUiState.PauseMenuOpen && PartySession.MatchStarted)
            {
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                {
                    // Enter while composing sends the field as it is, even if empty, then closes.
                    if (MatchUiState.ChatOpen) { m_Session?.SendChat(input.text, m_Team); Close(); }
                    else
                    {
                        SetQuick(false);
                        MatchUiState.ChatOpen = true; composer.SetActive(true);
                        input.text = ""; input.ActivateInputField();
                        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                    }
                }
                else if (MatchUiState.ChatOpen && keyboard.escapeKey.wasPressedThisFrame) { MatchUiState.ChatEscapeFrame = Time.frameCount; Close(); }
                else if (MatchUiState.ChatOpen && keyboard.tabKey.wasPressedThisFrame) ToggleChannel();
            }
            // Messages stay fully visible for visibleSeconds after the last one, then fade out
            // linearly over 1.5 s. With 8 s, at 8.75 s alpha is 0.5.
            float alpha = MatchUiState.ChatOpen ? 1 : 1 - Mathf.Clamp01((Time.unscaledTime - m_LastMessage - visibleSeconds) / 1.5f);
            messages.color = new Color(1, 1, 1, alpha);
        }

        void ToggleChannel()
        {
            m_Team = !m_Team;
            channelLabel.text = m_Team ? "TEAM  [TAB]" : "ALL  [TAB]";
            input.ActivateInputField();
        }
        void Close()
        {
            MatchUiState.ChatOpen = false;
            input.DeactivateInputField(false);
            composer.SetActive(false);
            // During results the cursor stays free for the result buttons.
            if (!MatchUiState.ResultsOpen) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
        }
        void Receive(MatchChatMessage message)
        {
            string color = message.System ? "E6C477" : message.Team == 0 ? "FF786E" : "6DBBFF";
            string channel = message.System ? "" : message.TeamOnly ? "[TEAM] " : "[ALL] ";
            // Name and text are cleaned before being wrapped in rich-text color tags; only the
            // last 8 lines are kept.
            m_Lines.Enqueue($"<color=#{color}>{channel}{MatchSocialSession.Clean(message.Name)}</color>  {MatchSocialSession.Clean(message.Text)}");
            while (m_Lines.Count > 8) m_Lines.Dequeue();
            messages.text = string.Join("\n", m_Lines);
            m_LastMessage = Time.unscaledTime;
        }
    }
}
