/*
 * Drives the party section of the menu sidebar. It finds its friend list, party list and two
 * buttons, and builds a leave button at runtime when none is found. It hooks the buttons to the
 * invite overlay and the leave action, and shows the leave button only to a Steam-connected client
 * that is not the host. Awake and OnEnable both run the same resolve, create, wire and refresh
 * steps. OnEnable also starts a half-second repeating refresh that OnDisable cancels, and
 * RefreshAll lets other code reload both lists and the button state.
 */
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Color = UnityEngine.Color;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Party page in the main-menu sidebar: list friends and the current party, invite from Steam, and
    /// leave the party as a remote client.
    /// </summary>
    public class PartyFriendsSidebar : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// destroying an older sidebar does not wipe a newer one's registration.
        /// </summary>
        public static PartyFriendsSidebar Instance { get; private set; }

        /// <summary>
        /// Any of these may be left unassigned in the inspector; ResolveRefs fills the missing ones
        /// from children.
        /// </summary>
        [SerializeField] private FriendListManager _friends;
        [SerializeField] private PartyMemberListManager _partyMembers;
        [SerializeField] private Button _inviteFriendButton;
        [SerializeField] private Button _leavePartyButton;

        private void Awake()
        {
            Instance = this;
            // ResolveRefs must run before EnsureLeaveButton so an existing LeavePartyButton in the
            // hierarchy is picked up and no second one is built.
            ResolveRefs();
            EnsureLeaveButton();
            WireButtons();
            RefreshActionVisibility();
        }

        private void OnEnable()
        {
            // Repeating Awake's steps here is harmless: EnsureLeaveButton returns once a button
            // exists, and WireButtons removes before adding.
            ResolveRefs();
            EnsureLeaveButton();
            WireButtons();
            RefreshActionVisibility();
            // Polls every half second, starting after half a second, so the leave button follows
            // lobby and network changes while the sidebar is shown.
            InvokeRepeating(nameof(RefreshActionVisibility), 0.5f, 0.5f);
        }

        private void OnDisable()
        {
            // Stops the polling while disabled; OnEnable starts it again.
            CancelInvoke(nameof(RefreshActionVisibility));
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Fills only fields that are still null, searching inactive children too; the button paths
        /// are relative to this object.
        /// </summary>
        private void ResolveRefs()
        {
            if (_friends == null)
                _friends = GetComponentInChildren<FriendListManager>(true);
            if (_partyMembers == null)
                _partyMembers = GetComponentInChildren<PartyMemberListManager>(true);
            if (_inviteFriendButton == null)
            {
                Transform t = transform.Find("YourPartySection/InviteFriendButton");
                if (t != null)
                    _inviteFriendButton = t.GetComponent<Button>();
            }
            if (_leavePartyButton == null)
            {
                Transform t = transform.Find("YourPartySection/LeavePartyButton");
                if (t != null)
                    _leavePartyButton = t.GetComponent<Button>();
            }
        }

        /// <summary>
        /// The section prefab doesn't include a leave-party button. Create a clean one in code so we don't require
        /// editing the Unity scene/prefab GUIDs by hand.
        /// </summary>
        private void EnsureLeaveButton()
        {
            // Returns when a button was assigned, found by ResolveRefs, or already built by an
            // earlier call.
            if (_leavePartyButton != null)
                return;

            Transform section = transform.Find("YourPartySection");
            if (section == null)
                return;

            GameObject go = new GameObject("LeavePartyButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = 5;
            // Passing false keeps the new button's local layout values instead of preserving world
            // position.
            go.transform.SetParent(section, false);

            RectTransform rt = go.GetComponent<RectTransform>();
            // Anchored to the section's top edge with the pivot at the top, so the button spans
            // the section's full width (sizeDelta x of 0) and is 40 units tall.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -282f);
            rt.sizeDelta = new Vector2(0f, 40f);

            Image img = go.GetComponent<Image>();
            img.color = new Color(0.35f, 0.1f, 0.12f, 0.92f);

            _leavePartyButton = go.GetComponent<Button>();

            GameObject labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.layer = go.layer;
            labelGo.transform.SetParent(go.transform, false);
            RectTransform labelRt = labelGo.GetComponent<RectTransform>();
            // Zero anchors-to-one with zero offsets stretch the label over the whole button.
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = Vector2.zero;
            labelRt.offsetMax = Vector2.zero;
            TextMeshProUGUI tmp = labelGo.AddComponent<TextMeshProUGUI>();
            tmp.text = "LEAVE PARTY";
            tmp.fontSize = 13f;
            tmp.fontStyle = FontStyles.Bold;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = Color.white;
            // The label ignores raycasts so clicks fall through to the button's Image.
            tmp.raycastTarget = false;

            // The button starts hidden; RefreshActionVisibility decides when it appears.
            go.SetActive(false);
        }

        private void WireButtons()
        {
            if (_inviteFriendButton != null)
            {
                // Removing before adding keeps exactly one listener per button even though this
                // runs from both Awake and OnEnable.
                _inviteFriendButton.onClick.RemoveListener(OpenInviteOverlay);
                _inviteFriendButton.onClick.AddListener(OpenInviteOverlay);
            }

            if (_leavePartyButton != null)
            {
                _leavePartyButton.onClick.RemoveListener(OnLeavePartyClicked);
                _leavePartyButton.onClick.AddListener(OnLeavePartyClicked);
            }
        }

        private void OnLeavePartyClicked()
        {
            PartyPartyActions.LeaveParty();
        }

        /// <summary>
        /// Show "Leave party" only to remote clients (their connection exists but they're not the host). Host
        /// gets no leave button because the lobby IS them.
        /// </summary>
        private void RefreshActionVisibility()
        {
            // A host has the FishNet server started, so remoteClient is false for it even when its
            // client is also running.
            bool steamConnected = SteamClient.IsValid && SteamLobby.CurrentLobby.Id.IsValid;
            bool iAmHost = PartyPartyActions.IsLocalSteamLobbyHost();
            bool remoteClient = FishNet.InstanceFinder.IsClientStarted && !FishNet.InstanceFinder.IsServerStarted;

            if (_leavePartyButton != null)
            {
                // All three must hold. For example, a running FishNet client whose Steam lobby id
                // is not valid still hides the button.
                bool showLeave = steamConnected && !iAmHost && remoteClient;
                _leavePartyButton.gameObject.SetActive(showLeave);
            }
        }

        public void OpenInviteOverlay()
        {
            // Each failed check shows a dismissable popup and returns before the Steam overlay is
            // opened.
            if (!SteamClient.IsValid)
            {
                PopupManager.Popup_Show(new PopupContent("STEAM", "Steam is not available. Invite friends from the friends list below.",
                    dismissPopupButtonEnabled: true, null, null));
                return;
            }

            Lobby lobby = SteamLobby.CurrentLobby;
            if (!lobby.Id.IsValid)
            {
                PopupManager.Popup_Show(new PopupContent("NO PARTY", "Wait for your party lobby to finish creating.",
                    dismissPopupButtonEnabled: true, null, null));
                return;
            }

            SteamFriends.OpenGameInviteOverlay(lobby.Id);
        }

        public void RefreshAll()
        {
            // Either list manager may be missing, so each call is skipped when its reference is
            // null.
            _friends?.ReloadFriendsListAsync();
            _partyMembers?.Refresh();
            RefreshActionVisibility();
        }
    }
}
