// Stand-in for Facepunch.Steamworks (the Steam client): SteamClient, the sign-in of the local Steam user.
// The signed-in user comes from the environment variable STEAM_STANDIN_USER ("name:steamid64").
using System;

namespace Steamworks
{
    public static class SteamClient
    {
        private const string UserVariable = "STEAM_STANDIN_USER";

        /// <summary>True only after a successful Init and until Shutdown.</summary>
        public static bool IsValid => SteamSession.SignedIn;

        public static bool IsLoggedOn => SteamSession.SignedIn;

        public static string Name => SteamSession.SignedIn ? SteamSession.UserName : null;

        public static SteamId SteamId => SteamSession.SignedIn ? SteamSession.UserId : default;

        /// <summary>Signs in the user named by STEAM_STANDIN_USER; throws as Steam does when no client is running.</summary>
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            if (SteamSession.SignedIn)
                throw new Exception("Calling SteamClient.Init but is already initialized");
            if (!SteamSession.TryParseUser(Environment.GetEnvironmentVariable(UserVariable), out string name, out ulong id))
                throw new Exception("Steam is not running");
            SteamSession.SignIn(appid, name, id);
        }

        /// <summary>Signs the user out; lobbies stay on the (in-process) Steam backend, rich presence is cleared.</summary>
        public static void Shutdown()
        {
            SteamSession.SignOut();
        }
    }
}
