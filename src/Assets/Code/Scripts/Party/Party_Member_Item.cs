/*
 * Builds and refreshes the party member list UI from the spawned NetworkPlayer objects, one row
 * per member with name, Steam avatar, Host or Ready badge and an optional kick button.
 * PartyMemberListManager is reached through a static instance, listens to NetworkPlayer events and
 * coalesces them into one delayed Refresh. Refresh either instantiates rows into a container or
 * fills a fixed array of avatar slots, then calls each row's Setup. Rows can build their own
 * layout and kick button in code when not authored. A generation counter lets a newer Refresh or a
 * disable abandon an older one that is still awaiting an avatar download.
 */
using System.Collections.Generic;
using FishNet.Object;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Unity.FPS.Gameplay;

namespace Unity.FPS.Party
{
    public class PartyMemberListItem : MonoBehaviour
    {
        private static readonly Color HostBadgeColor = new Color(0.55f, 0.12f, 0.14f, 0.95f);
        private static readonly Color ReadyBadgeColor = new Color(0.08f, 0.28f, 0.14f, 0.95f);
        private static readonly Color ReadyTextColor = new Color(0.35f, 0.95f, 0.45f, 1f);
        private static readonly Color KickBg = new Color(0.45f, 0.12f, 0.14f, 0.95f);

        /// <summary>
        /// When true, the row keeps its scene-authored layout and code never repositions the row,
        /// name text or badge.
        /// </summary>
        [SerializeField]
        private bool _authoredLayout;

        [SerializeField]
        private RawImage _avatar;

        [SerializeField]
        private TMP_Text _nameText;

        [SerializeField]
        private GameObject _badgeRoot;

        [SerializeField]
        private Image _badgeBackground;

        [SerializeField]
        private TMP_Text _badgeText;

        [SerializeField]
        private Button _kickButton;

        public enum BadgeType
        {
            None,
            Host,
            Ready
        }

        private NetworkPlayer m_Player;
        /// <summary>
        /// Texture this row must destroy; set only when Setup is told it owns the avatar.
        /// </summary>
        private Texture m_OwnedAvatar;

        private void OnDestroy()
        {
            if (m_OwnedAvatar != null)
                Destroy(m_OwnedAvatar);
        }

        /// <summary>
        /// Each step here is idempotent, so Setup can safely repeat the last three.
        /// </summary>
        private void Awake()
        {
            ResolveRefs();
            EnsureRowLayout();
            EnsureKickButton();
            WireKick();
        }

        /// <summary>
        /// Serialized references win; otherwise children named Avatar, Name, Badge (with
        /// Badge/Text) and KickButton are looked up, and any missing one stays null.
        /// </summary>
        private void ResolveRefs()
        {
            if (_avatar == null)
                _avatar = transform.Find("Avatar")?.GetComponent<RawImage>();

            if (_nameText == null)
                _nameText = transform.Find("Name")?.GetComponent<TMP_Text>();

            if (_badgeRoot == null)
                _badgeRoot = transform.Find("Badge")?.gameObject;

            if (_badgeRoot != null)
            {
                if (_badgeBackground == null)
                    _badgeBackground = _badgeRoot.GetComponent<Image>();

                if (_badgeText == null)
                    _badgeText = _badgeRoot.transform.Find("Text")?.GetComponent<TMP_Text>();
            }

            if (_kickButton == null)
                _kickButton = transform.Find("KickButton")?.GetComponent<Button>();
        }

