/*
 * Drives the character and weapon-skin cosmetics through the running game under TestGame's Engine:
 * the wardrobe editor's purchases and saves, the looks sent to networked bodies, the ownership
 * check, and the skin loadout format. Each test starts from a freshly reloaded local progress
 * store and adds its own coins, so each price shows up as the balance left after a purchase.
 * OpenEditor boots the menu and opens the editor the way the main menu does. StartHost and Spawn
 * build a host with party-lobby players, and a player is marked as a bot through a private field
 * before it is spawned. Tests that host keep their NetworkManager in m_Host so Dispose can stop
 * its server.
 */
using System.IO;
using System.Reflection;
using AdvancedPeopleSystem;
using FishNet.Managing;
using FishNet.Object;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.Party;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PitchFire.Tests
{
    public class CharacterTests : TestGame
    {
        /// <summary>
        /// Set only by StartHost; it stays null in the editor and store tests, so Dispose skips
        /// stopping a connection there.
        /// </summary>
        NetworkManager m_Host;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts from the local progress
        /// save rather than from coins or items another test bought.
        /// </summary>
        public CharacterTests() => PlayerProgressStore.ReloadLocal();

        public override void Dispose()
        {
            if (m_Host != null)
                m_Host.ServerManager.StopConnection(true);
            base.Dispose();
        }

        /// <summary>
        /// Finds a button by its full hierarchy path and fires its click; GameObject.Find does not
        /// return inactive objects, so a hidden button ends in a NullReferenceException instead of
        /// a silent no-op.
        /// </summary>
        static void Press(string path) => GameObject.Find(path).GetComponent<Button>().onClick.Invoke();

        /// <summary>
        /// Null when no popup is open, so an assertion can tell "no popup" apart from a popup with
        /// another title.
        /// </summary>
        static string PopupTitle => PopupManager.IsOpen ? PopupManager.Instance.transform.Find("Popup/Title").GetComponent<TMP_Text>().text : null;

        static void PopupYes() => PopupManager.Instance.transform.Find("Popup/YesButton").GetComponent<Button>().onClick.Invoke();

        static PartyCharacterEditor OpenEditor(bool leftoverVisual = false)
        {
            Engine.Boot(new string[0]);
            // One tick after booting lets the menu scene build its objects before the lookups
            // below.
            Engine.Tick();
            if (leftoverVisual) // a saved visual left under the preview is removed, never bound
                new GameObject("SavedCharacterVisual").AddComponent<CharacterCustomization>().transform.SetParent(GameObject.Find("EditCharacterPreview").transform);
            // Opens the editor through the main menu's own entry point, so the editor binds its
            // preview exactly as it does for a player.
            Object.FindFirstObjectByType<PartyMainMenu>().EditCharacter();
            PartyCharacterEditor editor = PartyCharacterEditor.Instance;
            Assert.True(editor.IsOpen);
            return editor;
        }

        NetworkManager StartHost()
        {
            Engine.Boot(new string[0], null);
            NetworkManager manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            manager.ServerManager.StartConnection();
            manager.ClientManager.StartConnection();
            Engine.Tick();
            // Stored in m_Host so Dispose stops this server even when an assertion fails later in
            // the test.
            return m_Host = manager;
        }

        static NetworkPlayer Spawn(NetworkManager manager, bool bot)
        {
            // The flag is set before every instantiation, so each player made here comes up in
            // party-lobby mode.
            NetworkPlayer.NextSpawnIsPartyLobby = true;
            NetworkObject nob = manager.GetPooledInstantiated(Resources.Load<GameObject>("Player"), Vector3.zero, Quaternion.identity, true);
            // _isBot is private, so it is set by reflection after instantiation but before
            // ServerManager.Spawn, so the player is already a bot when it is spawned.
            if (bot)
                typeof(NetworkPlayer).GetField("_isBot", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(nob.GetComponent<NetworkPlayer>(), true);
            // A bot is spawned with no owner connection; a human is owned by the host's own client
            // connection.
            manager.ServerManager.Spawn(nob, bot ? null : manager.ClientManager.Connection);
            return nob.GetComponent<NetworkPlayer>();
        }

        /// <summary>
        /// The look actually applied to the player: the CharacterCustomization on the body instance
        /// that PlayerAnimDriver created.
        /// </summary>
        static CharacterCustomization Body(NetworkPlayer player) =>
            player.GetComponent<PlayerAnimDriver>().BodyInstance.GetComponent<CharacterCustomization>();

        [Fact]
        public void EditorSellsAnItemOnceAndDoneSavesTheLook()
        {
            // With 200 coins, buying the hair at slot 3 leaves 50 (checked below), so that item
            // costs 150 and the next hair is out of reach.
            PlayerProgressStore.AddCoins(200);
            PartyCharacterEditor editor = OpenEditor(leftoverVisual: true);
            CharacterCustomization preview = Object.FindFirstObjectByType<PartyCharacterCustomizeUI>().Preview;
            // The editor binds its own preview model, not the leftover visual placed under the
            // preview by OpenEditor.
            Assert.Equal("EditCharacterPreviewModel", preview.name);

            // The hair category is opened through its sidebar PanelButton so the Male_Hair slots
            // are active and Press can find them.
            GameObject.Find("Wardrobe/Panel/Body/CategorySidebar/HAIRRow/Button").GetComponent<Michsky.UI.Heat.PanelButton>().onClick.Invoke();
            Press("Wardrobe/Panel/Slots/Male_Hair/3");
            Assert.Equal("UNLOCK COSMETIC", PopupTitle);
            // Confirming the unlock popup charges the coins and selects the item in one step: slot
            // 3 becomes element index 2.
            PopupYes();
            Assert.Equal(2, preview.characterSelectedElements.GetSelectedIndex(CharacterElementType.Hair));
            Assert.Equal(50, PlayerProgressStore.Coins);
            Assert.Contains("OWNED", GameObject.Find("Wardrobe/Panel/Slots/Male_Hair/3").GetComponent<TMP_Text>().text);

            // Slot 4 also asks to unlock; with 50 coins left the confirm turns into a "NOT ENOUGH
            // COINS" popup and the hair stays on index 2.
            Press("Wardrobe/Panel/Slots/Male_Hair/4");
            PopupYes();
            Assert.Equal("NOT ENOUGH COINS", PopupTitle);
            Assert.Equal(2, preview.characterSelectedElements.GetSelectedIndex(CharacterElementType.Hair));

            // Saving on close writes one JSON string to three places, each compared below:
            // PlayerPrefs, a JSON file under the data path, and character slot 0 of the progress
            // store.
            editor.Close(save: true);
            string saved = PlayerPrefs.GetString(PartyCharacterStore.PrefsKey);
            Assert.Contains("\"Hair\":2", saved);
            Assert.Equal(saved, File.ReadAllText(Path.Combine(DataPath, "fpsfootball_characters", "fpsfootball_player.json")));
            Assert.Equal(saved, PlayerProgressStore.CharacterAt(0));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void WeaponSkinShopBuysAndEquipsIntoTheProgressSave()
        {
            // With 400 coins, buying carbon leaves 100 (checked at the end), so carbon costs 300
            // and the card at 3 costs more than 100.
            PlayerProgressStore.AddCoins(400);
            OpenEditor();
            const string page = "Wardrobe/Panel/Body/MainArea/SkinPage/";
            Press("Wardrobe/Panel/Body/CategorySidebar/SkinsRow/Button");
            // The balance line shows the whole 400 before any purchase.
            Assert.Equal("400 COINS  •  UNLOCK ONCE, USE ON EVERY GUN", GameObject.Find(page + "Balance").GetComponent<TMP_Text>().text);
            // Weapon first, then card, then equip: the equip button acts on the weapon and card
            // chosen before it.
            Press(page + "Weapons/SHOTGUN");
            Press(page + "Cards/1");
            Press(page + "EquipButton");
            Assert.Equal("UNLOCK CARBON", PopupTitle);
            PopupYes();
            Assert.Equal("carbon", PlayerProgressStore.EquippedWeaponSkin("shotgun"));
            // The loadout holds one entry per weapon joined by '|'; the shotgun is the second
            // entry, so it alone changes to carbon.
            Assert.Equal("factory|carbon|factory", PlayerProgressStore.WeaponSkinLoadout);
            // The equip reaches the persisted progress JSON in PlayerPrefs, not just the in-memory
            // store.
            Assert.Contains("carbon", PlayerPrefs.GetString("PitchFire.ProgressJson"));
            // Once bought and equipped, the card's price label reads EQUIPPED.
            Assert.Equal("EQUIPPED", GameObject.Find(page + "Cards/1/Price").GetComponent<TMP_Text>().text);

            Press(page + "Cards/3");
            Press(page + "EquipButton");
            PopupYes();
            Assert.Equal("NOT ENOUGH COINS", PopupTitle);
            // The refused purchase leaves the balance at 100.
            Assert.Equal(100, PlayerProgressStore.Coins);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OwnersLookIsPushedToTheBodyAndBotsGetRandomLooks()
        {
            // A Female look is saved to the store before the host starts, so the human's spawn
            // reads it from there.
            CharacterCustomization look = Object.Instantiate(PartyCharacterStore.LoadCharacterPrefab()).GetComponent<CharacterCustomization>();
            look.SwitchCharacterSettings("Female");
            PartyCharacterStore.SaveFrom(look);
            NetworkManager manager = StartHost();
            NetworkPlayer human = Spawn(manager, bot: false);
            NetworkPlayer bot = Spawn(manager, bot: true);
            // One second of simulated time lets both spawned players receive and apply their
            // looks.
            Engine.RunFor(1f);

            // The human's synced setup is exactly the stored JSON.
            Assert.Equal(PartyCharacterStore.LoadJson(), human.CharacterSetupJson);
            Assert.Equal("Female", Body(human).Settings.name);
            Assert.True(PartyCharacterAppearance.IsProfileReady(human));
            // The bot gets a non-empty setup, its body wears exactly that setup, and the setup
            // differs from the human's.
            Assert.False(string.IsNullOrEmpty(bot.CharacterSetupJson));
            Assert.Equal(bot.CharacterSetupJson, Body(bot).GetSetupStringData());
            Assert.NotEqual(human.CharacterSetupJson, bot.CharacterSetupJson);

            // The first-person arms rebuilt from the body wear its mesh.
            SkinnedMeshRenderer skin = human.GetComponent<PlayerAnimDriver>().BodyInstance.GetComponentInChildren<SkinnedMeshRenderer>();
            // A brand-new mesh on the body shows that the arms pick up the body's mesh when
            // rebuilt, not one captured at spawn.
            skin.sharedMesh = new Mesh();
            PitchFireFirstPersonArms arms = human.GetComponent<PitchFireFirstPersonArms>();
            arms.OnAppearanceChanged();
            // Assert.Same: the arms share the very Mesh instance of the body.
            Assert.Same(skin.sharedMesh, arms.ArmsAnchor.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void EquippedSkinIsSyncedAndItsMaterialPutOnTheWeapon()
        {
            WeaponSkinCatalog.Skin gold = WeaponSkinCatalog.Instance.Find("gold");
            Material goldMaterial = gold.Material;
            // The material is checked by name first, so a wrong catalog lookup fails here rather
            // than at the final comparison.
            Assert.Equal("Gold", goldMaterial.name);
            PlayerProgressStore.AddCoins(1200);
            // Buys with the skin's own ownership key and price; 1200 coins covers gold.
            Assert.True(PlayerProgressStore.TryBuyCosmetic(gold.OwnershipKey, gold.Price));
            // Equipping on the blaster puts gold in the first loadout entry.
            Assert.True(PlayerProgressStore.EquipWeaponSkin("blaster", "gold"));
            NetworkManager manager = StartHost();
            NetworkPlayer human = Spawn(manager, bot: false);
            Engine.RunFor(1f);

            // The spawned player's synced loadout equals the local one, gold first.
            Assert.Equal("gold|factory|factory", human.WeaponSkinLoadout);
            // Slot 0 holds the blaster, which matches the first loadout entry.
            WeaponController blaster = human.GetComponent<PlayerWeaponsManager>().GetWeaponAtSlotIndex(0);
            // GetComponentInChildren(true) also searches inactive children, so the check holds
            // even when the weapon model is hidden.
            Assert.Same(goldMaterial, blaster.GetComponentInChildren<MeshRenderer>(true).sharedMaterials[0]);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OwnershipCheckKeepsFreeAndBoughtItemsAndResetsTheRest()
        {
            CharacterCustomization c = Object.Instantiate(PartyCharacterStore.LoadCharacterPrefab()).GetComponent<CharacterCustomization>();
            // 150 coins pays for Shirt_3 once; the second TryBuyCosmetic still returns true while
            // the balance stays 0, so an owned item is bought again at no charge.
            PlayerProgressStore.AddCoins(150);
            Assert.True(PlayerProgressStore.TryBuyCosmetic("M/Shirt/Shirt_3", 150));
            Assert.True(PlayerProgressStore.TryBuyCosmetic("M/Shirt/Shirt_3", 150));
            Assert.Equal(0, PlayerProgressStore.Coins);
            // A mix of choices: head 0 and shirt 2 (Shirt_3) should survive; hair 0, pants 4 and a
            // custom skin colour should not.
            c.SetElementByIndex(CharacterElementType.Head, 0);
            c.SetElementByIndex(CharacterElementType.Hair, 0);
            c.SetElementByIndex(CharacterElementType.Shirt, 2);
            c.SetElementByIndex(CharacterElementType.Pants, 4);
            c.SetBodyColor(BodyColorPart.Skin, new Color(0.34f, 0.23f, 0.16f));

            PartyCharacterCustomizeUI.EnforceOwnedLook(c);

            Assert.Equal(0, c.characterSelectedElements.GetSelectedIndex(CharacterElementType.Head));
            // Hair falls back to -1 (none), pants to 0, and the skin colour to the value asserted
            // below.
            Assert.Equal(-1, c.characterSelectedElements.GetSelectedIndex(CharacterElementType.Hair));
            Assert.Equal(2, c.characterSelectedElements.GetSelectedIndex(CharacterElementType.Shirt));
            Assert.Equal(0, c.characterSelectedElements.GetSelectedIndex(CharacterElementType.Pants));
            Assert.Equal(new Color(0.98f, 0.89f, 0.80f), c.Skin);
        }

        [Fact]
        public void SavedSetupComesBackThroughTheStoreOntoAFreshCharacter()
        {
            GameObject prefab = PartyCharacterStore.LoadCharacterPrefab();
            CharacterCustomization a = Object.Instantiate(prefab).GetComponent<CharacterCustomization>();
            a.SwitchCharacterSettings("Female");
            PlayerProgressStore.AddCoins(150);
            // Hat_2 (element index 1) is bought first so it is owned when the look is saved.
            Assert.True(PlayerProgressStore.TryBuyCosmetic("F/Hat/Hat_2", 150));
            a.SetElementByIndex(CharacterElementType.Hat, 1);
            PartyCharacterStore.SaveFrom(a);

            // A second instance from the same prefab, still on its default look.
            CharacterCustomization b = Object.Instantiate(prefab).GetComponent<CharacterCustomization>();
            Assert.True(PartyCharacterStore.HasSavedSetup);
            Assert.True(PartyCharacterStore.TryLoadOnto(b));
            // Loading onto b reproduces a's setup string exactly.
            Assert.Equal(a.GetSetupStringData(), b.GetSetupStringData());
            // Applying empty text is refused and reports false.
            Assert.False(PartyCharacterStore.TryApplyJson(b, ""));
        }

        [Fact]
        public void LoadoutIsNormalisedAndUnknownOrUnownedSkinsFallBackToFactory()
        {
            // In these cases NormalizeLoadout yields three entries: missing ones become factory,
            // entries are trimmed, a blank one becomes factory and a fourth is dropped.
            Assert.Equal("carbon|factory|factory", WeaponSkinCatalog.NormalizeLoadout("carbon"));
            Assert.Equal("factory|factory|factory", WeaponSkinCatalog.NormalizeLoadout(null));
            Assert.Equal("gold|factory|tiger", WeaponSkinCatalog.NormalizeLoadout(" gold | |tiger|carbon"));
            // "knife" is no weapon in the catalog's index and no skin in its list.
            Assert.Equal(-1, WeaponSkinCatalog.WeaponIndex("knife"));
            Assert.Null(WeaponSkinCatalog.Instance.Find("knife"));
            // Nothing was bought in this test, so the equip is refused and the loadout stays all
            // factory.
            Assert.False(PlayerProgressStore.EquipWeaponSkin("blaster", "gold"));
            Assert.Equal("factory|factory|factory", PlayerProgressStore.WeaponSkinLoadout);

            WeaponSkinCatalog.Skin gold = WeaponSkinCatalog.Instance.Find("gold");
            Material goldMaterial = gold.Material;
            NetworkManager manager = StartHost();
            // Spawned by hand because Spawn only assigns the host's connection or none; this
            // player is owned by a simulated remote connection.
            NetworkPlayer.NextSpawnIsPartyLobby = true;
            NetworkObject nob = manager.GetPooledInstantiated(Resources.Load<GameObject>("Player"), Vector3.zero, Quaternion.identity, true);
            manager.ServerManager.Spawn(nob, manager.ServerManager.ConnectSimulatedRemoteClient("76561198000000002"));
            Engine.Tick();
            NetworkPlayer remote = nob.GetComponent<NetworkPlayer>();
            // The first entry names an unknown skin, so the blaster in slot 0 keeps its factory
            // material, while gold in the second entry goes onto the weapon in slot 1.
            remote.Cmd_SetWeaponSkins("knife|gold");
            PlayerWeaponsManager weapons = remote.GetComponent<PlayerWeaponsManager>();
            Assert.Equal("BlasterFactory", weapons.GetWeaponAtSlotIndex(0).GetComponentInChildren<MeshRenderer>(true).sharedMaterials[0].name);
            Assert.Same(goldMaterial, weapons.GetWeaponAtSlotIndex(1).GetComponentInChildren<MeshRenderer>(true).sharedMaterials[0]);
        }
    }
}
