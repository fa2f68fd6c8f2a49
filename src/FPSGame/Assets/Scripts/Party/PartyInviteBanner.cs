/*
 * Shows a popup for an incoming party invite, with accept and decline buttons. Invites arrive
 * through the static QueueOrShow, which shows them on the live banner or, when no banner is found,
 * stores one invite in static fields that Awake, Start or OnEnable later flush onto the banner.
 * Show records the pending lobby and makes the canvas group visible and clickable, while Hide
 * clears that lobby and makes it invisible and click-through. Accept copies the pending lobby
 * before hiding, then passes it to the lobby singleton.
 */
using Steamworks.Data;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Friend-invite popup. Singleton resolved at Steam invite time.
    /// Queues invites when the scene banner is not loaded, then shows in Awake/Start/OnEnable.
    /// </summary>
    public class PartyInviteBanner : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and OnEnable, and cleared by OnDestroy only while it still points at this
        /// banner.
        /// </summary>
        public static PartyInviteBanner Instance { get; private set; }

        [SerializeField] private GameObject _root;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private TMP_Text _message;
        [SerializeField] private Button _acceptButton;
        [SerializeField] private Button _declineButton;

        /// <summary>
        /// Lobby of the invite currently shown; m_HasPending says whether it is set, since Hide
        /// resets it to default.
        /// </summary>
        private Lobby m_PendingLobby;
        private bool m_HasPending;

        /// <summary>
        /// A one-slot queue held in static fields: a second invite queued before any banner appears
        /// overwrites the first.
        /// </summary>
        private static string s_QueuedFromName;
        private static Lobby s_QueuedLobby;
        private static bool s_HasQueued;

        /// <summary>
        /// Live banner in the scene (including inactive ones), or null if none exists yet.
        /// </summary>
        public static PartyInviteBanner Resolve()
        {
            if (Instance != null)
                return Instance;

            // Inactive objects are included, so a banner on a disabled GameObject is still found,
            // and Show re-activates it.
            Instance = FindFirstObjectByType<PartyInviteBanner>(FindObjectsInactive.Include);
            return Instance;
        }

        public static void QueueOrShow(string fromName, Lobby lobby)
        {
            // An invite whose lobby id is invalid is dropped here and never queued.
            if (!lobby.Id.IsValid)
                return;

            PartyInviteBanner banner = Resolve();
            if (banner != null)
            {
                banner.Show(fromName, lobby);
                return;
            }

            s_QueuedFromName = fromName;
            s_QueuedLobby = lobby;
            s_HasQueued = true;
            Debug.LogWarning($"[Party] Invite from {fromName} queued — InviteBanner not in scene yet.");
        }

        private void Awake()
        {
            Instance = this;
            EnsureCanvasGroup();
            WireButtons();
            // The banner starts hidden, and the FlushQueue call after it can show a queued invite
            // at once.
            Hide();
            FlushQueue();
        }

        private void Start()
        {
            FlushQueue();
        }

        private void OnEnable()
        {
            Instance = this;
            // OnEnable may run before Start, so this call and the one in Start can both fire.
            FlushQueue();
        }

        private void FlushQueue()
        {
            if (!s_HasQueued)
                return;

            // The flag is cleared before Show, so a repeated flush does nothing; the queued invite
            // is used up even if Show then ignores it.
            s_HasQueued = false;
            Show(s_QueuedFromName, s_QueuedLobby);
            s_QueuedFromName = null;
            s_QueuedLobby = default;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        private void EnsureCanvasGroup()
        {
            if (_canvasGroup == null)
                _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        private void WireButtons()
        {
            if (_acceptButton != null)
            {
                // Old listeners are removed first because Show calls WireButtons again for every
                // invite, and without this one click would run Accept several times.
                _acceptButton.onClick.RemoveAllListeners();
                _acceptButton.onClick.AddListener(Accept);
            }

            if (_declineButton != null)
            {
                _declineButton.onClick.RemoveAllListeners();
                _declineButton.onClick.AddListener(Decline);
            }
        }

        public void Show(string fromName, Lobby lobby)
        {
            if (!lobby.Id.IsValid)
                return;

            // An invite to the lobby that is already current is ignored, and the two ids are
            // compared as ulong values.
            if (SteamLobby.CurrentLobby.Id.IsValid && (ulong)SteamLobby.CurrentLobby.Id == (ulong)lobby.Id)
                return;

            if (!gameObject.activeSelf)
                gameObject.SetActive(true);

            EnsureCanvasGroup();
            WireButtons();

            m_PendingLobby = lobby;
            m_HasPending = true;

            if (_message != null)
                _message.text = $"{fromName} invited you to their party";

            // _root is switched on here only when it is a separate object, since this GameObject
            // was activated above.
            if (_root != null && _root != gameObject && !_root.activeSelf)
                _root.SetActive(true);

            _canvasGroup.alpha = 1f;
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
            // As the last sibling, the banner draws over the other children of its parent.
            transform.SetAsLastSibling();

            Debug.Log($"[Party] Invite banner shown from {fromName} lobby={lobby.Id}");
        }

        public void Hide()
        {
            m_HasPending = false;
            m_PendingLobby = default;

            EnsureCanvasGroup();
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }

        public void Accept()
        {
            if (!m_HasPending || !m_PendingLobby.Id.IsValid)
            {
                Hide();
                return;
            }

            // The lobby is copied first because Hide resets m_PendingLobby to default.
            Lobby lobby = m_PendingLobby;
            Hide();

            // Without a singleton, the invite is just dismissed.
            if (SteamLobby.Singleton != null)
                SteamLobby.Singleton.AcceptLobbyInvite(lobby);
        }

        public void Decline()
        {
            Debug.Log("[Party] Invite declined — staying in current party.");
            Hide();
        }
    }
}
