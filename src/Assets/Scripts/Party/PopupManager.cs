/*
 * Shows one modal popup at a time on an overlay canvas that it builds in code during Awake.
 * Callers use the static methods, which all go through the single Instance. Show stores the
 * content in m_Content and picks which buttons appear. The button handlers Choose and Dismiss
 * later read m_Content back to run its OnYes or OnNo. Awake runs Build right after claiming
 * Instance, so every static call finds the texts and buttons already made.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// The scene's modal popup: one at a time (a new one replaces the open one), with a title,
    /// a message and either an OK button or YES/NO buttons. It builds its own objects under
    /// "Popup": Title, Message, OkButton, YesButton and NoButton (each button with a Label).
    /// </summary>
    public class PopupManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first PopupManager to wake and cleared in OnDestroy. Every static method
        /// checks it first, and Popup_Show logs a warning instead of showing.
        /// </summary>
        public static PopupManager Instance { get; private set; }

        /// <summary>True while a popup is shown.</summary>
        public static bool IsOpen => Instance != null && Instance.m_Root != null && Instance.m_Root.activeSelf;

        /// <summary>
        /// Read only once, in Build, so changing it later has no effect. With overrideSorting on,
        /// the popup draws above overlay canvases that have a lower order.
        /// </summary>
        [SerializeField] private int _sortingOrder = 1000;

        private GameObject m_Root;
        private TextMeshProUGUI m_Title;
        private TextMeshProUGUI m_Message;
        private Button m_OkButton;
        private Button m_YesButton;
        private Button m_NoButton;
        private TextMeshProUGUI m_YesLabel;
        private TextMeshProUGUI m_NoLabel;
        /// <summary>
        /// Null once closed, so a late click on a hidden button does nothing in Choose.
        /// </summary>
        private PopupContent m_Content;

        private void Awake()
        {
            // A duplicate disables itself before Build, so it never owns popup objects. Its
            // OnDestroy leaves Instance alone because it is not the Instance.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[Party] A second PopupManager is in the scene; disabling this one.");
                enabled = false;
                return;
            }

            Instance = this;
            Build();
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>Shows a popup, replacing the one that is open.</summary>
        public static void Popup_Show(PopupContent content)
        {
            if (content == null)
                return;
            if (Instance == null)
            {
                Debug.LogWarning("[Party] No PopupManager in the scene for the popup: " + content.Title + " — " + content.Message);
                return;
            }

            Instance.Show(content);
        }

        /// <summary>Hides the popup without running its actions.</summary>
        public static void Popup_Close()
        {
            if (Instance == null)
                return;
            // Clearing the content first turns any handler that still fires after closing into a
            // no-op, so neither OnYes nor OnNo runs.
            Instance.m_Content = null;
            Instance.m_Root.SetActive(false);
        }

        /// <summary>Locks or unlocks the buttons of the open popup.</summary>
        public static void SetChoicesInteractable(bool interactable)
        {
            if (Instance == null)
                return;
            // Sets all three buttons, hidden ones included, and does not check IsOpen.
            Instance.m_OkButton.interactable = interactable;
            Instance.m_YesButton.interactable = interactable;
            Instance.m_NoButton.interactable = interactable;
        }

        /// <summary>Replaces the message of the open popup.</summary>
        public static void UpdateDescription(string message)
        {
            // A message sent while no popup is open is dropped; the next Show sets its own message
            // anyway.
            if (!IsOpen)
                return;
            Instance.m_Message.text = message ?? "";
        }

        private void Show(PopupContent content)
        {
            m_Content = content;
            m_Title.text = content.Title;
            m_Message.text = content.Message;

            bool dismiss = content.DismissPopupButtonEnabled;
            // OK wins over YES/NO. With DismissPopupButtonEnabled true, only OK shows, even when
            // OnYes is set, and OK then runs OnYes through Dismiss. With it false and only OnNo
            // set, only NO shows. With both actions null, no button shows and only code can close
            // the popup.
            bool choice = !dismiss && (content.OnYes != null || content.OnNo != null);
            m_OkButton.gameObject.SetActive(dismiss);
            m_YesButton.gameObject.SetActive(choice && content.OnYes != null);
            // NO shows whenever there is a choice, even when OnNo is null; it then only closes the
            // popup, and with KeepOpenOnChoice it does nothing.
            m_NoButton.gameObject.SetActive(choice);
            m_YesLabel.text = content.YesLabel ?? "YES";
            m_NoLabel.text = content.NoLabel ?? "NO";
            // Re-enables buttons that an earlier popup may have locked with
            // SetChoicesInteractable(false).
            SetChoicesInteractable(true);

            m_Root.SetActive(true);
            m_Root.transform.SetAsLastSibling();
            Debug.Log("[Party] Popup: " + content.Title);
        }

        private void Choose(bool yes)
        {
            PopupContent content = m_Content;
            if (content == null)
                return;
            // The popup closes before the action runs, so an action that calls Popup_Show keeps
            // its new popup open. With KeepOpenOnChoice, the caller must call Popup_Close itself.
            if (!content.KeepOpenOnChoice)
                Popup_Close();
            (yes ? content.OnYes : content.OnNo)?.Invoke();
        }

        private void Dismiss()
        {
            // Read before Popup_Close clears m_Content. OK runs OnYes, never OnNo.
            PopupContent content = m_Content;
            Popup_Close();
            content?.OnYes?.Invoke();
        }

        private void Build()
        {
            m_Root = new GameObject("Popup", typeof(RectTransform));
            m_Root.transform.SetParent(transform, false);
            Canvas canvas = m_Root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = _sortingOrder;
            m_Root.AddComponent<GraphicRaycaster>();
            Image shade = m_Root.AddComponent<Image>();
            shade.color = new Color(0f, 0f, 0f, 0.6f);

            // Title on top, the message below it, then OK alone or YES and NO side by side.
            m_Title = AddText("Title", 36f, new Rect(0f, 140f, 800f, 60f));
            m_Title.fontStyle = FontStyles.Bold;
            m_Message = AddText("Message", 24f, new Rect(0f, 20f, 800f, 140f));
            m_OkButton = AddButton("OkButton", "OK", new Rect(0f, -120f, 220f, 64f), out _);
            m_YesButton = AddButton("YesButton", "YES", new Rect(-130f, -120f, 220f, 64f), out m_YesLabel);
            m_NoButton = AddButton("NoButton", "NO", new Rect(130f, -120f, 220f, 64f), out m_NoLabel);
            m_OkButton.onClick.AddListener(Dismiss);
            m_YesButton.onClick.AddListener(() => Choose(true));
            m_NoButton.onClick.AddListener(() => Choose(false));

            // Starts hidden; IsOpen reads this active flag.
            m_Root.SetActive(false);
        }

        private TextMeshProUGUI AddText(string name, float size, Rect area)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(m_Root.transform, false);
            Place(go, area);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.alignment = TextAlignmentOptions.Center;
            text.text = "";
            return text;
        }

        private Button AddButton(string name, string caption, Rect area, out TextMeshProUGUI label)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(m_Root.transform, false);
            Place(go, area);
            go.AddComponent<Image>();
            Button button = go.AddComponent<Button>();
            // The out label lets Show change the YES and NO captions. The OK label is discarded,
            // so its caption stays "OK".
            GameObject labelObject = new GameObject("Label", typeof(RectTransform));
            labelObject.transform.SetParent(go.transform, false);
            label = labelObject.AddComponent<TextMeshProUGUI>();
            label.fontSize = 24f;
            label.alignment = TextAlignmentOptions.Center;
            label.text = caption;
            return button;
        }

        // Centred at the area's position, with its size.
        private static void Place(GameObject go, Rect area)
        {
            // Anchors keep their RectTransform defaults at the parent's centre, so position is an
            // offset from that centre. Example: YES at x -130 and NO at x 130, each 220 wide, span
            // -240 to -20 and 20 to 240, leaving a 40-pixel gap.
            RectTransform rect = (RectTransform)go.transform;
            rect.anchoredPosition = area.position;
            rect.sizeDelta = area.size;
        }
    }
}
