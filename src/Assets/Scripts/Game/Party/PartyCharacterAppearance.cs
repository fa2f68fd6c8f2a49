/*
 * Makes each networked player's body match a character customization JSON, retrying until both the
 * body and the data are available. A static hook registered after scene load attaches this
 * component to every started player and reschedules it whenever a player's synced setup changes. A
 * coroutine calls TryApply every quarter second until it succeeds. TryApply takes the synced JSON
 * or, for the owner, the local save, while server bots get a seeded random outfit that is pushed
 * out through the server. Human owners also enforce their owned look and send any change, and
 * LateUpdate reports readiness to the player whenever it flips.
 */
using System.Collections;
using AdvancedPeopleSystem;
using FishNet.Object;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Applies the locally saved or host-synced APS customization JSON to the networked body
    /// at runtime.
    /// </summary>
    public class PartyCharacterAppearance : MonoBehaviour
    {
        /// <summary>
        /// m_Applied is reset by every (re)schedule and set only at the end of a successful
        /// TryApply. m_AppliedJson is the JSON last applied or pushed, and TryApply uses it to skip
        /// reapplying the same string.
        /// </summary>
        bool m_Applied;
        /// <summary>
        /// Last readiness reported by LateUpdate; it starts false, so the first ready frame gets
        /// reported.
        /// </summary>
        bool m_WasReady;
        string m_AppliedJson;
        Coroutine m_ApplyRoutine;
        NetworkPlayer m_Player;

        /// <summary>True once this player's body reflects their saved/synced character (not a random preset).</summary>
        public static bool IsProfileReady(NetworkPlayer player)
        {
            // Needs a spawned player. Bots count as ready at once; humans count only when this
            // component has applied exactly the non-empty synced JSON.
            if (player == null || !player.IsSpawned)
                return false;
            if (player.IsBot)
                return true;

            PartyCharacterAppearance appearance = player.GetComponent<PartyCharacterAppearance>();
            if (appearance != null && appearance.m_Applied &&
                !string.IsNullOrEmpty(player.CharacterSetupJson) &&
                appearance.m_AppliedJson == player.CharacterSetupJson)
            {
                // With no Steam ID, the player counts as ready only while
                // SteamLobby.CurrentLobby.Id is not valid.
                if (player.SteamIdValue == 0UL)
                    return !SteamLobby.CurrentLobby.Id.IsValid;
                return true;
            }

            return false;
        }

        void LateUpdate()
        {
            bool ready = IsProfileReady(m_Player);
            // Acts only on a change, so the visibility refresh runs once per flip rather than
            // every frame.
            if (ready == m_WasReady)
                return;

            m_WasReady = ready;
            if (m_Player != null)
            {
                m_Player.PartyProfileReady = ready;
                m_Player.RefreshBodyVisibility();
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void HookPlayerStarts()
        {
            // Removing each handler before adding it keeps one subscription per handler even if
            // this runs more than once.
            NetworkPlayer.OnNetworkPlayerStarted -= OnAnyPlayerStarted;
            NetworkPlayer.OnNetworkPlayerStarted += OnAnyPlayerStarted;
            NetworkPlayer.OnCharacterSetupChanged -= OnAnyCharacterSetupChanged;
            NetworkPlayer.OnCharacterSetupChanged += OnAnyCharacterSetupChanged;
            PartySession.ClothingHideMaskRefreshRequested -= RefreshClothingHideMask;
            PartySession.ClothingHideMaskRefreshRequested += RefreshClothingHideMask;
        }

        /// <summary>
        /// Re-applies the hideParts of the selected clothing pieces so the base body
        /// stays masked under them.
        /// </summary>
        public static void RefreshClothingHideMask(GameObject bodyRoot)
        {
            if (bodyRoot == null)
                return;

            CharacterCustomization cust = bodyRoot.GetComponentInChildren<CharacterCustomization>(true);
            if (cust == null)
                return;

            // Only these four channels are re-masked; FullBody and Accessories selections are not
            // touched here.
            CharacterElementType[] maskChannels =
            {
                CharacterElementType.Torso,
                CharacterElementType.Legs,
                CharacterElementType.Shoes,
                CharacterElementType.Mask
            };

            for (int c = 0; c < maskChannels.Length; c++)
            {
                int sel = cust.characterSelectedElements.GetSelectedIndex(maskChannels[c]);
                // A negative index means nothing is selected on that channel.
                if (sel < 0)
                    continue;

                CharacterElementsPreset preset = cust.GetElementsPreset(maskChannels[c], sel);
                if (preset?.hideParts == null || preset.hideParts.Length == 0)
                    continue;

                cust.HideParts(preset.hideParts);
            }
        }

        static void OnAnyPlayerStarted(NetworkPlayer player)
        {
            if (player == null)
                return;

            // Adds the component on demand, so players whose prefab lacks it still get an
            // appearance.
            PartyCharacterAppearance appearance = player.GetComponent<PartyCharacterAppearance>();
            if (appearance == null)
                appearance = player.gameObject.AddComponent<PartyCharacterAppearance>();

            appearance.ScheduleApply();

            // Only the human owner pushes the local save; everyone else waits for the synced JSON.
            if (player.IsOwner && !player.IsBot)
                appearance.PushLocalSaveToNetwork();
        }

        static void OnAnyCharacterSetupChanged(NetworkPlayer player, string json)
        {
            if (player == null)
                return;

            PartyCharacterAppearance appearance = player.GetComponent<PartyCharacterAppearance>();
            if (appearance == null)
                appearance = player.gameObject.AddComponent<PartyCharacterAppearance>();

            appearance.ScheduleApply();
        }

        void Awake()
        {
            m_Player = GetComponent<NetworkPlayer>();
        }

        void Start()
        {
            ScheduleApply();
        }

        void OnDestroy()
        {
            if (m_ApplyRoutine != null)
                StopCoroutine(m_ApplyRoutine);
        }

        public void ScheduleApply()
        {
            // m_AppliedJson is kept here, so an unchanged JSON is not applied again by TryApply.
            m_Applied = false;
            // Stops any earlier retry, so only one ApplyWhenBodyReady runs per component.
            if (m_ApplyRoutine != null)
                StopCoroutine(m_ApplyRoutine);
            m_ApplyRoutine = StartCoroutine(ApplyWhenBodyReady());
        }

        public void ForceReapply()
        {
            // Clearing m_AppliedJson makes TryApply pass the same JSON through
            // PartyCharacterStore.TryApplyJson again.
            m_AppliedJson = null;
            m_Applied = false;
            if (m_ApplyRoutine != null)
                StopCoroutine(m_ApplyRoutine);
            m_ApplyRoutine = StartCoroutine(ApplyWhenBodyReady());
        }

        /// <summary>Owner pushes disk save to server for host/remote spawns.</summary>
        public void PushLocalSaveToNetwork()
        {
            if (m_Player == null)
                m_Player = GetComponent<NetworkPlayer>();
            if (m_Player == null || !m_Player.IsOwner || !m_Player.IsSpawned)
                return;

            string json = PartyCharacterStore.LoadJson();
            if (string.IsNullOrEmpty(json))
                return;

            // Skips the command when the player already carries this JSON.
            if (json == m_Player.CharacterSetupJson)
                return;

            m_Player.Cmd_SetCharacterSetup(json);
        }

        /// <summary>Push the editor save and sync to server when editing the live main-menu preview.</summary>
        public static void PushJsonFromLocalOwner(string json)
        {
            if (string.IsNullOrEmpty(json))
                return;

            // Prefers FindLocalHumanPlayer and falls back to LocalPartyPlayer.
            NetworkPlayer owner = NetworkPlayer.FindLocalHumanPlayer()
                                  ?? NetworkPlayer.LocalPartyPlayer;
            if (owner == null || !owner.IsOwner || !owner.IsSpawned)
                return;

            if (json == owner.CharacterSetupJson)
                return;

            owner.Cmd_SetCharacterSetup(json);
        }

        public void SetVisible(bool visible)
        {
            // Does nothing when no PlayerAnimDriver is present.
            PlayerAnimDriver anim = GetComponent<PlayerAnimDriver>();
            if (anim != null)
                anim.SetBodyVisible(visible);
        }

        IEnumerator ApplyWhenBodyReady()
        {
            // Bot outfits must wait for server SetCharacterSetup.
            while (m_Player != null && m_Player.IsSpawned)
            {
                // Retries every 0.25 s of real time, which Time.timeScale does not affect. The
                // loop ends when the player despawns or is gone, leaving m_Applied false.
                if (TryApply())
                {
                    m_ApplyRoutine = null;
                    yield break;
                }

                yield return new WaitForSecondsRealtime(0.25f);
            }

            m_ApplyRoutine = null;
        }

        public bool TryApply()
        {
            // Nothing is applied while the character editor is open, so the coroutine keeps
            // retrying until it closes.
            if (PartyCharacterEditor.Instance != null && PartyCharacterEditor.Instance.IsOpen)
                return false;

            // Removes leftover body copies before the current body is looked up.
            DestroyLegacyDuplicateVisuals();

            PlayerAnimDriver anim = GetComponent<PlayerAnimDriver>();
            if (anim == null)
                return false;

            // EnsureBody runs before BodyInstance is read; a null body or a missing
            // CharacterCustomization means retry later.
            anim.EnsureBody();
            GameObject body = anim.BodyInstance;
            if (body == null)
                return false;

            CharacterCustomization cust = body.GetComponentInChildren<CharacterCustomization>(true);
            if (cust == null)
                return false;

            cust.enabled = true;

            if (m_Player == null)
                m_Player = GetComponent<NetworkPlayer>();

            string json = ResolveJson();

            // There are three cases. A bot with no JSON gets a random outfit on the server only,
            // while clients return false and wait for the synced string. A new non-empty JSON is
            // applied through PartyCharacterStore. An empty JSON fails for non-owners, but the
            // owner continues with the body's current setup.
            if (string.IsNullOrEmpty(json) && m_Player != null && m_Player.IsBot)
            {
                if (!m_Player.IsServerStarted)
                    return false;

                // Bots get a random outfit per spawn (server only — synced via SetCharacterSetup).
                ApplyRandomBotOutfit(cust, BotOutfitSeed(m_Player));
                // The generated outfit is read back as JSON and sent through
                // ServerSetCharacterSetup, so clients receive the same string.
                json = cust.GetSetupStringData();
                m_AppliedJson = json;
                if (!string.IsNullOrEmpty(json))
                    m_Player.ServerSetCharacterSetup(json);
            }
            else if (!string.IsNullOrEmpty(json) && json != m_AppliedJson)
            {
                // A failed apply leaves m_AppliedJson unchanged and is retried on the next tick.
                if (!PartyCharacterStore.TryApplyJson(cust, json))
                    return false;
                m_AppliedJson = json;
            }
            else if (string.IsNullOrEmpty(json))
            {
                // Non-owners wait until the synced outfit arrives.
                if (m_Player == null || !m_Player.IsOwner)
                    return false;
            }

            // For the human owner, EnforceOwnedLook may alter the setup. If the result differs
            // from the synced JSON, it is saved locally, marked applied and sent to the server;
            // this also covers an owner whose JSON was empty.
            if (m_Player != null && m_Player.IsOwner && !m_Player.IsBot)
            {
                PartyCharacterCustomizeUI.EnforceOwnedLook(cust);
                string enforced = cust.GetSetupStringData();
                if (enforced != m_Player.CharacterSetupJson)
                {
                    PartyCharacterStore.SaveJson(enforced);
                    m_AppliedJson = enforced;
                    m_Player.Cmd_SetCharacterSetup(enforced);
                }
            }

            // Every successful path ends here: preview parts are disabled, clothing masks are
            // reasserted, the body is marked applied, and then the first-person arms are notified.
            StripPreviewNoise(body);
            RefreshClothingHideMask(body);
            m_Applied = true;
            m_Player?.GetComponent<PitchFireFirstPersonArms>()?.OnAppearanceChanged();
            return true;
        }

        static int BotOutfitSeed(NetworkPlayer player)
        {
            // A null player gets seed 1.
            if (player == null)
                return 1;

            // The int products wrap in unchecked arithmetic, and * binds tighter than ^. For
            // example, ObjectId 1 with Team as 0 and SpawnSlot 0 gives 73856093. The same object,
            // team and slot always give the same outfit.
            return player.ObjectId * 73856093 ^ (int)player.Team * 19349663 ^ player.SpawnSlot * 83492791;
        }

        static void ApplyRandomBotOutfit(CharacterCustomization customization, int seed)
        {
            if (customization == null)
                return;

            // One seeded generator drives every pick and colour in a fixed order, so reordering
            // the calls changes every bot's outfit for a given seed.
            System.Random rng = new System.Random(seed);

            // Base is applied first — assembly order: Base → Torso → Legs → Shoes → …
            PickRandomElement(customization, CharacterElementType.Base, rng, coveringPreferred: false);

            // FullBody, Mask and Accessories may be left empty, while Torso and Legs favour
            // presets that hide skin.
            PickRandomElement(customization, CharacterElementType.FullBody, rng, coveringPreferred: false, allowNone: true);
            PickRandomElement(customization, CharacterElementType.Torso, rng, coveringPreferred: true);
            PickRandomElement(customization, CharacterElementType.Legs, rng, coveringPreferred: true);
            PickRandomElement(customization, CharacterElementType.Shoes, rng, coveringPreferred: false);
            PickRandomElement(customization, CharacterElementType.Mask, rng, coveringPreferred: false, allowNone: true);
            PickRandomElement(customization, CharacterElementType.Accessories, rng, coveringPreferred: false, allowNone: true);

            // Skin tone is interpolated between a light and a dark colour; a draw of 0.5 gives
            // about (0.635, 0.485, 0.38).
            Color skin = Color.Lerp(
                new Color(0.92f, 0.75f, 0.62f),
                new Color(0.35f, 0.22f, 0.14f),
                (float)rng.NextDouble());
            customization.SetBodyColor(BodyColorPart.Skin, skin);

            // The three draws give hue in [0,1), saturation in [0.35,0.75) and value in
            // [0.15,0.85); draws of 0.5 give saturation 0.55 and value 0.5.
            Color palette = Color.HSVToRGB((float)rng.NextDouble(), 0.35f + (float)rng.NextDouble() * 0.4f, 0.15f + (float)rng.NextDouble() * 0.7f);
            customization.SetBodyColor(BodyColorPart.Palette2, palette);
        }

        /// <summary>
        /// Prefer outfits that mask base-body skin under custodian vest and under pants (prefer long pants).
        /// </summary>
        static void PickRandomElement(CharacterCustomization customization, CharacterElementType type, System.Random rng, bool coveringPreferred, bool allowNone = false)
        {
            System.Collections.Generic.List<CharacterElementsPreset> presets = customization.GetElementsPresets(type);
            if (presets == null || presets.Count == 0)
            {
                // With no presets, optional channels are cleared with index -1 and required ones
                // are left as they are.
                if (allowNone)
                    customization.SetElementByIndex(type, -1);
                return;
            }

            // Optional channels are cleared about 45% of the time before any preset is drawn.
            if (allowNone && rng.NextDouble() < 0.45)
            {
                customization.SetElementByIndex(type, -1);
                return;
            }

            int pick;
            if (coveringPreferred)
            {
                // The pool holds, once each, the indices of presets whose hideParts name Arms,
                // Chest, Legs or Hip in any letter case. With presets 0–4 where only 1 and 3
                // qualify, the pick is 1 or 3; an empty pool falls back to any index.
                var pool = new System.Collections.Generic.List<int>(presets.Count);
                for (int i = 0; i < presets.Count; i++)
                {
                    CharacterElementsPreset preset = presets[i];
                    if (preset?.hideParts == null)
                        continue;

                    for (int h = 0; h < preset.hideParts.Length; h++)
                    {
                        string p = preset.hideParts[h];
                        if (string.Equals(p, "Arms", System.StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p, "Chest", System.StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p, "Legs", System.StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p, "Hip", System.StringComparison.OrdinalIgnoreCase))
                        {
                            pool.Add(i);
                            break;
                        }
                    }
                }

                pick = pool.Count > 0 ? pool[rng.Next(0, pool.Count)] : rng.Next(0, presets.Count);
            }
            else
            {
                pick = rng.Next(0, presets.Count);
            }

            customization.SetElementByIndex(type, pick);
        }

        /// <summary>
        /// Uses the synced JSON, else the owner's own save; never a shared machine-wide APS JSON.
        /// </summary>
        string ResolveJson()
        {
            if (m_Player == null)
                m_Player = GetComponent<NetworkPlayer>();

            // Synced JSON wins even for the owner. The disk save is only the owner's fallback, and
            // everyone else gets an empty string, which TryApply treats as "wait".
            if (m_Player != null && !string.IsNullOrEmpty(m_Player.CharacterSetupJson))
                return m_Player.CharacterSetupJson;

            if (m_Player != null && m_Player.IsOwner)
                return PartyCharacterStore.LoadJson();

            return string.Empty;
        }

        /// <summary>
        /// Destroys leftover SavedCharacterVisual children from pre-baked networked prefabs.
        /// </summary>
        void DestroyLegacyDuplicateVisuals()
        {
            // Walks the children backward and matches any name that begins with
            // SavedCharacterVisual, including suffixed copies.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                if (child == null)
                    continue;

                if (child.name == "SavedCharacterVisual" || child.name.StartsWith("SavedCharacterVisual"))
                    Destroy(child.gameObject);
            }
        }

        /// <summary>Disable APS preview cameras, demo UI, and extra listeners on cloned bodies.</summary>
        static void StripPreviewNoise(GameObject root)
        {
            // Every camera and audio listener under the body, inactive ones included, is disabled
            // but not destroyed.
            Camera[] cams = root.GetComponentsInChildren<Camera>(true);
            for (int i = 0; i < cams.Length; i++)
            {
                if (cams[i] != null)
                    cams[i].enabled = false;
            }

            var listeners = root.GetComponentsInChildren<AudioListener>(true);
            for (int i = 0; i < listeners.Length; i++)
            {
                if (listeners[i] != null)
                    listeners[i].enabled = false;
            }

            var mbs = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < mbs.Length; i++)
            {
                MonoBehaviour mb = mbs[i];
                if (mb == null)
                    continue;
                // The type is matched by its name string, so any MonoBehaviour named
                // UIControllerDEMO is disabled whatever its namespace.
                if (mb.GetType().Name == "UIControllerDEMO")
                    mb.enabled = false;
            }
        }
    }
}
