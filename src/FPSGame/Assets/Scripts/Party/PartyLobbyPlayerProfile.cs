using Steamworks;
using System.Collections.Generic;
using TMPro;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// World-space lobby profile above each party player model in MainMenu only, billboarded to the local viewer.
    /// Drives Profile.prefab (name + avatar).
    /// </summary>
    [DefaultExecutionOrder(32550)]
    public class PartyLobbyPlayerProfile : MonoBehaviour
    {
        private const string ProfilePrefabPath =
            "Assets/Heat - Complete Modern UI/Prefabs/Panels/Profile.prefab";
        private const string ProfileResourcesPath = "Party/Profile";

        private static readonly Dictionary<ulong, Sprite> s_AvatarSprites = new Dictionary<ulong, Sprite>();
        private static readonly HashSet<ulong> s_AvatarLoading = new HashSet<ulong>();

        [SerializeField] private float m_WorldScale = 0.0045f;
        [SerializeField] private float m_HeightAboveHead = 0.55f;
        [SerializeField] private float m_FallbackHeight = 2.35f;

        private NetworkPlayer m_Player;
        private PlayerAnimDriver m_Anim;
        private GameObject m_Root;
        private RectTransform m_CanvasRect;
        private RectTransform m_ProfileRoot;
        private TMP_Text m_ProfileName;
        private Image m_ProfilePicture;
        private ulong m_BoundSteamId;
        private string m_BoundName;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void HookPlayerStarts()
        {
            NetworkPlayer.OnNetworkPlayerStarted -= OnAnyPlayerStarted;
            NetworkPlayer.OnNetworkPlayerStarted += OnAnyPlayerStarted;
        }

        private static void OnAnyPlayerStarted(NetworkPlayer player)
        {
            if (player == null)
                return;

            PartyLobbyPlayerProfile comp = player.GetComponent<PartyLobbyPlayerProfile>();
            if (comp == null)
                comp = player.gameObject.AddComponent<PartyLobbyPlayerProfile>();

            comp.Refresh();
        }

        private void Awake()
        {
            m_Player = GetComponent<NetworkPlayer>();
            m_Anim = GetComponent<PlayerAnimDriver>();
        }

        private void OnDestroy()
        {
            DestroyProfile();
        }

        public void Refresh()
        {
            if (!ShouldShow())
            {
                DestroyProfile();
                return;
            }

            EnsureProfile();
            ApplyName();
            ApplyAvatar();
            UpdatePose();
        }

        private void LateUpdate()
        {
            if (m_Player == null)
                return;

            if (!ShouldShow())
            {
                if (m_Root != null)
                    DestroyProfile();
                return;
            }

            EnsureProfile();
            ApplyName();
            ApplyAvatar();
            UpdatePose();
        }

        private bool ShouldShow()
        {
            if (m_Player == null || !m_Player.IsSpawned)
                return false;

            if (SceneManager.GetActiveScene().name != "MainMenu")
                return false;

            return m_Player.IsPartyLobbyMode
                && PartyCharacterAppearance.IsProfileReady(m_Player);
        }

        private void EnsureProfile()
        {
            if (m_Root != null)
                return;

            GameObject prefab = LoadProfilePrefab();
            if (prefab == null)
            {
                Debug.LogWarning("[Party] Lobby Profile prefab not found.");
                return;
            }

            m_Root = new GameObject("LobbyProfile");
            m_Root.transform.SetParent(transform, false);

            GameObject canvasGo = new GameObject("Canvas");
            canvasGo.transform.SetParent(m_Root.transform, false);
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 120;

            canvasGo.AddComponent<CanvasScaler>();

            m_CanvasRect = canvasGo.GetComponent<RectTransform>();
            m_CanvasRect.anchorMin = new Vector2(0.5f, 0.5f);
            m_CanvasRect.anchorMax = new Vector2(0.5f, 0.5f);
            m_CanvasRect.pivot = new Vector2(0.5f, 0.5f);
            m_CanvasRect.sizeDelta = Vector2.zero;
            m_CanvasRect.localScale = Vector3.one * m_WorldScale;

            GameObject profileInstance = Object.Instantiate(prefab, canvasGo.transform, false);
            profileInstance.name = "Profile";
            m_ProfileRoot = profileInstance.GetComponent<RectTransform>();
            if (m_ProfileRoot != null)
            {
                m_ProfileRoot.anchorMin = new Vector2(0.5f, 0.5f);
                m_ProfileRoot.anchorMax = new Vector2(0.5f, 0.5f);
                m_ProfileRoot.anchoredPosition = Vector2.zero;
            }

            CanvasGroup group = profileInstance.GetComponent<CanvasGroup>();
            if (group != null)
            {
                group.interactable = false;
                group.blocksRaycasts = false;
            }

            DisableRaycasts(profileInstance.transform);
            m_ProfileName = FindDeepChild<TMP_Text>(profileInstance.transform, "ProfileName");
            m_ProfilePicture = FindDeepChild<Image>(profileInstance.transform, "ProfilePicture");
            RebuildProfileLayout();
        }

        private void ApplyName()
        {
            if (m_ProfileName == null || m_Player == null)
                return;

            string name = m_Player.DisplayName;
            if (name == m_BoundName)
                return;

            m_BoundName = name;
            m_ProfileName.text = name;
            RebuildProfileLayout();
        }

        private void RebuildProfileLayout()
        {
            if (m_ProfileName == null)
                return;

            m_ProfileName.ForceMeshUpdate(true, true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_ProfileName.rectTransform);
            if (m_ProfileRoot != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(m_ProfileRoot);

            Canvas.ForceUpdateCanvases();
            CenterProfileOnCanvas();
        }

        private void ApplyAvatar()
        {
            if (m_ProfilePicture == null || m_Player == null)
                return;

            ulong steamId = m_Player.SteamIdValue;
            if (steamId == m_BoundSteamId)
            {
                if (steamId != 0 && s_AvatarSprites.TryGetValue(steamId, out Sprite cached) && cached != null)
                    m_ProfilePicture.sprite = cached;
                return;
            }

            m_BoundSteamId = steamId;

            if (steamId == 0)
            {
                m_ProfilePicture.sprite = null;
                m_ProfilePicture.color = new Color(0.35f, 0.4f, 0.5f, 1f);
                return;
            }

            m_ProfilePicture.color = Color.white;
            if (s_AvatarSprites.TryGetValue(steamId, out Sprite sprite) && sprite != null)
            {
                m_ProfilePicture.sprite = sprite;
                return;
            }

            m_ProfilePicture.sprite = null;
            RequestAvatar(steamId);
        }

        private async void RequestAvatar(ulong steamId)
        {
            if (steamId == 0 || s_AvatarLoading.Contains(steamId) || s_AvatarSprites.ContainsKey(steamId))
                return;

            if (!SteamClient.IsValid)
                return;

            s_AvatarLoading.Add(steamId);
            try
            {
                Steamworks.Data.Image? img = await SteamFriends.GetLargeAvatarAsync((SteamId)steamId);
                if (!img.HasValue)
                    return;

                Texture2D tex = SteamExtension.GetTextureFromImage(img.Value);
                if (tex == null)
                    return;

                Sprite sprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    100f
                );

                s_AvatarSprites[steamId] = sprite;

                if (m_ProfilePicture != null && m_BoundSteamId == steamId)
                    m_ProfilePicture.sprite = sprite;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Party] Lobby profile avatar load failed ({steamId}): {e.Message}");
            }
            finally
            {
                s_AvatarLoading.Remove(steamId);
            }
        }

        private void UpdatePose()
        {
            if (m_CanvasRect)
                m_CanvasRect.GetComponent<Canvas>().enabled = !PitchFireMenuPresentation.HidePartyNameplates;

            if (m_Root == null)
                return;

            m_Root.transform.position = ResolveAnchor();

            Camera cam = ResolveViewerCamera();
            if (cam != null && m_CanvasRect != null)
            {
                // Canvas faces the camera; child Profile UI stays axis-aligned upright in canvas space.
                m_CanvasRect.rotation = cam.transform.rotation;
            }
        }

        private Vector3 ResolveAnchor()
        {
            if (m_Anim != null)
            {
                Transform head = m_Anim.GetHeadBone();
                if (head != null)
                    return head.position + Vector3.up * m_HeightAboveHead;
            }

            return transform.position + Vector3.up * m_FallbackHeight;
        }

        private static Camera ResolveViewerCamera()
        {
            Camera cam = Camera.main;
            if (cam != null && cam.isActiveAndEnabled)
                return cam;

            Camera[] all = Camera.allCameras;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].isActiveAndEnabled)
                    return all[i];
            }

            return null;
        }

        private void DestroyProfile()
        {
            if (m_Root != null)
                Object.Destroy(m_Root);

            m_Root = null;
            m_CanvasRect = null;
            m_ProfileRoot = null;
            m_ProfileName = null;
            m_ProfilePicture = null;
            m_BoundSteamId = 0;
            m_BoundName = null;
        }

        private static void DisableRaycasts(Transform root)
        {
            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                if (graphics[i] != null)
                    graphics[i].raycastTarget = false;
            }
        }

        private void CenterProfileOnCanvas()
        {
            if (m_ProfileRoot == null)
                return;

            float width = m_ProfileRoot.rect.width;
            if (width <= 1f)
                width = LayoutUtility.GetPreferredWidth(m_ProfileRoot);

            m_ProfileRoot.anchoredPosition = new Vector2(-width * 0.5f, 0f);
        }

        private static T FindDeepChild<T>(Transform root, string childName) where T : Component
        {
            if (root == null)
                return null;
            if (root.name == childName)
            {
                T c = root.GetComponent<T>();
                if (c != null)
                    return c;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                T found = FindDeepChild<T>(root.GetChild(i), childName);
                if (found != null)
                    return found;
            }

            return null;
        }

        private static GameObject LoadProfilePrefab()
        {
            GameObject prefab = Resources.Load<GameObject>(ProfileResourcesPath);
            if (prefab != null)
                return prefab;

#if UNITY_EDITOR
            prefab = UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(ProfilePrefabPath);
            if (prefab != null)
                return prefab;

            string[] guids = UnityEditor.AssetDatabase.FindAssets("Profile t:Prefab", new[] { "Assets/Heat - Complete Modern UI/Prefabs/Panels" });
            for (int i = 0; i < guids.Length; i++)
            {
                string path = UnityEditor.AssetDatabase.GUIDToAssetPath(guids[i]);
                if (!path.EndsWith("Profile.prefab", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                GameObject found = UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(path);
                if (found != null)
                    return found;
            }
#endif
            return null;
        }
    }
}
