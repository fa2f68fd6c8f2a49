// Stand-in for the PlayFab service: leaderboards (scores the title's server submits, read back sorted) and entity
// objects and files (the Data API) of the in-process backend.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PlayFab.DataModels;
using PlayFab.ProgressionModels;

namespace PlayFab
{
    public static partial class PlayFabStandInBackend
    {
        sealed class BoardRow
        {
            public string EntityId, Metadata, DisplayName;
            public long Score, Order;
        }

        sealed class StoredFile
        {
            public int Size;
            public string Path;
        }

        sealed class EntityData
        {
            public readonly Dictionary<string, string> Objects = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, StoredFile> Files = new Dictionary<string, StoredFile>(StringComparer.Ordinal);
            public int Version;
        }

        static readonly Dictionary<string, List<BoardRow>> boards = new Dictionary<string, List<BoardRow>>(StringComparer.Ordinal);
        static readonly Dictionary<string, EntityData> entities = new Dictionary<string, EntityData>(StringComparer.Ordinal);
        static long boardOrder;
        static readonly string filesFolder = Path.Combine(Path.GetTempPath(),
            "pitchfire-playfab-standin-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

        static void ResetProgressionAndData()
        {
            boards.Clear(); entities.Clear(); boardOrder = 0;
            try { if (Directory.Exists(filesFolder)) Directory.Delete(filesFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>The title server's write of a title player's score on a leaderboard (replaces the entity's
        /// earlier score). Rows are ranked by score, highest first; equal scores keep submission order.</summary>
        public static void SubmitLeaderboardScore(string leaderboardName, string entityId, long score,
            string metadata = null, string displayName = null)
        {
            if (string.IsNullOrWhiteSpace(leaderboardName)) throw new ArgumentException("Leaderboard name required", nameof(leaderboardName));
            if (string.IsNullOrWhiteSpace(entityId)) throw new ArgumentException("Entity id required", nameof(entityId));
            lock (gate)
            {
                if (!boards.TryGetValue(leaderboardName, out List<BoardRow> rows)) boards[leaderboardName] = rows = new List<BoardRow>();
                rows.RemoveAll(r => r.EntityId == entityId);
                rows.Add(new BoardRow { EntityId = entityId, Score = score, Metadata = metadata, DisplayName = displayName, Order = ++boardOrder });
                // Always ranks the highest score first, while a PlayFab leaderboard column can
                // instead be set to sort ascending.
                rows.Sort((a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : a.Order.CompareTo(b.Order));
            }
        }

        /// <summary>The title server's write of an entity object (JSON text; null removes it). Raises the entity's
        /// ProfileVersion.</summary>
        public static void SetEntityObject(string entityId, string objectName, string json)
        {
            if (string.IsNullOrEmpty(objectName)) throw new ArgumentException("Object name required", nameof(objectName));
            lock (gate)
            {
                EntityData data = EntityFor(entityId);
                if (json == null) data.Objects.Remove(objectName); else data.Objects[objectName] = json;
                data.Version++;
            }
        }

        /// <summary>The title server's upload of an entity file (null removes it). Its DownloadUrl is a file:// URL
        /// of a copy in a temporary folder of this process. Raises the entity's ProfileVersion.</summary>
        public static void SetEntityFile(string entityId, string fileName, byte[] contents)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Invalid file name", nameof(fileName));
            lock (gate)
            {
                EntityData data = EntityFor(entityId);
                if (contents == null) data.Files.Remove(fileName);
                else
                {
                    string folder = Path.Combine(filesFolder, entityId, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, fileName);
                    File.WriteAllBytes(path, contents);
                    data.Files[fileName] = new StoredFile { Size = contents.Length, Path = path };
                }
                data.Version++;
            }
        }

        static EntityData EntityFor(string entityId)
        {
            if (entityId == null || !accountsByEntityId.ContainsKey(entityId))
                throw new ArgumentException("No title player entity " + entityId, nameof(entityId));
            if (!entities.TryGetValue(entityId, out EntityData data)) entities[entityId] = data = new EntityData();
            return data;
        }

        internal static GetEntityLeaderboardResponse GetLeaderboard(PlayFabAuthenticationContext context, GetEntityLeaderboardRequest request)
        {
            lock (gate)
            {
                Caller(context);
                if (string.IsNullOrWhiteSpace(request?.LeaderboardName)) throw Fail(PlayFabErrorCode.InvalidParams, "LeaderboardName is required");
                if (request.PageSize < 1 || request.PageSize > 100) throw Fail(PlayFabErrorCode.InvalidParams, "PageSize must be 1 to 100");
                long start = Math.Max(1, (long)(request.StartingPosition ?? 1));
                var rankings = new List<EntityLeaderboardEntry>();
                if (boards.TryGetValue(request.LeaderboardName, out List<BoardRow> rows))
                {
                    for (long rank = start; rank < start + request.PageSize && rank <= rows.Count; rank++)
                    {
                        BoardRow row = rows[(int)rank - 1];
                        // Each row holds one score, so Scores has one entry, while PlayFab
                        // leaderboards can have several columns and return one score per column.
                        rankings.Add(new EntityLeaderboardEntry
                        {
                            Rank = (int)rank,
                            Entity = new ProgressionModels.EntityKey { Id = row.EntityId, Type = TitlePlayerAccount },
                            Scores = new List<string> { row.Score.ToString(CultureInfo.InvariantCulture) },
                            Metadata = row.Metadata,
                            DisplayName = row.DisplayName
                        });
                    }
                }
                return new GetEntityLeaderboardResponse { Rankings = rankings };
            }
        }

        static EntityData ReadEntity(PlayFabAuthenticationContext context, DataModels.EntityKey entity)
        {
            Caller(context);
            // Only title_player_account entities are accepted here, while PlayFab's Data API also
            // takes other entity types, such as title or group entities.
            if (string.IsNullOrWhiteSpace(entity?.Id) || entity.Type != TitlePlayerAccount)
                throw Fail(PlayFabErrorCode.InvalidParams, "A title player entity is required");
            if (!accountsByEntityId.ContainsKey(entity.Id)) throw Fail(PlayFabErrorCode.EntityNotFound, "Entity not found");
            return entities.TryGetValue(entity.Id, out EntityData data) ? data : new EntityData();
        }

        internal static GetObjectsResponse GetObjects(PlayFabAuthenticationContext context, GetObjectsRequest request)
        {
            lock (gate)
            {
                EntityData data = ReadEntity(context, request?.Entity);
                var objects = new Dictionary<string, ObjectResult>(StringComparer.Ordinal);
                // When EscapeObject is not true, the object text is dropped and EscapedDataObject
                // stays null, while PlayFab returns the object in ObjectResult.DataObject, a field
                // this stub does not have.
                foreach (KeyValuePair<string, string> entry in data.Objects)
                    objects[entry.Key] = new ObjectResult { EscapedDataObject = request.EscapeObject == true ? entry.Value : null };
                return new GetObjectsResponse { Objects = objects, ProfileVersion = data.Version };
            }
        }

        internal static GetFilesResponse GetFiles(PlayFabAuthenticationContext context, GetFilesRequest request)
        {
            lock (gate)
            {
                EntityData data = ReadEntity(context, request?.Entity);
                var metadata = new Dictionary<string, GetFileMetadata>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, StoredFile> entry in data.Files)
                    metadata[entry.Key] = new GetFileMetadata { Size = entry.Value.Size, DownloadUrl = new Uri(entry.Value.Path).AbsoluteUri };
                return new GetFilesResponse { Metadata = metadata };
            }
        }
    }
}