        /// <summary>
        /// Stretches the row across the top of its parent at a fixed 56 height and insets the name
        /// text by 58 on the left and 120 on the right.
        /// </summary>
        private void EnsureRowLayout()
        {
            if (_authoredLayout)
                return;

            var rowRect = transform as RectTransform;
            if (rowRect == null)
                return;

            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(1f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            rowRect.sizeDelta = new Vector2(0f, 56f);

            var layoutElement = GetComponent<LayoutElement>();
            if (layoutElement == null)
                layoutElement = gameObject.AddComponent<LayoutElement>();
            layoutElement.minHeight = 56f;
            layoutElement.preferredHeight = 56f;
            layoutElement.flexibleWidth = 1f;

            if (_nameText != null)
            {
                var nameRect = _nameText.rectTransform;
                nameRect.anchorMin = Vector2.zero;
                nameRect.anchorMax = Vector2.one;
                nameRect.offsetMin = new Vector2(58f, 4f);
                nameRect.offsetMax = new Vector2(-120f, -4f);
            }
        }

        /// <summary>
        /// Builds a kick button in code when none was assigned or found: 56 by 24, anchored to the
        /// right middle and inset 8, so it spans from 64 to 8 units in from the right edge.
        /// </summary>
        private void EnsureKickButton()
        {
            if (_kickButton != null)
                return;

            var go = new GameObject("KickButton", typeof(RectTransform), typeof(Image), typeof(Button));
            // Layer 5 is Unity's built-in UI layer.
            go.layer = 5;
            go.transform.SetParent(transform, false);

            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-8f, 0f);
            rect.sizeDelta = new Vector2(56f, 24f);

            var img = go.GetComponent<Image>();
            img.color = KickBg;

            _kickButton = go.GetComponent<Button>();

            var label = new GameObject("Label", typeof(RectTransform));
            label.layer = 5;
            label.transform.SetParent(go.transform, false);
            var labelRect = label.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            var text = label.AddComponent<TextMeshProUGUI>();
            text.text = "KICK";
            text.fontSize = 11f;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;

            // Starts hidden; Setup decides visibility per member.
            go.SetActive(false);
        }

        private void WireKick()
        {
            if (_kickButton == null)
                return;

            // Removing before adding keeps exactly one listener even though both Awake and every
            // Setup call this.
            _kickButton.onClick.RemoveListener(OnKickClicked);
            _kickButton.onClick.AddListener(OnKickClicked);
        }

        private void OnKickClicked()
        {
            if (m_Player == null)
                return;

            PartyPartyActions.KickMember(m_Player);
        }

        /// <summary>
        /// Replaces a previously owned texture only when a different one arrives, so passing the
        /// same texture again does not destroy the one being shown.
        /// </summary>
        public void Setup(NetworkPlayer player, string displayName, Texture avatarTexture, BadgeType badge, bool showKick, bool ownsAvatar = false)
        {
            if (m_OwnedAvatar != null && m_OwnedAvatar != avatarTexture)
                Destroy(m_OwnedAvatar);
            m_OwnedAvatar = ownsAvatar ? avatarTexture : null;

            m_Player = player;
            EnsureRowLayout();
            EnsureKickButton();
            WireKick();

            if (_nameText != null)
            {
                // A null or blank name shows as "Player".
                var n = string.IsNullOrWhiteSpace(displayName) ? "Player" : displayName;
                if (_nameText.text != n)
                    _nameText.text = n;
            }

            if (_avatar != null)
            {
                _avatar.texture = avatarTexture;
                // The avatar image is hidden rather than drawn empty when no texture is given.
                _avatar.enabled = avatarTexture != null;
            }

            if (_kickButton != null)
            {
                _kickButton.gameObject.SetActive(showKick);
                // When the kick button is shown on a code-built layout, the badge is moved 72
                // units left of its anchor; if it is right-anchored this leaves an 8-unit gap
                // beside the button.
                if (!_authoredLayout && _badgeRoot != null && showKick)
                {
                    var badgeRect = _badgeRoot.transform as RectTransform;
                    if (badgeRect != null)
                        badgeRect.anchoredPosition = new Vector2(-72f, 0f);
                }
            }

            if (_badgeRoot == null)
                return;

            if (badge == BadgeType.None)
            {
                _badgeRoot.SetActive(false);
                return;
            }

            _badgeRoot.SetActive(true);
            if (_badgeText != null)
            {
                // Only Host and Ready reach here; any non-Host badge is styled as Ready.
                _badgeText.text = badge == BadgeType.Host ? "HOST" : "READY";
                _badgeText.color = badge == BadgeType.Host ? Color.white : ReadyTextColor;
            }

            if (_badgeBackground != null)
                _badgeBackground.color = badge == BadgeType.Host ? HostBadgeColor : ReadyBadgeColor;
        }
    }

    public class PartyMemberListManager : MonoBehaviour
    {
        /// <summary>
        /// Last instance to wake becomes the target of RequestRefresh.
        /// </summary>
        private static PartyMemberListManager s_Instance;

        [SerializeField]
        private Transform _memberContainer;

        [SerializeField]
        private PartyMemberListItem _memberItemPrefab;

        [SerializeField]
        private TMP_Text _partyCountLabel;

        [SerializeField]
        private PartyMemberListItem[] _avatarSlots;

        [SerializeField]
        private bool _useAvatarSlots;

