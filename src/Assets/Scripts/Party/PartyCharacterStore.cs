/*
 * Stores one character setup as JSON in up to four places: PlayerPrefs, a file under
 * persistentDataPath, Steam Cloud, and the active account slot in PlayerProgressStore. Reads go
 * account slot first, then PlayerPrefs (after pulling the cloud copy into them if they are empty),
 * then the file, then the cloud. SaveJson writes to all four, and TryLoadOnto combines LoadJson,
 * apply and EnforceOwnedLook.
 */
using System.IO;
using System.Text;
using AdvancedPeopleSystem;
using Steamworks;
using UnityEngine;

namespace Unity.FPS.Party
{
    public static class PartyCharacterStore
    {
        public const string PrefsKey = "FPSFootball.CharacterSetupJson";
        public const string FileName = "fpsfootball_player.json";
        public const string CloudFileName = "pitchfire_character.json";

        public static string SaveDirectory =>
            Path.Combine(Application.persistentDataPath, "fpsfootball_characters");
        public static string SavePath => Path.Combine(SaveDirectory, FileName);

        /// <summary>
        /// Checks PlayerPrefs, then the file, then the cloud, stopping at the first hit; the cloud
        /// is checked only when SteamCloudStore is available. The account slot is not consulted.
        /// </summary>
        public static bool HasSavedSetup =>
            PlayerPrefs.HasKey(PrefsKey) ||
            File.Exists(SavePath) ||
            (SteamCloudStore.IsAvailable && SteamRemoteStorage.FileExists(CloudFileName));

        /// <summary>
        /// Pulls the Steam-Cloud character into local PlayerPrefs when the local cache
        /// is empty (fresh install / other machine).
        /// </summary>
        public static void EnsureCloudHydrated()
        {
            // Any non-empty local value wins, so the cloud copy is never pulled over it, even when
            // the two differ.
            if (!string.IsNullOrEmpty(PlayerPrefs.GetString(PrefsKey, string.Empty)))
                return;

            if (SteamCloudStore.TryReadText(CloudFileName, out string cloudJson) &&
                !string.IsNullOrEmpty(cloudJson))
            {
                PlayerPrefs.SetString(PrefsKey, cloudJson);
                PlayerPrefs.Save();
            }
        }

        public static string LoadJson()
        {
            EnsureCloudHydrated();

            // Account look for the selected character slot.
            string acct = PlayerProgressStore.CharacterAt(PlayerProgressStore.ActiveCharacter);
            // A non-empty account slot overrides every other copy.
            if (!string.IsNullOrEmpty(acct))
                return acct;

            string json = PlayerPrefs.GetString(PrefsKey, string.Empty);
            if (string.IsNullOrEmpty(json) && File.Exists(SavePath))
                json = File.ReadAllText(SavePath, Encoding.UTF8);

            // Last-resort fallback if local cache and file are both empty.
            if (string.IsNullOrEmpty(json))
                SteamCloudStore.TryReadText(CloudFileName, out json);

            // The out value from TryReadText may be null, so an empty string is returned instead.
            return json ?? string.Empty;
        }

        public static void SaveJson(string json)
        {
            // Empty JSON is ignored, so it can never erase a stored look.
            if (string.IsNullOrEmpty(json))
                return;

            PlayerPrefs.SetString(PrefsKey, json);
            PlayerPrefs.Save();

            if (!Directory.Exists(SaveDirectory))
                Directory.CreateDirectory(SaveDirectory);

            File.WriteAllText(SavePath, json, Encoding.UTF8);

            // The cloud write comes after both local writes.
            SteamCloudStore.TryWriteText(CloudFileName, json);

            // Write-through to the account slot.
            PlayerProgressStore.SaveCharacter(PlayerProgressStore.ActiveCharacter, json);
        }

        public static void SaveFrom(CharacterCustomization customization)
        {
            if (customization == null)
                return;

            string json = customization.GetSetupStringData(
                CharacterCustomizationSetup.CharacterFileSaveFormat.JSON);

            if (string.IsNullOrEmpty(json))
                return;

            SaveJson(json);
            Debug.Log($"[Party] Character saved to {SavePath} (+ Steam Cloud)");
        }

        public static bool TryApplyJson(CharacterCustomization customization, string json)
        {
            // Also fails when the customization has no Settings, so the apply never runs without
            // them.
            if (customization == null || string.IsNullOrEmpty(json) || customization.Settings == null)
                return false;

            customization.ApplySetupByString(
                json,
                CharacterCustomizationSetup.CharacterFileSaveFormat.JSON);

            return true;
        }

        public static bool TryLoadOnto(CharacterCustomization customization)
        {
            bool applied = TryApplyJson(customization, LoadJson());
            if (applied)
            {
                // Runs only after a successful apply.
                PartyCharacterCustomizeUI.EnforceOwnedLook(customization);
            }
            return applied;
        }

        public static GameObject LoadCharacterPrefab()
        {
            // Loads the asset named "CustomizableCharacter" from a Resources folder; null when
            // there is none.
            GameObject prefab = Resources.Load<GameObject>("CustomizableCharacter");
            if (prefab != null)
                return prefab;

            return null;
        }
    }
}
