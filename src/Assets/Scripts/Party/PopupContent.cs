using System;

namespace Unity.FPS.Party
{
    /// <summary>
    /// What one popup shows. With <c>dismissPopupButtonEnabled</c> it has a single OK button;
    /// otherwise YES/NO buttons that run <see cref="OnYes"/>/<see cref="OnNo"/> (no buttons when
    /// both are null: a status popup that code closes).
    /// </summary>
    public class PopupContent
    {
        public string Title { get; }
        public string Message { get; }
        public bool DismissPopupButtonEnabled { get; }
        public Action OnYes { get; }
        public Action OnNo { get; }

        public string YesLabel { get; init; } = "YES";
        public string NoLabel { get; init; } = "NO";

        /// <summary>Leave the popup open after YES/NO (the caller closes it).</summary>
        public bool KeepOpenOnChoice { get; init; }

        public PopupContent(string title, string message, bool dismissPopupButtonEnabled,
            Action onYes = null, Action onNo = null)
        {
            Title = title ?? "";
            Message = message ?? "";
            DismissPopupButtonEnabled = dismissPopupButtonEnabled;
            OnYes = onYes;
            OnNo = onNo;
        }
    }
}
