// Stand-in for the PlayFab Unity SDK: the Client API models (PlayFab.ClientModels) that the game uses.
using System.Collections.Generic;

namespace PlayFab.ClientModels
{
    public class EntityKey
    {
        public string Id;
        public string Type;
    }

    public class EntityTokenResponse
    {
        public EntityKey Entity;
    }

    public class LoginWithCustomIDRequest
    {
        public string TitleId;
        public string CustomId;
        public bool? CreateAccount;
    }

    public class LoginWithSteamRequest
    {
        public string TitleId;
        public string SteamTicket;
        public bool? CreateAccount;
        public bool? TicketIsServiceSpecific;
    }

    /// <summary>
    /// This stub has only PlayFabId and EntityToken. The SDK's LoginResult has more, such as
    /// SessionTicket and NewlyCreated.
    /// </summary>
    public class LoginResult
    {
        public string PlayFabId;
        public EntityTokenResponse EntityToken;
    }

    public enum UserDataPermission
    {
        Private,
        Public
    }

    public class UserDataRecord
    {
        public string Value;
    }

    public class GetUserDataRequest
    {
        public List<string> Keys;
        public string PlayFabId;
    }

    public class GetUserDataResult
    {
        public Dictionary<string, UserDataRecord> Data;
    }

    public class UpdateUserDataRequest
    {
        public Dictionary<string, string> Data;
        public UserDataPermission? Permission;
    }

    public class UpdateUserDataResult
    {
    }

    public class GetPlayFabIDsFromSteamIDsRequest
    {
        public List<string> SteamStringIDs;
    }

    public class SteamPlayFabIdPair
    {
        public string SteamStringId;
        public string PlayFabId;
    }

    public class GetPlayFabIDsFromSteamIDsResult
    {
        public List<SteamPlayFabIdPair> Data;
    }
}
