/*
 * Shows a report form for one player, where the user picks a reason by button index, can add
 * details and submits through the PlayerReportClient coroutine. Open resets the form, unlocks the
 * cursor and sets MatchUiState.ReportOpen; Close and Escape hide it again. A static set keyed by
 * match identity and Steam id records successful reports, which AlreadyReported answers from.
 */
using TMPro;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.FPS.Gameplay;

namespace Unity.FPS.Party
{
    // Report dialog: pick one reason, optional freeform details, send to the
    // backend. Once per player per match.
    public class PlayerReportDialog : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recent Awake and cleared only by that same instance's OnDestroy.
        /// </summary>
        public static PlayerReportDialog Instance { get; private set; }

        public GameObject Root;
        public TMP_Text Target;
        [Tooltip("One button per reason, in PlayerReportClient.Reasons order")]
        public Button[] ReasonButtons;
        public TMP_InputField Details;
        public Button Submit;
        public Button Cancel;
        public TMP_Text Status;
        public Color ReasonIdle = new Color(0.08f, 0.12f, 0.18f, 1f);
        public Color ReasonSelected = new Color(0.08f, 0.45f, 0.7f, 1f);

        ulong m_SteamId;
        string m_Name;
        /// <summary>
        /// -1 means no reason is picked, which keeps Submit disabled.
        /// </summary>
        int m_Reason = -1;
        /// <summary>
        /// Blocks a second submit while a request is in flight.
        /// </summary>
        bool m_Sending;
        // Reported already this match — per person per match
        static readonly System.Collections.Generic.HashSet<string> s_Reported = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// The set is static, so it outlives dialog instances; because keys include the match
        /// identity, the same player can be reported again in another match.
        /// </summary>
        public static bool AlreadyReported(ulong steamId) => s_Reported.Contains(Key(steamId));
        /// <summary>
        /// Without a social session the default state is formatted into the key.
        /// </summary>
        static string Key(ulong steamId) => MatchIdentity.Format(MatchSocialSession.Instance?.State ?? default) + ":" + steamId;

        void Awake()
        {
            Instance = this;
            for (int i = 0; i < ReasonButtons.Length; i++)
            {
                // Copying to a local gives each listener its own index rather than the shared loop
                // variable.
                int index = i;
                if (ReasonButtons[i] != null)
                    ReasonButtons[i].onClick.AddListener(() => SelectReason(index));
            }

            Submit?.onClick.AddListener(Send);
            Cancel?.onClick.AddListener(Close);
            if (Root != null)
                Root.SetActive(false);
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            // Clears the flag so it does not stay set after the dialog is gone.
            MatchUiState.ReportOpen = false;
        }

        public void Open(ulong steamId, string playerName)
        {
            if (steamId == 0 || Root == null)
                return;
            // Cancels a pending auto-close left by an earlier successful send, so it can't hide
            // the newly opened form.
            CancelInvoke(nameof(Close));
            m_SteamId = steamId;
            m_Name = playerName;
            m_Sending = false;
            if (Target != null)
                Target.text = "Report " + (string.IsNullOrEmpty(playerName) ? "player" : playerName);
            if (Details != null)
                Details.text = string.Empty;
            SetStatus(string.Empty);
            SelectReason(-1);
            Root.SetActive(true);
            MatchUiState.ReportOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public void Close()
        {
            if (Root != null)
                Root.SetActive(false);
            MatchUiState.ReportOpen = false;
            // Relocks the cursor only during a running match when no other UI is blocking gameplay
            // input.
            if (PartySession.MatchStarted && !MatchUiState.GameplayInputBlocked)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        void Update()
        {
            if (Root != null && Root.activeSelf && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                // Marks this frame's Escape as used, for code that reads ChatEscapeFrame.
                MatchUiState.ChatEscapeFrame = Time.frameCount;
                Close();
            }
        }

        void SelectReason(int index)
        {
            // An index of -1 clears every highlight and disables Submit.
            m_Reason = index;
            for (int i = 0; i < ReasonButtons.Length; i++)
            {
                if (ReasonButtons[i] == null || ReasonButtons[i].targetGraphic == null)
                    continue;
                ReasonButtons[i].targetGraphic.color = i == index ? ReasonSelected : ReasonIdle;
            }
            if (Submit != null)
                Submit.interactable = index >= 0 && !m_Sending;
        }

        void Send()
        {
            // The reason index must be valid in PlayerReportClient.Reasons, whose Item1 is what
            // gets sent.
            if (m_Sending || m_Reason < 0 || m_Reason >= PlayerReportClient.Reasons.Length)
                return;
            m_Sending = true;
            if (Submit != null)
                Submit.interactable = false;
            SetStatus("Sending…");
            string matchIdentity = MatchIdentity.Format(MatchSocialSession.Instance?.State ?? default);
            // The id is captured so that the callback records the report for the player it was
            // sent for, even if Open retargets the dialog before the reply.
            ulong steamId = m_SteamId;
            StartCoroutine(PlayerReportClient.Submit(
                steamId,
                m_Name,
                PlayerReportClient.Reasons[m_Reason].Item1,
                Details != null ? Details.text : string.Empty,
                matchIdentity,
                (ok, message) =>
                {
                    m_Sending = false;
                    SetStatus(message);
                    // Success records the key and closes after 1.2 seconds so the message stays
                    // visible; failure re-enables Submit for a retry.
                    if (ok)
                    {
                        s_Reported.Add(Key(steamId));
                        Invoke(nameof(Close), 1.2f);
                    }
                    else if (Submit != null)
                        Submit.interactable = true;
                }));
        }

        void SetStatus(string text)
        {
            if (Status != null)
                Status.text = text;
        }
    }
}
