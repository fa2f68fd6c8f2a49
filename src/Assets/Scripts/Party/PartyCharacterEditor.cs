/*
 * Runs the local character editor: Open finds or builds a preview character, hides the local
 * player's party body, loads a look onto the preview, and hands it to the customize UI. Close can
 * save the preview through PartyCharacterStore, reapply it to the local player and send it to the
 * network, then hides the preview and brings the party menu and body back. m_Open and m_HiddenAnim
 * carry state between these calls, and every hide recorded in m_HiddenAnim is undone by
 * RestorePartyVisuals on Close or OnDestroy. While the editor is open, Escape closes it and saves.
 */
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Playables;
using UnityEngine.UI;
using UnityEngine.Animations;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Video;
using TMPro;
using System;
using System.Linq;
using FishNet;
using FishNet.Connection;
using Unity.FPS.Game;
using AdvancedPeopleSystem;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Local character editor — wraps your Advanced People System customize UI.
    /// </summary>
    public class PartyCharacterEditor : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the most recently awakened editor and cleared in OnDestroy only if it
        /// still points at this one.
        /// </summary>
        public static PartyCharacterEditor Instance { get; private set; }

        [SerializeField] private PartyCharacterCustomizeUI _customizeUI;
        [SerializeField] private GameObject _previewRoot;
        [SerializeField] private CharacterCustomization _previewCustomization;
        [SerializeField] private GameObject _partyMenuToHide;

        /// <summary>
        /// True only between an Open that got past both popup checks and the next Close; it blocks
        /// a second Open and gates Escape handling in Update.
        /// </summary>
        private bool m_Open;
        /// <summary>
        /// The driver hidden by HidePartyVisuals, kept so RestorePartyVisuals can restore it;
        /// cleared after each restore so one hide is undone once.
        /// </summary>
        private PlayerAnimDriver m_HiddenAnim;

        private void Awake()
        {
            Instance = this;

            // Includes inactive objects, so a disabled customize UI is still found.
            if (_customizeUI == null)
                _customizeUI = FindFirstObjectByType<PartyCharacterCustomizeUI>(FindObjectsInactive.Include);

            // The preview starts hidden; Close deactivates it again after editing.
            if (_previewRoot != null)
                _previewRoot.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            // Restoring here keeps the local body from staying hidden if the editor is destroyed
            // while open.
            RestorePartyVisuals();
        }

        public bool IsOpen => m_Open;

        public void Open()
        {
            if (m_Open)
                return;

            // The lookup is repeated because the Awake search can come up empty.
            if (_customizeUI == null)
                _customizeUI = FindFirstObjectByType<PartyCharacterCustomizeUI>(FindObjectsInactive.Include);

            if (_customizeUI == null)
            {
                // Open stops here without touching any state, so m_Open stays false and a later
                // Open can retry.
                PopupManager.Popup_Show(new PopupContent(
                    "CHARACTER EDITOR",
                    "Open MainMenu scene → PitchFire / Build Character Editor UI → save the scene.",
                    true, null, null));
                return;
            }

            // EnsurePreview can fill _previewRoot and _previewCustomization, so the null check
            // below runs after it.
            EnsurePreview();
            if (_previewCustomization == null)
            {
                PopupManager.Popup_Show(new PopupContent(
                    "CHARACTER EDITOR",
                    "Place CustomizableCharacter under EditCharacterPreview in the scene.",
                    true, null, null));
                return;
            }

            // Set only once both the UI and the preview exist, so a failed Open never leaves the
            // editor half open.
            m_Open = true;
            HidePartyVisuals();

            if (_partyMenuToHide != null)
                _partyMenuToHide.SetActive(false);

            // Read first because the live body's look is the fallback when nothing is saved.
            CharacterCustomization localCustomization = GetLocalPlayerCustomization();

            // Source order is saved setup, then the live body's JSON, then TryLoadOnto as a last
            // attempt. TryLoadOnto returns false and leaves the preview unchanged when LoadJson
            // yields an empty string.
            if (PartyCharacterStore.HasSavedSetup)
            {
                PartyCharacterStore.TryLoadOnto(_previewCustomization);
            }
            else if (localCustomization != null)
            {
                // Nothing saved yet: mirror the live body's current look.
                string s = localCustomization.GetSetupStringData(
                    CharacterCustomizationSetup.CharacterFileSaveFormat.JSON);

                if (!string.IsNullOrEmpty(s))
                    _previewCustomization.ApplySetupByString(
                        s, CharacterCustomizationSetup.CharacterFileSaveFormat.JSON);
                else
                    PartyCharacterStore.TryLoadOnto(_previewCustomization);
            }
            else
            {
                PartyCharacterStore.TryLoadOnto(_previewCustomization);
            }

            // Cameras/audio on the preview model must not compete with the scene's.
            StripPreviewCameras(_previewRoot);
            // The preview character and its root both go to the UI, which edits the preview
            // directly.
            _customizeUI.Open(_previewCustomization, _previewRoot);
        }

        public void Close(bool save)
        {
            // Returns early only when neither this editor nor the UI reports open, so Close still
            // tidies up a UI that was opened some other way.
            if (!m_Open && (_customizeUI == null || !_customizeUI.IsOpen))
                return;

            // With save false, or with no preview, the edits are dropped: the store, the local
            // player and the network are left alone.
            if (save && _previewCustomization != null)
            {
                // The order is store, then local player, then the preview JSON sent straight from
                // the local owner.
                PartyCharacterStore.SaveFrom(_previewCustomization);
                ApplySavedToLocalPlayer();

                // Push straight to everyone as well.
                PushPreviewToNetwork();
            }

            if (_customizeUI != null)
                _customizeUI.Close();

            if (_previewRoot != null)
                _previewRoot.SetActive(false);

            if (_partyMenuToHide != null)
                _partyMenuToHide.SetActive(true);

            // Runs before m_Open is cleared; it also runs when Open never hid anything, because it
            // checks m_HiddenAnim.
            RestorePartyVisuals();
            m_Open = false;
        }

        private void Update()
        {
            if (!m_Open)
                return;

            // Uses the legacy Input class, and Escape saves rather than cancels.
            if (Input.GetKeyDown(KeyCode.Escape))
                Close(save: true);
        }

        /// <summary>
        /// Resolves the preview in this order: the serialized field, a customization under the
        /// root, a root found by the name "EditCharacterPreview", a customization already in the
        /// scene, and finally a new instance of the Resources prefab.
        /// </summary>
        private void EnsurePreview()
        {
            if (_previewCustomization == null && _previewRoot != null)
                _previewCustomization = _previewRoot.GetComponentInChildren<CharacterCustomization>(true);

            if (_previewCustomization != null)
                return;

            if (_previewRoot == null)
            {
                GameObject edit = GameObject.Find("EditCharacterPreview");
                if (edit != null)
                    _previewRoot = edit;
            }

            if (_previewRoot == null)
                return;

            // Walks backwards because DestroyImmediate removes each child at once, which would
            // shift the indices of a forward loop.
            for (int i = _previewRoot.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = _previewRoot.transform.GetChild(i);
                if (child.name == "SavedCharacterVisual" || child.name.StartsWith("SavedCharacterVisual"))
                    DestroyImmediate(child.gameObject);
            }

            CharacterCustomization existing =
                _previewRoot.GetComponentInChildren<CharacterCustomization>(true);
            if (existing != null)
            {
                _previewCustomization = existing;
                // Re-enabled because a disabled CharacterCustomization can be found with
                // includeInactive set to true.
                existing.enabled = true;
                return;
            }

            GameObject prefab = PartyCharacterStore.LoadCharacterPrefab();
            // With no prefab, _previewCustomization stays null and Open shows its placement popup.
            if (prefab == null)
                return;

            // Parented under the root with a zero local pose, so the root's transform positions
            // the model.
            GameObject body = Instantiate(prefab, _previewRoot.transform);
            body.name = "EditCharacterPreviewModel";
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            _previewCustomization = body.GetComponentInChildren<CharacterCustomization>(true);
            if (_previewCustomization != null)
                _previewCustomization.enabled = true;

            StripPreviewCameras(body);
        }

        /// <summary>
        /// Returns null when there is no local player, no PlayerAnimDriver or no body. EnsureBody
        /// is called before BodyInstance is read, so a body that has not been built yet can still
        /// be found.
        /// </summary>
        private static CharacterCustomization GetLocalPlayerCustomization()
        {
            // Prefers the local human player and falls back to the party player; HidePartyVisuals
            // and ApplySavedToLocalPlayer use the same choice.
            NetworkPlayer player = NetworkPlayer.FindLocalHumanPlayer() ?? NetworkPlayer.LocalPartyPlayer;
            if (player == null)
                return null;

            PlayerAnimDriver anim = player.GetComponent<PlayerAnimDriver>();
            anim?.EnsureBody();
            GameObject body = anim != null ? anim.BodyInstance : null;
            if (body == null)
                return null;

            return body.GetComponentInChildren<CharacterCustomization>(true);
        }

        private static void ApplySavedToLocalPlayer()
        {
            NetworkPlayer player = NetworkPlayer.FindLocalHumanPlayer() ?? NetworkPlayer.LocalPartyPlayer;
            if (player == null)
                return;

            // The appearance component is added on demand, so a player without one still takes the
            // new look.
            PartyCharacterAppearance appearance = player.GetComponent<PartyCharacterAppearance>();
            if (appearance == null)
                appearance = player.gameObject.AddComponent<PartyCharacterAppearance>();

            appearance.ForceReapply();
            appearance.PushLocalSaveToNetwork();
        }

        /// <summary>
        /// Pushes the current editor preview look straight from the local owner.
        /// </summary>
        private void PushPreviewToNetwork()
        {
            if (_previewCustomization == null)
                return;

            PartyCharacterAppearance.PushJsonFromLocalOwner(
                _previewCustomization.GetSetupStringData(
                    CharacterCustomizationSetup.CharacterFileSaveFormat.JSON));
        }

        /// <summary>
        /// Disables every camera and audio listener under the preview model.
        /// </summary>
        private static void StripPreviewCameras(GameObject root)
        {
            // A null root is ignored; Open calls this on the root, which may be unset.
            if (root == null)
                return;

            foreach (Camera cam in root.GetComponentsInChildren<Camera>(true))
                cam.enabled = false;

            foreach (AudioListener listener in root.GetComponentsInChildren<AudioListener>(true))
                listener.enabled = false;
        }

        private void HidePartyVisuals()
        {
            // Restores any earlier hide first, so m_HiddenAnim never loses track of a body that is
            // still hidden.
            RestorePartyVisuals();

            NetworkPlayer player = NetworkPlayer.FindLocalHumanPlayer() ?? NetworkPlayer.LocalPartyPlayer;
            if (player == null)
                return;

            m_HiddenAnim = player.GetComponent<PlayerAnimDriver>();
            m_HiddenAnim?.SetBodyVisible(false);

            // Walks backwards over the player's children and deactivates each one whose name
            // starts with "SavedCharacterVisual".
            for (int i = player.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = player.transform.GetChild(i);
                if (child == null)
                    continue;

                if (child.name.StartsWith("SavedCharacterVisual"))
                    child.gameObject.SetActive(false);
            }
        }

        private void RestorePartyVisuals()
        {
            // The visibility restored depends on the owner: Hidden in party lobby mode, OwnerOnly
            // for the local owner, and fully visible otherwise, including when there is no
            // NetworkPlayer.
            if (m_HiddenAnim != null)
            {
                NetworkPlayer owner = m_HiddenAnim.GetComponent<NetworkPlayer>();
                // Party proxy: hidden again (idle spawn).
                if (owner != null && owner.IsPartyLobbyMode)
                    m_HiddenAnim.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.Hidden);
                else if (owner != null && owner.IsOwner)
                    m_HiddenAnim.SetBodyVisibility(PlayerAnimDriver.BodyVisMode.OwnerOnly);
                else
                    m_HiddenAnim.SetBodyVisible(true);
            }

            m_HiddenAnim = null;
        }
    }
}
