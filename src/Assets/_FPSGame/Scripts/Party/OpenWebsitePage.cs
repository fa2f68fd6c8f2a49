/*
 * Opens a website page whose URL joins the backend's administration origin, or a fixed fallback
 * when that origin is blank, with Path.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    // Opens a page of the game's website in the browser.
    public sealed class OpenWebsitePage : MonoBehaviour
    {
        [Tooltip("Path on the website, e.g. /leaderboard")]
        public string Path = "/leaderboard";
        public void Open()
        {
            string origin = Backend.PitchFireBackendService.Instance?.Configuration?.AdministrationOrigin;
            if (string.IsNullOrWhiteSpace(origin))
                origin = "https://game-website.example";
            // Trimming both sides leaves one slash at the join: "x/" plus "/leaderboard" gives
            // "x/leaderboard".
            Application.OpenURL(origin.TrimEnd('/') + "/" + (Path ?? "").TrimStart('/'));
        }
    }
}
