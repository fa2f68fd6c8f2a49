/*
 * Holds backend settings as a ScriptableObject asset that is edited in the Inspector and read at
 * runtime through Load.
 */
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    [CreateAssetMenu(menuName = "PitchFire/Backend Configuration")]
    public sealed class PitchFireBackendConfig : ScriptableObject
    {
        public bool Enabled = true;
        public string TitleId = "YOUR_PLAYFAB_TITLE_ID";
        [Tooltip("Editor/development builds only. Random installation account, NOT authenticated Steam identity. Ignored in release builds.")]
        public bool DevelopmentLogin;
        [Tooltip("Development only. Private, explicitly UNTRUSTED backup; never updates leaderboard statistics, currency or inventory.")]
        public bool DevelopmentBackup;
        [Tooltip("HTTPS origin hosting the private admin API. Empty disables reporting until deployed.")]
        public string AdministrationOrigin = "";
        [Tooltip("Enable once a trusted server publishes PitchFire.Profile.v1. Local match rewards then stop changing XP/rating/career data.")]
        public bool ServerAuthoritativeProgression;
        [Tooltip("Requires configured PlayFab queues. Steam queue remains default until enabled.")]
        public bool UsePlayFabMatchmaking;
        [Tooltip("Only regions with approved and deployed server capacity. UDP latency is measured before matchmaking.")]
        public string[] ServerRegions = { "FranceCentral" };
        /// <summary>
        /// These Range attributes limit only the Inspector sliders, so values written by code or
        /// directly in the asset file are not clamped.
        /// </summary>
        [Range(5, 60)] public int TimeoutSeconds = 15;
        [Range(1, 5)] public int LoginAttempts = 3;
        [Range(30, 600)] public int MatchmakingTimeoutSeconds = 120;

        /// <summary>
        /// Resources.Load finds the asset by this exact name under any Resources folder and returns
        /// null when no such asset exists, so callers must handle a missing configuration.
        /// </summary>
        public static PitchFireBackendConfig Load() => Resources.Load<PitchFireBackendConfig>("PitchFireBackendConfig");
    }
}
