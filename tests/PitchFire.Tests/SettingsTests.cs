/*
 * Checks GameSettingsStore: each setter stores a value, raises SettingsChanged and pushes graphics
 * choices into QualitySettings, a copied URP asset, game cameras and the player's field of view.
 * Values are written to PlayerPrefs, so reloading statics after an Engine.Reset over the same
 * folder reads them back. Option indexes are kept within their label arrays, and the shadows
 * switch is tied to the Shadows option. Every test starts from ResetStatics, so stored or default
 * values are loaded fresh.
 */
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace PitchFire.Tests
{
    // Job 14/15: the settings store and the graphics options applied from it.
    public class SettingsTests : TestGame
    {
        public SettingsTests()
        {
            GameSettingsStore.ResetStatics(); // what a new play session does (SubsystemRegistration)
        }

        [Fact]
        public void GraphicsOptionsAreAppliedWhenASettingChanges()
        {
            // A player with a PlayerWeaponsManager gives the field-of-view setting an object whose
            // DefaultFov can be checked.
            GameObject player = new GameObject("Player");
            player.AddComponent<PlayerInputHandler>();
            PlayerWeaponsManager weapons = player.AddComponent<PlayerWeaponsManager>();
            // A camera must exist before frames run so the per-camera antialiasing and shadow
            // settings have a target.
            Camera camera = new GameObject("Camera").AddComponent<Camera>();
            Engine.Boot(new string[0], null); // GraphicsOptionsApplier subscribes before the first scene

            // Options are indexes into their label lists, not raw engine values. Anisotropic index
            // 3 ends up as ForceEnable.
            GameSettingsStore.SetOption(GraphicsOption.Anisotropic, 3);
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
            // TextureQuality index 3 becomes mipmap limit 2, so an index is not the mip limit
            // itself.
            GameSettingsStore.SetOption(GraphicsOption.TextureQuality, 3);
            Assert.Equal(2, QualitySettings.globalTextureMipmapLimit);
            GameSettingsStore.SetFieldOfView(90);
            Assert.Equal(90f, weapons.DefaultFov);
            // The applier creates its own volume object, found here by its exact name.
            Assert.NotNull(GameObject.Find("Player graphics options (runtime volume)"));

            GameSettingsStore.SetOption(GraphicsOption.AntiAliasing, 5); // MSAA 4x
            // RenderScale index 1 maps to a render scale of 0.5 in the assertion below.
            GameSettingsStore.SetOption(GraphicsOption.RenderScale, 1);
            // Shadows index 4 gives a shadow distance of 70 and 2 cascades.
            GameSettingsStore.SetOption(GraphicsOption.Shadows, 4);
            var pipeline = (UniversalRenderPipelineAsset)QualitySettings.renderPipeline; // a copy: the quality tier is left as it is
            // The active pipeline must differ from the asset stored for the current quality level,
            // so edits never reach that shared asset.
            Assert.NotSame(QualitySettings.GetRenderPipelineAssetAt(QualitySettings.GetQualityLevel()), pipeline);
            Assert.Equal((4, 0.5f, 70f, 2), (pipeline.msaaSampleCount, pipeline.renderScale, pipeline.shadowDistance, pipeline.shadowCascadeCount));
            GameSettingsStore.SetOption(GraphicsOption.AntiAliasing, 2); // FXAA: set on each game camera as it renders
            // One engine tick lets the camera render, which is when FXAA is written to its
            // additional data.
            Engine.Tick();
            Assert.Equal(AntialiasingMode.FastApproximateAntialiasing, camera.GetUniversalAdditionalCameraData().antialiasing);
            GameSettingsStore.SetOption(GraphicsOption.DynamicResolution, 1); // the camera keeps its shadows: only the Shadows switch turns them off
            Assert.True(camera.GetUniversalAdditionalCameraData().renderShadows);
        }

        [Fact]
        public void SettingsAreReadBackFromPlayerPrefsAfterARestart()
        {
            // Each setter writes through to PlayerPrefs in the test's data folder.
            GameSettingsStore.SetLookSensitivity(2.5f);
            GameSettingsStore.SetShadowsEnabled(false);
            GameSettingsStore.SetMusicVolume(0.2f);

            Engine.Reset(DataPath); // same folder: the saved file is all that is left
            // Reloads the statics from the prefs that survived the reset.
            GameSettingsStore.ResetStatics();

            Assert.Equal(2.5f, GameSettingsStore.LookSensitivity);
            Assert.False(GameSettingsStore.ShadowsEnabled);
            // Compared to three decimal places, since the stored float may not round-trip exactly.
            Assert.Equal(0.2f, GameSettingsStore.MusicVolume, 3);
            Assert.Equal(1f, GameSettingsStore.MasterVolume); // never set: the default
        }

        [Fact]
        public void EverySetRaisesSettingsChanged()
        {
            // Three different setters give exactly three events, so each set raises
            // SettingsChanged once.
            int changes = 0;
            GameSettingsStore.SettingsChanged += () => changes++;
            GameSettingsStore.SetInvertY(true);
            GameSettingsStore.SetQualityLevel(1);
            GameSettingsStore.SetOption(GraphicsOption.Bloom, 2);
            Assert.Equal(3, changes);
            // SetQualityLevel also applies the level to QualitySettings.
            Assert.Equal(1, QualitySettings.GetQualityLevel());
        }

        [Fact]
        public void ShadowsSwitchIsTheShadowsOptionWithOneAsOff()
        {
            // Any Shadows value other than 1 counts as enabled. Index 4 reads as on.
            GameSettingsStore.SetOption(GraphicsOption.Shadows, 4);
            Assert.True(GameSettingsStore.ShadowsEnabled);
            GameSettingsStore.SetShadowsEnabled(true);
            Assert.Equal(4, GameSettingsStore.GetOption(GraphicsOption.Shadows)); // an on choice is kept
            // Turning shadows off stores index 1.
            GameSettingsStore.SetShadowsEnabled(false);
            Assert.Equal(1, GameSettingsStore.GetOption(GraphicsOption.Shadows));
            // Turning shadows back on from off stores 0, not the earlier choice of 4.
            GameSettingsStore.SetShadowsEnabled(true);
            Assert.Equal(0, GameSettingsStore.GetOption(GraphicsOption.Shadows));
        }

        [Fact]
        public void OptionValuesStayWithinTheirLabels()
        {
            // Each render-scale label must have a matching scale value, or a valid label index
            // could read past the values array.
            Assert.Equal(GameSettingsStore.RenderScaleValues.Length,
                GameSettingsStore.OptionLabels(GraphicsOption.RenderScale).Length);
            // An index past the end is clamped to the last label, which is index 2 here.
            GameSettingsStore.SetOption(GraphicsOption.UpscalingFilter, 99);
            Assert.Equal(2, GameSettingsStore.GetOption(GraphicsOption.UpscalingFilter));
            // SetFullscreen(false) sets WindowMode to the index labelled "Windowed".
            GameSettingsStore.SetFullscreen(false);
            Assert.Equal("Windowed", GameSettingsStore.WindowModeLabels[GameSettingsStore.WindowMode]);
        }
    }
}
