/*
 * Shows staff messages one at a time in a modal window. While nothing is on screen, Update polls
 * StaffChannel at most every half second of unscaled time. Show fills in the labels and opens the
 * modal. The OK button runs Next, which acknowledges the current message, then shows the next
 * queued one or closes the window. m_Current being non-null is what stops polling while a message
 * is displayed.
 */
using Michsky.UI.Shift;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    public sealed class StaffMessageWindow : MonoBehaviour
    {
        public ModalWindowManager Window;
        public TMPro.TMP_Text Title, Body, Meta;
        public Button Ok;
        private StaffChannel.Message m_Current;
        /// <summary>
        /// Unscaled time before which Update skips polling, so it still counts while the game's
        /// time scale is zero.
        /// </summary>
        private float m_NextCheck;

        private void Awake()
        {
            if (Ok != null) Ok.onClick.AddListener(Next);
        }

        private void Update()
        {
            if (m_Current != null || Time.unscaledTime < m_NextCheck) return;
            m_NextCheck = Time.unscaledTime + 0.5f;
            if (StaffChannel.TryTakeMessage(out StaffChannel.Message message)) Show(message);
        }

        private void Show(StaffChannel.Message message)
        {
            m_Current = message;
            if (Title != null)
                Title.text = "MESSAGE FROM " + (string.IsNullOrWhiteSpace(message.from) ? "ZALDAVO STAFF" : message.from.ToUpperInvariant());
            if (Body != null) Body.text = message.text;
            if (Meta != null)
                Meta.text = message.at > 0 ? System.DateTimeOffset.FromUnixTimeMilliseconds((long)message.at).LocalDateTime.ToString("d MMM, HH:mm") : "";
            if (Window != null) Window.ModalWindowIn();
        }

        private void Next()
        {
            // Messages without an id are dropped from view without being acknowledged.
            if (m_Current != null && !string.IsNullOrEmpty(m_Current.id))
                StaffChannel.Instance?.Acknowledge(m_Current.id);
            m_Current = null;
            if (StaffChannel.TryTakeMessage(out StaffChannel.Message message)) Show(message);
            else if (Window != null) Window.ModalWindowOut();
        }
    }
}
