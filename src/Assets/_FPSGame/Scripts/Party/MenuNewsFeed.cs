/*
 * Downloads a list of news posts from a configurable site, turns each post into a clone of an
 * inactive row template, and opens the post's page when its row is clicked. The parsed page is
 * held in static fields shared by every instance. Enabling the component therefore shows cached
 * rows at once, and it only requests again when nothing is cached or the copy is older than five
 * minutes. Load fetches and parses, Show rebuilds the rows, and each row's thumbnail comes from a
 * separate coroutine backed by a static texture cache keyed by URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    // Feeds the website's news API into native news rows.
    public sealed class MenuNewsFeed : MonoBehaviour
    {
        /// <summary>
        /// Five minutes, compared against Time.unscaledTime in OnEnable, so changes to timeScale do
        /// not stretch the interval.
        /// </summary>
        const float RefreshSeconds = 5 * 60;

        /// <summary>
        /// JsonUtility fills these from the response; field names must match the JSON keys, and
        /// missing keys keep their default values.
        /// </summary>
        [Serializable]
        sealed class Page { public Post[] posts; }
        [Serializable]
        sealed class Post
        {
            public string id, title, tag, image;
            public bool pinned;
            /// <summary>
            /// Publish time in Unix milliseconds; DateLabel treats zero or negative as no date.
            /// </summary>
            public double at;
        }

        [SerializeField] MenuNewsRow _rowTemplate;
        [SerializeField] RectTransform _rows;
        [SerializeField] TMP_Text _status;
        [SerializeField] Button _readMore;
        [SerializeField] Texture2D _fallbackThumbnail;

        string Site
        {
            // A blank or whitespace _site falls back to DefaultSite, and trailing slashes are
            // trimmed so appended paths such as /news never produce a double slash.
            get { return (string.IsNullOrWhiteSpace(_site) ? DefaultSite : _site.Trim()).TrimEnd('/'); }
        }

        /// <summary>
        /// Static, so the last good page survives this component being disabled and is shared
        /// across all instances.
        /// </summary>
        static Page s_Cached;
        static float s_CachedAt = -1000f;

        void Awake()
        {
            // The template stays inactive and is only cloned; Show activates each clone.
            if (_rowTemplate) _rowTemplate.gameObject.SetActive(false);
            if (_readMore) _readMore.onClick.AddListener(() => Application.OpenURL(Site + "/news"));
        }

        void OnEnable()
        {
            if (s_Cached != null) Show(s_Cached);
            // Cached rows are shown first, then a reload starts if nothing is cached or the cache
            // is older than RefreshSeconds.
            if (s_Cached == null || Time.unscaledTime - s_CachedAt > RefreshSeconds) m_Load = StartCoroutine(Load());
        }

        void OnDisable()
        {
            // A disabled feed stops its request here; the next OnEnable decides again whether to
            // load.
            if (m_Load != null) StopCoroutine(m_Load);
            m_Load = null;
        }

        IEnumerator Load()
        {
            if (s_Cached == null) SetStatus("Loading news…");

            using (UnityWebRequest request = UnityWebRequest.Get(Site + "/api/site?action=news&limit=" + _count))
            {
                request.timeout = 10;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    // On failure any cached rows stay on screen; the message only appears when
                    // there is nothing else to show.
                    if (s_Cached == null) SetStatus("News unavailable right now.");
                    m_Load = null;
                    yield break;
                }

                Page page = null;
                // Invalid JSON makes JsonUtility throw ArgumentException, which is swallowed so
                // page stays null and is handled by the check below.
                try { page = JsonUtility.FromJson<Page>(request.downloadHandler.text); }
                catch (ArgumentException) { }

                // A missing posts array counts as a failed request, so a malformed body never
                // replaces a good cache.
                if (page?.posts == null)
                {
                    if (s_Cached == null) SetStatus("News unavailable right now.");
                    m_Load = null;
                    yield break;
                }

                s_Cached = page;
                s_CachedAt = Time.unscaledTime;
                Show(page);
            }

            m_Load = null;
        }

        void Show(Page page)
        {
            // Earlier rows are destroyed first, so showing the cached page and then a fresh one
            // never duplicates rows.
            foreach (var row in m_Rows)
                if (row != null) Destroy(row.gameObject);
            m_Rows.Clear();

            int index = 0;
            foreach (var post in page.posts)
            {
                // Null posts and posts without an id are skipped without counting, and posts past
                // _count are skipped; with _count 2 and posts A, null, B, C the rows are A and B.
                if (post == null || string.IsNullOrEmpty(post.id) || index >= _count || _rowTemplate == null || _rows == null) continue;

                var row = Instantiate(_rowTemplate, _rows);
                row.gameObject.SetActive(true);
                row.name = "News " + post.id;
                if (row.Title != null) row.Title.text = post.title;
                // Pinned wins over the tag and a null tag reads UPDATE; a post tagged patch with
                // at 0 gives "PATCH  ·  " because DateLabel returns an empty string.
                if (row.Meta != null) row.Meta.text = (post.pinned ? "PINNED" : (post.tag ?? "Update").ToUpperInvariant()) + "  ·  " + DateLabel(post.at);

                // Built per iteration so each click handler opens its own post; the id is escaped
                // for the query string.
                string url = Site + "/news?id=" + UnityWebRequest.EscapeURL(post.id);
                if (row.Button != null)
                {
                    row.Button.onClick.RemoveAllListeners();
                    row.Button.onClick.AddListener(() => Application.OpenURL(url));
                }

                if (row.Thumbnail != null)
                {
                    // The fallback texture shows immediately and is replaced when the download
                    // finishes.
                    Fit(row.Thumbnail, _fallbackThumbnail);
                    StartCoroutine(LoadThumbnail(row.Thumbnail, string.IsNullOrEmpty(post.image) ? Site + "/assets/site/hero.jpg" : Absolute(post.image)));
                }
                m_Rows.Add(row);
                index++;
            }

            SetStatus(index == 0 ? "No news yet." : null);
        }

        string Absolute(string url)
        {
            // https links pass through unchanged; relative paths are joined to Site with exactly
            // one slash, so img/a.png and /img/a.png both become Site + /img/a.png.
            return url.StartsWith("https://", StringComparison.Ordinal) ? url : Site + (url.StartsWith("/", StringComparison.Ordinal) ? url : "/" + url);
        }

        /// <summary>
        /// Shared by every feed for the app's lifetime; only successful downloads are stored, so a
        /// failed URL is requested again on the next Show.
        /// </summary>
        static readonly Dictionary<string, Texture2D> s_Thumbnails = new Dictionary<string, Texture2D>();

        static IEnumerator LoadThumbnail(RawImage target, string url)
        {
            if (s_Thumbnails.TryGetValue(url, out Texture2D cached))
            {
                if (target != null && cached != null) Fit(target, cached);
                yield break;
            }

            using (var request = UnityWebRequestTexture.GetTexture(url))
            {
                request.timeout = 10;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) yield break;
                var texture = DownloadHandlerTexture.GetContent(request);
                s_Thumbnails[url] = texture;
                // A later Show may have destroyed the row during the download; the texture is
                // still cached for the next rebuild.
                if (target != null) Fit(target, texture);
            }
        }

        // Fill the image area from the centre (cover, not stretch).
        static void Fit(RawImage target, Texture texture)
        {
            target.texture = texture;
            if (texture == null) return;
            Rect rect = target.rectTransform.rect;
            // A zero-height rect counts as square instead of dividing by zero.
            float targetAspect = rect.height > 0 ? rect.width / rect.height : 1f;
            float textureAspect = (float)texture.width / texture.height;
            // When the texture is wider it keeps full height and the sides are cropped, otherwise
            // top and bottom are cropped; a 200x100 area (aspect 2) with a 400x100 texture (aspect
            // 4) gives uvRect x 0.25, width 0.5, y 0, height 1.
            target.uvRect = textureAspect > targetAspect
                ? new Rect((1f - targetAspect / textureAspect) / 2f, 0f, targetAspect / textureAspect, 1f)
                : new Rect(0f, (1f - textureAspect / targetAspect) / 2f, 1f, textureAspect / targetAspect);
        }

        static string DateLabel(double unixMs)
        {
            if (unixMs <= 0) return "";
            // The cast drops fractional milliseconds, and the date is shown in local time as, for
            // example, 5 Mar with invariant month names.
            var date = DateTimeOffset.FromUnixTimeMilliseconds((long)unixMs).LocalDateTime;
            return date.ToString("d MMM", CultureInfo.InvariantCulture);
        }

        void SetStatus(string text)
        {
            if (_status == null) return;
            _status.gameObject.SetActive(!string.IsNullOrEmpty(text));
            _status.text = text ?? "";
        }

        readonly List<MenuNewsRow> m_Rows = new List<MenuNewsRow>();
        Coroutine m_Load;

        [SerializeField] string _site = DefaultSite;
        /// <summary>
        /// Used both as the limit sent to the API and as the cap on rows built in Show.
        /// </summary>
        [Range(1, 5), SerializeField] int _count = 2;

        public const string DefaultSite = "https://game-website.example";
    }
}
