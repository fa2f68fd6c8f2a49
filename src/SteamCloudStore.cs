/*
 * Reads and writes small UTF-8 text files through Steam Remote Storage, returning false instead of
 * throwing. Every call is refused when the process was started with a particular command-line
 * flag, or when the Steam client isn't valid. Write failures and exceptions from either call are
 * logged as warnings.
 */
using System;
using System.Text;
using Steamworks;
using UnityEngine;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Synchronous Steam Cloud helper for reading and writing small text files.
    /// </summary>
    public static class SteamCloudStore
    {
        public static bool IsIsolatedTestClient
        {
            get
            {
                // The arguments are re-read on every access; the result is not cached.
                string[] args = Environment.GetCommandLineArgs();
                return Array.IndexOf(args, "-pitchfire-playfab-dev") >= 0;
            }
        }

        /// <summary>
        /// Also requires the user's cloud setting. The two Try methods check only the flag and the
        /// client, so they don't consult this property.
        /// </summary>
        public static bool IsAvailable => !IsIsolatedTestClient && SteamClient.IsValid && SteamRemoteStorage.IsCloudEnabled;

        public static bool TryWriteText(string fileName, string contents)
        {
            if (string.IsNullOrEmpty(fileName) || contents == null)
                return false;
            byte[] data = Encoding.UTF8.GetBytes(contents);

            if (IsIsolatedTestClient || !SteamClient.IsValid)
                return false;

            try
            {
                // A false return from FileWrite is logged and passed through; only thrown
                // exceptions are caught below.
                bool ok = SteamRemoteStorage.FileWrite(fileName, data);
                if (!ok)
                    Debug.LogWarning("[SteamCloud] FileWrite failed: " + fileName);
                return ok;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SteamCloud] FileWrite exception (" + fileName + "): " + e.Message);
                return false;
            }
        }

        public static bool TryReadText(string fileName, out string contents)
        {
            contents = null;
            if (IsIsolatedTestClient || string.IsNullOrEmpty(fileName) || !SteamClient.IsValid)
                return false;

            try
            {
                // A missing file returns false without a warning, since it is an expected case.
                if (!SteamRemoteStorage.FileExists(fileName))
                    return false;
                byte[] data = SteamRemoteStorage.FileRead(fileName);
                if (data == null || data.Length == 0)
                    return false;
                contents = Encoding.UTF8.GetString(data);
                // A file whose bytes decode to an empty string also counts as a failed read.
                return !string.IsNullOrEmpty(contents);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SteamCloud] FileRead exception (" + fileName + "): " + e.Message);
                return false;
            }
        }
    }
}
