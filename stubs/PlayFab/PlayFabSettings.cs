// Stand-in for the PlayFab Unity SDK: the settings and the sign-in context that the instance APIs carry.
namespace PlayFab
{
    /// <summary>Process-wide SDK settings (the SDK's static configuration).</summary>
    public static class PlayFabSettings
    {
        public static string TitleId;
        public static bool DisableDeviceInfo;
        public static bool DisableFocusTimeCollection;
    }

    /// <summary>Settings of one instance API.</summary>
    public class PlayFabApiSettings
    {
        public string TitleId;
        public bool DisableDeviceInfo;
        public bool DisableFocusTimeCollection;
    }

    /// <summary>The session an instance API acts for; a login fills it in.</summary>
    public class PlayFabAuthenticationContext
    {
        public PlayFabAuthenticationContext() { }

        public string ClientSessionTicket { get; internal set; }
    }
}
