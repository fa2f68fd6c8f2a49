namespace Unity.FPS.Party.Backend
{
    /// <summary>Allocates a dedicated-server endpoint for a match (PlayFabHostingProvider).</summary>
    public interface IHostingProvider { }
}