        private readonly List<PartyMemberListItem> m_Items = new List<PartyMemberListItem>();
        /// <summary>
        /// True while a delayed Refresh is pending, so bursts of events produce one Refresh.
        /// </summary>
        private bool m_RefreshQueued;
        /// <summary>
        /// Bumped by each Refresh and by OnDisable; an awaiting Refresh compares its own value to
        /// detect it is stale.
        /// </summary>
        private int m_Generation;

        public void UseAvatarSlots(bool value)
        {
            if (_useAvatarSlots == value)
                return;

            _useAvatarSlots = value;
            // Outside play mode or while inactive the flag is just stored for the next Refresh.
            if (Application.isPlaying && isActiveAndEnabled)
                Refresh();
        }

        public static void RequestRefresh()
        {
            if (s_Instance != null)
                s_Instance.QueueRefresh();
        }

        private void Awake()
        {
            s_Instance = this;
            ResolveRefs();
        }

        private void OnDestroy()
        {
            if (s_Instance == this)
                s_Instance = null;
        }

        private void OnEnable()
        {
            NetworkPlayer.OnNetworkPlayerStarted += OnPlayersChanged;
            NetworkPlayer.OnNetworkPlayerStopped += OnPlayersChanged;
            NetworkPlayer.OnLocalPartyClientChanged += OnPlayersChanged;
            NetworkPlayer.OnPartyIdentityChanged += OnPlayersChanged;
            QueueRefresh();
        }

        private void OnDisable()
        {
            // Invalidates any Refresh suspended on an avatar await and cancels a pending delayed
            // one.
            m_Generation++;
            CancelInvoke(nameof(Refresh));
            m_RefreshQueued = false;
            NetworkPlayer.OnNetworkPlayerStarted -= OnPlayersChanged;
            NetworkPlayer.OnNetworkPlayerStopped -= OnPlayersChanged;
            NetworkPlayer.OnLocalPartyClientChanged -= OnPlayersChanged;
            NetworkPlayer.OnPartyIdentityChanged -= OnPlayersChanged;
        }

        private void OnPlayersChanged(NetworkPlayer _)
        {
            QueueRefresh();
        }

        /// <summary>
        /// Several events within 0.05 seconds share one Refresh; the flag is cleared when Refresh
        /// starts, so later events queue again.
        /// </summary>
        private void QueueRefresh()
        {
            if (m_RefreshQueued)
                return;

            m_RefreshQueued = true;
            Invoke(nameof(Refresh), 0.05f);
        }

        private void ResolveRefs()
        {
            if (_memberContainer == null)
                _memberContainer = transform.Find("PartyMembers") ?? transform.Find("Members");

            if (_partyCountLabel == null)
                _partyCountLabel = transform.Find("Header/Count")?.GetComponent<TMP_Text>();

            if (_memberItemPrefab == null)
                _memberItemPrefab = Resources.Load<PartyMemberListItem>("Party/Party_Member_Item");
        }

