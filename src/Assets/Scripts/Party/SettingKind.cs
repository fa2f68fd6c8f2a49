namespace Unity.FPS.Game
{
    /// <summary>The control a settings row uses.</summary>
    public enum SettingKind
    {
        Choice,
        Toggle,
        Slider,
    }
}
