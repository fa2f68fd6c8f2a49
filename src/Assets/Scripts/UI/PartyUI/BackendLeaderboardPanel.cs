/*
 * Shows one page of up to 20 server leaderboard entries and cycles through the statistic names in
 * PitchFireBackendService.Leaderboards. Each refresh bumps a shared version counter. The awaited
 * backend call and every row's Steam lookup compare their captured request number against that
 * counter, and they drop their results once the panel has been refreshed again or disabled. Avatar
 * textures created for rows are tracked in a list and destroyed on every refresh and on disable.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.FPS.Game;

namespace Unity.FPS.Party.Backend
{
    public sealed class BackendLeaderboardPanel : MonoBehaviour
    {
        /// <summary>
        /// Holds the UI references for one leaderboard line. Rows beyond the number of returned
        /// entries stay hidden.
        /// </summary>
        [System.Serializable] public sealed class Row { public GameObject Root; public TMP_Text Position, Name, Rank, Value; public RawImage Avatar; public Image Emblem; }
        public TMP_Text Heading, Status;
        public Button CloseButton, NextStatistic, PreviousStatistic, RefreshButton, NextPage, PreviousPage;
        public Row[] Rows;
        /// <summary>
        /// statistic indexes Leaderboards and page is zero-based. version identifies the latest
        /// refresh so that stale async work can detect it is outdated.
        /// </summary>
        private int statistic, page, version;
        /// <summary>
        /// Holds the avatar textures made in LoadSteam, kept here so they are destroyed rather than
        /// left behind when rows are reused.
        /// </summary>
        private readonly List<Texture2D> textures = new List<Texture2D>();
                private void Awake()
        {
            CloseButton.onClick.AddListener(() => gameObject.SetActive(false));
            NextStatistic.onClick.AddListener(() => SelectStatistic(1));
            PreviousStatistic.onClick.AddListener(() => SelectStatistic(-1));
            RefreshButton.onClick.AddListener(() => Refresh());
            NextPage.onClick.AddListener(() => { page = page + 1; Refresh(); });
            PreviousPage.onClick.AddListener(() => { page = Mathf.Max(0, page - 1); Refresh(); });
        }

        public void Open() { gameObject.SetActive(true); }
        private void OnEnable() { Refresh(); }
        /// <summary>
        /// Bumping version makes any pending refresh or avatar load discard its result when it
        /// resumes.
        /// </summary>
        private void OnDisable() { version++; ClearTextures(); }
                private void ClearTextures()
        {
            foreach (var texture in textures) if (texture != null) Destroy(texture);
            textures.Clear();
        }
        private void SelectStatistic(int direction)
        {
            // Adding the length before the modulo keeps the index non-negative when stepping back
            // from zero. With 5 statistics, (0 - 1 + 5) % 5 gives 4.
            statistic = (statistic + direction + PitchFireBackendService.Leaderboards.Length) % PitchFireBackendService.Leaderboards.Length;
            page = 0;
            Refresh();
        }
        public async void Refresh()
        {
            // The incremented value is captured so that checks made after each await can tell
            // whether a newer refresh has started.
            int request = ++version;
            ClearTextures();
            foreach (var row in Rows) row.Root.SetActive(false);
            var backend = PitchFireBackendService.Instance;
            Heading.text = "LEADERBOARDS / " + PitchFireBackendService.Leaderboards[statistic].Replace("_", " ");
            PreviousPage.interactable = page > 0;
            NextPage.interactable = false;
            if (backend == null || !backend.IsAuthenticated) { Status.text = backend?.StatusMessage ?? "Backend is not connected. Local play remains available."; return; }
            Status.text = "Loading…";
            try
            {
                // The offset is page * 20, so page 2 requests entries starting at 40.
                var entries = await backend.GetLeaderboardAsync(PitchFireBackendService.Leaderboards[statistic], page * 20);
                // this == null detects a destroyed Unity object. The version and enabled checks
                // drop responses that arrive after another refresh or after the panel is hidden.
                if (this == null || request != version || !isActiveAndEnabled) return;
                Status.text = entries.Count == 0 ? "No server-verified scores yet." : "Server leaderboard • Page " + (page + 1);
                // Only a full page of 20 enables Next, and a shorter page is treated as the last
                // one.
                NextPage.interactable = entries.Count == 20;
                for (int i = 0; i < entries.Count && i < Rows.Length; i++)
                {
                    var entry = entries[i]; var row = Rows[i];
                    row.Root.SetActive(true);
                    // Entry positions are zero-based, so 1 is added for display.
                    row.Position.text = (entry.Position + 1).ToString();
                    // Rich text is turned off so player names show literally instead of being
                    // parsed as tags.
                    row.Name.richText = false; row.Name.text = string.IsNullOrEmpty(entry.Name) ? "Steam player" : entry.Name;
                    row.Value.text = entry.Value.ToString("N0");
                    row.Avatar.texture = null;
                    row.Avatar.enabled = false;
                    var ranks = RankConfiguration.Instance;
                    // With both a rating and a ranked-game count, the text reads as a title, a
                    // separator and then the MMR. With a rating alone it shows only the MMR, and
                    // otherwise it shows a fallback.
                    row.Rank.text = entry.Rating.HasValue ? (entry.RankedGames.HasValue ? ranks?.Title(entry.Rating.Value, entry.RankedGames.Value) + " • " : "") + entry.Rating + " MMR" : "Rank unavailable";
                    row.Emblem.sprite = entry.Rating.HasValue && entry.RankedGames.HasValue ? ranks?.GetEmblem(entry.Rating.Value, entry.RankedGames.Value) : null;
                    row.Emblem.enabled = row.Emblem.sprite != null;
                    // This call is not awaited, so all rows fill at once and each Steam name and
                    // avatar arrives on its own. The request number lets a load ignore its result
                    // if the panel has moved on.
                    LoadSteam(row, entry.SteamId, request);
                }
            }
            catch { if (this != null && request == version) Status.text = "Leaderboard unavailable. Check your connection or retry shortly."; }
        }
        private async Task LoadSteam(Row row, string id, int request)
        {
            // The lookup is skipped when Steam is not running or the id does not parse as a
            // nonzero 64-bit number.
            if (!Steamworks.SteamClient.IsValid || !ulong.TryParse(id, out var steamId) || steamId == 0) return;
            try
            {
                var friend = new Steamworks.Friend((Steamworks.SteamId)steamId);
                await friend.RequestInfoAsync();
                // The request is checked again after each await, because either Steam call may
                // finish after a newer refresh.
                if (this == null || request != version || !isActiveAndEnabled) return;
                if (!string.IsNullOrEmpty(friend.Name)) row.Name.text = friend.Name;
                var image = await Steamworks.SteamFriends.GetMediumAvatarAsync((Steamworks.SteamId)steamId);
                if (this == null || request != version || !isActiveAndEnabled || !image.HasValue) return;
                var texture = image.Value.GetTextureFromImage();
                // The texture is registered in the list so that ClearTextures destroys it later.
                textures.Add(texture); row.Avatar.texture = texture; row.Avatar.enabled = true;
            }
            catch { }
        }
    }
}
