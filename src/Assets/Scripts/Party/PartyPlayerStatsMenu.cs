/*
 * Drives a profile stats panel that shows either the local player's live progress and career data
 * or a friend's snapshot fetched from the backend. OpenFor and Open pick the profile, reset
 * request counters and call Refresh. Refresh builds a View and writes it into the header, the
 * per-mode rank cards, the career cards, the middle row and a pooled list of recent-match rows.
 * Two counters, m_FriendRequest and m_AvatarRequest, let async loads detect that another open or
 * close has replaced them. Missing serialized references are filled by name from the child
 * hierarchy before the panel is shown.
 */
using System;
using Steamworks;
using TMPro;
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Scene-placed panel component; the static Instance points at the most recently awakened copy.
    /// </summary>
    public class PartyPlayerStatsMenu : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still refers to this object, so
        /// destroying an older copy does not clear a newer one.
        /// </summary>
        public static PartyPlayerStatsMenu Instance { get; private set; }

        [SerializeField] private GameObject _root;
        [SerializeField] private Button _closeButton;

        [Header("Header")]
        [SerializeField] private RawImage _avatar;
        [SerializeField] private TMP_Text _playerName;
        [SerializeField] private TMP_Text _levelLabel;
        [SerializeField] private Image _xpFill;
        [SerializeField] private TMP_Text _xpText;
        [SerializeField] private TMP_Text _rankTitle;
        [SerializeField] private TMP_Text _rankDivision;

        [Header("Career cards")]
        [SerializeField] private TMP_Text _matchesValue;
        [SerializeField] private TMP_Text _winsValue;
        [SerializeField] private TMP_Text _goalsValue;
        [SerializeField] private TMP_Text _killsValue;
        [SerializeField] private TMP_Text _mvpsValue;

        [Header("Middle row")]
        [SerializeField] private TMP_Text _playtimeValue;
        [SerializeField] private TMP_Text _favoriteModeLabel;
        [SerializeField] private TMP_Text _favoriteModeMeta;
        [SerializeField] private TMP_Text _streakValue;

        [Header("Friend profiles")]
        [Tooltip("Shown while loading a friend, or when their stats are unavailable")]
        [SerializeField] private TMP_Text _profileStatus;

        [Header("Recent matches")]
        [SerializeField] private Transform _recentMatchesContainer;
        [SerializeField] private GameObject _recentMatchRowPrefab;

        // Per-mode MMR card bindings (Emblem + Title + Detail for 1v1/2v2/3v3).
        [Serializable]
        public class ModeRankCard
        {
            public Image Emblem;
            public TMP_Text Title;
            public TMP_Text Detail;
        }

        /// <summary>
        /// Index 0, 1 and 2 are paired with ranked modes 1, 2 and 3 in Refresh; entries past the
        /// third are ignored.
        /// </summary>
        public ModeRankCard[] ModeRanks = new ModeRankCard[3];

        /// <summary>
        /// Next pooled row to fill under the recent-matches container; reset to 0 at the start of
        /// every repaint.
        /// </summary>
        private int m_RecentRowIndex;
        /// <summary>
        /// Texture built from the last Steam avatar, kept so it can be destroyed when replaced or
        /// when the panel is destroyed.
        /// </summary>
        private Texture2D m_AvatarTexture;
        /// <summary>
        /// Incremented per avatar load and in OnDestroy; a load whose captured id no longer matches
        /// drops its result.
        /// </summary>
        private int m_AvatarRequest;
        // The profile being viewed. 0 = the local player (live local stores);
        // anything else is a friend loaded from the backend — a snapshot, so
        // no change listeners while one is on screen.
        private ulong m_ViewedSteamId;
        private string m_ViewedName;
        /// <summary>
        /// Null while a friend's profile is still loading or failed; Refresh then renders a
        /// placeholder with only the name.
        /// </summary>
        private View m_FriendView;
        /// <summary>
        /// Incremented by every open or close; a pending friend load compares its captured value to
        /// discard stale results.
        /// </summary>
        private int m_FriendRequest;

        private static readonly Color WinColor = new Color(0.25f, 0.9f, 0.35f);
        private static readonly Color LossColor = new Color(0.95f, 0.25f, 0.25f);
        private static readonly Color MutedColor = new Color(0.62f, 0.68f, 0.78f, 0.9f);

        /// <summary>
        /// Plain data Refresh renders from, so local stores and backend profiles share one drawing
        /// path.
        /// </summary>
        private sealed class View
        {
            public string Name;
            public int TotalXp;
            public PlayerProgressStore.RankProgress[] Ranks;
            public PlayerCareerStatsStore.Data Career;
        }

        private void Awake()
        {
            // Last awakened instance wins.
            Instance = this;
            if (_root == null)
                _root = gameObject;
            // Bind references early so ShowOpen and Refresh find them on first use.
            ResolveMissingReferences();
        }

        private void OnEnable()
        {
            // Local store changes repaint only while the local profile is on screen, as
            // OnLocalChanged checks.
            PlayerProgressStore.Changed += OnLocalChanged;
            PlayerCareerStatsStore.Changed += OnLocalChanged;
        }

        private void OnDisable()
        {
            PlayerProgressStore.Changed -= OnLocalChanged;
            PlayerCareerStatsStore.Changed -= OnLocalChanged;
        }

        private void OnLocalChanged()
        {
            if (m_ViewedSteamId == 0)
                Refresh();
        }

        private void OnDestroy()
        {
            // Bumping the id makes any in-flight avatar load drop its result instead of touching
            // this destroyed object.
            m_AvatarRequest++;
            if (m_AvatarTexture != null)
                Destroy(m_AvatarTexture);
            if (Instance == this)
                Instance = null;
        }

        // --- public API ------------------------------------------------------

        // Profiles are opened by clicking any player name (list entries,
        // scoreboard rows). The local player always shows the live local
        // stores; everyone else is a friend loaded from the backend and shown
        // as what they have published.
        public async void OpenFor(ulong steamId, string displayName)
        {
            // Id 0 or the signed-in user's own Steam id goes to the live local view instead of a
            // backend fetch.
            if (steamId == 0 || (SteamClient.IsValid && steamId == SteamClient.SteamId.Value))
            {
                Open();
                return;
            }

            // State is set before ShowOpen and Refresh so the first paint already shows the
            // friend's name over an empty career.
            m_ViewedSteamId = steamId;
            m_ViewedName = displayName;
            m_FriendView = null;
            ShowOpen();
            SetStatus("LOADING PROFILE\u2026");
            Refresh();
            // Steam avatar.
            LoadAvatarAsync(steamId);

            // Captured id; if another OpenFor, Open or Close runs during the await, the counters
            // no longer match and the result is thrown away.
            int request = ++m_FriendRequest;
            var backend = Party.Backend.PitchFireBackendService.Instance;
            string failure = null;
            Party.Backend.BackendProfile profile = null;
            if (backend == null || !backend.IsAuthenticated)
            {
                failure = "ONLINE PROFILES NEED A PLAYFAB CONNECTION";
            }
            else
            {
                try
                {
                    profile = await backend.LoadFriendProfileAsync(steamId);
                }
                catch (Exception e)
                {
                    failure = "COULD NOT LOAD PROFILE";
                    Debug.LogWarning("[Party] Friend profile failed: " + e.Message);
                }
            }

            // this == null uses Unity's destroyed-object check, so a panel destroyed during the
            // await also exits here.
            if (this == null || request != m_FriendRequest || m_ViewedSteamId != steamId)
                return; // superseded by another open/close
            if (profile == null)
            {
                // The ?? binds looser than +, so without a failure the message is the upper-cased
                // name plus the suffix; a null name leaves just the suffix text.
                SetStatus(failure ?? displayName?.ToUpperInvariant() +
                    " HAS NO PITCHFIRE STATS YET");
                return;
            }
            m_FriendView = new View
            {
                Name = displayName,
                TotalXp = profile.TotalXp,
                Ranks = profile.Ranks,
                Career = profile.Career
            };
            // Clearing the status hides the loading label before the real data is drawn.
            SetStatus(string.Empty);
            Refresh();
        }

        /// <summary>
        /// Null text becomes empty; the label is active only when it has text.
        /// </summary>
        private void SetStatus(string text)
        {
            if (_profileStatus == null)
                return;
            _profileStatus.text = text ?? string.Empty;
            _profileStatus.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Shows the local profile; the counter bump cancels any friend load still in flight.
        /// </summary>
        public void Open()
        {
            m_ViewedSteamId = 0;
            m_FriendView = null;
            m_FriendRequest++;
            SetStatus(string.Empty);
            ShowOpen();
            Refresh();
            LoadAvatarAsync(0);
        }

        /// <summary>
        /// Activating the GameObject first lets Awake run if it has not, then references are
        /// re-resolved in case the hierarchy changed.
        /// </summary>
        private void ShowOpen()
        {
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            ResolveMissingReferences();

            if (_closeButton != null)
            {
                // Removing before adding keeps exactly one Close handler no matter how many times
                // the panel is opened.
                _closeButton.onClick.RemoveListener(Close);
                _closeButton.onClick.AddListener(Close);
            }

            SetVisible(true);
        }

        /// <summary>
        /// Hides the root; later opens reset the view themselves.
        /// </summary>
        public void Close()
        {
            SetVisible(false);
            // Reopening the local profile must show live data, not a stale
            // friend snapshot.
            m_ViewedSteamId = 0;
            m_FriendView = null;
            m_FriendRequest++;
        }

        /// <summary>
        /// Decides by _root visibility, not by which profile is shown.
        /// </summary>
        public void Toggle()
        {
            if (_root != null && _root.activeSelf)
                Close();
            else
                Open();
        }

        private void SetVisible(bool visible)
        {
            if (_root != null)
                _root.SetActive(visible);
        }

        // --- populate --------------------------------------------------------

        private View LocalView()
        {
            // Stores are loaded before reading so the values are not defaults on first open.
            PlayerProgressStore.EnsureLoaded();
            PlayerCareerStatsStore.EnsureLoaded();
            return new View
            {
                Name = SteamClient.IsValid ? SteamClient.Name : "Player",
                TotalXp = PlayerProgressStore.TotalXp,
                // A per-mode snapshot of the three ranked ladders.
                Ranks = new[]
                {
                    PlayerProgressStore.GetRank(1),
                    PlayerProgressStore.GetRank(2),
                    PlayerProgressStore.GetRank(3)
                },
                Career = PlayerCareerStatsStore.ExportBackendData()
            };
        }

        /// <summary>
        /// Rebuilds every section from one View; safe to call repeatedly because rows are pooled
        /// and each label is overwritten.
        /// </summary>
        public void Refresh()
        {
            // Local view is rebuilt from the stores on each call; a friend view is reused, or
            // replaced by a name-only placeholder while loading.
            View view = m_ViewedSteamId == 0
                ? LocalView()
                : (m_FriendView ?? new View
                {
                    Name = m_ViewedName,
                    Career = new PlayerCareerStatsStore.Data()
                });
            // A missing career block renders as an all-zero Data so every later read has an
            // object.
            PlayerCareerStatsStore.Data c = view.Career ?? new PlayerCareerStatsStore.Data();

            // Header: name + level + XP.
            if (_playerName != null)
                _playerName.text = string.IsNullOrEmpty(view.Name) ? "Player" : view.Name;
            // Example: the store splits total XP into a level plus progress; levelXp 250 of 1000
            // needed gives a 0.25 fill.
            PlayerProgressStore.GetLevelProgress(view.TotalXp, out int level, out int levelXp,
                out int levelXpNeeded);
            if (_levelLabel != null)
                _levelLabel.text = $"LEVEL {level}";
            // A non-positive requirement shows a full bar instead of dividing by zero.
            if (_xpFill != null)
                _xpFill.fillAmount = levelXpNeeded > 0
                    ? Mathf.Clamp01((float)levelXp / levelXpNeeded)
                    : 1f;
            if (_xpText != null)
            {
                _xpText.text = $"{levelXp:N0} / {levelXpNeeded:N0} XP";
                // Forces the text mesh to rebuild right away after the text changes.
                _xpText.ForceMeshUpdate(true, true);
            }

            // Each per-mode MMR card gets its emblem + title + rating detail.
            RankConfiguration rc = RankConfiguration.Instance;
            // Stops at three cards even if the array is longer.
            for (int i = 0; i < ModeRanks.Length && i < 3; i++)
            {
                ModeRankCard card = ModeRanks[i];
                if (card == null || card.Title == null) continue;
                // Missing rank data falls back to a fresh entry at the configured starting rating,
                // or 600 without a configuration.
                PlayerProgressStore.RankProgress rs = view.Ranks != null && i < view.Ranks.Length && view.Ranks[i] != null
                    ? view.Ranks[i]
                    : new PlayerProgressStore.RankProgress { Rating = rc ? rc.StartingRating : 600 };
                // RankConfiguration.Title may carry a second part after a '•';
                // the first part is the card title, the rest goes above the rating.
                string[] rankLines = (rc?.Title(rs.Rating, rs.Games) ?? "UNRANKED").Split('•');
                // Example: a title of "A•B" at rating 850 gives card title "A" and detail "B"
                // above "850 MMR"; without a '•' the detail is just the rating line.
                card.Title.text = rankLines[0].Trim();
                card.Detail.text = (rankLines.Length > 1 ? rankLines[1].Trim() + "\n" : "")
                    + rs.Rating + " MMR";
                // The emblem is hidden when the configuration gives no sprite.
                card.Emblem.sprite = rc != null ? rc.GetEmblem(rs.Rating, rs.Games) : null;
                card.Emblem.enabled = card.Emblem.sprite != null;
            }

            // Career cards — count plus win rate / average / MVP rate.
            int m = c.MatchesPlayed, w = c.Wins;
            // Floor of 1 so divisions cannot hit zero; each use is also guarded by m > 0.
            float safeM = Mathf.Max(1, m);
            // Example: 20 matches and 11 wins gives 55.0%.
            float winRate = m > 0 ? w * 100f / m : 0f;

            if (_matchesValue != null) _matchesValue.text = m.ToString("N0");
            if (_winsValue != null) _winsValue.text = $"{w:N0} | {winRate:0.0}%";
            // Example: 30 goals over 20 matches shows "30 | 1.50 AVG".
            if (_goalsValue != null)
                _goalsValue.text = $"{c.Goals:N0} | {(m > 0 ? c.Goals / safeM : 0f):0.00} AVG";
            if (_killsValue != null)
                _killsValue.text = $"{c.Kills:N0} | {(m > 0 ? c.Kills / safeM : 0f):0.00} AVG";
            if (_mvpsValue != null)
                _mvpsValue.text = $"{c.Mvps:N0} | {(m > 0 ? c.Mvps * 100f / safeM : 0f):0.0}%";

            // Middle row.
            if (_playtimeValue != null)
                _playtimeValue.text = FormatPlaytime(c.TotalPlaytimeSeconds);
            var favoriteMode = FavoriteMode(c);
            if (_favoriteModeLabel != null)
                _favoriteModeLabel.text = favoriteMode.Item1;
            if (_favoriteModeMeta != null)
                _favoriteModeMeta.text = favoriteMode.Item2 > 0
                    ? $"{favoriteMode.Item2} Matches  •  {favoriteMode.Item3 * 100f:0.0}% Win Rate"
                    : "No matches yet";
            if (_streakValue != null)
            {
                int streak = c.BestWinStreak;
                _streakValue.text = streak > 0 ? $"{streak} Wins in a row" : "—";
            }

            RefreshRecentMatches(c);
        }

        // The player's most-played NON-EMPTY mode among the three known
        // playlist sizes (1v1 / 2v2 / 3v3).
        private static (string, int, float) FavoriteMode(PlayerCareerStatsStore.Data career)
        {
            // Counts per playlist size; these pick the mode, while the win rate comes from recent
            // matches.
            int m1v1 = career.Mode1v1;
            int m2v2 = career.Mode2v2;
            int m3v3 = career.Mode3v3;
            // All-zero counts end here with a 3v3 label, a count of 0 and a 0 rate, so the meta
            // label reads "No matches yet".
            int max = Mathf.Max(m1v1, Mathf.Max(m2v2, m3v3));
            // All-zero mode counts — fall back to 3v3 with zero count and
            // zero win rate.
            if (max <= 0)
                return ("3v3 STANDARD", 0, 0f);
            // Ties go to the smaller mode: counts 4, 9, 9 select 2v2.
            int mode = max == m1v1 ? 1 : max == m2v2 ? 2 : 3;

            // Only recent-match records are scanned, so this win rate covers that window, not the
            // whole career.
            int matches = 0;
            int favoriteWins = 0;
            if (career.RecentMatches != null)
            {
                foreach (var result in career.RecentMatches)
                {
                    if (result.Mode != mode) continue;
                    matches++;
                    if (result.Result == 1) favoriteWins++;
                }
            }

            // With no recent games in the chosen mode, the overall career win rate is used; the
            // value is a 0 to 1 fraction.
            float winRate = matches > 0
                ? (float)favoriteWins / matches
                : career.MatchesPlayed > 0 ? (float)career.Wins / career.MatchesPlayed : 0f;
            // Item2 is the career count for the mode, not the number of recent matches counted
            // above.
            return ($"{mode}v{mode} STANDARD", max, winRate);
        }

        /// <summary>
        /// Writes up to five records into rows that already exist under the container; none are
        /// created here.
        /// </summary>
        private void RefreshRecentMatches(PlayerCareerStatsStore.Data career)
        {
            if (_recentMatchesContainer == null)
                return;

            // Rows are reused in child order from the top on each repaint.
            m_RecentRowIndex = 0;

            // Hide every existing row; the ones in use are re-activated below.
            foreach (Transform child in _recentMatchesContainer)
                child.gameObject.SetActive(false);

            // Limit to 5 most recent matches
            var matches = career.RecentMatches ?? new System.Collections.Generic.List<PlayerCareerStatsStore.MatchRecord>();
            // Takes the first five entries of RecentMatches in list order.
            int count = Mathf.Min(5, matches.Count);

            // An empty history still fills one pooled row with dashes and "NO MATCHES YET".
            if (count == 0)
            {
                // Even with no matches, show a placeholder row (pooled).
                CreateRecentRow("—", "NO MATCHES YET", "—", "—", "—", "—", "—", false, false);
                return;
            }

            // If the container has fewer children than matches, CreateRecentRow drops the extras.
            for (int i = 0; i < count; i++)
            {
                var match = matches[i];

                // Result 1 is a win, 0 a loss, any other value a draw in muted colour.
                bool isWin = match.Result == 1;
                bool isLoss = match.Result == 0;
                string modeText = $"{match.Mode}v{match.Mode}";
                string resultText = isWin ? "WIN" : isLoss ? "LOSS" : "DRAW";
                string scoreText = $"{match.TeamScore} - {match.OpponentScore}";
                string timeAgo = FormatTimeAgo(match.UnixUtc);

                CreateRecentRow(
                    modeText,
                    resultText,
                    scoreText,
                    match.Kills.ToString(),
                    match.Deaths.ToString(),
                    match.Goals.ToString(),
                    match.Mvp ? "MVP" : "",
                    isWin,
                    isLoss
                );
            }
        }

        /// <summary>
        /// Fills the next pooled row's texts in hierarchy order: mode, result, score, kills,
        /// deaths, goals, MVP.
        /// </summary>
        private void CreateRecentRow(
            string mode,
            string result,
            string score,
            string kills,
            string deaths,
            string goals,
            string mvp,
            bool win,
            bool loss)
        {
            // Pool the row: reuse the rows already under the container
            // instead of spawning new ones every repaint.
            if (m_RecentRowIndex >= _recentMatchesContainer.childCount)
                return;
            // Advancing the index here lets each call take the next child.
            GameObject row = _recentMatchesContainer.GetChild(m_RecentRowIndex++).gameObject;

            // Inactive texts are included so hidden rows still return all their labels.
            var texts = row.GetComponentsInChildren<TMP_Text>(true);
            // Rows with fewer than seven labels are shown without their texts being changed.
            if (texts.Length >= 7)
            {
                texts[0].text = mode;
                texts[1].text = result;
                texts[1].color = win ? WinColor : loss ? LossColor : MutedColor;
                texts[2].text = score;
                texts[3].text = kills;
                texts[4].text = deaths;
                texts[5].text = goals;
                texts[6].text = mvp;
            }

            row.SetActive(true);
        }

        /// <summary>
        /// Fire-and-forget load; id 0 means the signed-in user's own avatar.
        /// </summary>
        private async void LoadAvatarAsync(ulong steamId)
        {
            // Without a Steam client or an avatar image there is nothing to load, and the request
            // id is not bumped.
            if (_avatar == null || !SteamClient.IsValid)
                return;

            // Monotonic request id: a slow load of the PREVIOUS profile must
            // not overwrite the current one.
            int request = ++m_AvatarRequest;
            try
            {
                // Any exception from the load or texture conversion falls through to the warning
                // below, leaving the current avatar as it is.
                Steamworks.Data.Image? image = await SteamFriends.GetLargeAvatarAsync(
                    steamId != 0 ? (SteamId)steamId : SteamClient.SteamId);
                // Dropped when the panel was destroyed or a newer load started during the await.
                if (this == null || _avatar == null || request != m_AvatarRequest)
                    return;
                if (image.HasValue)
                {
                    Texture2D texture = image.Value.GetTextureFromImage();
                    // The old texture is destroyed before being replaced so a repeatedly opened
                    // panel does not keep every avatar texture alive.
                    if (m_AvatarTexture != null)
                        Destroy(m_AvatarTexture);
                    m_AvatarTexture = texture;
                    _avatar.texture = texture;
                    _avatar.enabled = texture != null;
                }
                else
                    _avatar.enabled = false;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Party] Stats avatar load failed: {e.Message}");
            }
        }

        /// <summary>
        /// Maps a level to a rank name and division text.
        /// </summary>
        private static void GetRankTitles(int level, out string rank, out string division)
        {
            string[] names = { "BRONZE", "SILVER", "GOLD", "PLATINUM", "DIAMOND", "CHAMPION", "GRAND CHAMP" };
            string[] divisions = { "III", "II", "I" };
            // Every four levels moves up one rank name, clamped to the last; example: level 9
            // gives index 2, GOLD.
            int rankIndex = Mathf.Clamp(level / 4, 0, names.Length - 1);
            // Division comes from level % 3: level 9 gives 0, so index 2, "I".
            int indexWithinRank = 2 - (level % 3);

            rank = "RANK " + names[rankIndex];
            division = "DIVISION " + divisions[Mathf.Clamp(indexWithinRank, 0, divisions.Length - 1)];
        }

        /// <summary>
        /// Whole hours and leftover minutes, with seconds dropped; example: 3725 s gives "1h 2m".
        /// </summary>
        private static string FormatPlaytime(int seconds)
        {
            if (seconds <= 0)
                return "0h 0m";
            int hours = seconds / 3600;
            int minutes = (seconds % 3600) / 60;
            return $"{hours}h {minutes}m";
        }

        /// <summary>
        /// A non-positive timestamp shows a dash.
        /// </summary>
        private static string FormatTimeAgo(long unixUtc)
        {
            if (unixUtc <= 0)
                return "—";
            // Elapsed seconds are measured against the current UTC clock.
            long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long elapsed = nowUnix - unixUtc;

            // Under an hour shows at least "1m ago"; a timestamp in the future also lands here as
            // "1m ago".
            if (elapsed < 3600)
            {
                int minutes = Mathf.Max(1, (int)(elapsed / 60));
                return $"{minutes}m ago";
            }

            if (elapsed < 86400)
            {
                // Example: 7300 s elapsed gives "2h ago".
                int hours = (int)(elapsed / 3600);
                return $"{hours}h ago";
            }

            // Example: 90000 s elapsed gives "1d ago".
            int days = (int)(elapsed / 86400);
            return $"{days}d ago";
        }

        /// <summary>
        /// Fills only fields still null by looking up fixed child paths; serialized assignments are
        /// never overwritten, and a missing path leaves the field null.
        /// </summary>
        private void ResolveMissingReferences()
        {
            // Layouts without a "Panel" child are searched from this transform.
            Transform panel = transform.Find("Panel");
            if (panel == null)
                panel = transform;

            if (_closeButton == null)
                _closeButton = panel.Find("CloseButton")?.GetComponent<Button>();

            Transform header = panel.Find("Header");
            if (header != null)
            {
                if (_avatar == null)
                    _avatar = header.Find("Avatar")?.GetComponent<RawImage>();

                if (_playerName == null)
                    _playerName = header.Find("NameBlock/PlayerName")?.GetComponent<TMP_Text>();
                if (_levelLabel == null)
                    _levelLabel = header.Find("NameBlock/LevelLabel")?.GetComponent<TMP_Text>();
                if (_xpFill == null)
                    _xpFill = header.Find("NameBlock/XPBar/Fill")?.GetComponent<Image>();
                if (_xpText == null)
                    _xpText = header.Find("NameBlock/XPBar/XPText")?.GetComponent<TMP_Text>();

                if (_rankTitle == null)
                    _rankTitle = header.Find("RankBlock/RankTitle")?.GetComponent<TMP_Text>();
                if (_rankDivision == null)
                    _rankDivision = header.Find("RankBlock/RankDivision")?.GetComponent<TMP_Text>();
            }

            Transform overview = panel.Find("CareerOverview");
            if (overview != null)
            {
                if (_matchesValue == null)
                    _matchesValue = overview.Find("Matches/Value")?.GetComponent<TMP_Text>();
                if (_winsValue == null)
                    _winsValue = overview.Find("Wins/Value")?.GetComponent<TMP_Text>();
                if (_goalsValue == null)
                    _goalsValue = overview.Find("Goals/Value")?.GetComponent<TMP_Text>();
                if (_killsValue == null)
                    _killsValue = overview.Find("Kills/Value")?.GetComponent<TMP_Text>();
                if (_mvpsValue == null)
                    _mvpsValue = overview.Find("Mvps/Value")?.GetComponent<TMP_Text>();
            }

            Transform middleRow = panel.Find("MiddleRow");
            if (middleRow != null)
            {
                if (_playtimeValue == null)
                    _playtimeValue = middleRow.Find("Playtime/Value")?.GetComponent<TMP_Text>();
                if (_favoriteModeLabel == null)
                    _favoriteModeLabel = middleRow.Find("FavoriteMode/ModeLabel")?.GetComponent<TMP_Text>();
                if (_favoriteModeMeta == null)
                    _favoriteModeMeta = middleRow.Find("FavoriteMode/Meta")?.GetComponent<TMP_Text>();
                if (_streakValue == null)
                    _streakValue = middleRow.Find("Streak/Value")?.GetComponent<TMP_Text>();
            }

            // The rows inside this Content object are the pool that CreateRecentRow reuses.
            if (_recentMatchesContainer == null)
                _recentMatchesContainer = panel.Find("ContentRow/RecentMatches/Scroll/Viewport/Content");

            if (_recentMatchRowPrefab == null)
                _recentMatchRowPrefab = Resources.Load<GameObject>("Party/StatsMatchRow");
        }
    }
}
