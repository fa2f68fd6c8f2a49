namespace Unity.FPS.Game
{
    /// <summary>A tab of the settings screen, in the order the screen shows them.</summary>
    public enum SettingSection
    {
        Display,
        Graphics,
        Gameplay,
        Audio,
        Controls,
    }
}
