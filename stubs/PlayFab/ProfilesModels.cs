// Stand-in for the PlayFab Unity SDK: the entity profile models (PlayFab.ProfilesModels) that the game names.
// EntityKey is deliberately not declared here: the profile's Entity is the Multiplayer one, so a file importing
// both namespaces can write EntityKey unqualified.
namespace PlayFab.ProfilesModels
{
    public class EntityLineage
    {
        public string TitleId;
        public string TitlePlayerAccountId;
        public string MasterPlayerAccountId;
    }

    public class EntityProfileBody
    {
        /// <summary>
        /// In the PlayFab SDK this field is a ProfilesModels.EntityKey.
        /// </summary>
        public PlayFab.MultiplayerModels.EntityKey Entity;
        public EntityLineage Lineage;
    }
}
