/*
 * Binds HEAT selector, switch and slider controls to settings catalog entries so the menu reads
 * and writes the values the game uses. Wire runs once, replacing each selector's items with the
 * catalog's choices, turning off the controls' own saving and startup events, and adding listeners
 * that write to the catalog. Refresh copies catalog values into the controls with m_Refreshing
 * set, so those listeners ignore the echoes, and its first pass is what lets them write at all.
 * While enabled, SettingsChanged triggers Refresh, and Update redraws visible controls that
 * drifted from the catalog five times a second.
 */
namespace Unity.FPS.Party
{
    using System;
    using System.Linq;
    using Michsky.UI.Heat;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Unity.FPS.Game;

    /// <summary>
    /// The bridge between a HEAT selector and the settings the game actually
    /// uses. Each row keeps HEAT's own label and presentation, replaces its
    /// options with the catalog's, and routes changes through the shared
    /// catalog -- no second set of settings.
    /// </summary>
    [DefaultExecutionOrder(-90)]
    public sealed class HeatSettingsBinder : MonoBehaviour
    {
        /// <summary>
        /// Wire, Refresh and Update handle every non-null control of a row, all from the same
        /// Setting.
        /// </summary>
        [Serializable]
        public class Row
        {
            public SettingId Setting;
            // A row drives exactly one control kind: a choice (HorizontalSelector),
            // a switch (SwitchManager) or a slider (SliderManager).
            public HorizontalSelector Choice;
            public SwitchManager Toggle;
            public SliderManager Slider;
        }

        /// <summary>
        /// Entries may be null; every loop skips them.
        /// </summary>
        public Row[] Rows = Array.Empty<Row>();

        private bool m_Wired;
        private bool m_Refreshing;
        private bool m_Ready;
        /// <summary>
        /// Listeners forward a change only when true: never before the first Refresh, and never
        /// while values are being written back into the controls.
        /// </summary>
        private bool Live => m_Ready && !m_Refreshing;

        /// <summary>
        /// Whether one of this binder's controls is inside the given row.
        /// </summary>
        public bool Owns(GameObject row)
        {
            // True when any row's control is on the given object or below it, since IsChildOf also
            // matches the object itself; false when Rows is empty.
            return Rows.Any(r => r != null && (Contains(r.Choice, row) || Contains(r.Toggle, row) || Contains(r.Slider, row)));
        }

        private static bool Contains(Component control, GameObject row)
        {
            return control != null && control.transform.IsChildOf(row.transform);
        }

        private void Awake()
        {
            // Wire guards itself, so the later call from OnEnable adds nothing.
            Wire();
        }

        private void OnEnable()
        {
            Wire();
            // Subscribed only while enabled; a hidden panel misses changes, and the Refresh below
            // catches it up when shown again.
            GameSettingsStore.SettingsChanged += Refresh;
            // The first Refresh also sets m_Ready, which enables the listeners.
            Refresh();
        }

        private void OnDisable()
        {
            GameSettingsStore.SettingsChanged -= Refresh;
        }

        /// <summary>
        /// HEAT labels are plain text fields: nothing tells them the value moved
        /// underneath them. Bring the visible rows level a few times a second.
        /// </summary>
        private float m_NextVisibleSync;

        private void Update()
        {
            // Uses unscaled time, so the sync keeps running while the game is paused; inactive
            // controls are skipped.
            if (Time.unscaledTime < m_NextVisibleSync)
            {
                return;
            }
            m_NextVisibleSync = Time.unscaledTime + .2f;
            foreach (Row row in Rows)
            {
                if (row == null)
                {
                    continue;
                }
                if (row.Choice != null && row.Choice.gameObject.activeInHierarchy
                    && row.Choice.items.Count > 0 && row.Choice.label != null)
                {
                    // The clamp keeps an out-of-range index from throwing; only the label is
                    // compared and redrawn, the index is left as it is.
                    int index = Mathf.Clamp(row.Choice.index, 0, row.Choice.items.Count - 1);
                    if (row.Choice.label.text != row.Choice.items[index].itemTitle)
                    {
                        row.Choice.UpdateUI();
                    }
                }
                if (row.Slider?.mainSlider != null && row.Slider.gameObject.activeInHierarchy)
                {
                    float value = SettingsCatalog.GetSlider(row.Setting);
                    // The tolerance avoids rewriting on float noise; m_Refreshing stops any change
                    // event from these writes reaching the catalog.
                    if (Mathf.Abs(row.Slider.mainSlider.value - value) > .001f)
                    {
                        m_Refreshing = true;
                        try
                        {
                            row.Slider.mainSlider.value = value;
                            row.Slider.UpdateUI();
                        }
                        finally
                        {
                            m_Refreshing = false;
                        }
                    }
                }
                if (row.Toggle != null && row.Toggle.gameObject.activeInHierarchy)
                {
                    bool value = SettingsCatalog.GetToggle(row.Setting);
                    if (row.Toggle.isOn != value)
                    {
                        m_Refreshing = true;
                        try
                        {
                            row.Toggle.isOn = value;
                            row.Toggle.UpdateUI();
                        }
                        finally
                        {
                            m_Refreshing = false;
                        }
                    }
                }
            }
        }

