/*
 * Keeps the main menu's profile panel showing the local Steam user's name and avatar plus level,
 * XP and coins from PlayerProgressStore. A static hook installed after the first scene load
 * listens to both Unity and FishNet scene loads and calls RequestRefresh whenever a scene named
 * "MainMenu" arrives. That reloads stored progress and either reschedules the registered instance
 * or finds, or attaches, one on the PlayerProfile object. Each refresh is deferred by a coroutine,
 * then fills identity and progress. Avatars are fetched asynchronously and cached in static
 * collections shared by all instances, while Update keeps the name live and rebinds when the
 * signed-in Steam id changes.
 */
using System.Collections;
using System.Collections.Generic;
using FishNet;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Unity.FPS.Party
{
    /// <summary>Fills the main menu player profile (avatar, name, level, XP, coins).</summary>
    public class PartyMainMenuPlayerProfile : MonoBehaviour
    {
        [SerializeField] private Image m_PlayerAvatar;
        [SerializeField] private TMP_Text m_PlayerName;
        [SerializeField] private TMP_Text m_CurrentLevel;
        [SerializeField] private Image m_XpFiller;
        [SerializeField] private TMP_Text m_CurrentXp;
        [SerializeField] private TMP_Text m_CurrentCoins;

        /// <summary>
        /// Static so decoded avatar sprites outlive destroyed panels and scene reloads; keyed by
        /// Steam id, and entries are added here but never removed.
        /// </summary>
        private static readonly Dictionary<ulong, Sprite> s_AvatarSprites = new Dictionary<ulong, Sprite>();
        /// <summary>
        /// Ids with a fetch in flight, so repeated refreshes don't start duplicate downloads;
        /// RequestAvatar removes the id in its finally block whether the fetch succeeds or fails.
        /// </summary>
        private static readonly HashSet<ulong> s_AvatarLoading = new HashSet<ulong>();

        /// <summary>
        /// Steam id the panel was last bound to, zero until RefreshSteamIdentity first runs with
        /// Steam valid. Update compares it with the live id to detect an account change, and
        /// RequestAvatar uses it to drop a late result meant for another id.
        /// </summary>
        private ulong m_BoundSteamId;
        /// <summary>
        /// Handle of the pending deferred refresh, or null when none is running; ScheduleRefresh
        /// stops it before starting another so only one is pending.
        /// </summary>
        private Coroutine m_RefreshRoutine;

        /// <summary>
        /// Last instance to run Awake; OnDestroy clears it only when the destroyed object is still
        /// this one, so an older panel being destroyed can't unset a newer one.
        /// </summary>
        private static PartyMainMenuPlayerProfile s_Instance;

        /// <summary>Runs after the first scene has loaded and hooks later scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Removing before adding keeps a single subscription if Boot runs more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            HookFishNetSceneLoads();
            RequestRefresh();
        }

        private static void HookFishNetSceneLoads()
        {
            // The FishNet scene manager may not exist yet; RequestRefresh calls this again on
            // every request, so the hook is attached once it appears.
            if (InstanceFinder.SceneManager == null)
            {
                return;
            }

            InstanceFinder.SceneManager.OnLoadEnd -= OnFishNetSceneLoaded;
            InstanceFinder.SceneManager.OnLoadEnd += OnFishNetSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "MainMenu")
            {
                RequestRefresh();
            }
        }

        private static void OnFishNetSceneLoaded(FishNet.Managing.Scened.SceneLoadEndEventArgs args)
        {
            if (args.LoadedScenes == null)
            {
                return;
            }

            // Stops at the first MainMenu match, so one load event triggers at most one refresh.
            for (int i = 0; i < args.LoadedScenes.Length; i++)
            {
                if (args.LoadedScenes[i].name == "MainMenu")
                {
                    RequestRefresh();
                    break;
                }
            }
        }

        public static void RequestRefresh()
        {
            HookFishNetSceneLoads();

            // Only acts when MainMenu is the active scene; a MainMenu loaded additively without
            // becoming active is ignored.
            if (SceneManager.GetActiveScene().name != "MainMenu")
            {
                return;
            }

            PlayerProgressStore.ReloadLocal();

            if (s_Instance != null)
            {
                s_Instance.ScheduleRefresh();
                return;
            }

            // No registered instance, so one is located or created on the PlayerProfile object.
            EnsureInActiveScene();
        }

        private void Awake()
        {
            s_Instance = this;
        }

        private void OnDestroy()
        {
            if (s_Instance == this)
            {
                s_Instance = null;
            }
        }

        private void OnEnable()
        {
            ResolveRefs();
            // Unsubscribing first prevents a second handler after a disable/enable cycle.
            PlayerProgressStore.Changed -= OnProgressChanged;
            PlayerProgressStore.Changed += OnProgressChanged;
            ScheduleRefresh();
        }

        private void OnDisable()
        {
            PlayerProgressStore.Changed -= OnProgressChanged;
            if (m_RefreshRoutine != null)
            {
                StopCoroutine(m_RefreshRoutine);
                // Clearing the handle tells ScheduleRefresh there is no pending routine to stop.
                m_RefreshRoutine = null;
            }
        }

        private void OnProgressChanged()
        {
            RefreshProgress();
        }

        private void Update()
        {
            // Polled every frame so a Steam name change shows up without waiting for a refresh.
            if (m_PlayerName != null && SteamClient.IsValid)
            {
                string liveName = SteamClient.Name;
                if (!string.IsNullOrEmpty(liveName) && m_PlayerName.text != liveName)
                {
                    m_PlayerName.text = liveName;
                }
            }

            // Fires on an account switch and also on the first frame Steam becomes valid after the
            // panel was filled without it.
            if (SteamClient.IsValid && m_BoundSteamId != SteamClient.SteamId.Value)
            {
                RefreshSteamIdentity();
            }
        }

        private void ScheduleRefresh()
        {
            // A coroutine cannot start on an inactive object, so the refresh runs immediately
            // instead of being deferred.
            if (!isActiveAndEnabled)
            {
                RefreshAll();
                return;
            }

            if (m_RefreshRoutine != null)
            {
                StopCoroutine(m_RefreshRoutine);
            }

            m_RefreshRoutine = StartCoroutine(RefreshAfterSceneSettles());
        }

        private static void EnsureInActiveScene()
        {
            if (SceneManager.GetActiveScene().name != "MainMenu")
            {
                return;
            }

            // Includes inactive objects, so a disabled panel is reused rather than getting a
            // second component.
            PartyMainMenuPlayerProfile existing = FindFirstObjectByType<PartyMainMenuPlayerProfile>(FindObjectsInactive.Include);
            if (existing != null)
            {
                existing.ResolveRefs();
                existing.ScheduleRefresh();
                return;
            }

            // GameObject.Find only sees active objects; the fallback walks the active scene's
            // hierarchy, including inactive children.
            GameObject profileObj = GameObject.Find("PlayerProfile");
            if (profileObj == null)
            {
                Transform found = FindDeepChild(null, "PlayerProfile");
                if (found != null)
                {
                    profileObj = found.gameObject;
                }
            }

            if (profileObj == null)
            {
                return;
            }

            PartyMainMenuPlayerProfile profile = profileObj.GetComponent<PartyMainMenuPlayerProfile>();
            if (profile == null)
            {
                profile = profileObj.AddComponent<PartyMainMenuPlayerProfile>();
            }

            profile.ResolveRefs();
            profile.ScheduleRefresh();
        }

        /// <summary>
        /// Waits two frames and then the end of a third so freshly loaded objects have initialised
        /// before the store is read again and the panel is drawn.
        /// </summary>
        private IEnumerator RefreshAfterSceneSettles()
        {
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            PlayerProgressStore.ReloadLocal();
            RefreshAll();
            m_RefreshRoutine = null;
        }

        /// <summary>Binds to the hand-wired PlayerProfile tree.</summary>
        public void ResolveRefs()
        {
            // Serialized references take priority; the name lookups only fill fields left empty.
            if (m_PlayerAvatar == null)
            {
                Transform avatarT = FindDeepChild(transform, "PlayerAvatar");
                if (avatarT != null)
                {
                    m_PlayerAvatar = avatarT.GetComponent<Image>();
                    if (m_PlayerAvatar == null)
                        m_PlayerAvatar = avatarT.GetComponentInChildren<Image>(true);
                }
            }

            // Unlike the images, these text fields are overwritten whenever a child with the
            // matching name exists, inactive ones included, and the last match in hierarchy order
            // wins.
            TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                string n = texts[i].gameObject.name;
                if (n == "PlayerName")
                {
                    m_PlayerName = texts[i];
                }
                else if (n == "CurrentLevel")
                {
                    m_CurrentLevel = texts[i];
                }
                else if (n == "CurrentXP")
                {
                    m_CurrentXp = texts[i];
                }
                else if (n == "CurrentCoins")
                {
                    m_CurrentCoins = texts[i];
                }
            }

            if (m_XpFiller == null)
            {
                Transform xpT = FindDeepChild(transform, "XPFiller");
                if (xpT != null)
                {
                    m_XpFiller = xpT.GetComponent<Image>();
                }
            }
        }

        public void RefreshAll()
        {
            PlayerProgressStore.EnsureLoaded();
            RefreshSteamIdentity();
            RefreshProgress();
        }

        private void RefreshSteamIdentity()
        {
            if (!SteamClient.IsValid)
            {
                // Without Steam an existing name is kept; the placeholder only fills a blank
                // label.
                if (m_PlayerName != null && string.IsNullOrEmpty(m_PlayerName.text))
                {
                    m_PlayerName.text = "Player";
                }

                return;
            }

            if (m_PlayerName != null)
            {
                m_PlayerName.text = SteamClient.Name;
            }

            ulong steamId = SteamClient.SteamId.Value;
            m_BoundSteamId = steamId;
            ApplyAvatar(steamId);
        }

        private void RefreshProgress()
        {
            PlayerProgressStore.GetLevelProgress(out int level, out int xp, out int xpRequired);

            if (m_CurrentLevel != null)
            {
                m_CurrentLevel.text = $"Level {level}";
            }

            if (m_CurrentXp != null)
            {
                m_CurrentXp.text = $"{xp} / {xpRequired} XP";
            }

            if (m_XpFiller != null)
            {
                // Fill settings are forced on every refresh so fillAmount works however the image
                // was set up in the scene.
                m_XpFiller.type = Image.Type.Filled;
                m_XpFiller.fillMethod = Image.FillMethod.Horizontal;
                m_XpFiller.fillOrigin = (int)Image.OriginHorizontal.Left;
                // For example xp 150 with xpRequired 200 gives 0.75; xpRequired of zero or less
                // shows a full bar instead of dividing by zero.
                m_XpFiller.fillAmount = xpRequired > 0 ? Mathf.Clamp01(xp / (float)xpRequired) : 1f;
            }

            if (m_CurrentCoins != null)
            {
                m_CurrentCoins.text = PlayerProgressStore.Coins.ToString();
            }
        }

        private void ApplyAvatar(ulong steamId)
        {
            // A zero id means no signed-in user, so no avatar is requested.
            if (m_PlayerAvatar == null || steamId == 0)
            {
                return;
            }

            if (s_AvatarSprites.TryGetValue(steamId, out Sprite cached) && cached != null)
            {
                m_PlayerAvatar.sprite = cached;
                // White tint shows the avatar's own colours.
                m_PlayerAvatar.color = Color.white;
                return;
            }

            RequestAvatar(steamId);
        }

        private async void RequestAvatar(ulong steamId)
        {
            // Skips ids already loading or already cached, so each refresh triggers at most one
            // fetch per id at a time.
            if (steamId == 0 || s_AvatarLoading.Contains(steamId) || s_AvatarSprites.ContainsKey(steamId))
            {
                return;
            }

            if (!SteamClient.IsValid)
            {
                return;
            }

            // Marked before the first await so a refresh arriving during the download sees the
            // fetch as in progress.
            s_AvatarLoading.Add(steamId);
            try
            {
                Steamworks.Data.Image? avatarImage = await SteamFriends.GetLargeAvatarAsync(steamId);
                if (!avatarImage.HasValue)
                {
                    // Returns without caching, so a later refresh can try again.
                    return;
                }

                Texture2D tex = SteamExtension.GetTextureFromImage(avatarImage.Value);
                if (tex == null)
                {
                    return;
                }

                // Pivot in the centre at 100 pixels per unit, covering the whole texture.
                Sprite sprite = Sprite.Create(
                    tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    100f);

                s_AvatarSprites[steamId] = sprite;

                // The await may resume after the panel was destroyed or rebound to another
                // account, so the sprite is only applied when the panel still exists and is bound
                // to this id.
                if (m_PlayerAvatar != null && m_BoundSteamId == steamId)
                {
                    m_PlayerAvatar.sprite = sprite;
                    m_PlayerAvatar.color = Color.white;
                }
            }
            catch (System.Exception e)
            {
                // Caught here because an async void method has no caller to receive the exception.
                Debug.LogWarning($"[Party] PlayerProfile avatar load failed: {e.Message}");
            }
            finally
            {
                s_AvatarLoading.Remove(steamId);
            }
        }

        /// <summary>
        /// Depth-first search that checks the node itself before its children and returns the first
        /// match in child order; a null root searches every root object of the active scene.
        /// </summary>
        private static Transform FindDeepChild(Transform root, string name)
        {
            if (root == null)
            {
                Scene scene = SceneManager.GetActiveScene();
                GameObject[] roots = scene.GetRootGameObjects();
                for (int i = 0; i < roots.Length; i++)
                {
                    Transform match = FindDeepChild(roots[i].transform, name);
                    if (match != null)
                    {
                        return match;
                    }
                }

                return null;
            }

            if (root.name == name)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform match = FindDeepChild(root.GetChild(i), name);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }
    }
}
