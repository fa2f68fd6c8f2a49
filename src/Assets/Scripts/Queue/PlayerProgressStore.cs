/*
 * Keeps one lazily loaded progression record (XP, coins, cosmetics, character slots, weapon skins,
 * per-mode rank ladders and leave history) in static state, stored as JSON in PlayerPrefs and in a
 * Steam Cloud file. Accessors call EnsureLoaded first, so the first read parses the local save
 * and, when that is missing or a cloud reload is asked for, the cloud copy too, merging the two
 * through ResolveSaves. Most mutators change s_Data and then call Save, which stamps a strictly
 * increasing save time, writes both stores and raises Changed. A ranked match is first recorded as
 * pending by RememberRankedMatch and then settled by ApplyRankResult, or by AbandonRankedMatch as
 * a loss when the player leaves, after which ApplyLeaverPenalty extends the queue ban along the
 * minute ladder.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using PlayFab;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.Party.Backend;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Playables;
using Steamworks;
using TMPro;

namespace Unity.FPS.Party
{
    public static class PlayerProgressStore
    {
        // Device-local progression, mirrored to Steam Cloud
        public const string CloudFileName = "pitchfire_progress.json";
        /// <summary>
        /// PlayerPrefs key for the local JSON copy; Reload reads and rewrites it, and Save writes
        /// it.
        /// </summary>
        private const string PrefsKey = "PitchFire.ProgressJson";
        /// <summary>
        /// Upper bound for the level walk in GetLevelProgress; once reached, any further XP is not
        /// counted toward more levels.
        /// </summary>
        private const int MaxLevel = 999;
        /// <summary>
        /// Window for RecentAbandons: older entries no longer count toward the ladder step and are
        /// pruned on the next leave.
        /// </summary>
        public const long AbandonMemorySeconds = 24 * 60 * 60; // 24 hours
        // The ladder: first recent abandon → 5 min, then 15, 30, 60 (then stays at 60)
        public static readonly int[] LeaverPenaltyMinutes = { 5, 15, 30, 60 };

        /// <summary>
        /// The in-memory record; null until the first EnsureLoaded, then replaced as a whole by
        /// each Reload.
        /// </summary>
        private static Data s_Data;
        /// <summary>
        /// Set by Reload and cleared by the two public reload methods, so the next EnsureLoaded
        /// reads storage again.
        /// </summary>
        private static bool s_Loaded;

        /// <summary>
        /// JsonUtility persists only the public fields; the arrays are indexed by mode or slot and
        /// code below resizes them to three entries before writing.
        /// </summary>
        [Serializable]
        public class Data
        {
            /// <summary>
            /// ResolveSaves compares this to choose the newer save, and Save keeps it strictly
            /// increasing.
            /// </summary>
            public long SavedAtUtcTicks;
            public int TotalXp;
            public int Coins;
            public List<string> Cosmetics = new List<string>();
            public string[] Characters = new string[3]; // one saved character per slot
            /// <summary>
            /// SaveCharacter sets this to the slot it last wrote; readers clamp it to 0..2.
            /// </summary>
            public int ActiveCharacter;
            // Weapon skins are loadout state: one equipped skin per weapon
            public string[] WeaponSkins = new string[3]; // empty = factory
            /// <summary>
            /// The ShowcaseWeapon getter also falls back to this id when the stored one is not in
            /// the catalog.
            /// </summary>
            public string ShowcaseWeapon = "blaster";
            // Per-mode rating ladder, modes 1..3
            public RankProgress[] Ranks = new RankProgress[3];
            // Result keys already applied — the idempotency guard
            public List<string> RankedResults = new List<string>();
            /// <summary>
            /// Key of a ranked match that has started but has no applied result; ApplyRankResult
            /// clears it for the same key, and AbandonRankedMatch books it as a loss.
            /// </summary>
            public string PendingRankedMatch;
            public int PendingRankedMode;
            // Recent leave timestamps (unix seconds)
            public List<long> RecentAbandons = new List<long>();
            /// <summary>
            /// Unix seconds until which the queue ban lasts; ApplyLeaverPenalty only ever moves it
            /// later.
            /// </summary>
            public long LeaverPenaltyUntilUtc;

            /// <summary>
            /// Rejects a disabled config, an empty key, a mode outside 1..3 or a result outside
            /// -1..1, and returns false for an already applied key, so a replayed result changes
            /// nothing. The change comes from config.Delta on the pre-update rating and game count,
            /// and the rating is floored at 0: rating 10 with a delta of -25 becomes 0 while
            /// LastDelta stays -25.
            /// </summary>
            public bool ApplyRankResult(RankConfiguration config, string key, int mode, int result)
            {
                if (config == null || !config.Enabled || string.IsNullOrEmpty(key) || mode < 1 || mode > 3 || result < -1 || result > 1)
                    return false;
                RankedResults ??= new List<string>();
                if (RankedResults.Contains(key))
                    return false;
                // A deserialized save can carry a missing or wrongly sized array; Array.Resize
                // keeps existing entries and pads with nulls, or creates a new array from null.
                if (Ranks == null || Ranks.Length != 3)
                    System.Array.Resize(ref Ranks, 3);
                // The first rated game in a mode creates its entry at the configured starting
                // rating.
                RankProgress rank = Ranks[mode - 1] ?? (Ranks[mode - 1] = new RankProgress { Rating = config.StartingRating });
                rank.LastDelta = config.Delta(rank.Rating, rank.Games, result);
                rank.Rating = Mathf.Max(0, rank.Rating + rank.LastDelta);
                rank.Games++;
                rank.LastMatch = key;
                RankedResults.Add(key);
                // Clearing the pending key stops AbandonRankedMatch from booking a second result
                // for a match that is already settled.
                if (PendingRankedMatch == key)
                    PendingRankedMatch = null;
                return true;
            }

            /// <summary>
            /// An owned key returns true without charging, while an empty key or a non-positive
            /// price is rejected. Example: with 100 coins, price 150 returns false and changes
            /// nothing; price 80 leaves 20 coins and records the key.
            /// </summary>
            public bool TryUnlock(string key, int price)
            {
                if (string.IsNullOrEmpty(key) || price <= 0)
                    return false;
                Cosmetics ??= new List<string>();
                if (Cosmetics.Contains(key))
                    return true;
                if (Coins < price)
                    return false;
                Coins -= price;
                Cosmetics.Add(key);
                return true;
            }
        }

        [Serializable]
        public class RankProgress
        {
            public int Rating;
            public int Games;      // rated games played
            public int LastDelta;
            public string LastMatch;
        }

        /// <summary>
        /// Does nothing when the backend holds progression; otherwise it persists only when the
        /// record accepted the result, so a duplicate key causes no write.
        /// </summary>
        public static bool ApplyRankResult(string key, int mode, int result)
        {
            if (PitchFireBackendService.UsesAuthoritativeProgression)
                return false;
            EnsureLoaded();
            if (!s_Data.ApplyRankResult(RankConfiguration.Instance, key, mode, result))
                return false;
            Save();
            return true;
        }

        /// <summary>
        /// Out-of-range modes clamp to 1 or 3. A missing entry is created in memory at the starting
        /// rating, or 600 without a configuration instance, and is not saved until some later Save.
        /// </summary>
        public static RankProgress GetRank(int mode)
        {
            EnsureLoaded();
            if (s_Data.Ranks == null || s_Data.Ranks.Length != 3)
                System.Array.Resize(ref s_Data.Ranks, 3);
            int index = Mathf.Clamp(mode, 1, 3) - 1;
            return s_Data.Ranks[index] ?? (s_Data.Ranks[index] = new RankProgress { Rating = RankConfiguration.Instance?.StartingRating ?? 600 });
        }

        public static string RankTitle(int mode)
        {
            RankProgress rank = GetRank(mode);
            // Falls back to "UNRANKED" only when there is no configuration instance to produce a
            // title.
            return RankConfiguration.Instance?.Title(rank.Rating, rank.Games) ?? "UNRANKED";
        }

        /// <summary>
        /// Records the match before its result exists so that a leave can be booked as a loss. A
        /// key that is already pending or already applied is ignored, so a settled match can't be
        /// re-armed. Only one match is pending at a time, and a new key replaces the old one.
        /// </summary>
        public static void RememberRankedMatch(string key, int mode)
        {
            EnsureLoaded();
            if (s_Data.PendingRankedMatch == key || (s_Data.RankedResults?.Contains(key) ?? false))
                return;
            s_Data.PendingRankedMatch = key;
            s_Data.PendingRankedMode = mode;
            Save();
        }

        // Disabled in editor/development builds; 0 while disabled or served
        public static bool LeaverPenaltiesEnabled => !Application.isEditor && !Debug.isDebugBuild;

        public static long LeaverPenaltySecondsLeft
        {
            get
            {
                if (!LeaverPenaltiesEnabled) return 0;
                EnsureLoaded();
                // Floors at 0 once the ban end time has passed.
                return Math.Max(0, s_Data.LeaverPenaltyUntilUtc - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
        }

        // Books the pending ranked loss, records the leave and extends the
        // queue ban by the ladder step; returns the minutes applied.
        public static int ApplyLeaverPenalty()
        {
            if (!LeaverPenaltiesEnabled)
                return 0;
            EnsureLoaded();
            // Settles any pending ranked match as a loss first, through the gated and saving
            // ApplyRankResult path.
            AbandonRankedMatch();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Minutes are computed before this leave is added, so the first leave within 24h sees
            // zero prior entries and gets 5 minutes, the second gets 15, and so on.
            int minutes = LeaverPenaltyMinutesFor(s_Data.RecentAbandons, now);
            s_Data.RecentAbandons ??= new List<long>();
            // Pruning only trims storage; LeaverPenaltyMinutesFor already ignores stale entries.
            s_Data.RecentAbandons.RemoveAll(t => now - t > AbandonMemorySeconds);
            s_Data.RecentAbandons.Add(now);
            // Max keeps a longer ban from shrinking: with 20 minutes still left, a new 15-minute
            // step leaves the end time unchanged.
            s_Data.LeaverPenaltyUntilUtc = Math.Max(s_Data.LeaverPenaltyUntilUtc, now + minutes * 60L);
            Save();
            Changed?.Invoke();
            return minutes;
        }

        // Ladder position = count of active (<= 24h) entries; past the end, the
        // last step repeats. Pure function of its inputs — fully testable.
        public static int LeaverPenaltyMinutesFor(IReadOnlyList<long> recent, long now)
        {
            // Counts entries inside the 24h window and uses the count as the ladder index. Two
            // recent leaves give index 2, or 30 minutes; five clamp to index 3, or 60; a null list
            // counts as zero, or 5.
            int active = 0;
            if (recent != null)
                for (int i = 0; i < recent.Count; i++)
                    if (now - recent[i] <= AbandonMemorySeconds)
                        active++;
            return LeaverPenaltyMinutes[Mathf.Clamp(active, 0, LeaverPenaltyMinutes.Length - 1)];
        }

        // "Left the ranked match" = an unreported pending result books a loss.
        public static void AbandonRankedMatch()
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(s_Data.PendingRankedMatch))
                return;
            // A loss goes through the static ApplyRankResult, so it is skipped under backend
            // progression, and on success the record clears the pending key.
            ApplyRankResult(s_Data.PendingRankedMatch, s_Data.PendingRankedMode, -1);
        }

        // Fires when persisted progression changes so open menus can refresh
        public static event Action Changed;

        /// <summary>
        /// Replaces local XP and ranks with the backend's values and leaves coins and cosmetics as
        /// they are. Ranks are copied field by field, so later local edits don't touch the caller's
        /// objects. It raises Changed without calling Save, so storage keeps the earlier values
        /// until another mutator saves.
        /// </summary>
        public static void ApplyBackendProgress(int xp, RankProgress[] ranks)
        {
            EnsureLoaded();
            s_Data.TotalXp = Mathf.Max(0, xp);
            s_Data.Ranks = System.Array.ConvertAll(ranks, r => new RankProgress
            {
                Rating = r.Rating,
                Games = r.Games,
                LastDelta = r.LastDelta,
                LastMatch = r.LastMatch
            });
            Changed?.Invoke();
        }

        public static int TotalXp
        {
            get
            {
                EnsureLoaded();
                return s_Data.TotalXp;
            }
        }

        public static int Coins
        {
            get
            {
                EnsureLoaded();
                return s_Data.Coins;
            }
        }

        public static int Level
        {
            get
            {
                // Each of these level properties recomputes the whole curve from TotalXp on every
                // read.
                GetLevelProgress(out var level, out _, out _);
                return level;
            }
        }

        public static int XpIntoLevel
        {
            get
            {
                GetLevelProgress(out _, out var xpIntoLevel, out _);
                return xpIntoLevel;
            }
        }

        public static int XpForNextLevel
        {
            get
            {
                GetLevelProgress(out _, out _, out var xpForNext);
                return xpForNext;
            }
        }

        public static float LevelFill01
        {
            get
            {
                GetLevelProgress(out _, out var xpIntoLevel, out var xpForNext);
                // GetLevelProgress always yields a positive xpForNext, so the division is normally
                // taken and clamped to 0..1.
                return xpForNext > 0 ? Mathf.Clamp01((float)xpIntoLevel / xpForNext) : 1f;
            }
        }

        // 1000 for level 1, +500 for each level beyond
        public static int XpRequiredForLevel(int level)
        {
            // Levels below 1 count as 1; for example level 3 costs 1000 + 2 × 500 = 2000.
            level = Mathf.Max(1, level);
            return 1000 + (level - 1) * 500;
        }

        public static void GetLevelProgress(out int level, out int xpIntoLevel, out int xpForNext)
        {
            EnsureLoaded();
            GetLevelProgress(s_Data.TotalXp, out level, out xpIntoLevel, out xpForNext);
        }

        // Pure computation (no state) so the curve stays easily testable
        public static void GetLevelProgress(int totalXp, out int level, out int xpIntoLevel, out int xpForNext)
        {
            // Walks upward, subtracting each level's cost. Example: 2800 XP pays 1000 for level 1
            // (1800 left) and 1500 for level 2 (300 left); 300 is below 2000, so the result is
            // level 3 with 300 of 2000. Negative totals act as 0.
            int remaining = Mathf.Max(0, totalXp);
            level = 1;
            while (level < MaxLevel)
            {
                int required = XpRequiredForLevel(level);
                if (remaining < required)
                {
                    xpIntoLevel = remaining;
                    xpForNext = required;
                    return;
                }

                remaining -= required;
                level++;
            }

            // Reaching MaxLevel reports 0 progress against the cost of that level.
            xpIntoLevel = 0;
            xpForNext = XpRequiredForLevel(MaxLevel);
        }

        public static void EnsureLoaded()
        {
            // This is the gate the accessors pass through before touching s_Data.
            if (s_Loaded)
                return;
            Reload();
        }

        /// <summary>
        /// Forces a fresh read that also consults the cloud file when a local save exists; the
        /// merge still keeps whichever save has the later SavedAtUtcTicks.
        /// </summary>
        public static void ReloadFromCloudPreferringCloud()
        {
            s_Loaded = false;
            Reload(checkCloud: true);
            Changed?.Invoke();
        }

        /// <summary>
        /// Forces a fresh read; the cloud file is consulted only when the local save is missing or
        /// fails to parse.
        /// </summary>
        public static void ReloadLocal()
        {
            s_Loaded = false;
            Reload(checkCloud: false);
            Changed?.Invoke();
        }

        private static Data ParseSave(string json)
        {
            // Blank or malformed JSON becomes null, which ResolveSaves treats as an absent save.
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                return JsonUtility.FromJson<Data>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Progress] Failed to parse save: " + e.Message);
                return null;
            }
        }

        // The later save wins; cosmetics owned in either save are merged back in
        internal static Data ResolveSaves(Data local, Data cloud)
        {
            // With both saves absent a fresh Data is returned. On equal ticks the local save wins.
            // The newer object is changed in place: a later local save owning {a} merged with a
            // cloud save owning {a, b} comes back owning {a, b}.
            if (local == null)
                return cloud ?? new Data();
            if (cloud == null)
                return local;
            Data newer = cloud.SavedAtUtcTicks > local.SavedAtUtcTicks ? cloud : local;
            Data older = ReferenceEquals(newer, local) ? cloud : local;
            newer.Cosmetics ??= new List<string>();
            if (older.Cosmetics != null)
                foreach (string id in older.Cosmetics)
                    if (!string.IsNullOrEmpty(id) && !newer.Cosmetics.Contains(id))
                        newer.Cosmetics.Add(id);
            return newer;
        }

        private static void Reload(bool checkCloud = false)
        {
            // The resolved record is written back to PlayerPrefs at once, so a save that came only
            // from the cloud becomes local. Nothing is written to the cloud here and
            // SavedAtUtcTicks is not touched.
            Data local = ParseSave(PlayerPrefs.GetString(PrefsKey, string.Empty));
            Data cloud = null;
            if (checkCloud || local == null)
            {
                if (SteamCloudStore.TryReadText(CloudFileName, out string cloudJson))
                    cloud = ParseSave(cloudJson);
            }
            s_Data = ResolveSaves(local, cloud);
            s_Loaded = true;
            PlayerPrefs.SetString(PrefsKey, JsonUtility.ToJson(s_Data, true));
            PlayerPrefs.Save();
        }

        public static void AddXp(int amount)
        {
            // Non-positive amounts are ignored; spending XP is not supported here.
            if (amount <= 0)
                return;
            EnsureLoaded();
            s_Data.TotalXp = Mathf.Max(0, s_Data.TotalXp + amount);
            Save();
        }

        public static void ApplyAdminOverride(int xp, int coins, RankProgress[] ranks)
        {
            // Overwrites XP and coins, clamping negatives to 0. Only when exactly three rank
            // entries are given does it set rating and games per mode; LastDelta resets to 0,
            // while LastMatch and the applied result keys stay.
            EnsureLoaded();
            s_Data.TotalXp = Mathf.Max(0, xp);
            s_Data.Coins = Mathf.Max(0, coins);
            if (ranks != null && ranks.Length == 3)
            {
                if (s_Data.Ranks == null || s_Data.Ranks.Length != 3)
                    System.Array.Resize(ref s_Data.Ranks, 3);
                for (int mode = 0; mode < 3; mode++)
                {
                    RankProgress r = s_Data.Ranks[mode] ?? (s_Data.Ranks[mode] = new RankProgress());
                    r.Rating = Mathf.Max(0, ranks[mode].Rating);
                    r.Games = Mathf.Max(0, ranks[mode].Games);
                    r.LastDelta = 0;
                }
            }
            Save();
        }

        public static void AddCoins(int amount)
        {
            // Negative amounts deduct, floored at 0: with 10 coins, AddCoins(-30) leaves 0.
            if (amount == 0)
                return;
            EnsureLoaded();
            s_Data.Coins = Mathf.Max(0, s_Data.Coins + amount);
            Save();
        }

        public static bool TrySpendCoins(int amount)
        {
            // A non-positive amount succeeds with no change and no save; a balance that is too
            // small fails without a partial spend.
            if (amount <= 0)
                return true;
            EnsureLoaded();
            if (s_Data.Coins < amount)
                return false;
            s_Data.Coins -= amount;
            Save();
            return true;
        }

        public static bool OwnsCosmetic(string key)
        {
            EnsureLoaded();
            return s_Data.Cosmetics != null && s_Data.Cosmetics.Contains(key);
        }

        public static bool TryBuyCosmetic(string key, int price)
        {
            EnsureLoaded();
            // An owned cosmetic returns true without a save; TryUnlock rejects a non-positive
            // price, so free items can't be bought here.
            if (OwnsCosmetic(key))
                return true;
            if (!s_Data.TryUnlock(key, price))
                return false;
            Save();
            return true;
        }

        public static string EquippedWeaponSkin(string weaponId)
        {
            EnsureLoaded();
            int weapon = WeaponSkinCatalog.WeaponIndex(weaponId);
            string wanted = weapon >= 0 && s_Data.WeaponSkins != null && weapon < s_Data.WeaponSkins.Length
                ? s_Data.WeaponSkins[weapon]
                : null;
            WeaponSkinCatalog.Skin skin = WeaponSkinCatalog.Instance?.Find(wanted);
            // Falls back to "factory" when no skin is found or when a priced skin's ownership key
            // is not among the owned cosmetics, so a stored pick that isn't owned is never
            // reported.
            if (skin == null || skin.Price != 0 && !OwnsCosmetic(skin.OwnershipKey))
                return "factory";
            return skin.Id;
        }

        public static string ShowcaseWeapon
        {
            get
            {
                EnsureLoaded();
                return WeaponSkinCatalog.WeaponIndex(s_Data.ShowcaseWeapon) >= 0
                    ? s_Data.ShowcaseWeapon
                    : "blaster";
            }
        }

        public static void SetShowcaseWeapon(string id)
        {
            EnsureLoaded();
            // An unknown id or the current choice returns early and skips the save.
            if (WeaponSkinCatalog.WeaponIndex(id) < 0 || ShowcaseWeapon == id)
                return;
            s_Data.ShowcaseWeapon = id;
            Save();
        }

        // Equipped skin per weapon, '|'-joined; unowned premium picks already
        // fell back to factory inside EquippedWeaponSkin
        public static string WeaponSkinLoadout =>
            string.Join("|", System.Array.ConvertAll(WeaponSkinCatalog.WeaponIds, EquippedWeaponSkin));

        public static bool EquipWeaponSkin(string weaponId, string id)
        {
            EnsureLoaded();
            int weapon = WeaponSkinCatalog.WeaponIndex(weaponId);
            WeaponSkinCatalog.Skin skin = WeaponSkinCatalog.Instance?.Find(id);
            // Refuses an unknown weapon, an unknown skin or a priced skin that isn't owned, and
            // stores nothing in those cases.
            if (weapon < 0 || skin == null || skin.Price > 0 && !OwnsCosmetic(skin.OwnershipKey))
                return false;
            if (s_Data.WeaponSkins == null || s_Data.WeaponSkins.Length != 3)
                System.Array.Resize(ref s_Data.WeaponSkins, 3);
            s_Data.WeaponSkins[weapon] = id;
            Save();
            return true;
        }

        public static int ActiveCharacter
        {
            get
            {
                EnsureLoaded();
                return Mathf.Clamp(s_Data.ActiveCharacter, 0, 2);
            }
        }

        // Raw character JSON of a saved slot (empty if none)
        public static string CharacterAt(int slot)
        {
            EnsureLoaded();
            if (slot < 0 || slot >= 3)
                return string.Empty;
            if (s_Data.Characters == null || slot >= s_Data.Characters.Length)
                return string.Empty;
            // Stored values are raw strings; callers parse the JSON.
            return s_Data.Characters[slot] ?? string.Empty;
        }

        public static void SaveCharacter(int slot, string json)
        {
            EnsureLoaded();
            // Empty JSON is ignored, so a slot can't be cleared here; a successful write also
            // makes that slot the active one.
            if (slot < 0 || slot >= 3 || string.IsNullOrEmpty(json))
                return;
            if (s_Data.Characters == null || s_Data.Characters.Length != 3)
                System.Array.Resize(ref s_Data.Characters, 3);
            s_Data.Characters[slot] = json;
            s_Data.ActiveCharacter = slot;
            Save();
        }

        public static void GrantMatchRewards(int goals, int kills, bool matchCompleted)
        {
            if (PitchFireBackendService.UsesAuthoritativeProgression)
                return;
            // Example: 2 goals, 3 kills and a finished match give 200 + 75 + 50 = 325 XP and 50 +
            // 15 + 10 = 75 coins. Negative counts add nothing, and XP and coins are saved in two
            // separate writes.
            int xp = 0;
            int coins = 0;
            if (goals > 0)
            {
                xp += goals * 100;
                coins += goals * 25;
            }

            if (kills > 0)
            {
                xp += kills * 25;
                coins += kills * 5;
            }

            if (matchCompleted)
            {
                xp += 50;
                coins += 10;
            }

            if (xp > 0)
                AddXp(xp);
            if (coins > 0)
                AddCoins(coins);
        }

        private static void Save()
        {
            if (s_Data == null)
                return;
            // Taking the later of the clock and the last stamp + 1 keeps the stamp strictly
            // increasing even if the clock repeats or steps back, so ResolveSaves sees each write
            // as newer than the previous one.
            s_Data.SavedAtUtcTicks = Math.Max(DateTime.UtcNow.Ticks, s_Data.SavedAtUtcTicks + 1);
            string json = JsonUtility.ToJson(s_Data, true);
            PlayerPrefs.SetString(PrefsKey, json);
            PlayerPrefs.Save();
            // The cloud write's result is not checked; the PlayerPrefs copy is already stored
            // either way.
            SteamCloudStore.TryWriteText(CloudFileName, json);
            Changed?.Invoke();
        }
    }
}
