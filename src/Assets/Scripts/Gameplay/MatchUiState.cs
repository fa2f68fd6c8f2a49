using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// In-match UI flags shared by the HUD, menus and input: what is open decides whether the
    /// cursor is free and gameplay input is taken. Also the connection banner text ("" = none).
    /// </summary>
    public static class MatchUiState
    {
        public static string ConnectionStatus { get; set; } = "";
        public static bool ConnectionRecoveryActive { get; set; }
        public static bool PauseMenuOpen { get; set; }
        public static bool Spectating { get; set; }
        public static bool ReportOpen { get; set; }
        public static bool AdministrationOpen { get; set; }
        public static bool ChatOpen { get; set; }
        public static bool QuickChatOpen { get; set; }
        public static bool ScoreboardOpen { get; set; }
        public static bool ScoreboardCursorOpen { get; set; }
        public static bool ResultsOpen { get; set; }
        public static bool PlayerHudHidden { get; set; }

        /// <summary>The frame in which Escape closed the chat (that Escape opens nothing else).</summary>
        public static int ChatEscapeFrame { get; set; } = -1;

        /// <summary>The frame in which a quick-chat key was used (that key does nothing else).</summary>
        public static int QuickChatConsumedFrame { get; set; } = -1;

        /// <summary>True while a menu or panel owns the keyboard and mouse.</summary>
        public static bool GameplayInputBlocked =>
            PauseMenuOpen || ChatOpen || ReportOpen || AdministrationOpen || ScoreboardCursorOpen || ResultsOpen
            || ConnectionRecoveryActive
            || ChatEscapeFrame == Time.frameCount || QuickChatConsumedFrame == Time.frameCount;
    }
}
