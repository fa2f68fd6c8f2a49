namespace Unity.FPS.Game
{
    /// <summary>
    /// One advanced graphics option kept by <see cref="GameSettingsStore"/>. Its value is a
    /// choice index; 0 is "Default" (the quality tier's own setting) unless noted.
    /// </summary>
    public enum GraphicsOption
    {
        /// <summary>Default, Off, FXAA, SMAA, MSAA 2x, MSAA 4x, MSAA 8x.</summary>
        AntiAliasing,
        /// <summary>Default, then the steps of <see cref="GameSettingsStore.RenderScaleValues"/>.</summary>
        RenderScale,
        /// <summary>Default, Bilinear, FSR.</summary>
        UpscalingFilter,
        /// <summary>Default, Off, Low, Medium, High, Ultra. 1 = off is the Shadows switch.</summary>
        Shadows,
        /// <summary>Default, Off, On.</summary>
        AmbientOcclusion,
        /// <summary>Default, Off, Low, High.</summary>
        Bloom,
        /// <summary>Off, Low, High.</summary>
        MotionBlur,
        /// <summary>Switch: 0 off, 1 on.</summary>
        FilmGrain,
        /// <summary>Switch: 0 off, 1 on.</summary>
        Vignette,
        /// <summary>Default, Full, Half, Quarter, Eighth.</summary>
        TextureQuality,
        /// <summary>Default, Off, On, Forced.</summary>
        Anisotropic,
        /// <summary>Switch: 0 off, 1 on.</summary>
        DynamicResolution,
    }
}
