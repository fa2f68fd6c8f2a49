/*
 * For a signed-in player on a client not running in batch mode, this component polls two sources
 * on unscaled time. Every 120 seconds it reads the player's read-only data under AdminProfileKey
 * and applies it to local progress and career stats when its revision is newer than the one stored
 * in PlayerPrefs. Every 60 seconds it fetches an inbox whose messages are queued for callers to
 * take with TryTakeMessage. A busy flag per source keeps at most one check of each running, and
 * switching PlayFab account resets both timers and the seen-id set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.Networking;

namespace Unity.FPS.Party.Backend
{
    public sealed class StaffChannel : MonoBehaviour
    {
        public const string AdminProfileKey = "PitchFire.AdminProfile.v1";
        const float ProfileEverySeconds = 120f;
        const float InboxEverySeconds = 60f;
        float m_NextProfile;
        float m_NextInbox;
        string m_LastPlayFabId;
        bool m_ProfileBusy;
        bool m_InboxBusy;
        /// <summary>
        /// Ids already queued for the current account, so repeated inbox fetches do not queue the
        /// same message twice.
        /// </summary>
        readonly HashSet<string> m_Seen = new HashSet<string>();
        /// <summary>
        /// Shared across instances; Arrive drops new messages once 20 are waiting, so nothing new
        /// arrives until callers take some.
        /// </summary>
        static readonly Queue<Message> s_Pending = new Queue<Message>();
        public static StaffChannel Instance { get; private set; }
        public static bool TryTakeMessage(out Message message) =>
            s_Pending.TryDequeue(out message);
        static void Arrive(Message message)
        {
            if (s_Pending.Count < 20) s_Pending.Enqueue(message);
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A single persistent holder is created after the first scene loads, and none at all
            // in batch mode.
            if (Instance != null || Application.isBatchMode) return;
            var holder = new GameObject("PitchFire Staff Channel");
            DontDestroyOnLoad(holder);
            Instance = holder.AddComponent<StaffChannel>();
        }
        void Update()
        {
            var backend = PitchFireBackendService.Instance;
            if (backend == null || !backend.IsAuthenticated) return;
            if (backend.PlayFabId != m_LastPlayFabId)
            {
                m_LastPlayFabId = backend.PlayFabId;
                // Zero makes both checks run on the next frame for the new account.
                m_NextProfile = m_NextInbox = 0f;
                m_Seen.Clear();
            }
            if (!m_ProfileBusy && Time.unscaledTime >= m_NextProfile)
            {
                // The next time is set before the check starts, so a failing check still waits the
                // full interval.
                m_NextProfile = Time.unscaledTime + ProfileEverySeconds;
                // Not awaited; m_ProfileBusy is set before the first await inside, so the next
                // frame already sees it.
                CheckProfileAsync(backend);
            }
            if (!m_InboxBusy && Time.unscaledTime >= m_NextInbox)
            {
                m_NextInbox = Time.unscaledTime + InboxEverySeconds;
                StartCoroutine(FetchInbox(backend));
            }
        }
        async System.Threading.Tasks.Task CheckProfileAsync(PitchFireBackendService backend)
        {
            m_ProfileBusy = true;
            try
            {
                string raw = await backend.ReadOwnReadOnlyDataAsync(AdminProfileKey);
                if (string.IsNullOrEmpty(raw)) return;
                AdminProfile profile = JsonUtility.FromJson<AdminProfile>(raw);
                string appliedKey = "PitchFire.AdminProfileRevision." + backend.PlayFabId;
                // The profile must name the current player and carry a revision above the last one
                // applied for that id. With 4 stored, revision 4 is ignored and 5 is applied.
                if (profile == null || profile.PlayFabId != backend.PlayFabId ||
                    profile.Revision <= PlayerPrefs.GetInt(appliedKey, 0)) return;

                // Rank slot i uses the profile's entry when present, and otherwise keeps
                // PlayerProgressStore.GetRank(i + 1).
                var ranks = new PlayerProgressStore.RankProgress[3];
                for (int i = 0; i < ranks.Length; i++)
                    ranks[i] = new PlayerProgressStore.RankProgress
                    {
                        Rating = profile.Ranks != null && i < profile.Ranks.Length
                            ? profile.Ranks[i].Rating : PlayerProgressStore.GetRank(i + 1).Rating,
                        Games = profile.Ranks != null && i < profile.Ranks.Length
                            ? profile.Ranks[i].Games : PlayerProgressStore.GetRank(i + 1).Games
                    };
                // Xp and Coins default to -1, so any negative value keeps the current total.
                PlayerProgressStore.ApplyAdminOverride(profile.Xp >= 0 ? profile.Xp : PlayerProgressStore.TotalXp,
                    profile.Coins >= 0 ? profile.Coins : PlayerProgressStore.Coins, ranks);
                if (profile.Career != null)
                    PlayerCareerStatsStore.ApplyAdminOverride(
                        profile.Career, profile.ClearRecent);
                // The revision is recorded only after the overrides succeed; an exception earlier
                // leaves it unrecorded, so the next check tries again.
                PlayerPrefs.SetInt(appliedKey, profile.Revision);
                PlayerPrefs.Save();
                backend.PublishPublicProfileAsync();
                // A local notice with a null id, which Acknowledge ignores.
                Arrive(new Message { id = null, from = "PitchFire staff",
                    text = "Your profile, rank and stats were updated by PitchFire staff.",
                    at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[PitchFire] Staff profile check failed: " + exception.Message);
            }
            finally { m_ProfileBusy = false; }
        }

        IEnumerator FetchInbox(PitchFireBackendService backend)
        {
            m_InboxBusy = true;
            using (UnityWebRequest request = Create(backend, "inbox", "{}"))
            {
                // The busy flag is reset here because yield break skips the reset at the end.
                if (request == null)
                { m_InboxBusy = false; yield break; }
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    Inbox inbox = null;
                    // A JSON parse error raised as ArgumentException leaves inbox null, so the
                    // fetch simply yields no messages.
                    try { inbox = JsonUtility.FromJson<Inbox>(request.downloadHandler.text); }
                    catch (ArgumentException) { }
                    if (inbox?.messages != null)
                        for (int i = inbox.messages.Length - 1; i >= 0; i--)
                        {
                            Message message = inbox.messages[i];
                            if (message != null && !string.IsNullOrEmpty(message.id) && s_Pending.Count < 20 &&
                                m_Seen.Add(message.id)) Arrive(message);
                        }
                }
            }
            m_InboxBusy = false;
        }

        public void Acknowledge(string id)
        {
            var backend = PitchFireBackendService.Instance;
            if (string.IsNullOrEmpty(id) || backend == null || !backend.IsAuthenticated) return;
            // Quotes are stripped from the id before it is placed in the JSON body; Send disposes
            // the request and ignores the response.
            StartCoroutine(Send(Create(backend, "inbox-ack",
                "{\"ids\":[\"" + id.Replace("\"", "") + "\"]}")));
        }
        static IEnumerator Send(UnityWebRequest request)
        {
            if (request == null) yield break;
            using (request) yield return request.SendWebRequest();
        }
        static UnityWebRequest Create(PitchFireBackendService backend, string action, string body)
        {
            string ticket = backend.AdministrationSessionTicket, origin = backend.Configuration?.AdministrationOrigin;
            // Returns null when there is no administration session ticket or origin, and every
            // caller checks for that.
            if (string.IsNullOrEmpty(ticket) || string.IsNullOrEmpty(origin)) return null;
            // POSTs to "api/admin?action=…" resolved against the configured origin, with a
            // 10-second timeout and the session ticket as a bearer token.
            var request = new UnityWebRequest(new Uri(new Uri(origin), "api/admin?action=" + action), "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 10
            };
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + ticket);
            return request;
        }
        [Serializable] public sealed class Message
        {
            public string id;
            public string text;
            public string from;
            public double at;
        }
        [Serializable] sealed class Inbox { public Message[] messages; }
        [Serializable] sealed class RankEdit
        {
            public int Rating;
            public int Games;
        }
        /// <summary>
        /// Revision orders edits per player, Xp and Coins at -1 mean unchanged, a null Career
        /// leaves career stats alone, and ClearRecent is passed to the career override.
        /// </summary>
        [Serializable] sealed class AdminProfile
        {
            public int Revision;
            public string PlayFabId;
            public int Xp = -1;
            public int Coins = -1;
            public RankEdit[] Ranks;
            public PlayerCareerStatsStore.Data Career;
            public bool ClearRecent;
        }
    }
}
