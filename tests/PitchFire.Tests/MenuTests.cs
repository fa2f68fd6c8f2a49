/*
 * Drives the main menu through a scripted engine and checks what the player would see. Most tests
 * either load the "MainMenu" scene or boot the whole program, then advance time with Tick, RunFor
 * or RunUntil and read UI objects by their hierarchy paths. Find, Text and Press reach labels and
 * buttons by path, and Tap drives the keyboard. Settings checks go through SettingsCatalog and
 * GameSettingsStore, whose static values the constructor clears so no test sees another's changes.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using Unity.FPS.Party;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PitchFire.Tests
{
    // The main menu screens, through the "MainMenu" scene view.
    public class MenuTests : TestGame
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and
        /// drops store values such as VSync or volumes left by an earlier one.
        /// </summary>
        public MenuTests() => GameSettingsStore.ResetStatics();

        static GameObject Find(string path) => GameObject.Find(path);
        /// <summary>
        /// Returns null when the object is absent or has no TMP_Text, so RunUntil conditions that
        /// compare this to a string just read false while the menu is still being built.
        /// </summary>
        static string Text(string path) => Find(path)?.GetComponent<TMP_Text>()?.text;
        /// <summary>
        /// No null guard: a wrong path throws NullReferenceException instead of failing an
        /// assertion. Invoking onClick calls the listeners directly, without pointer events or the
        /// button's interactable state.
        /// </summary>
        static void Press(string path) => Find(path).GetComponent<Button>().onClick.Invoke();

        // A key held for one frame, then a moment to let the menu settle.
        static void Tap(Key key)
        {
            Keyboard.current.Press(key);
            // The single Tick is the only frame that sees the key down, because the release comes
            // before the longer settling run.
            Engine.Tick();
            Keyboard.current.Release(key);
            Engine.RunFor(0.1f);
        }

        void Boot()
        {
            // No command-line arguments, then half a second so objects created at boot exist
            // before the test reads them.
            Engine.Boot(new string[0]);
            Engine.RunFor(0.5f);
        }

        [Fact]
        public void NewsFeedSaysUnavailableWithoutTheSite()
        {
            SceneManager.LoadScene("MainMenu");
            // RunUntil gives up after its limit of 15 and returns false, which fails the assert
            // instead of hanging.
            Assert.True(Engine.RunUntil(() => Text("Menu Canvas/NewsFeed/Status") == "News unavailable right now.", 15));
            Transform rows = Find("Menu Canvas/NewsFeed/Rows").transform;
            // The rows container holds exactly one child, and that child stays inactive, so no
            // news row is shown.
            Assert.Equal(1, rows.childCount);
            Assert.False(rows.GetChild(0).gameObject.activeSelf);
        }

        [Fact]
        public void SplashShowsItsStatusesThenReady()
        {
            // Set before Boot so the boot runs with a signed-in user; the finally clears it so
            // later tests do not inherit it.
            System.Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Tester:76561198000000001");
            try
            {
                var seen = new List<string>();
                Engine.Boot(new string[0]);
                Assert.True(Engine.RunUntil(() =>
                {
                    string status = Text("SplashScreen/Status");
                    // Records a status only when it differs from the last one recorded, so text
                    // held over many frames counts once: "CHECKING CONNECTION" for 20 frames
                    // followed by "READY" gives two entries.
                    if (status != null && (seen.Count == 0 || seen[^1] != status)) seen.Add(status);
                    return PartySplashScreen.BootSplashFinished;
                }, 30));
                // Only the first and last distinct statuses are checked; any in between may vary.
                Assert.Equal("CHECKING CONNECTION", seen[0]);
                Assert.Equal("READY", seen[^1]);
                Assert.False(PartySplashScreen.IsFadingToMenu);
                Assert.Empty(Engine.Exceptions);
            }
            finally { System.Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", null); }
        }

        [Fact]
        public void QAndEPageBetweenHomeCharacterAndSettings()
        {
            Boot();
            // The result is not asserted here, so a splash that never finishes shows up only in
            // the assertions that follow.
            Engine.RunUntil(() => PartySplashScreen.BootSplashFinished, 30);
            var panels = Object.FindFirstObjectByType<NativeShiftMenu>().Panels;
            Assert.Equal(0, panels.currentPanelIndex);
            Assert.Equal(0f, Find("Menu Canvas/PartyMenu").GetComponent<CanvasGroup>().alpha); // the legacy menu hides in Shift style
            // From Home (index 0) the first E opens the character editor without changing the
            // panel index; the second E moves on to index 1. Q walks back the same way: editor
            // open, then closed at index 0.
            Tap(Key.E);
            Assert.True(PartyCharacterEditor.Instance.IsOpen);
            Tap(Key.E);
            Assert.Equal(1, panels.currentPanelIndex);
            Tap(Key.Q);
            Assert.True(PartyCharacterEditor.Instance.IsOpen);
            Tap(Key.Q);
            Assert.False(PartyCharacterEditor.Instance.IsOpen);
            Assert.Equal(0, panels.currentPanelIndex);
            Assert.Equal("SEARCH FOR GAME", Text("NativeShiftCanvas/Main Panels/Pages/Home/Search/SearchTitle"));
            // The Shift home page and the legacy menu button must show the same search label.
            Assert.Equal("SEARCH FOR GAME", Text("Menu Canvas/PartyMenu/SearchToggleButton/Label"));
            // Pressing Settings and then Home must bring the panel index back to 0.
            Press("NativeShiftCanvas/Main Panels/Top Panel/Button List/Settings");
            Press("NativeShiftCanvas/Main Panels/Top Panel/Button List/Home");
            Assert.Equal(0, panels.currentPanelIndex);
        }

        [Fact]
        public void AmbienceSwaysTheCameraAndShootsABallThatExplodesInTheGoalAndFlashesItsNeon()
        {
            SceneManager.LoadScene("MainMenu");
            // Position taken straight after the load, before any frame runs, as the baseline for
            // the sway check.
            Vector3 camera = Find("Main Camera").transform.position;
            Assert.True(Engine.RunUntil(() => Find("GoalExplosion(Clone)") != null, 15));
            // A little more time after the explosion appears so the sway has had frames to move
            // the camera.
            Engine.RunFor(0.1f);
            Assert.NotEqual(camera, Find("Main Camera").transform.position);
            var neon = new MaterialPropertyBlock();
            Find("Menu Ambience/Goal Neon").GetComponent<Renderer>().GetPropertyBlock(neon, 0);
            // Reads material slot 0's property block; a red emission above 2 lies outside the 0–1
            // colour range, so it can only come from the flash.
            Assert.True(neon.GetColor(Shader.PropertyToID("_EmissionColor")).r > 2f);
        }

        [Fact]
        public void MusicPlayerKeepsItsChoicesInPlayerPrefs()
        {
            Boot();
            // Waits for both the player instance and its title label; the outcome is not asserted.
            Engine.RunUntil(() => MenuMusicPlayer.Instance != null && Text("Menu Canvas/MusicPlayer/Title") != null, 30);
            MenuMusicPlayer player = MenuMusicPlayer.Instance;
            player.PlayNext();
            player.ToggleShuffle();
            // From the default mode a single CycleRepeat gives One, as
            // MusicShuffleAndRepeatDecideTheNextTrack also shows.
            player.CycleRepeat();
            player.ToggleMute();
            player.ToggleMatchMusic();
            Assert.Equal(1, PlayerPrefs.GetInt("PitchFire.MusicShuffle"));
            Assert.Equal((int)MenuMusicPlayer.RepeatMode.One, PlayerPrefs.GetInt("PitchFire.MusicRepeat"));
            Assert.Equal(1, PlayerPrefs.GetInt("PitchFire.MusicMuted"));
            // Match music is checked through its button label rather than a PlayerPrefs key.
            Assert.Equal("MATCH MUSIC: ON", Text("Menu Canvas/MusicPlayer/MatchMusicButton/Label"));
        }

        [Fact]
        public void SettingsRowChangesReachTheLocalBodyAndAreSavedAcrossARestart()
        {
            Boot();
            Assert.True(Engine.RunUntil(() => NetworkPlayer.LocalPartyPlayer != null, 40));
            Object.FindFirstObjectByType<PartyMainMenu>().OpenSettings();
            Press("Menu Canvas/SettingsPanel/Categories/CONTROLS");
            // Setting Slider.value fires onValueChanged, so this stands in for a drag without any
            // button press.
            Find("Menu Canvas/SettingsPanel/Content/CONTROLS/Look sensitivity/Slider").GetComponent<Slider>().value = 2.5f;
            Press("Menu Canvas/SettingsPanel/Content/CONTROLS/Invert Y axis/Control");
            Press("Menu Canvas/SettingsPanel/Categories/ADVANCED");
            // One press moves field of view to the value checked below, 65.
            Press("Menu Canvas/SettingsPanel/Content/ADVANCED/Field of view/Control");
            // One frame for the changed settings to reach the local body's components.
            Engine.Tick();
            var input = NetworkPlayer.LocalPartyPlayer.GetComponent<PlayerInputHandler>();
            Assert.Equal((2.5f, true), (input.LookSensitivity, input.InvertYAxis));
            Assert.Equal(65f, NetworkPlayer.LocalPartyPlayer.GetComponent<PlayerCharacterController>().PlayerCamera.fieldOfView);

            const string vsync = "Menu Canvas/SettingsPanel/Content/GRAPHICS/VSync/Control";
            // The starting value is read first, so the check holds whichever VSync default is in
            // place.
            bool before = GameSettingsStore.VSync;
            Press("Menu Canvas/SettingsPanel/Categories/GRAPHICS");
            Press(vsync);
            Assert.Equal(before ? "OFF" : "ON", Text(vsync + "/Text"));
            // Engine.Reset with the same data path acts as a restart that keeps saved files;
            // clearing the statics then forces EnsureLoaded to read VSync back from storage rather
            // than memory.
            Engine.Reset(DataPath);
            GameSettingsStore.ResetStatics();
            GameSettingsStore.EnsureLoaded();
            Assert.Equal(!before, GameSettingsStore.VSync);
        }

        [Fact]
        public void CustomMatchStartsFromItsMenu()
        {
            Boot();
            // Waits up to 40 for the FishNet server to start.
            Assert.True(Engine.RunUntil(() => FishNet.InstanceFinder.IsServerStarted, 40));
            Press("NativeShiftCanvas/Main Panels/Pages/Home/CustomMatch"); // the Shift Home page's CUSTOM MATCH button
            // GameObject.Find returns only active objects, so a non-null result means the panel is
            // open.
            Assert.NotNull(Find("Menu Canvas/CustomMatchPanel")); // open (active)
            Press("Menu Canvas/CustomMatchPanel/Categories/TEAMS & TIME");
            Press("Menu Canvas/CustomMatchPanel/Content/TEAMS & TIME/Team size/Control");
            int size = CustomMatchSettings.TeamSize;
            // The label is built from the current size: a team size of 3 reads "3V3   >".
            Assert.Equal($"{size}V{size}   >", Text("Menu Canvas/CustomMatchPanel/Content/TEAMS & TIME/Team size/Control/Text"));
            Press("Menu Canvas/CustomMatchPanel/Actions/START MATCH");
            Assert.True(PartySplashScreen.IsMatchTransition);
        }

        [Fact]
        public void StatsScreenShowsTheStores()
        {
            Boot();
            Object.FindFirstObjectByType<PartyMainMenu>().OpenProfile();
            // On fresh data the name is "Player", career matches read "0", and the first
            // recent-match row shows the empty placeholder.
            Assert.Equal("Player", Text("Menu Canvas/StatsPanel/Panel/Header/NameBlock/PlayerName"));
            Assert.StartsWith("LEVEL ", Text("Menu Canvas/StatsPanel/Panel/Header/NameBlock/LevelLabel"));
            Assert.Equal("0", Text("Menu Canvas/StatsPanel/Panel/CareerOverview/Matches/Value"));
            Assert.Equal("NO MATCHES YET", Text("Menu Canvas/StatsPanel/Panel/ContentRow/RecentMatches/Scroll/Viewport/Content/Match 1/Result"));
        }

        [Fact]
        public void BindersShowStoreChangesWithoutWritingBack()
        {
            SceneManager.LoadScene("MainMenu");
            SceneManager.LoadScene("MainScene", LoadSceneMode.Additive);
            // One frame so both scene loads complete; SceneManager.LoadScene finishes on the next
            // frame.
            Engine.Tick();
            Object.FindFirstObjectByType<NativeShiftMenu>().OpenSettings();
            // Inactive objects are included because the binders' rows may be hidden when this
            // runs.
            var shift = Object.FindFirstObjectByType<ShiftSettingsBinder>(FindObjectsInactive.Include);
            var heat = Object.FindFirstObjectByType<HeatSettingsBinder>(FindObjectsInactive.Include);
            TMP_Text fov = System.Array.Find(shift.Rows, r => r.Setting == SettingId.FieldOfView).Choice.transform.Find("Text").GetComponent<TMP_Text>();
            Slider music = System.Array.Find(heat.Rows, r => r.Setting == SettingId.MusicVolume).Slider.mainSlider;
            int changes = 0;
            // Counts store change events; each catalog setter should raise exactly one.
            GameSettingsStore.SettingsChanged += () => changes++;
            SettingsCatalog.SetSlider(SettingId.MusicVolume, 30f);
            SettingsCatalog.SetChoice(SettingId.FieldOfView, 2);
            // Two setters, two events. Updating the music slider fires its onValueChanged, so a
            // binder that wrote that back to the store would raise the count above 2.
            Assert.Equal(2, changes);
            Assert.Equal(30f, music.value);
            Assert.Equal(SettingsCatalog.Choices(SettingId.FieldOfView)[2], fov.text);
            music.value = 70f;
            // Moving the slider the other way does reach the store: 70 on the 0–100 slider is
            // stored as 0.7, compared to three decimals.
            Assert.Equal(0.7f, GameSettingsStore.MusicVolume, 3);
        }

        [Fact]
        public void MusicShuffleAndRepeatDecideTheNextTrack()
        {
            Boot();
            // Waits for the time label to end in "2:34" before driving the player.
            Assert.True(Engine.RunUntil(() => Text("Menu Canvas/MusicPlayer/Time")?.EndsWith("2:34") == true, 30));
            MenuMusicPlayer player = MenuMusicPlayer.Instance;
            string Title() => Text("Menu Canvas/MusicPlayer/Title");
            player.ToggleShuffle();
            var shuffled = new List<string> { Title() };
            player.PlayNext();
            shuffled.Add(Title());
            player.PlayNext();
            shuffled.Add(Title());
            // Sorting makes the check independent of shuffle order: the three titles must be the
            // three tracks, each once.
            Assert.Equal(new[] { "Extra Time", "Golden Goal", "Kick-Off" }, shuffled.OrderBy(t => t));
            // The track playing before the first PlayNext is Kick-Off, so shuffle only changes
            // which tracks come next.
            Assert.Equal("Kick-Off", shuffled[0]);
            player.ToggleShuffle();
            player.CycleRepeat(); // One: the track starts again
            // One step of 200 passes the end of the track; with repeat One the same title plays on
            // and the player is not paused.
            Engine.Tick(200f);
            Assert.Equal(shuffled[2], Title());
            Assert.False(player.IsPaused);
            player.CycleRepeat(); // Off: the last track ends the list
            while (Title() != "Golden Goal") player.PlayNext();
            Engine.Tick(200f);
            Assert.Equal("Golden Goal", Title());
            Assert.True(player.IsPaused);
            player.CycleRepeat(); // All: wraps to the first
            // The player paused at the end of the list, so it is resumed before the wrap to the
            // first track can be seen.
            player.TogglePlay();
            Engine.Tick(200f);
            Assert.Equal("Kick-Off", Title());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void CatalogRangesAndLabels()
        {
            Assert.Equal((0.1f, 5f, false), SettingsCatalog.SliderRange(SettingId.LookSensitivity));
            Assert.Equal((0f, 100f, true), SettingsCatalog.SliderRange(SettingId.MasterVolume));
            Assert.Equal("60°", SettingsCatalog.Choices(SettingId.FieldOfView)[0]);
            Assert.Equal("100°", SettingsCatalog.Choices(SettingId.FieldOfView)[^1]);
            // 250 is outside the 0–100 range and is clamped to 100, stored as 1.0.
            SettingsCatalog.SetSlider(SettingId.MasterVolume, 250f);
            Assert.Equal(1f, GameSettingsStore.MasterVolume);
            // Index 99 lies beyond the choices and is clamped to the last one, "100°", stored as
            // 100.
            SettingsCatalog.SetChoice(SettingId.FieldOfView, 99);
            Assert.Equal(100, GameSettingsStore.FieldOfView);
        }
    }
}
