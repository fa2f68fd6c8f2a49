namespace Unity.FPS.Game
{
    /// <summary>One row of the settings screen (see Unity.FPS.Party.SettingsCatalog).</summary>
    public enum SettingId
    {
        // Display
        Resolution,
        WindowMode,
        FrameRate,
        VSync,
        Quality,

        // Graphics
        AntiAliasing,
        RenderScale,
        Upscaler,
        Shadows,
        AmbientOcclusion,
        Bloom,
        MotionBlur,
        FilmGrain,
        Vignette,
        Textures,
        Anisotropic,

        // Gameplay
        FieldOfView,
        ShowFps,

        // Audio
        MasterVolume,
        MusicVolume,
        PauseMusic,

        // Controls
        LookSensitivity,
        InvertY,
    }
}