        /// <summary>
        /// Async void: the first await returns control to Unity, and the loop resumes per avatar.
        /// Example: Refresh A takes generation 1 and awaits; Refresh B sets generation 2; when A
        /// resumes, 1 != 2 and A returns, leaving B's rows.
        /// </summary>
        public async void Refresh()
        {
            m_RefreshQueued = false;
            int gen = ++m_Generation;
            ResolveRefs();

            if (_memberContainer == null || _memberItemPrefab == null)
                return;

            // Previously instantiated rows are destroyed and every slot is hidden before
            // repopulating, so members who left disappear.
            ClearItems();
            if (_avatarSlots != null)
            {
                foreach (var slot in _avatarSlots)
                {
                    if (slot != null)
                        slot.gameObject.SetActive(false);
                }
            }

            int avatarSlotIndex = 0;
            var members = CollectPartyMembers();
            // The count label shows members over the matchmaking target while searching, otherwise
            // over the maximum party size, e.g. "3 / 4" for three members and a target of four.
            int targetPlayers = PartyMatchmaking.IsSearching ? PartyMatchmaking.TargetPlayers : PartyMatchmaking.MaxPartyPlayers;

            if (_partyCountLabel != null)
                _partyCountLabel.text = string.Format("{0} / {1}", members.Count, targetPlayers);

            ulong hostSteamId = 0;
            // Stays 0 without a valid Steam client and lobby, in which case no Host badge is
            // assigned.
            if (SteamClient.IsValid && SteamLobby.CurrentLobby.Id.IsValid)
                hostSteamId = SteamLobby.CurrentLobby.Owner.Id;

            for (int i = 0; i < members.Count; i++)
            {
                var player = members[i];
                if (player == null)
                    continue;
                // Slot mode skips the local player, though the count label above still includes
                // them.
                if (_useAvatarSlots && player.IsOwner)
                    continue;

                PartyMemberListItem row;
                if (_useAvatarSlots)
                {
                    // Members beyond the slot count are not shown; a null slot still consumes its
                    // index and skips that member.
                    if (_avatarSlots == null || avatarSlotIndex >= _avatarSlots.Length)
                        break;
                    row = _avatarSlots[avatarSlotIndex++];
                    if (row == null)
                        continue;
                }
                else
                {
                    row = Instantiate(_memberItemPrefab, _memberContainer);
                }
                row.gameObject.SetActive(true);
                // Only instantiated rows are tracked for destruction; slots are reused and merely
                // hidden.
                if (!_useAvatarSlots)
                    m_Items.Add(row);

                Texture avatar = null;
                if (SteamClient.IsValid && player.SteamIdValue != 0)
                {
                    var largeAvatar = await SteamFriends.GetLargeAvatarAsync(player.SteamIdValue);
                    // After the await the object, row or player may be destroyed (Unity's ==
                    // reports that as null) or a newer Refresh may have started; any of these ends
                    // this pass.
                    if (this == null || gen != m_Generation || row == null || player == null)
                        return;

                    if (largeAvatar.HasValue)
                        avatar = SteamExtension.GetTextureFromImage(largeAvatar.Value);
                }

                var badge = PartyMemberListItem.BadgeType.None;
                if (hostSteamId != 0 && player.SteamIdValue == hostSteamId)
                    badge = PartyMemberListItem.BadgeType.Host;
                else if (player.IsReady)
                    badge = PartyMemberListItem.BadgeType.Ready;

                // Kick appears only for the local lobby host, on non-host rows whose player has an
                // owning connection that is not the local client.
                var showKick = PartyPartyActions.IsLocalSteamLobbyHost()
                    && badge != PartyMemberListItem.BadgeType.Host
                    && player.Owner != null
                    && !player.Owner.IsLocalClient;

                row.Setup(player, ResolveDisplayName(player), avatar, badge, showKick, ownsAvatar: true);
                // The row now owns the texture and destroys it when replaced or destroyed.
                avatar = null;
            }
        }

        /// <summary>
        /// Name priority: Steam friend name for the player's Steam id, then the local Steam name
        /// for the owned player, then the network DisplayName, then "Player".
        /// </summary>
        private static string ResolveDisplayName(NetworkPlayer player)
        {
            if (player == null)
                return "Player";

            var steamId = player.SteamIdValue;
            if (steamId != 0 && SteamClient.IsValid)
            {
                var friend = new Friend(steamId);
                if (!string.IsNullOrWhiteSpace(friend.Name))
                    return friend.Name;
            }

            if (player.IsOwner && SteamClient.IsValid && !string.IsNullOrWhiteSpace(SteamClient.Name))
                return SteamClient.Name;

            var net = player.DisplayName;
            if (!string.IsNullOrWhiteSpace(net))
                return net;

            return "Player";
        }

        /// <summary>
        /// Keeps spawned, non-bot players in party lobby mode, ordered by ordinal DisplayName so
        /// row order is stable across refreshes.
        /// </summary>
        private static List<NetworkPlayer> CollectPartyMembers()
        {
            var list = new List<NetworkPlayer>();
            var all = FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None);
            foreach (var p in all)
            {
                if (p == null)
                    continue;
                if (!p.IsSpawned)
                    continue;
                if (!p.IsPartyLobbyMode)
                    continue;
                if (p.IsBot)
                    continue;
                list.Add(p);
            }

            list.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, System.StringComparison.Ordinal));

            return list;
        }

        /// <summary>
        /// Besides tracked rows, every child of the member container is destroyed, so rows placed
        /// there by other means are removed as well.
        /// </summary>
        private void ClearItems()
        {
            for (int i = 0; i < m_Items.Count; i++)
            {
                if (m_Items[i] != null)
                    Destroy(m_Items[i].gameObject);
            }

            m_Items.Clear();
            if (_memberContainer == null)
                return;
            for (int i = _memberContainer.childCount - 1; i >= 0; i--)
                Destroy(_memberContainer.GetChild(i).gameObject);
        }
    }
}
