// Stand-in for the PlayFab Unity SDK's JSON helper (PlayFab.Json.PlayFabSimpleJson), done with Newtonsoft.Json.
using Newtonsoft.Json;

namespace PlayFab.Json
{
    public static class PlayFabSimpleJson
    {
        public static string SerializeObject(object json) => JsonConvert.SerializeObject(json);

        public static T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
