namespace Unity.FPS.Party
{
    /// <summary>Whether the offline practice match (a local host and client) is running.</summary>
    public static class PracticeSession
    {
        public static bool IsActive { get; internal set; }
    }
}
