using System;
using Michsky.UI.Shift;
using TMPro;
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Connects Shift rows (a selector, switch or slider each) to their <see cref="SettingId"/>
    /// through SettingsCatalog; this carries no settings of its own.
    /// </summary>
    [DefaultExecutionOrder(-90)]
    public sealed class ShiftSettingsBinder : MonoBehaviour
    {
        [Serializable]
        public class Row
        {
            public SettingId Setting;
            public HorizontalSelector Choice;
            public SwitchManager Toggle;
            public Slider Slider;
        }

        public Row[] Rows = Array.Empty<Row>();

        /// <summary>True while we are rewriting controls from the store (not the user).</summary>
        bool m_Refreshing;

        bool m_Wired;

        /// <summary>
        /// Set after the first refresh. Until then, value-changed events from the controls are
        /// not the player's and are ignored.
        /// </summary>
        bool m_Ready;

        bool Live
        {
            get { return m_Ready && !m_Refreshing; }
        }

        private void Awake()
        {
            Wire(); // so Refresh can rely on the items being populated
        }

        void OnEnable()
        {
            Wire();
            GameSettingsStore.SettingsChanged += Refresh;
            Refresh();
        }

        void OnDisable()
        {
            GameSettingsStore.SettingsChanged -= Refresh;
        }

        void Wire()
        {
            if (m_Wired)
            {
                return;
            }
            m_Wired = true;
            GameSettingsStore.EnsureLoaded();
            foreach (Row row in Rows)
            {
                if (row == null)
                {
                    continue;
                }
                SettingId id = row.Setting;

                if (row.Choice != null)
                {
                    string[] choices = SettingsCatalog.Choices(id);
                    row.Choice.saveValue = false;
                    row.Choice.invokeAtStart = false;
                    row.Choice.itemList.Clear();
                    for (int i = 0; i < choices.Length; i++)
                    {
                        int index = i;
                        HorizontalSelector.Item item = new HorizontalSelector.Item
                        {
                            itemTitle = choices[i],
                        };
                        item.onValueChanged.AddListener(() =>
                        {
                            if (Live)
                            {
                                SettingsCatalog.SetChoice(id, index);
                            }
                        });
                        row.Choice.itemList.Add(item);
                    }
                    // Initial value only -- no event fires, and nothing is saved to a second file.
                    row.Choice.index = row.Choice.defaultIndex =
                        Mathf.Clamp(SettingsCatalog.GetChoice(id), 0, Mathf.Max(0, choices.Length - 1));
                }

                if (row.Toggle != null)
                {
                    row.Toggle.saveValue = false;
                    row.Toggle.invokeAtStart = false;
                    row.Toggle.OnEvents.AddListener(() =>
                    {
                        if (Live)
                        {
                            SettingsCatalog.SetToggle(id, true);
                        }
                    });
                    row.Toggle.OffEvents.AddListener(() =>
                    {
                        if (Live)
                        {
                            SettingsCatalog.SetToggle(id, false);
                        }
                    });
                }

                if (row.Slider != null)
                {
                    (float min, float max, bool whole) = SettingsCatalog.SliderRange(id);
                    row.Slider.minValue = min;
                    row.Slider.maxValue = max;
                    row.Slider.wholeNumbers = whole;
                    SliderManager manager = row.Slider.GetComponent<SliderManager>();
                    if (manager != null)
                    {
                        manager.enableSaving = false; // our GameSettingsStore is the one saved copy
                    }
                    row.Slider.onValueChanged.AddListener(v =>
                    {
                        if (Live)
                        {
                            SettingsCatalog.SetSlider(id, v);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Writes the store's current values into the controls without writing anything back.
        /// Called when enabled and whenever the settings change.
        /// </summary>
        public void Refresh()
        {
            m_Refreshing = true;
            try
            {
                foreach (Row row in Rows)
                {
                    if (row == null)
                    {
                        continue;
                    }
                    if (row.Choice != null && row.Choice.itemList.Count > 0)
                    {
                        int index = Mathf.Clamp(SettingsCatalog.GetChoice(row.Setting), 0,
                            row.Choice.itemList.Count - 1);
                        row.Choice.index = row.Choice.defaultIndex = index;
                        // The labels are found by name, as the selector's children include more
                        // than one text.
                        foreach (string path in new[] { "Text", "Text Helper" })
                        {
                            TMP_Text t = row.Choice.transform.Find(path)?.GetComponent<TMP_Text>();
                            if (t != null)
                            {
                                t.text = row.Choice.itemList[index].itemTitle;
                            }
                        }
                        // UpdateUI touches the indicators, so only call it on an active selector
                        // that has them.
                        if (row.Choice.gameObject.activeInHierarchy && row.Choice.indicatorParent != null)
                        {
                            row.Choice.UpdateUI();
                        }
                    }

                    if (row.Toggle != null)
                    {
                        bool on = SettingsCatalog.GetToggle(row.Setting);
                        row.Toggle.isOn = on;
                        // isOn alone leaves the handle where it is; play the animation so the
                        // switch shows its real state.
                        Animator anim = row.Toggle.GetComponent<Animator>();
                        if (anim != null && row.Toggle.gameObject.activeInHierarchy)
                        {
                            anim.Play(on ? "Switch On" : "Switch Off");
                        }
                    }

                    if (row.Slider != null)
                    {
                        row.Slider.SetValueWithoutNotify(SettingsCatalog.GetSlider(row.Setting));
                    }
                }
            }
            finally
            {
                m_Refreshing = false;
                // From here on, react to the player's changes.
                m_Ready = true;
            }
        }
    }
}
