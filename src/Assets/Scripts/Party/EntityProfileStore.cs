/*
 * Loads an entity's profile through a small head pointer object that names a content-addressed
 * file, whose SHA-256 hex hash must match the downloaded bytes. ReadAsync fetches the head, finds
 * the named file among the entity's files, downloads it and checks its size and hash. If the file
 * is missing, or a check fails after the head has moved, ReadAsync rereads the head, for at most
 * three attempts. Call turns callback-style PlayFab calls into tasks. The constructor's
 * cancellation token cancels both API waits and file transfers.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.DataModels;
using UnityEngine;
using UnityEngine.Networking;

namespace Unity.FPS.Party.Backend
{
    /// Remote-only entity profile with a tiny immutable head pointer.
    public sealed class EntityProfileStore
    {
        public const string PointerName = "PitchFire.Profile.v2";
        /// <summary>
        /// 262,144 bytes; a file that is empty or larger than this is rejected before it is
        /// downloaded.
        /// </summary>
        const int MaxBytes = 256 * 1024;
        readonly PlayFabDataInstanceAPI api;
        readonly EntityKey entity;
        readonly CancellationToken cancellation;

        public EntityProfileStore(PlayFabDataInstanceAPI api, string entityId, CancellationToken cancellation)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
            if (string.IsNullOrWhiteSpace(entityId)) throw new ArgumentException("Missing profile entity");
            // The entity type is fixed, so every request from this store targets a title player
            // account.
            entity = new EntityKey { Id = entityId, Type = "title_player_account" };
            this.cancellation = cancellation;
        }

        [Serializable]
        public sealed class Pointer
        {
            public int Schema = 1;
            public string File;
            public string Hash;
            public string Previous;
            public long Revision;
        }

        public sealed class Snapshot
        {
            public Pointer Pointer;
            public int Version;
            public string Json;
        }

        /// <summary>
        /// Whichever callback fires first settles the task: success sets the result, and an error
        /// faults it with ApiFailure carrying the error code. A cancelled token cancels the awaited
        /// task, and later callbacks are ignored because every setter is a Try variant.
        /// </summary>
        async Task<T> Call<T>(Action<Action<T>, Action<PlayFabError>> begin)
        {
            TaskCompletionSource<T> completion = new TaskCompletionSource<T>();
            using (cancellation.Register(() => completion.TrySetCanceled()))
            {
                begin(value => completion.TrySetResult(value),
                    error => completion.TrySetException(new ApiFailure(error.Error)));
                return await completion.Task;
            }
        }

        /// <summary>
        /// EscapeObject returns the pointer as a JSON string. A missing pointer yields a snapshot
        /// with a null Pointer and the current profile version, meaning no profile exists yet.
        /// </summary>
        async Task<Snapshot> Head()
        {
            var objects = await Call<GetObjectsResponse>((ok, fail) => api.GetObjects(
                new GetObjectsRequest { Entity = entity, EscapeObject = true }, ok, fail));
            Pointer pointer = null;
            if (objects.Objects != null && objects.Objects.TryGetValue(PointerName, out ObjectResult value))
            {
                pointer = JsonUtility.FromJson<Pointer>(value.EscapedDataObject);
                // The file name must be derived from the hash: hash "ab12" requires File
                // "pf-profile-ab12.json". This ties the file that is fetched to the hash it is
                // checked against.
                if (pointer == null || pointer.Schema != 1 || pointer.Revision < 1 ||
                    string.IsNullOrEmpty(pointer.Hash) || pointer.File != "pf-profile-" + pointer.Hash + ".json")
                {
                    throw new InvalidOperationException("Invalid trusted profile pointer");
                }
            }
            return new Snapshot { Pointer = pointer, Version = objects.ProfileVersion };
        }

        public async Task<Snapshot> ReadAsync()
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                Snapshot head = await Head();
                // When no pointer exists, the snapshot is returned with null Json.
                if (head.Pointer == null) return head;
                var files = await Call<GetFilesResponse>((ok, fail) => api.GetFiles(
                    new GetFilesRequest { Entity = entity }, ok, fail));
                if (files.Metadata != null && files.Metadata.TryGetValue(head.Pointer.File, out GetFileMetadata metadata))
                {
                    if (metadata.Size < 1 || metadata.Size > MaxBytes) throw new InvalidOperationException("Invalid profile file size");
                    try
                    {
                        // A null upload makes Transfer issue a GET.
                        byte[] bytes = await Transfer(metadata.DownloadUrl, null);
                        if (Hash(bytes) != head.Pointer.Hash) throw new InvalidOperationException("Profile checksum mismatch");
                        head.Json = Encoding.UTF8.GetString(bytes);
                        return head;
                    }
                    catch (InvalidOperationException)
                    {
                        // After a transfer failure or checksum mismatch the head is reread. If it
                        // still names the same file the error is rethrown; otherwise the loop
                        // retries with the new head. ApiFailure derives from Exception, not
                        // InvalidOperationException, so API errors skip this catch.
                        if ((await Head()).Pointer?.File == head.Pointer.File) throw;
                    }
                }
                // The head changed or its file is missing; read the new head.
            }
            // Reached after three attempts in which the file was missing or the head kept
            // changing.
            throw new InvalidOperationException("Profile changed while loading; retry");
        }

        /// <summary>
        /// Sends a GET when upload is null, and otherwise a PUT with the bytes as a text/plain
        /// body. Any non-success result becomes an InvalidOperationException carrying the HTTP
        /// response code.
        /// </summary>
        async Task<byte[]> Transfer(string url, byte[] upload)
        {
            using (UnityWebRequest request = upload == null ? UnityWebRequest.Get(url) : new UnityWebRequest(url, UnityWebRequest.kHttpVerbPUT))
            using (cancellation.Register(request.Abort))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                if (upload != null) request.uploadHandler = new UploadHandlerRaw(upload) { contentType = "text/plain" };
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                // Polls the operation, yielding between checks. Cancellation both aborts the
                // request through the registration and throws OperationCanceledException here.
                while (!operation.isDone) { cancellation.ThrowIfCancellationRequested(); await Task.Yield(); }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    throw new InvalidOperationException("Profile file transfer failed: " + request.responseCode);
                }
                return request.downloadHandler.data;
            }
        }

        public sealed class ApiFailure : Exception
        {
            public readonly PlayFabErrorCode Code;
            public ApiFailure(PlayFabErrorCode code) : base("Profile storage: " + code) { Code = code; }
            /// <summary>
            /// Groups the two error codes that report a version mismatch or a concurrent edit.
            /// </summary>
            public bool Conflict => Code == PlayFabErrorCode.EntityProfileVersionMismatch || Code == PlayFabErrorCode.ConcurrentEditError;
        }

        public static string Hash(byte[] bytes)
        {
            // BitConverter produces "AB-12-…", so dashes are removed and the text is lower-cased,
            // giving 64 lowercase hex characters.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
