// Stand-in for Facepunch.Steamworks (the Steam client): SteamRemoteStorage, the Steam Cloud of the signed-in user,
// kept as real files in <persistentDataPath>/steam_remote/<steamid64>/.
using System;
using System.IO;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        /// <summary>True while a user is signed in.</summary>
        public static bool IsCloudEnabled => SteamSession.SignedIn;

        public static bool FileWrite(string filename, byte[] data)
        {
            string path = PathOf(filename);
            if (path == null)
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data ?? Array.Empty<byte>());
            return true;
        }

        public static bool FileExists(string filename)
        {
            string path = PathOf(filename);
            return path != null && File.Exists(path);
        }

        /// <summary>The bytes FileWrite stored; null when the file does not exist.</summary>
        public static byte[] FileRead(string filename)
        {
            string path = PathOf(filename);
            return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        // The file's place in the signed-in user's cloud folder; null when signed out or for a name leaving the folder.
        static string PathOf(string filename)
        {
            if (!SteamSession.SignedIn || string.IsNullOrWhiteSpace(filename))
                return null;
            string root = UnityEngine.Application.persistentDataPath;
            if (string.IsNullOrEmpty(root))
                return null;
            string folder = Path.GetFullPath(Path.Combine(root, "steam_remote", SteamSession.UserId.ToString()));
            string path = Path.GetFullPath(Path.Combine(folder, filename));
            return path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
        }
    }
}
