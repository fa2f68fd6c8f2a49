namespace Unity.FPS.Gameplay
{
    /// <summary>Arena team; match results use 0 = red, 1 = blue.</summary>
    public enum ArenaTeam
    {
        Red = 0,
        Blue = 1
    }
}
