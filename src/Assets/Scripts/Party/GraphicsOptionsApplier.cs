/*
 * Pushes the player's stored graphics options into Unity's quality settings, the active Universal
 * Render Pipeline asset, a runtime post-processing volume and each game camera. Initialize runs
 * before the first scene loads, records the per-level pipeline assets and texture defaults, and
 * hooks Apply to settings changes. Each Apply builds a fresh copy of the current level's asset and
 * makes it current, then writes volume overrides, texture limits and field of view. Per-camera
 * anti-aliasing and a once-a-second field-of-view check run from the beginCameraRendering hook. On
 * quit, Shutdown puts renderer features and the pipeline override back.
 */
namespace Unity.FPS.Party
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.Universal;
    using UnityEngine.SceneManagement;
    using Unity.FPS.Game;
    using Unity.FPS.Gameplay;

    public static class GraphicsOptionsApplier
    {
        /// <summary>
        /// First-seen isActive value of each ambient occlusion feature, taken before it is first
        /// toggled, so Auto and Shutdown can return it to that state.
        /// </summary>
        private static readonly Dictionary<ScriptableRendererFeature, bool> s_OriginalFeatures =
            new Dictionary<ScriptableRendererFeature, bool>();
        /// <summary>
        /// Must stay above the priority of the scene's own volumes for these overrides to win;
        /// parameters left unoverridden still come from those volumes.
        /// </summary>
        private const float VolumePriority = 50f;

        /// <summary>
        /// URP asset per quality-level index; a level whose asset is not URP never gets an entry,
        /// so ApplyPipeline changes nothing at that level.
        /// </summary>
        private static readonly Dictionary<int, UniversalRenderPipelineAsset> s_Tiers =
            new Dictionary<int, UniversalRenderPipelineAsset>();
        /// <summary>
        /// -1 marks the mipmap limit and anisotropic mode as not yet recorded.
        /// </summary>
        private static int s_BaseMipLimit = -1;

        /// <summary>
        /// s_Base is the tier the current copy came from; s_Copy is the single live copy, replaced
        /// and destroyed on each ApplyPipeline.
        /// </summary>
        private static UniversalRenderPipelineAsset s_Base, s_Copy;
        private static Volume s_Volume;
        private static VolumeProfile s_Profile;
        private static float s_NextFovCheck;
        private static AnisotropicFiltering s_BaseAnisotropic;

        /// <summary>
        /// Runs on every Apply: texture defaults are taken only on the first call and each level is
        /// cached once, so later calls only add levels not yet seen.
        /// </summary>
        private static void CacheTiers()
        {
            if (s_BaseMipLimit < 0)
            {
                s_BaseMipLimit = QualitySettings.globalTextureMipmapLimit;
                s_BaseAnisotropic = QualitySettings.anisotropicFiltering;
            }
            for (int level = 0; level < QualitySettings.names.Length; level++)
            {
                if (!s_Tiers.ContainsKey(level) &&
                    QualitySettings.GetRenderPipelineAssetAt(level) is UniversalRenderPipelineAsset asset)
                {
                    s_Tiers[level] = asset;
                }
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // With no graphics device, as in batch runs, no hook is installed and nothing is
            // applied.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }
            // Removing before adding leaves exactly one subscription even if Initialize runs more
            // than once in a process.
            GameSettingsStore.SettingsChanged -= Apply;
            GameSettingsStore.SettingsChanged += Apply;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            Application.quitting -= Shutdown;
            Application.quitting += Shutdown;
            // Caching first means the first copy and the Auto texture options start from the
            // untouched values.
            CacheTiers();
            GameSettingsStore.EnsureLoaded();
            Apply();
        }

        /// <summary>
        /// A newly loaded scene can bring a new player, so the field of view is pushed again.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplyFieldOfView();
        }

        /// <summary>
        /// Every option is rewritten from the store on each call, so repeating it with unchanged
        /// settings gives the same state, though a new asset copy is still swapped in.
        /// </summary>
        public static void Apply()
        {
            ApplyPipeline();
            ApplyPostEffects();
            ApplyTextures();
            ApplyFieldOfView();
        }

        // MSAA, render scale, upscaling and shadows live in the pipeline ASSET.
        // A copy of the active tier's asset is changed and made current, so the
        // built-in tiers themselves are never modified.
        private static void ApplyPipeline()
        {
            int level = QualitySettings.GetQualityLevel();
            CacheTiers();
            if (!s_Tiers.TryGetValue(level, out UniversalRenderPipelineAsset asset) || asset == null)
            {
                return;
            }

            // The old copy is destroyed only after the new one is current, so the pipeline never
            // points at a destroyed asset.
            UniversalRenderPipelineAsset previousCopy = s_Copy;
            s_Base = asset;
            // Copying from the cached tier rather than editing s_Copy means an option set back to
            // Auto returns to the tier's value instead of keeping the last forced one.
            s_Copy = Object.Instantiate(asset);
            s_Copy.name = asset.name + " (player settings)";

            // 0 keeps the tier's sample count; 1 to 3 use one sample, with 2 and 3 choosing FXAA
            // and SMAA in BeforeCamera; 4, 5 and 6 map to 2, 4 and 8 samples, e.g. option 5 gives
            // 4x MSAA.
            int msaa = GameSettingsStore.GetOption(GraphicsOption.AntiAliasing);
            if (msaa >= 1)
            {
                s_Copy.msaaSampleCount = msaa switch { 4 => 2, 5 => 4, 6 => 8, _ => 1 };
            }

            // Index 0 keeps the tier's scale; any other index reads RenderScaleValues at that
            // position, so it must be below that array's length.
            int scale = GameSettingsStore.GetOption(GraphicsOption.RenderScale);
            if (scale >= 1)
            {
                s_Copy.renderScale = GameSettingsStore.RenderScaleValues[scale];
            }

            int upscale = GameSettingsStore.GetOption(GraphicsOption.UpscalingFilter);
            if (upscale == 1)
            {
                s_Copy.upscalingFilter = UpscalingFilterSelection.Linear;
            }
            else if (upscale == 2)
            {
                s_Copy.upscalingFilter = UpscalingFilterSelection.FSR;
            }

            // 1 disables shadows by zeroing the distance and keeps the tier's resolution and
            // cascades; 2 to 5 set all three, e.g. 3 gives a 1024 shadowmap, distance 50 and 2
            // cascades.
            int shadows = GameSettingsStore.GetOption(GraphicsOption.Shadows);
            switch (shadows)
            {
                case 1: s_Copy.shadowDistance = 0f; break;
                case 2: SetShadows(512, 30f, 1); break;
                case 3: SetShadows(1024, 50f, 2); break;
                case 4: SetShadows(2048, 70f, 2); break;
                case 5: SetShadows(4096, 90f, 4); break;
                default: break; // Auto leaves the tier's own values
            }

            QualitySettings.renderPipeline = s_Copy;
            if (previousCopy != null)
            {
                Object.Destroy(previousCopy);
            }

            // Ambient occlusion is set through the renderer data referenced by the new copy.
            ApplyAmbientOcclusion(s_Copy);
        }

        private static void SetShadows(int resolution, float distance, int cascades)
        {
            s_Copy.mainLightShadowmapResolution = resolution;
            s_Copy.shadowDistance = distance;
            s_Copy.shadowCascadeCount = cascades;
        }

        // Ambient occlusion is a RENDERER FEATURE, not an asset property. Auto
        // restores the feature's authored state.
        private static void ApplyAmbientOcclusion(UniversalRenderPipelineAsset asset)
        {
            // Choice 0 restores the recorded state, 2 turns the feature on and any other value
            // turns it off. Only the first renderer is searched, and any feature whose type name
            // contains ScreenSpaceAmbientOcclusion is switched.
            int choice = GameSettingsStore.GetOption(GraphicsOption.AmbientOcclusion);
            ScriptableRendererData data = asset.rendererDataList != null && asset.rendererDataList.Length > 0
                ? asset.rendererDataList[0]
                : null;
            if (data == null)
            {
                return;
            }
            foreach (ScriptableRendererFeature feature in data.rendererFeatures)
            {
                if (feature == null || !feature.GetType().Name.Contains("ScreenSpaceAmbientOcclusion"))
                {
                    continue;
                }
                // Recording on first sight keeps the authored state; recording later would capture
                // a value this method had set.
                if (!s_OriginalFeatures.ContainsKey(feature))
                {
                    s_OriginalFeatures[feature] = feature.isActive;
                }
                feature.SetActive(choice == 0 ? s_OriginalFeatures[feature] : choice == 2);
            }
        }

        /// <summary>
        /// The features were toggled directly with SetActive, so each still-alive one gets its
        /// recorded state back before the pipeline override is dropped.
        /// </summary>
        private static void Shutdown()
        {
            foreach (KeyValuePair<ScriptableRendererFeature, bool> kvp in s_OriginalFeatures)
            {
                if (kvp.Key != null)
                {
                    kvp.Key.SetActive(kvp.Value);
                }
            }
            s_OriginalFeatures.Clear();

            // Comparing against s_Copy leaves alone any pipeline something else installed later.
            if (s_Base != null && QualitySettings.renderPipeline == s_Copy)
            {
                QualitySettings.renderPipeline = null;
            }
        }

        // Post-process anti-aliasing and MSAA are per camera. They are set on
        // base cameras before every render because cameras are created and
        // destroyed as scenes change.
        private static void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            if (camera == null || camera.cameraType != CameraType.Game)
            {
                return;
            }

            // At most once per unscaled second, so a player spawned after the scene loaded still
            // gets the stored field of view without a lookup on every camera each frame.
            if (Time.unscaledTime >= s_NextFovCheck)
            {
                s_NextFovCheck = Time.unscaledTime + 1f;
                ApplyFieldOfView();
            }

            int msaa = GameSettingsStore.GetOption(GraphicsOption.AntiAliasing);
            // Auto leaves each camera's authored anti-aliasing and MSAA flag as they are.
            if (msaa == 0)
            {
                return;
            }
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            if (data == null || data.renderType == CameraRenderType.Overlay)
            {
                return;
            }
            // E.g. option 3 gives high-quality SMAA without MSAA; option 5 gives no post-process
            // AA but allows the asset's 4x MSAA; option 1 disables both.
            data.antialiasing = msaa switch
            {
                2 => AntialiasingMode.FastApproximateAntialiasing,
                3 => AntialiasingMode.SubpixelMorphologicalAntiAliasing,
                _ => AntialiasingMode.None,
            };
            if (msaa == 3)
            {
                data.antialiasingQuality = AntialiasingQuality.High;
            }
            camera.allowMSAA = msaa >= 4;
        }

        // The weapon manager owns the default field of view, so the setting is
        // pushed onto the local player's manager.
        private static void ApplyFieldOfView()
        {
            // Does nothing until a local manager exists; the Approximately check avoids rewriting
            // the value each second when it already matches.
            PlayerWeaponsManager manager = PlayerWeaponsManager.FindLocalManager();
            if (manager != null && !Mathf.Approximately(manager.DefaultFov, GameSettingsStore.FieldOfView))
            {
                manager.DefaultFov = GameSettingsStore.FieldOfView;
            }
        }

        // URP post effects are volume components. A global volume with a HIGHER
        // priority than the environment profiles only owns the parameters it
        // overrides, so sky, exposure and color grading keep rendering exactly
        // as their profile authored them while motion blur, grain, vignette and
        // bloom follow this selection.
        private static void ApplyPostEffects()
        {
            EnsureVolume();
            if (s_Profile == null)
            {
                return;
            }

            // Bloom choice 0 leaves intensity unoverridden so scene volumes decide; 1 forces 0, 2
            // forces 0.12 and 3 forces 0.45.
            Bloom bloom = Get<Bloom>();
            int bloomChoice = GameSettingsStore.GetOption(GraphicsOption.Bloom);
            bloom.intensity.overrideState = bloomChoice >= 1;
            bloom.intensity.value = bloomChoice switch { 1 => 0f, 2 => 0.12f, 3 => 0.45f, _ => 0f };

            MotionBlur blur = Get<MotionBlur>();
            int blurChoice = GameSettingsStore.GetOption(GraphicsOption.MotionBlur);
            // Motion blur and grain are always overridden, so scene values never show through:
            // blur is 0.15 for 1, 0.35 for 2, otherwise 0; grain is 0.25 only for 1.
            blur.active = true;
            blur.intensity.overrideState = true;
            blur.intensity.value = blurChoice switch { 1 => 0.15f, 2 => 0.35f, _ => 0f };

            FilmGrain grain = Get<FilmGrain>();
            grain.active = true;
            grain.intensity.overrideState = true;
            grain.intensity.value = GameSettingsStore.GetOption(GraphicsOption.FilmGrain) == 1 ? 0.25f : 0f;

            Vignette vignette = Get<Vignette>();
            // Option 0 forces vignette intensity to 0; any other value leaves the override off, so
            // the scene's vignette applies.
            bool vignetteOn = GameSettingsStore.GetOption(GraphicsOption.Vignette) == 0;
            vignette.intensity.overrideState = vignetteOn;
            vignette.intensity.value = 0f;
        }

        /// <summary>
        /// Requires s_Profile; a missing component is added with every parameter unoverridden, so
        /// only the parameters the caller flags take effect.
        /// </summary>
        private static T Get<T>() where T : VolumeComponent
        {
            if (!s_Profile.TryGet(out T effect))
            {
                effect = s_Profile.Add<T>(false);
            }
            effect.active = true;
            return effect;
        }

        private static void EnsureVolume()
        {
            if (s_Volume != null)
            {
                return;
            }
            // DontSave keeps the object out of saved scenes and DontDestroyOnLoad keeps it across
            // loads, so one volume serves the session.
            GameObject holder = new GameObject("Player graphics options (runtime volume)");
            holder.hideFlags = HideFlags.DontSave;
            Object.DontDestroyOnLoad(holder);
            s_Volume = holder.AddComponent<Volume>();
            s_Volume.isGlobal = true;
            s_Volume.priority = VolumePriority;
            s_Profile = ScriptableObject.CreateInstance<VolumeProfile>();
            s_Profile.hideFlags = HideFlags.DontSave;
            s_Volume.sharedProfile = s_Profile;
        }

        // 0 is "use the tier's own mipmap limit" -- the global setter must not
        // be driven to an out-of-range value.
        private static void ApplyTextures()
        {
            // Detail 1 maps to limit 0 (full-size textures), 2 to limit 1, and so on; 0 restores
            // the recorded default, clamped so the -1 sentinel is never written.
            int detail = GameSettingsStore.GetOption(GraphicsOption.TextureQuality);
            QualitySettings.globalTextureMipmapLimit =
                detail >= 1 ? detail - 1 : Mathf.Max(0, s_BaseMipLimit);
            // 0 restores the recorded mode; values outside 0 to 3 leave the current mode in place.
            switch (GameSettingsStore.GetOption(GraphicsOption.Anisotropic))
            {
                case 0:
                    QualitySettings.anisotropicFiltering = s_BaseAnisotropic;
                    break;
                case 1:
                    QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
                    break;
                case 2:
                    QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
                    break;
                case 3:
                    QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
                    break;
            }
        }
    }
}
