// Stand-in for the PlayFab Unity SDK: the entity Data API models (PlayFab.DataModels) that the game uses.
using System.Collections.Generic;

namespace PlayFab.DataModels
{
    public class EntityKey
    {
        public string Id;
        public string Type;
    }

    public class GetObjectsRequest
    {
        public EntityKey Entity;
        public bool? EscapeObject;
    }

    public class ObjectResult
    {
        public string EscapedDataObject;
    }

    public class GetObjectsResponse
    {
        public Dictionary<string, ObjectResult> Objects;
        public int ProfileVersion;
    }

    public class GetFilesRequest
    {
        public EntityKey Entity;
    }

    public class GetFileMetadata
    {
        public int Size;
        public string DownloadUrl;
    }

    public class GetFilesResponse
    {
        /// <summary>
        /// PlayFab's GetFilesResponse also carries Entity and ProfileVersion; this stub returns
        /// only Metadata.
        /// </summary>
        public Dictionary<string, GetFileMetadata> Metadata;
    }
}
