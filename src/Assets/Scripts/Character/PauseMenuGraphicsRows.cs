/*
 * Keeps pause-menu selectors and switches in step with GameSettingsStore in both directions. Awake
 * attaches listeners once, and these write user changes into the store. OnEnable subscribes
 * Refresh to SettingsChanged and runs it, and OnDisable unsubscribes. Refresh raises m_Refreshing
 * so that listeners firing while it updates widgets do not write back. Field of view is shown as
 * an index into FieldOfViewSteps, and the pause-music switch drives MenuMusicPlayer rather than
 * the store.
 */
using System;
using TMPro;
using UnityEngine;
using MichskyHeat = Michsky.UI.Heat;
using Unity.FPS.Game;

namespace Unity.FPS.Party
{
    public class PauseMenuGraphicsRows : MonoBehaviour
    {
        [Serializable]
        public class SelectorRow
        {
            public GraphicsOption Option;
            public MichskyHeat.HorizontalSelector Selector;
        }

        [Serializable]
        public class SwitchRow
        {
            public GraphicsOption Option;
            public MichskyHeat.SwitchManager Switch;
        }

        /// <summary>
        /// The FieldOfView selector index is read as a position in this list, so index 2 means 70.
        /// </summary>
        public static readonly int[] FieldOfViewSteps = { 60, 65, 70, 75, 80, 85, 90, 95, 100 };

        public SelectorRow[] Selectors = Array.Empty<SelectorRow>();
        public SwitchRow[] Switches = Array.Empty<SwitchRow>();
        public MichskyHeat.HorizontalSelector FieldOfView;
        public MichskyHeat.SwitchManager PauseMusic;

        /// <summary>
        /// Set on the first Wire call so a second call cannot attach duplicate listeners.
        /// </summary>
        bool m_Wired;
        /// <summary>
        /// True only while Refresh runs; every listener except none checks it before acting.
        /// </summary>
        bool m_Refreshing;

        void Awake() => Wire();

        void OnEnable()
        {
            GameSettingsStore.SettingsChanged += Refresh;
            // Runs immediately so the menu shows the stored values as soon as it opens.
            Refresh();
        }

        void OnDisable() => GameSettingsStore.SettingsChanged -= Refresh;

        // Wires user-driven changes exactly once.
        void Wire()
        {
            if (m_Wired)
                return;
            m_Wired = true;

            foreach (SelectorRow row in Selectors)
            {
                if (row?.Selector == null)
                    continue;
                // Copied to a local so each lambda keeps its own row's option.
                GraphicsOption option = row.Option;
                row.Selector.onValueChanged.AddListener(i =>
                {
                    if (!m_Refreshing)
                        GameSettingsStore.SetOption(option, i);
                });
            }

            foreach (SwitchRow row in Switches)
            {
                if (row?.Switch == null)
                    continue;
                GraphicsOption option = row.Option;
                row.Switch.onValueChanged.AddListener(on =>
                {
                    // Switches store 1 or 0, and Refresh treats only 1 as on.
                    if (!m_Refreshing)
                        GameSettingsStore.SetOption(option, on ? 1 : 0);
                });
            }

            if (FieldOfView != null)
            {
                FieldOfView.onValueChanged.AddListener(i =>
                {
                    if (!m_Refreshing)
                        GameSettingsStore.SetFieldOfView(FieldOfViewSteps[Mathf.Clamp(i, 0, FieldOfViewSteps.Length - 1)]);
                });
            }

            if (PauseMusic != null)
            {
                PauseMusic.onValueChanged.AddListener(paused =>
                {
                    MenuMusicPlayer music = MenuMusicPlayer.Instance;
                    // Switch on means paused, and TogglePlay is called only when the player's
                    // state differs from the switch.
                    if (!m_Refreshing && music != null && music.IsPaused != paused)
                        music.TogglePlay();
                });
            }
        }

        /// <summary>
        /// Pulls the current values from the store. Runs on open and after any external
        /// change. Never writes a setting - the m_Refreshing guard stops the selectors
        /// from echoing back into the store.
        /// </summary>
        public void Refresh()
        {
            m_Refreshing = true;
            try
            {
                foreach (SelectorRow row in Selectors)
                {
                    if (row?.Selector != null)
                        SetIndex(row.Selector, GameSettingsStore.GetOption(row.Option));
                }

                foreach (SwitchRow row in Switches)
                {
                    if (row?.Switch != null)
                        SetSwitch(row.Switch, GameSettingsStore.GetOption(row.Option) == 1);
                }

                if (FieldOfView != null)
                    SetIndex(FieldOfView, ClosestFieldOfView(GameSettingsStore.FieldOfView));

                if (PauseMusic != null)
                    SetSwitch(PauseMusic, MenuMusicPlayer.Instance != null && MenuMusicPlayer.Instance.IsPaused);
            }
            finally
            {
                // Reset in finally so an exception during refresh cannot leave every listener
                // muted.
                m_Refreshing = false;
            }
        }

        /// <summary>
        /// A linear scan where strict less-than keeps the earlier step on a tie. For example, 72
        /// returns index 2 (70), and 62.5 returns 0. Values below 60 give 0, and values above 100
        /// give 8.
        /// </summary>
        public static int ClosestFieldOfView(float fov)
        {
            int best = 0;
            for (int i = 1; i < FieldOfViewSteps.Length; i++)
            {
                if (Mathf.Abs(FieldOfViewSteps[i] - fov) < Mathf.Abs(FieldOfViewSteps[best] - fov))
                    best = i;
            }
            return best;
        }

        static void SetIndex(MichskyHeat.HorizontalSelector selector, int index)
        {
            // Clamps to the item range, so index 5 with three items becomes 2.
            index = Mathf.Clamp(index, 0, Mathf.Max(0, selector.items.Count - 1));
            selector.defaultIndex = index;

            // Skips the update when both the index and the visible label already match.
            if (selector.index == index && selector.label != null && selector.label.text == selector.items[index].itemTitle)
                return;

            selector.index = index;
            // UpdateUI runs only for active objects, and inactive selectors keep the new index.
            if (selector.gameObject.activeInHierarchy)
                selector.UpdateUI();
        }

        static void SetSwitch(MichskyHeat.SwitchManager toggle, bool on)
        {
            // Already in the requested state, so nothing changes.
            if (toggle.isOn == on)
                return;
            toggle.isOn = on;
            if (toggle.gameObject.activeInHierarchy)
                toggle.UpdateUI();
        }
    }
}
