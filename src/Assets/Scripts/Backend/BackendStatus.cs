namespace Unity.FPS.Party.Backend
{
    /// <summary>PlayFab backend connection state of PitchFireBackendService.</summary>
    public enum BackendStatus { Disabled, WaitingForSteam, SigningIn, LoadingProfile, Ready, Offline, Error }
}
