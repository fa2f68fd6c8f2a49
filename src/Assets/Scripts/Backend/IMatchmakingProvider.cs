namespace Unity.FPS.Party.Backend
{
    /// <summary>A matchmaking back-end (PlayFabMatchmakingProvider).</summary>
    public interface IMatchmakingProvider { }
}