        // Runs once: adding listeners inside OnEnable would stack them every time
        // the panel opens.
        private void Wire()
        {
            if (m_Wired)
            {
                return;
            }
            // Set before the loop so the second call, from OnEnable after Awake, adds no duplicate
            // listeners.
            m_Wired = true;
            // Stored values must be loaded before defaultIndex is read from the catalog.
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
                    // With HEAT's own saving and startup events off, only the catalog decides the
                    // value and no event fires with a stale one.
                    row.Choice.saveSelected = false;
                    row.Choice.invokeOnAwake = false;
                    row.Choice.items = SettingsCatalog.Choices(id)
                        .Select(choice => new HorizontalSelector.Item { itemTitle = choice }).ToList();
                    // E.g. a stored choice of 7 with 3 items gives 2; with no items, Max keeps the
                    // upper bound at 0.
                    row.Choice.defaultIndex = Mathf.Clamp(SettingsCatalog.GetChoice(id), 0, Mathf.Max(0, row.Choice.items.Count - 1));
                    // Each lambda captures its row's id, so every listener writes to its own
                    // setting.
                    row.Choice.onValueChanged.AddListener(index =>
                    {
                        if (Live)
                        {
                            SettingsCatalog.SetChoice(id, index);
                        }
                    });
                }

                if (row.Toggle != null)
                {
                    row.Toggle.saveValue = false;
                    row.Toggle.invokeOnEnable = false;
                    row.Toggle.onValueChanged.AddListener(on =>
                    {
                        if (Live)
                        {
                            SettingsCatalog.SetToggle(id, on);
                        }
                    });
                }

                if (row.Slider != null)
                {
                    row.Slider.saveValue = false;
                    row.Slider.invokeOnAwake = false;
                    if (row.Slider.mainSlider == null)
                    {
                        // Falls back to the first Slider in the children, including inactive ones.
                        row.Slider.mainSlider = row.Slider.GetComponentInChildren<Slider>(true);
                    }
                    (float min, float max, bool wholeNumbers) = SettingsCatalog.SliderRange(id);
                    // The range is set here, before Refresh writes a value, so stored values
                    // beyond the slider's default range are not clamped.
                    if (row.Slider.mainSlider != null)
                    {
                        row.Slider.mainSlider.minValue = min;
                        row.Slider.mainSlider.maxValue = max;
                        row.Slider.mainSlider.wholeNumbers = wholeNumbers;
                    }
                    row.Slider.onValueChanged.AddListener(value =>
                    {
                        if (Live)
                        {
                            SettingsCatalog.SetSlider(id, value);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Show the current values WITHOUT broadcasting them. This runs on every
        /// open, so firing the change events here would reapply every setting
        /// merely because the panel was visited.
        /// </summary>
        public void Refresh()
        {
            // The finally resets the guard and marks the binder ready even if a row throws.
            m_Refreshing = true;
            try
            {
                foreach (Row row in Rows)
                {
                    if (row == null)
                    {
                        continue;
                    }

                    if (row.Choice != null && row.Choice.items.Count > 0)
                    {
                        int index = Mathf.Clamp(SettingsCatalog.GetChoice(row.Setting), 0, row.Choice.items.Count - 1);
                        row.Choice.defaultIndex = index;
                        // Compare the label too, not just the index: the index can
                        // be unchanged while the label shows something else.
                        if (row.Choice.index != index || row.Choice.label == null
                            || row.Choice.label.text != row.Choice.items[index].itemTitle)
                        {
                            row.Choice.index = index;
                            // Inactive controls take the new index and are redrawn by Update once
                            // visible.
                            if (row.Choice.gameObject.activeInHierarchy)
                            {
                                row.Choice.UpdateUI();
                            }
                        }
                    }

                    if (row.Toggle != null)
                    {
                        bool value = SettingsCatalog.GetToggle(row.Setting);
                        if (row.Toggle.isOn != value)
                        {
                            row.Toggle.isOn = value;
                            if (row.Toggle.gameObject.activeInHierarchy)
                            {
                                row.Toggle.UpdateUI();
                            }
                        }
                    }

                    if (row.Slider?.mainSlider != null)
                    {
                        // Written without comparing first; the guard keeps any change event from
                        // reaching the catalog.
                        row.Slider.mainSlider.value = SettingsCatalog.GetSlider(row.Setting);
                        if (row.Slider.gameObject.activeInHierarchy)
                        {
                            row.Slider.UpdateUI();
                        }
                    }
                }
            }
            finally
            {
                m_Refreshing = false;
                // Only after the first complete pass may listeners write to the catalog.
                m_Ready = true;
            }
        }
    }
}
