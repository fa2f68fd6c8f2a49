/*
 * Drives a character wardrobe screen that edits a live preview CharacterCustomization, gates every
 * non-free item and color behind coin purchases, and keeps the 3D preview framed beside the UI
 * panel. Open captures layout, camera depth and canvas-scaler state, applies ownership rules, then
 * shows the Head category. Category, gender, element, color and preset-slot actions each re-run
 * EnforceOwnedLook or the slot and color refreshes, so what is displayed always matches what is
 * owned. While open, LateUpdate first clamps the editor below the native menu's top navigation and
 * then rescales and moves the preview into the free screen area. Close restores the captured
 * scaler, layout and transform values.
 */
using System;
using System.Collections.Generic;
using AdvancedPeopleSystem;
using Michsky.UI.Heat;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Unity.FPS.Game;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Gives a late execution order, so this LateUpdate's layout clamp and preview fit run after
    /// scripts with lower order values have moved the UI or the model that frame.
    /// </summary>
    [DefaultExecutionOrder(21000)]
    public class PartyCharacterCustomizeUI : MonoBehaviour
    {
        /// <summary>
        /// Any of these left empty in the inspector is looked up by child name in
        /// ResolveReferences, using the Panel/Body/MainArea hierarchy.
        /// </summary>
        [Header("Scene UI")]
        [SerializeField] private GameObject _root;
        [SerializeField] private TMP_Text _title;
        [SerializeField] private TMP_Text _subtitle;
        [SerializeField] private TMP_Text _categoryTitle;
        [SerializeField] private TMP_Text _categoryCounter;
        [SerializeField] private Transform _slotContent;
        [SerializeField] private PartyCharacterSlot _slotPrefab;
        [SerializeField] private Button _backButton;
        [SerializeField] private PanelButton _backHeatButton;
        [SerializeField] private PanelButton _doneHeatButton;
        [SerializeField] private Button _maleButton;
        [SerializeField] private PanelButton _maleHeatButton;
        [SerializeField] private Button _femaleButton;
        [SerializeField] private PanelButton _femaleHeatButton;
        /// <summary>
        /// Index i of the category arrays corresponds to Categories[i]; EnsureWired and
        /// UpdateCategoryHighlights rely on that order.
        /// </summary>
        [SerializeField] private Button[] _categoryButtons;
        [SerializeField] private PanelButton[] _categoryHeatButtons;
        [SerializeField] private Image[] _categoryHighlights;
        /// <summary>
        /// Index i of the color arrays corresponds to index i of the active swatch table, so button
        /// 0 is always the free swatch.
        /// </summary>
        [SerializeField] private Button[] _colorButtons;
        [SerializeField] private Image[] _colorHighlights;
        [SerializeField] private GameObject _colorSection;
        /// <summary>
        /// Wired once in StyleWardrobe; button i switches to saved character slot i.
        /// </summary>
        [SerializeField] private Button[] _presetButtons;

        /// <summary>
        /// Open may replace both of these with the arguments it is given.
        /// </summary>
        [Header("Preview (scene object — do not Instantiate UI)")]
        [SerializeField] private CharacterCustomization _previewCustomization;
        [SerializeField] private GameObject _previewRoot;

        /// <summary>
        /// When null, the first RestorePreviewAnimation call caches whatever controller the preview
        /// Animator already has.
        /// </summary>
        [Tooltip("Menu-only animation. Kept when character presets rebuild their Animator.")]
        public RuntimeAnimatorController PreviewAnimatorController;

        /// <summary>
        /// Category whose slots and color picker are currently shown; SetGender and SwitchPreset
        /// re-show it after the character changes.
        /// </summary>
        private CharacterElementType m_Category;
        private bool m_Female;
        /// <summary>
        /// True between Open and Close; gates LateUpdate work and makes purchase confirmations
        /// arriving after Close do nothing.
        /// </summary>
        private bool m_Open;
        /// <summary>
        /// Makes EnsureWired idempotent, so calling it from both Awake and Open wires listeners
        /// only once.
        /// </summary>
        private bool m_Wired;
        private int m_SelectedColorIndex;
        /// <summary>
        /// Set by UpdateColorPickerForCategory to SkinSwatches for Head, HairSwatches for Hair, and
        /// null for every other category.
        /// </summary>
        private Color[] m_ActiveSwatches;
        private BodyColorPart? m_ActiveColorPart;
        private readonly List<Button> m_PresetButtons = new List<Button>();
        /// <summary>
        /// Set the first time StyleWardrobe runs; Close restores the canvas scaler only when the
        /// previous values were captured.
        /// </summary>
        private bool m_Styled;
        private Vector2 m_PreviousReferenceResolution;
        private float m_PreviousMatch;
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners in FitPreview and UpdateEditorLayout; index 0
        /// is bottom-left and 2 is top-right.
        /// </summary>
        private readonly Vector3[] m_NavigationCorners = new Vector3[4];
        private NativeShiftMenu m_NativeMenu;
        /// <summary>
        /// The editor's own RectTransform and its original top offset, captured in Open and
        /// restored in Close or when the native menu hides.
        /// </summary>
        private RectTransform m_EditorRect;
        private Vector2 m_EditorOffsetMax;
        /// <summary>
        /// Transform values of the preview captured in Open; FitPreview changes position and scale
        /// every frame, and Close puts these back.
        /// </summary>
        private Vector3 m_PreviewPosition;
        private Vector3 m_PreviewScale;
        /// <summary>
        /// Distance from the menu camera at which FitPreview places the framed center, computed in
        /// Open.
        /// </summary>
        private float m_PreviewDepth;
        private readonly List<Renderer> m_PreviewRenderers = new List<Renderer>();
        /// <summary>
        /// Scratch list filled by GetComponentsInChildren and then appended to m_PreviewRenderers.
        /// </summary>
        private readonly List<Renderer> m_WeaponRenderers = new List<Renderer>();
        private readonly List<Vector3> m_FramingPoints = new List<Vector3>();
        private CharacterWeaponPreview m_WeaponPreview;

        /// <summary>
        /// Parallel to CategoryNames: the same index gives the element type, its display title and
        /// the "&lt;NAME&gt;Row" sidebar object name.
        /// </summary>
        private static readonly CharacterElementType[] Categories =
        {
            CharacterElementType.Head,
            CharacterElementType.Hair,
            CharacterElementType.Beard,
            CharacterElementType.Shirt,
            CharacterElementType.Pants,
            CharacterElementType.Shoes,
            CharacterElementType.Hat,
            CharacterElementType.Accessory,
            CharacterElementType.Backpack
        };

        private static readonly string[] CategoryNames =
        {
            "HEAD",
            "HAIR",
            "BEARD",
            "SHIRT",
            "PANTS",
            "SHOES",
            "HAT",
            "ACCESSORY",
            "BACKPACK"
        };

        // Matches AdvancedPeopleSystem.CharacterCustomization color mapping (0=skin, 2=hair).
        private static readonly Color[] SkinSwatches =
        {
            new Color(0.98f, 0.89f, 0.80f),
            new Color(0.93f, 0.80f, 0.68f),
            new Color(0.85f, 0.67f, 0.52f),
            new Color(0.74f, 0.55f, 0.40f),
            new Color(0.62f, 0.44f, 0.30f),
            new Color(0.48f, 0.33f, 0.22f),
            new Color(0.34f, 0.23f, 0.16f),
            new Color(0.20f, 0.14f, 0.10f),
            new Color(0.12f, 0.09f, 0.07f)
        };

        /// <summary>
        /// Index 0 is the free hair color; every other index is sold under
        /// ColorKey(BodyColorPart.Hair, index).
        /// </summary>
        private static readonly Color[] HairSwatches =
        {
            new Color(0.08f, 0.06f, 0.05f),
            new Color(0.18f, 0.12f, 0.08f),
            new Color(0.35f, 0.22f, 0.12f),
            new Color(0.45f, 0.24f, 0.12f),
            new Color(0.55f, 0.18f, 0.08f),
            new Color(0.72f, 0.58f, 0.30f),
            new Color(0.88f, 0.76f, 0.48f),
            new Color(0.58f, 0.58f, 0.58f),
            new Color(0.92f, 0.90f, 0.88f)
        };

        /// <summary>
        /// Fits the preview into the screen region right of the editor panel. It builds
        /// camera-space points from humanoid bones (or the model's renderers) plus any weapon
        /// renderers outside the model. It then finds the largest scale factor at which every point
        /// stays inside that region, and scales and moves the model and the external weapons about
        /// the framed center. Because the factor multiplies the current localScale, it is relative:
        /// a model that already fits exactly gets a factor of 1. It returns without changes when
        /// the camera, panel, usable region or bounds are missing.
        /// </summary>
        private void FitPreview()
        {
            if (_previewRoot == null || m_NativeMenu == null || m_NativeMenu.MenuCamera == null)
            {
                return;
            }

            Camera camera = m_NativeMenu.MenuCamera;
            // Overlay canvases convert to screen space with a null camera; other render modes need
            // the canvas world camera.
            Canvas rootCanvas = GetComponentInParent<Canvas>().rootCanvas;
            Camera coordinateCamera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
            // Uses the Panel child when present, otherwise the editor rect itself.
            RectTransform panel = transform.Find("Panel") as RectTransform ?? m_EditorRect;
            if (panel == null)
            {
                return;
            }
            panel.GetWorldCorners(m_NavigationCorners);
            Vector2 panelMin = RectTransformUtility.WorldToScreenPoint(coordinateCamera, m_NavigationCorners[0]);
            Vector2 panelMax = RectTransformUtility.WorldToScreenPoint(coordinateCamera, m_NavigationCorners[2]);
            Rect screen = camera.pixelRect;
            // The margin is 2.5% of the smaller screen side; on a 1920x1080 view that is 27 pixels
            // on every edge of the region.
            float edgeMargin = Mathf.Min(screen.width, screen.height) * 0.025f;
            // Spans from the panel's right edge to the screen's right edge, and vertically within
            // the panel's height. For example, a panel ending at x=700 on a 1920-wide screen gives
            // a region from 727 to 1893.
            Rect region = Rect.MinMaxRect(
                Mathf.Max(panelMax.x, screen.xMin) + edgeMargin,
                Mathf.Max(panelMin.y, screen.yMin) + edgeMargin,
                screen.xMax - edgeMargin,
                Mathf.Min(panelMax.y, screen.yMax) - edgeMargin);
            // A panel covering nearly the whole width leaves no room to frame into, so the preview
            // is left unchanged.
            if (region.width <= 1f || region.height <= 1f)
            {
                return;
            }

            Transform model = _previewRoot.transform;
            m_PreviewRenderers.Clear();
            // Weapons parented under the model are skipped here because scaling the model already
            // moves them; only detached, active guns are framed and moved separately.
            if (m_WeaponPreview != null && m_WeaponPreview.Guns != null)
            {
                foreach (WeaponSkinTarget target in m_WeaponPreview.Guns)
                {
                    if (!target || !target.gameObject.activeInHierarchy || target.transform.IsChildOf(model))
                    {
                        continue;
                    }
                    target.GetComponentsInChildren(false, m_WeaponRenderers);
                    m_PreviewRenderers.AddRange(m_WeaponRenderers);
                }
            }

            // Skinned renderers can remain stale in a disabled native screen. Use
            // the runtime rig as a body bounding proxy and still frame visible gear.
            m_FramingPoints.Clear();
            bool hasBounds = false;
            Bounds bounds = default;
            Animator humanoid = _previewCustomization.GetComponentInChildren<Animator>();
            if (humanoid != null && humanoid.isHuman)
            {
                // Each bone contributes a cube of eight corners with a half-size of 0.14 times the
                // preview's vertical scale, so thin limbs still occupy space in the framing.
                for (int index = 0; index < (int)HumanBodyBones.LastBone; index++)
                {
                    Transform bone = humanoid.GetBoneTransform((HumanBodyBones)index);
                    if (!bone)
                    {
                        continue;
                    }

                    Vector3 point = camera.transform.InverseTransformPoint(bone.position);
                    float halfSize = 0.14f * Mathf.Abs(_previewCustomization.transform.lossyScale.y);
                    for (int corner = 0; corner < 8; corner++)
                    {
                        m_FramingPoints.Add(point + new Vector3((corner & 1) == 0 ? -halfSize : halfSize, (corner & 2) == 0 ? -halfSize : halfSize, (corner & 4) == 0 ? -halfSize : halfSize));
                    }
                    if (!hasBounds)
                    {
                        // The first point seeds a zero-size Bounds; later points grow it with
                        // Encapsulate.
                        bounds = new Bounds(point, Vector3.zero);
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
                // Pads the bone box by 0.28 units times the vertical scale so the mesh surface,
                // which lies outside the bone centers, is not clipped.
                bounds.Expand(0.28f * Mathf.Abs(_previewCustomization.transform.lossyScale.y));
            }
            else
            {
                // Without a humanoid rig, the model's own active renderers are framed instead of
                // bones.
                model.GetComponentsInChildren(false, m_WeaponRenderers);
                m_PreviewRenderers.AddRange(m_WeaponRenderers);
            }

            foreach (Renderer renderer in m_PreviewRenderers)
            {
                // Only enabled mesh and skinned-mesh renderers count; particle, line and other
                // renderer types are ignored.
                if (!renderer.enabled || (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)))
                {
                    continue;
                }
                Bounds rendererBounds = renderer.localBounds;

                // Use local-bounds corners and Unity's transform composition instead
                // of element-wise matrix scaling, so non-uniform export matrices remain exact.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 localPoint = rendererBounds.center + Vector3.Scale(rendererBounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 point = camera.transform.InverseTransformPoint(renderer.transform.TransformPoint(localPoint));
                    m_FramingPoints.Add(point);
                    if (!hasBounds)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            // A missing or near-zero-size volume would give a meaningless or unbounded scale, so
            // framing stops.
            if (!hasBounds || bounds.size.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Region center and top-right corner are projected to m_PreviewDepth and expressed in
            // camera space; localCorner is then the half-size of the region at that depth.
            Vector3 targetCenter = camera.ScreenToWorldPoint(new Vector3(region.center.x, region.center.y, m_PreviewDepth));
            Vector3 localTarget = camera.transform.InverseTransformPoint(targetCenter);
            Vector3 localCorner = camera.transform.InverseTransformPoint(camera.ScreenToWorldPoint(new Vector3(region.xMax, region.yMax, m_PreviewDepth))) - localTarget;

            // At unit scale, choose the perspective slope or orthographic extent that
            // contains each visible source volume; retain the most constrained result.
            float requiredScale = float.PositiveInfinity;
            foreach (Vector3 source in m_FramingPoints)
            {
                Vector3 relative = source - bounds.center;
                // Slopes x/z and y/z of the region's four edges as seen from the camera; a point
                // at depth z fits horizontally when its x lies between leftRay*z and rightRay*z.
                float rightRay = (localTarget.x + localCorner.x) / m_PreviewDepth;
                float leftRay = (localTarget.x - localCorner.x) / m_PreviewDepth;
                float upRay = (localTarget.y + localCorner.y) / m_PreviewDepth;
                float downRay = (localTarget.y - localCorner.y) / m_PreviewDepth;
                // Positive error means a point lies outside an edge ray in its offset from the
                // center; localCorner divided by that error is the scale at which it would just
                // touch the edge. An orthographic camera has no slope, so the plain offset is
                // used.
                float horizontalError = camera.orthographic ? Mathf.Abs(relative.x) : Mathf.Max(relative.x - rightRay * relative.z, leftRay * relative.z - relative.x);
                float verticalError = camera.orthographic ? Mathf.Abs(relative.y) : Mathf.Max(relative.y - upRay * relative.z, downRay * relative.z - relative.y);
                if (horizontalError > 0f)
                {
                    // Keeping the minimum makes the most constrained point decide the scale for
                    // the whole model.
                    requiredScale = Mathf.Min(requiredScale, localCorner.x / horizontalError);
                }
                if (verticalError > 0f)
                {
                    requiredScale = Mathf.Min(requiredScale, localCorner.y / verticalError);
                }
            }
            // Scale about the framed center in world space so it lands on the target point.
            Vector3 pivotWorld = camera.transform.TransformPoint(bounds.center);
            model.position = targetCenter + (model.position - pivotWorld) * requiredScale;
            model.localScale *= requiredScale;
            // Detached guns get the same pivot and factor, so they keep their position relative to
            // the resized character.
            if (m_WeaponPreview != null && m_WeaponPreview.Guns != null)
            {
                foreach (WeaponSkinTarget target in m_WeaponPreview.Guns)
                {
                    if (!target || !target.gameObject.activeInHierarchy || target.transform.IsChildOf(model))
                    {
                        continue;
                    }
                    target.transform.position = targetCenter + (target.transform.position - pivotWorld) * requiredScale;
                    target.transform.localScale *= requiredScale;
                }
            }
        }
        private void LateUpdate()
        {
            // Layout runs before fitting because FitPreview reads the panel's screen corners,
            // which the layout clamp may have just moved.
            UpdateEditorLayout();
            if (m_Open)
            {
                FitPreview();
            }
        }

        // Keep the editor's top edge below the native menu's top navigation
        // so the two UIs cannot overlap.
        private void UpdateEditorLayout()
        {
            // Closed editors are left alone; Close has already restored the original offset.
            if (!m_Open || m_EditorRect == null)
            {
                return;
            }
            // When the native menu is inactive or not showing the character editor there is
            // nothing to avoid, so the original top offset is put back.
            if (m_NativeMenu == null || !m_NativeMenu.isActiveAndEnabled || !m_NativeMenu.CharacterEditorVisible)
            {
                m_EditorRect.offsetMax = m_EditorOffsetMax;
                return;
            }
            RectTransform navigationAnchor = m_NativeMenu.TopNavigation;
            RectTransform parent = m_EditorRect.parent as RectTransform;
            if (navigationAnchor == null || parent == null)
            {
                return;
            }
            Canvas navigationCanvas = navigationAnchor.GetComponentInParent<Canvas>().rootCanvas;
            Canvas localCanvas = GetComponentInParent<Canvas>().rootCanvas;
            Camera navigationCamera = navigationCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : navigationCanvas.worldCamera;
            Camera localCamera = localCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : localCanvas.worldCamera;
            navigationAnchor.GetWorldCorners(m_NavigationCorners);
            // Corner 0 is the navigation's bottom-left, i.e. the lowest point the editor's top
            // edge may reach.
            Vector2 topScreen = RectTransformUtility.WorldToScreenPoint(navigationCamera, m_NavigationCorners[0]);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, topScreen, localCamera, out Vector2 topLocal))
            {
                return;
            }
            // offsetMax.y measures the top edge from the anchor's top line. With anchorTop at 450,
            // the navigation bottom at local 400 and a saved offset of 0, the new offset is min(0,
            // -50) = -50; the edge is only ever lowered, never raised above its saved value.
            float anchorTop = parent.rect.yMin + parent.rect.height * m_EditorRect.anchorMax.y;
            m_EditorRect.offsetMax = new Vector2(m_EditorOffsetMax.x, Mathf.Min(m_EditorOffsetMax.y, topLocal.y - anchorTop));
        }

        /// <summary>
        /// Head, Shirt, Pants and Shoes always need an item, and their preset 0 is free; every
        /// other category returns -1, meaning empty is its free state.
        /// </summary>
        private static int DefaultIndex(CharacterElementType type)
        {
            return type == CharacterElementType.Head || type == CharacterElementType.Shirt ||
                   type == CharacterElementType.Pants || type == CharacterElementType.Shoes
                ? 0 : -1;
        }
        /// <summary>
        /// Builds the purchase key as gender letter, element type and preset name, for example
        /// "M/Shirt/" followed by the preset's name; index must be within the preset list.
        /// </summary>
        private static string ItemKey(CharacterCustomization c, CharacterElementType type, int index)
        {
            var presets = c.GetElementsPresets(type);
            return (IsFemaleSettings(c) ? "F" : "M") + "/" + type + "/" + presets[index].name;
        }
        /// <summary>
        /// The free index, including -1 for optional categories, is always owned. Any other index
        /// below 0, such as -1 for Head, is never owned, so an empty required slot is corrected by
        /// EnforceOwnedLook.
        /// </summary>
        private static bool OwnsItem(CharacterCustomization c, CharacterElementType type, int index)
        {
            return index == DefaultIndex(type) || (index >= 0 && PlayerProgressStore.OwnsCosmetic(ItemKey(c, type, index)));
        }
        private static string ColorKey(BodyColorPart part, int index) { return "Color/" + part + "/" + index; }
        /// <summary>
        /// Forces a character to use only owned items and colors. Each category whose saved index
        /// is out of range (for example, a stale index after a gender switch) or unowned falls back
        /// to its free preset, or is cleared when it has none. Then skin and hair are snapped to
        /// swatches. A null customization or settings asset is ignored.
        /// </summary>
        public static void EnforceOwnedLook(CharacterCustomization c)
        {
            if (c == null || c.Settings == null)
            {
                return;
            }
            foreach (CharacterElementType type in Categories)
            {
                var presets = c.GetElementsPresets(type);
                int saved = c.characterSelectedElements.GetSelectedIndex(type);
                // A null preset list counts as empty, so any saved index of 0 or more is treated
                // as invalid.
                if (saved >= (presets == null ? 0 : presets.Count) || !OwnsItem(c, type, saved))
                {
                    int free = DefaultIndex(type);
                    if (free >= 0 && presets != null && presets.Count > 0)
                    {
                        c.SetElementByIndex(type, free);
                    }
                    else
                    {
                        c.ClearElement(type);
                    }
                }
            }
            EnforceColor(c, BodyColorPart.Skin, c.Skin, SkinSwatches);
            EnforceColor(c, BodyColorPart.Hair, c.Hair, HairSwatches);
        }
        /// <summary>
        /// Snaps the current color to the nearest swatch and writes that swatch back, so a color
        /// off the palette always ends as swatch 0 or an owned swatch.
        /// </summary>
        private static void EnforceColor(CharacterCustomization c, BodyColorPart part, Color value, Color[] swatches)
        {
            int index = FindClosestSwatchIndex(value, swatches);
            if (index != 0 && !PlayerProgressStore.OwnsCosmetic(ColorKey(part, index)))
            {
                index = 0;
            }
            c.SetBodyColor(part, swatches[index]);
        }
        /// <summary>
        /// Runs equip at once if the key is already owned; otherwise it asks for confirmation and
        /// equips only after TryBuyCosmetic succeeds. The cancel delegate does nothing, and the
        /// header is refreshed after either purchase outcome so the coin count stays current.
        /// </summary>
        private void Purchase(string key, int price, UnityAction equip)
        {
            if (PlayerProgressStore.OwnsCosmetic(key))
            {
                equip();
                return;
            }
            PopupManager.Popup_Show(new PopupContent("UNLOCK COSMETIC", "Unlock permanently for " + price + " coins? You have " + PlayerProgressStore.Coins + " coins.", false,
                delegate
                {
                    // A confirmation clicked after Close would otherwise change a preview that is
                    // no longer being edited.
                    if (!m_Open)
                    {
                        return;
                    }
                    if (PlayerProgressStore.TryBuyCosmetic(key, price))
                    {
                        equip();
                    }
                    else
                    {
                        PopupManager.Popup_Show(new PopupContent("NOT ENOUGH COINS", "Earn coins by playing matches.", true, null, null));
                    }
                    RefreshWardrobeHeader();
                },
                delegate { }));
        }

        public bool IsOpen { get { return m_Open; } }
        public CharacterCustomization Preview { get { return _previewCustomization; } }

        /// <summary>
        /// Re-applies the menu Animator controller after a CharacterCustomization
        /// prefab swap and disables root motion on the preview.
        /// </summary>
        public void RestorePreviewAnimation()
        {
            if (_previewCustomization == null)
            {
                return;
            }
            Animator animator = _previewCustomization.GetComponent<Animator>();
            if (animator == null)
            {
                return;
            }
            // Caches the controller from the first call, so later calls can restore it after a
            // settings swap replaces the Animator's controller.
            if (PreviewAnimatorController == null)
            {
                PreviewAnimatorController = animator.runtimeAnimatorController;
            }
            if (PreviewAnimatorController != null && animator.runtimeAnimatorController != PreviewAnimatorController)
            {
                animator.runtimeAnimatorController = PreviewAnimatorController;
                // Rebind and Update(0) apply the restored controller's pose in the same frame
                // instead of showing a default pose for one frame.
                animator.Rebind();
                animator.Update(0f);
            }
            // Root motion is turned off so the menu animation cannot drift the preview away from
            // the position FitPreview sets.
            animator.applyRootMotion = false;
        }

        private void Awake()
        {
            if (_root == null)
            {
                // Falls back to the Panel child, then to this object, so Hide and ShowPanel always
                // have something to toggle.
                Transform panel = transform.Find("Panel");
                _root = panel != null ? panel.gameObject : gameObject;
            }

            ResolveReferences();
            EnsureWired();
            // If Open runs before this object has ever been active, its SetActive(true) triggers
            // Awake after m_Open is set; this check keeps that Awake from hiding the panel just
            // opened.
            if (!m_Open)
            {
                Hide();
            }
        }

        private void EnsureWired()
        {
            if (m_Wired)
            {
                return;
            }
            m_Wired = true;

            // Back and Done share the same close action through PartyCharacterEditor.Instance;
            // nothing happens when no instance exists.
            Wire(_backButton, _backHeatButton, delegate { if (PartyCharacterEditor.Instance != null) PartyCharacterEditor.Instance.Close(true); });
            Wire(null, _doneHeatButton, delegate { if (PartyCharacterEditor.Instance != null) PartyCharacterEditor.Instance.Close(true); });
            Wire(_maleButton, _maleHeatButton, delegate { SetGender(false); });
            Wire(_femaleButton, _femaleHeatButton, delegate { SetGender(true); });

            // Uses the longer of the two button arrays so either plain buttons or PanelButtons
            // alone are enough to wire every category; indices past Categories are ignored.
            int categoryCount = Mathf.Max(_categoryButtons != null ? _categoryButtons.Length : 0,
                                          _categoryHeatButtons != null ? _categoryHeatButtons.Length : 0);
            for (int i = 0; i < categoryCount && i < Categories.Length; i++)
            {
                // A per-iteration copy, so each delegate keeps its own category instead of the
                // loop's final value.
                int idx = i;
                Wire(
                    _categoryButtons != null && i < _categoryButtons.Length ? _categoryButtons[i] : null,
                    _categoryHeatButtons != null && i < _categoryHeatButtons.Length ? _categoryHeatButtons[i] : null,
                    delegate { ShowCategory(Categories[idx]); });
            }

            if (_colorButtons != null)
            {
                for (int i = 0; i < _colorButtons.Length; i++)
                {
                    int colorIndex = i;
                    if (_colorButtons[i] != null)
                    {
                        // RemoveAllListeners before AddListener keeps repeated wiring from
                        // stacking several SelectColor calls on one click.
                        _colorButtons[i].onClick.RemoveAllListeners();
                        _colorButtons[i].onClick.AddListener(delegate { SelectColor(colorIndex); });
                    }
                }
            }
        }

        private void Hide()
        {
            if (_previewRoot != null)
            {
                // The preview is hidden first because it is a separate scene object that
                // deactivating this object does not reach.
                _previewRoot.SetActive(false);
            }
            gameObject.SetActive(false);
        }

        private void ShowPanel()
        {
            gameObject.SetActive(true);
            // Activates the Panel child by name first; _root is only used when no Panel child
            // exists.
            Transform panel = transform.Find("Panel");
            if (panel != null)
            {
                panel.gameObject.SetActive(true);
                return;
            }
            if (_root != null)
            {
                _root.SetActive(true);
            }
        }

        /// <summary>
        /// Fills only fields still unset, by fixed child paths under Panel; without a Panel child
        /// nothing is looked up.
        /// </summary>
        private void ResolveReferences()
        {
            Transform panel = transform.Find("Panel");
            if (panel == null)
            {
                return;
            }

            if (_title == null)
            {
                _title = panel.Find("Title")?.GetComponent<TMP_Text>();
            }
            if (_subtitle == null)
            {
                _subtitle = panel.Find("Subtitle")?.GetComponent<TMP_Text>();
            }

            Transform body = panel.Find("Body");
            Transform mainArea = body != null ? body.Find("MainArea") : null;

            if (_categoryTitle == null && mainArea != null)
            {
                _categoryTitle = mainArea.Find("CategoryTitle")?.GetComponent<TMP_Text>();
            }
            if (_categoryCounter == null && mainArea != null)
            {
                _categoryCounter = mainArea.Find("CategoryCounter")?.GetComponent<TMP_Text>();
            }
            if (_slotContent == null && mainArea != null)
            {
                _slotContent = mainArea.Find("Scroll/Viewport/Content");
            }

            Transform genderRow = panel.Find("GenderRow");
            if (_maleButton == null && genderRow != null)
            {
                _maleButton = genderRow.Find("Male")?.GetComponent<Button>();
            }
            if (_femaleButton == null && genderRow != null)
            {
                _femaleButton = genderRow.Find("Female")?.GetComponent<Button>();
            }
            if (_doneHeatButton == null)
            {
                _doneHeatButton = panel.Find("DoneButton")?.GetComponent<PanelButton>();
            }

            // Collects sidebar buttons in CategoryNames order, skipping missing rows. A missing
            // row shifts later entries down, so array index and category then no longer line up.
            if ((_categoryHeatButtons == null || _categoryHeatButtons.Length == 0) && body != null)
            {
                Transform sidebar = body.Find("CategorySidebar");
                if (sidebar != null)
                {
                    var found = new List<PanelButton>();
                    for (int i = 0; i < CategoryNames.Length; i++)
                    {
                        Transform row = sidebar.Find(CategoryNames[i] + "Row");
                        PanelButton btn = row != null ? row.Find("Button")?.GetComponent<PanelButton>() : null;
                        if (btn != null)
                        {
                            found.Add(btn);
                        }
                    }
                    if (found.Count > 0)
                    {
                        _categoryHeatButtons = found.ToArray();
                    }
                }
            }

            if ((_categoryHighlights == null || _categoryHighlights.Length == 0) && body != null)
            {
                Transform sidebar = body.Find("CategorySidebar");
                if (sidebar != null)
                {
                    var found = new List<Image>();
                    for (int i = 0; i < CategoryNames.Length; i++)
                    {
                        Transform row = sidebar.Find(CategoryNames[i] + "Row");
                        Image img = row != null ? row.GetComponent<Image>() : null;
                        if (img != null)
                        {
                            found.Add(img);
                        }
                    }
                    if (found.Count > 0)
                    {
                        _categoryHighlights = found.ToArray();
                    }
                }
            }

            if (_colorSection == null && mainArea != null)
            {
                _colorSection = mainArea.Find("ColorSection")?.gameObject;
            }
            // Color buttons and their Ring highlight images are collected from the Swatches
            // children in child order, but only when no buttons were assigned.
            Transform swatches = mainArea != null ? mainArea.Find("ColorSection/Swatches") : null;
            if (swatches != null)
            {
                if (_colorButtons == null || _colorButtons.Length == 0)
                {
                    var btns = new List<Button>();
                    var highlights = new List<Image>();
                    for (int i = 0; i < swatches.childCount; i++)
                    {
                        Transform child = swatches.GetChild(i);
                        Button btn = child.GetComponent<Button>();
                        if (btn != null)
                        {
                            btns.Add(btn);
                        }
                        Transform ring = child.Find("Ring");
                        if (ring != null)
                        {
                            highlights.Add(ring.GetComponent<Image>());
                        }
                    }
                    if (btns.Count > 0)
                    {
                        _colorButtons = btns.ToArray();
                    }
                    if (highlights.Count > 0)
                    {
                        _colorHighlights = highlights.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces existing listeners on both the plain and the Heat button with one shared
        /// action; either may be null.
        /// </summary>
        private static void Wire(Button button, PanelButton heatButton, UnityAction action)
        {
            if (button != null)
            {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(action);
            }
            if (heatButton != null)
            {
                heatButton.onClick.RemoveAllListeners();
                heatButton.onClick.AddListener(action);
            }
        }

        /// <summary>
        /// The arguments are optional overrides; without a preview CharacterCustomization from
        /// either source, a popup is shown and the editor stays closed.
        /// </summary>
        public void Open(CharacterCustomization customization, GameObject previewRoot)
        {
            if (customization != null)
            {
                _previewCustomization = customization;
            }
            if (previewRoot != null)
            {
                _previewRoot = previewRoot;
            }

            if (_previewCustomization == null)
            {
                PopupManager.Popup_Show(new PopupContent("CHARACTER EDITOR", "Assign a CustomizableCharacter in the CharacterEditor hierarchy.", true, null, null));
                return;
            }

            m_EditorRect = transform as RectTransform;
            if (m_EditorRect)
            {
                m_EditorOffsetMax = m_EditorRect.offsetMax;
            }
            m_NativeMenu = FindFirstObjectByType<NativeShiftMenu>(FindObjectsInactive.Include);
            if (_previewRoot)
            {
                m_PreviewPosition = _previewRoot.transform.position;
                m_PreviewScale = _previewRoot.transform.localScale;
                // Uses the preview's current distance from the menu camera, at least 2; for
                // example, a preview 1.5 units ahead gives a depth of 2. Without a menu camera the
                // depth is 3.
                m_PreviewDepth = m_NativeMenu && m_NativeMenu.MenuCamera
                    ? Mathf.Max(2f, m_NativeMenu.MenuCamera.WorldToScreenPoint(m_PreviewPosition).z)
                    : 3f;
            }
            m_WeaponPreview = GetComponent<CharacterWeaponPreview>();
            // Set before ShowPanel, so the Awake check sees the editor as open.
            m_Open = true;
            RestorePreviewAnimation();
            // Ownership is applied before reading gender and before any slot is drawn, so the
            // first view never shows an unowned item.
            EnforceOwnedLook(_previewCustomization);
            m_Female = IsFemaleSettings(_previewCustomization);

            if (_title != null)
            {
                _title.text = "CUSTOMIZE CHARACTER";
            }
            if (_subtitle != null)
            {
                _subtitle.text = "Create your look. Show them your style.";
            }

            EnsureWired();
            ShowPanel();
            // StyleWardrobe captures the scaler's current values before they are overridden with
            // 1600x900 below, so Close can restore them.
            StyleWardrobe();

            CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
            if (scaler != null)
            {
                scaler.referenceResolution = new Vector2(1600f, 900f);
                scaler.matchWidthOrHeight = 0.5f;
            }
            RefreshWardrobeHeader();

            if (_previewRoot != null)
            {
                _previewRoot.SetActive(true);
            }

            UpdateGenderButtons();
            ShowCategory(CharacterElementType.Head);
        }

        public void Close()
        {
            CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
            // Restores the scaler only when StyleWardrobe captured previous values; otherwise the
            // 1600x900 override would be replaced with defaults.
            if (m_Styled && scaler != null)
            {
                scaler.referenceResolution = m_PreviousReferenceResolution;
                scaler.matchWidthOrHeight = m_PreviousMatch;
            }
            if (m_EditorRect)
            {
                m_EditorRect.offsetMax = m_EditorOffsetMax;
            }
            if (_previewRoot)
            {
                _previewRoot.transform.position = m_PreviewPosition;
                _previewRoot.transform.localScale = m_PreviewScale;
            }
            m_Open = false;
            ClearSlots();
            Hide();
        }

        public void SetGender(bool female)
        {
            if (_previewCustomization == null)
            {
                return;
            }

            m_Female = female;
            // Switches by settings name; the preset lists and selected indices then belong to the
            // other gender.
            _previewCustomization.SwitchCharacterSettings(female ? "Female" : "Male");
            // Gender prefab swap can kill animator references on the instance.
            RestorePreviewAnimation();
            // Indices carried over from the previous gender may be out of range or unowned, so
            // ownership rules run again before the slots are rebuilt.
            EnforceOwnedLook(_previewCustomization);
            UpdateGenderButtons();
            ShowCategory(m_Category);
        }

        public void ShowWeaponSkins()
        {
            // Passing -1 matches no category, so every sidebar highlight is dimmed.
            UpdateCategoryHighlights(-1);
            if (_colorSection != null) _colorSection.SetActive(false);
            if (_categoryTitle != null) _categoryTitle.text = "WEAPON SKINS";
            if (_categoryCounter != null) _categoryCounter.text = "";
            if (_subtitle != null) _subtitle.text = "Permanent finishes for every weapon — equipped skins save automatically";
        }

        /// <summary>
        /// Switches the wardrobe back from weapon skins to a character category: hides the
        /// WeaponSkinShop on this object, resets the header, then updates highlights, the color
        /// picker and slots in that order. A type missing from Categories is titled "CUSTOMIZE" and
        /// highlights nothing.
        /// </summary>
        public void ShowCategory(CharacterElementType type)
        {
            WeaponSkinShop shop = GetComponent<WeaponSkinShop>();
            if (shop != null) shop.Hide();
            RefreshWardrobeHeader();
            m_Category = type;
            int categoryIndex = Array.IndexOf(Categories, type);
            string label = categoryIndex >= 0 ? CategoryNames[categoryIndex] : "CUSTOMIZE";
            if (_categoryTitle != null)
            {
                _categoryTitle.text = label;
            }

            UpdateCategoryHighlights(categoryIndex);
            UpdateColorPickerForCategory();
            RebuildSlots();
        }

        /// <summary>
        /// Equips an owned preset; an unowned one starts a 150-coin purchase. Out-of-range indices
        /// and a missing preview are ignored.
        /// </summary>
        public void SelectElement(CharacterElementType type, int index)
        {
            if (_previewCustomization == null)
            {
                return;
            }

            var presets = _previewCustomization.GetElementsPresets(type);
            if (index < 0 || presets == null || index >= presets.Count)
            {
                return;
            }
            if (!OwnsItem(_previewCustomization, type, index))
            {
                string key = ItemKey(_previewCustomization, type, index);
                // The gender at click time is captured because the index refers to that gender's
                // preset list; if gender changed before purchase confirmation, equipping is
                // skipped.
                bool gender = m_Female;
                Purchase(key, 150, delegate { if (gender == m_Female) SelectElement(type, index); });
                return;
            }

            _previewCustomization.SetElementByIndex(type, index);
            RebuildSlots();
        }

        public void ClearCurrentCategory()
        {
            if (_previewCustomization == null)
            {
                return;
            }

            // Resets to the always-owned free state, so no ownership check is needed.
            int freeIndex = DefaultIndex(m_Category);
            if (freeIndex >= 0)
            {
                _previewCustomization.SetElementByIndex(m_Category, freeIndex);
            }
            else
            {
                _previewCustomization.ClearElement(m_Category);
            }
            RebuildSlots();
        }

        private void SelectColor(int index)
        {
            // Only acts while Head or Hair is shown, since only those categories set a swatch
            // table and a color part.
            if (_previewCustomization == null || m_ActiveSwatches == null || !m_ActiveColorPart.HasValue)
            {
                return;
            }

            if (index < 0 || index >= m_ActiveSwatches.Length)
            {
                return;
            }

            BodyColorPart part = m_ActiveColorPart.Value;
            if (index != 0 && !PlayerProgressStore.OwnsCosmetic(ColorKey(part, index)))
            {
                // The callback re-selects only if the same body part is still shown, since the
                // index belongs to that part's swatch table.
                Purchase(ColorKey(part, index), 50, delegate { if (m_ActiveColorPart == part) SelectColor(index); });
                return;
            }
            m_SelectedColorIndex = index;
            _previewCustomization.SetBodyColor(m_ActiveColorPart.Value, m_ActiveSwatches[index]);
            // Re-running the picker recomputes the selected index from the applied color and
            // redraws prices and outlines.
            UpdateColorPickerForCategory();
        }

        // AdvancedPeopleSystem.CharacterCustomization.SetBodyColor(BodyColorPart, Color):
        // BodyColorPart 0 = Skin, 2 = Hair.
        private void UpdateColorPickerForCategory()
        {
            // Looks up the color section here too, in case ResolveReferences ran before the
            // hierarchy had it.
            if (_colorSection == null)
            {
                var panel = transform.Find("Panel");
                var mainArea = panel != null ? panel.Find("Body/MainArea") : null;
                if (mainArea != null) _colorSection = mainArea.Find("ColorSection")?.gameObject;
            }
            m_ActiveSwatches = null;
            m_ActiveColorPart = null;

            if (m_Category == CharacterElementType.Head)
            {
                m_ActiveSwatches = SkinSwatches;
                m_ActiveColorPart = BodyColorPart.Skin;
            }
            else if (m_Category == CharacterElementType.Hair)
            {
                m_ActiveSwatches = HairSwatches;
                m_ActiveColorPart = BodyColorPart.Hair;
            }

            if (_colorSection != null)
            {
                _colorSection.SetActive(m_ActiveSwatches != null);
            }

            if (m_ActiveSwatches == null || _colorButtons == null)
            {
                return;
            }

            Color currentColor = m_ActiveColorPart == BodyColorPart.Hair
                ? _previewCustomization.Hair
                : _previewCustomization.Skin;
            // The highlighted swatch is derived from the live color rather than remembered, so it
            // stays correct after gender or preset switches.
            m_SelectedColorIndex = FindClosestSwatchIndex(currentColor, m_ActiveSwatches);

            for (int i = 0; i < _colorButtons.Length; i++)
            {
                if (_colorButtons[i] == null)
                {
                    continue;
                }

                // Buttons beyond the swatch count are hidden; with 9 swatches and 12 buttons,
                // buttons 9 to 11 are deactivated.
                bool active = i < m_ActiveSwatches.Length;
                _colorButtons[i].gameObject.SetActive(active);
                if (active)
                {
                    Image swatch = _colorButtons[i].GetComponent<Image>();
                    if (swatch != null)
                    {
                        swatch.color = m_ActiveSwatches[i];
                    }
                    TMP_Text price = _colorButtons[i].GetComponentInChildren<TMP_Text>();
                    if (price != null)
                    {
                        bool owned = i == 0 || PlayerProgressStore.OwnsCosmetic(ColorKey(m_ActiveColorPart.Value, i));
                        // An owned swatch shows an empty price label; others show the 50-coin
                        // price that SelectColor charges.
                        price.text = owned ? "" : "50";
                    }
                }
            }

            UpdateColorHighlights();
        }

        private void UpdateGenderButtons()
        {
            SetToggleVisual(_maleButton, _maleHeatButton, !m_Female);
            SetToggleVisual(_femaleButton, _femaleHeatButton, m_Female);
        }

        /// <summary>
        /// Selected buttons get a blue background and an opaque border; unselected ones get a dark
        /// background and a fully transparent border.
        /// </summary>
        private static void SetToggleVisual(Button button, PanelButton heatButton, bool selected)
        {
            Color normalColor = new Color(0f, 0.47f, 1f, 0.35f);
            Color dimColor = new Color(0.08f, 0.1f, 0.16f, 0.92f);
            if (button != null)
            {
                Image bg = button.GetComponent<Image>();
                if (bg != null)
                {
                    bg.color = selected ? normalColor : dimColor;
                }
                Transform border = button.transform.Find("Border");
                if (border != null)
                {
                    Image borderImg = border.GetComponent<Image>();
                    if (borderImg != null)
                    {
                        borderImg.color = selected ? new Color(0f, 0.47f, 1f, 1f) : new Color(0f, 0.47f, 1f, 0f);
                    }
                }
            }
            if (heatButton != null)
            {
                SetPanelSelected(heatButton, selected);
            }
        }

        private static void SetPanelSelected(PanelButton panelButton, bool selected)
        {
            if (panelButton == null)
            {
                return;
            }
            panelButton.isSelected = selected;
            panelButton.UpdateUI();
        }

        private void UpdateCategoryHighlights(int selectedIndex)
        {
            if (_categoryHighlights == null)
            {
                return;
            }

            Color selectedColor = new Color(0f, 0.47f, 1f, 0.28f);
            Color dimColor = new Color(0.05f, 0.08f, 0.14f, 0.65f);
            for (int i = 0; i < _categoryHighlights.Length; i++)
            {
                if (_categoryHighlights[i] != null)
                {
                    _categoryHighlights[i].color = (i == selectedIndex) ? selectedColor : dimColor;
                }
                if (_categoryHeatButtons != null && i < _categoryHeatButtons.Length && _categoryHeatButtons[i] != null)
                {
                    // The PanelButton at the same index is marked selected alongside the highlight
                    // image, so both kinds of sidebar stay in sync.
                    SetPanelSelected(_categoryHeatButtons[i], i == selectedIndex);
                }
            }
        }

        private void UpdateColorHighlights()
        {
            if (_colorHighlights == null)
            {
                return;
            }

            int activeCount = m_ActiveSwatches != null ? m_ActiveSwatches.Length : 0;
            for (int i = 0; i < _colorHighlights.Length; i++)
            {
                if (_colorHighlights[i] != null)
                {
                    // Ring images are always turned off; selection is shown only through the
                    // swatch button's Outline.
                    _colorHighlights[i].enabled = false;
                }
                if (_colorButtons != null && i < _colorButtons.Length && _colorButtons[i] != null)
                {
                    Outline outline = _colorButtons[i].GetComponent<Outline>();
                    if (outline != null)
                    {
                        outline.effectColor = new Color(1f, 0.8f, 0.3f);
                        outline.effectDistance = new Vector2(2f, -2f);
                        // The outline shows only on the selected swatch and only when that index
                        // is within the active table.
                        outline.enabled = i < activeCount && i == m_SelectedColorIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the swatch with the smallest squared RGB distance; alpha is
        /// ignored. Ties keep the earlier index because the comparison is strict, and a null or
        /// empty table returns 0.
        /// </summary>
        private static int FindClosestSwatchIndex(Color color, Color[] swatches)
        {
            if (swatches == null || swatches.Length == 0)
            {
                return 0;
            }

            int best = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < swatches.Length; i++)
            {
                float d = ColorDistance(color, swatches[i]);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Squared Euclidean distance in RGB; the square root is skipped because only the ordering
        /// matters.
        /// </summary>
        private static float ColorDistance(Color a, Color b)
        {
            float dr = a.r - b.r;
            float dg = a.g - b.g;
            float db = a.b - b.b;
            return dr * dr + dg * dg + db * db;
        }

        private void RebuildSlots()
        {
            if (_previewCustomization == null || _slotContent == null)
            {
                return;
            }

            string genderPrefix = m_Female ? "Female" : "Male";
            // Slot rows are prebuilt children named by gender and category, for example
            // "Female_Hair"; only the matching one stays active, and all rows are hidden when none
            // matches.
            Transform active = _slotContent.Find(genderPrefix + "_" + m_Category);
            for (int i = 0; i < _slotContent.childCount; i++)
            {
                _slotContent.GetChild(i).gameObject.SetActive(_slotContent.GetChild(i) == active);
            }
            if (active == null)
            {
                return;
            }
            ScrollRect scroll = _slotContent.GetComponentInParent<ScrollRect>();
            if (scroll != null)
            {
                scroll.StopMovement();
                // Forcing a canvas update first makes the content size current, so resetting to 1
                // scrolls to the top of the newly shown row.
                Canvas.ForceUpdateCanvases();
                scroll.verticalNormalizedPosition = 1f;
            }

            List<CharacterElementsPreset> presets = _previewCustomization.GetElementsPresets(m_Category);
            int selectedIndex = _previewCustomization.characterSelectedElements.GetSelectedIndex(m_Category);
            // True for optional categories (free index -1), which display an extra empty slot. For
            // Hair with 5 presets and nothing equipped, the counter reads "1 / 6"; with preset 2
            // equipped it reads "4 / 6".
            bool hasFreeDefault = DefaultIndex(m_Category) < 0;
            if (_categoryCounter != null)
            {
                _categoryCounter.text = (selectedIndex + (hasFreeDefault ? 2 : 1)) + " / " + ((presets == null ? 0 : presets.Count) + (hasFreeDefault ? 1 : 0));
            }

            PartyCharacterSlot[] slots = active.GetComponentsInChildren<PartyCharacterSlot>(true);
            for (int i = 0; i < slots.Length; i++)
            {
                PartyCharacterSlot slot = slots[i];
                int presetIndex = slot.PresetIndex;
                if (presetIndex < 0)
                {
                    // A slot with a negative PresetIndex is the empty option, marked selected when
                    // nothing is equipped.
                    slot.Bind(this, m_Category, -1, "DEFAULT\nFREE", selectedIndex < 0, true);
                    continue;
                }
                if (presets == null || presetIndex >= presets.Count)
                {
                    // Prebuilt slots beyond this preset list are hidden rather than bound.
                    slot.gameObject.SetActive(false);
                    continue;
                }
                string label = FormatPresetLabel(presets[presetIndex].name);
                label += presetIndex == DefaultIndex(m_Category)
                    ? "\nDEFAULT / FREE"
                    : (OwnsItem(_previewCustomization, m_Category, presetIndex) ? "\nOWNED" : "\n150 COINS");
                slot.Bind(this, m_Category, presetIndex, label, selectedIndex == presetIndex, false);
            }
        }
        private void RefreshWardrobeHeader()
        {
            if (_subtitle != null) _subtitle.text = PlayerProgressStore.Coins + " COINS    /    Items 150 - Colors 50    /    DONE saves your active character";
            for (int i = 0; i < m_PresetButtons.Count; i++)
            {
                // The active slot's button is marked with a trailing asterisk and a teal
                // background; the others get a dark background.
                m_PresetButtons[i].GetComponentInChildren<TMP_Text>().text = "CHARACTER " + (i + 1) + (PlayerProgressStore.ActiveCharacter == i ? "  *" : "");
                m_PresetButtons[i].GetComponent<Image>().color = PlayerProgressStore.ActiveCharacter == i ? new Color(.08f,.4f,.52f) : new Color(.1f,.14f,.2f);
            }
        }
        /// <summary>
        /// Switches to another saved character slot: stores the current look, loads the target
        /// slot's JSON, normalizes it through the ownership rules, and writes the result back.
        /// Choosing the active slot does nothing.
        /// </summary>
        private void SwitchPreset(int slot)
        {
            if (slot == PlayerProgressStore.ActiveCharacter)
            {
                return;
            }
            PartyCharacterStore.SaveFrom(_previewCustomization);
            string data = PlayerProgressStore.CharacterAt(slot);
            if (string.IsNullOrEmpty(data))
            {
                // Every player starts equal. Empty preset slots are Male, with no
                // extra gear and the original body colors.
                _previewCustomization.SwitchCharacterSettings("Male");
                foreach (CharacterElementType type in Categories)
                {
                    int free = DefaultIndex(type);
                    if (free >= 0) _previewCustomization.SetElementByIndex(type, free);
                    else _previewCustomization.ClearElement(type);
                }
                _previewCustomization.SetBodyColor(BodyColorPart.Skin, SkinSwatches[0]);
                _previewCustomization.SetBodyColor(BodyColorPart.Hair, HairSwatches[0]);
                // Serializes the freshly reset look so the empty slot goes through the same JSON
                // apply path as a saved one.
                data = _previewCustomization.GetSetupStringData(CharacterCustomizationSetup.CharacterFileSaveFormat.JSON);
            }
            PartyCharacterStore.TryApplyJson(_previewCustomization, data);
            RestorePreviewAnimation();
            EnforceOwnedLook(_previewCustomization);
            // The normalized look is written back, so any items the player does not own are not
            // kept in the slot.
            PlayerProgressStore.SaveCharacter(slot, _previewCustomization.GetSetupStringData(CharacterCustomizationSetup.CharacterFileSaveFormat.JSON));
            m_Female = IsFemaleSettings(_previewCustomization);
            UpdateGenderButtons();
            ShowCategory(m_Category);
            RefreshWardrobeHeader();
        }
        private void StyleWardrobe()
        {
            // Runs once per component; later opens reuse the first captured scaler values and
            // wiring.
            if (m_Styled) return;
            m_Styled = true;
            CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
            if (scaler != null)
            {
                m_PreviousReferenceResolution = scaler.referenceResolution;
                m_PreviousMatch = scaler.matchWidthOrHeight;
            }
            m_PresetButtons.Clear();
            if (_presetButtons == null) return;
            for (int i = 0; i < _presetButtons.Length; i++)
            {
                int slot = i;
                Button button = _presetButtons[i];
                if (button == null) continue;
                button.onClick.RemoveAllListeners();
                // Uses the captured slot number, so each button keeps its own index; null entries
                // are skipped and not added to m_PresetButtons.
                button.onClick.AddListener(delegate { SwitchPreset(slot); });
                m_PresetButtons.Add(button);
            }
        }
        /// <summary>
        /// Strips the word Type from preset names and uppercases them: "Hair Type 3" becomes "HAIR
        /// 3", and "Type 2" becomes "2". A null or empty name becomes "ITEM".
        /// </summary>
        private static string FormatPresetLabel(string presetName)
        {
            if (string.IsNullOrEmpty(presetName))
            {
                return "ITEM";
            }
            return presetName.Replace(" Type ", " ").Replace("Type ", string.Empty).ToUpperInvariant();
        }

        private void ClearSlots()
        {
            // Preset rows are part of the prefab hierarchy. The next Open/ShowCategory
            // activates the matching existing row instead of destroying/recreating UI.
        }

        /// <summary>
        /// Gender is read from the settings asset's name: any name containing "Female" in any
        /// letter case counts as female, and a missing customization or settings asset counts as
        /// male.
        /// </summary>
        private static bool IsFemaleSettings(CharacterCustomization c)
        {
            if (c == null || c.Settings == null)
            {
                return false;
            }

            string name = c.Settings.name;
            return name != null && name.IndexOf("Female", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
