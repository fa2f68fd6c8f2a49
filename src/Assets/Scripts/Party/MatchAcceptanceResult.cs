namespace Unity.FPS.Party.Backend
{
    /// <summary>Outcome of the "MATCH FOUND" ready check (MatchAcceptancePrompt.Run).</summary>
    public enum MatchAcceptanceResult { Connect, Requeued, Declined }
}
