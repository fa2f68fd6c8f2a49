// Stand-in for AdvancedPeopleSystem: CharacterCustomization (a customizable character: its chosen
// element per slot, body colours and base body, saved to and restored from a setup string).
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace AdvancedPeopleSystem
{
    /// <summary>
    /// A customizable character. It holds the preset index chosen for each
    /// <see cref="CharacterElementType"/> (-1 = none), a colour per <see cref="BodyColorPart"/>
    /// and its base body (<see cref="Settings"/>, "Male" or "Female"). GetSetupStringData writes
    /// all of it as JSON; ApplySetupByString of that string restores the same look, so writing
    /// it again gives the same string.
    ///
    /// Setup JSON (keys always present, in this order):
    /// {"settings":"Male","elements":{"Head":0,...one key per CharacterElementType...},
    ///  "colors":{"Skin":[r,g,b,a],"Hair":[r,g,b,a],"Palette2":[r,g,b,a]}}
    ///
    /// Each base body offers <see cref="PresetsPerType"/> presets per slot, named "&lt;Type&gt;_&lt;n&gt;"
    /// (n from 1); covering clothes list the body parts they hide.
    /// </summary>
    public class CharacterCustomization : MonoBehaviour
    {
        /// <summary>The number of element presets each slot offers, for either body.</summary>
        internal const int PresetsPerType = 6;

        private static readonly string[] KnownSettings = { "Male", "Female" };

        private static readonly Dictionary<CharacterElementType, List<CharacterElementsPreset>> s_Presets = BuildPresets();

        public CharacterSettings Settings = new CharacterSettings { name = "Male" };

        private Look m_Look;

        /// <summary>The chosen element index per slot.</summary>
        public CharacterSelectedElements characterSelectedElements
        {
            get { return CurrentLook.Selected; }
        }

        public Color Skin
        {
            get { return GetBodyColor(BodyColorPart.Skin); }
        }

        public Color Hair
        {
            get { return GetBodyColor(BodyColorPart.Hair); }
        }

        private Look CurrentLook
        {
            get
            {
                if (m_Look == null)
                    m_Look = Look.Fresh();
                return m_Look;
            }
        }

        private void Awake()
        {
            // A copy (Instantiate) must not share its look with the original.
            m_Look = m_Look != null ? m_Look.Copy() : Look.Fresh();
        }

        public void SetElementByIndex(CharacterElementType type, int index)
        {
            if (index >= PresetCount(type))
                return;
            CurrentLook.Selected.SetSelectedIndex(type, index);
            CurrentLook.HiddenParts.Clear();
        }

        public void ClearElement(CharacterElementType type)
        {
            CurrentLook.Selected.SetSelectedIndex(type, -1);
            CurrentLook.HiddenParts.Clear();
        }

        public void SetBodyColor(BodyColorPart part, Color color)
        {
            CurrentLook.Colors[part] = color;
        }

        /// <summary>Switches the base body ("Male"/"Female"); the chosen elements and colours stay.</summary>
        public void SwitchCharacterSettings(string settingsName)
        {
            string known = Array.Find(KnownSettings, s => string.Equals(s, settingsName, StringComparison.OrdinalIgnoreCase));
            if (known == null)
            {
                Debug.LogWarning("[AdvancedPeopleSystem] Unknown character settings: " + settingsName);
                return;
            }
            if (Settings != null && Settings.name == known)
                return;
            Settings = new CharacterSettings { name = known };
            CurrentLook.HiddenParts.Clear();
        }

        /// <summary>The presets of a slot (the same list for either body); never null here.</summary>
        public List<CharacterElementsPreset> GetElementsPresets(CharacterElementType type)
        {
            List<CharacterElementsPreset> presets;
            return s_Presets.TryGetValue(type, out presets) ? presets : null;
        }

        /// <summary>The preset at index in a slot, or null when there is none.</summary>
        public CharacterElementsPreset GetElementsPreset(CharacterElementType type, int index)
        {
            List<CharacterElementsPreset> presets = GetElementsPresets(type);
            if (presets == null || index < 0 || index >= presets.Count)
                return null;
            return presets[index];
        }

        /// <summary>Hides the named body parts under the clothes (kept until the outfit changes).</summary>
        public void HideParts(string[] parts)
        {
            if (parts == null)
                return;
            foreach (string part in parts)
            {
                if (!string.IsNullOrEmpty(part))
                    CurrentLook.HiddenParts.Add(part);
            }
        }

        /// <summary>
        /// The format argument is ignored here: this stub always writes JSON, whereas the asset
        /// writes the setup in the format asked for.
        /// </summary>
        public string GetSetupStringData(CharacterCustomizationSetup.CharacterFileSaveFormat format = CharacterCustomizationSetup.CharacterFileSaveFormat.JSON)
        {
            JObject elements = new JObject();
            foreach (CharacterElementType type in Enum.GetValues(typeof(CharacterElementType)))
                elements[type.ToString()] = CurrentLook.Selected.GetSelectedIndex(type);

            JObject colors = new JObject();
            foreach (BodyColorPart part in Enum.GetValues(typeof(BodyColorPart)))
            {
                Color c = GetBodyColor(part);
                colors[part.ToString()] = new JArray(c.r, c.g, c.b, c.a);
            }

            JObject setup = new JObject();
            setup["settings"] = Settings != null ? Settings.name : null;
            setup["elements"] = elements;
            setup["colors"] = colors;
            return setup.ToString(Formatting.None);
        }

        /// <summary>
        /// Restores a look written by GetSetupStringData. Keys that are missing take the values of
        /// a new character; a string that is not a setup is ignored with a warning.
        /// </summary>
        public void ApplySetupByString(string data, CharacterCustomizationSetup.CharacterFileSaveFormat format)
        {
            // The format argument is ignored here too: the string is always read as JSON, whatever
            // format is named.
            Look look;
            string settingsName;
            if (!TryReadSetup(data, out look, out settingsName))
            {
                Debug.LogWarning("[AdvancedPeopleSystem] Not a character setup string.");
                return;
            }
            if (!string.IsNullOrEmpty(settingsName))
                SwitchCharacterSettings(settingsName);
            m_Look = look;
        }

        private static bool TryReadSetup(string data, out Look look, out string settingsName)
        {
            look = null;
            settingsName = null;
            if (string.IsNullOrEmpty(data))
                return false;
            try
            {
                JObject setup = JObject.Parse(data);
                Look read = Look.Fresh();
                JObject elements = setup["elements"] as JObject;
                if (elements != null)
                {
                    foreach (CharacterElementType type in Enum.GetValues(typeof(CharacterElementType)))
                    {
                        JToken value = elements[type.ToString()];
                        if (value != null && value.Type == JTokenType.Integer)
                            read.Selected.SetSelectedIndex(type, (int)Math.Max(-1L, Math.Min(int.MaxValue, (long)value)));
                    }
                }
                JObject colors = setup["colors"] as JObject;
                if (colors != null)
                {
                    foreach (BodyColorPart part in Enum.GetValues(typeof(BodyColorPart)))
                    {
                        Color color;
                        if (TryReadColor(colors[part.ToString()] as JArray, out color))
                            read.Colors[part] = color;
                    }
                }
                JValue settings = setup["settings"] as JValue;
                settingsName = settings != null && settings.Type == JTokenType.String ? (string)settings : null;
                look = read;
                return true;
            }
            catch (Exception e) when (e is JsonException || e is OverflowException || e is InvalidCastException
                || e is FormatException || e is ArgumentException)
            {
                return false;
            }
        }

        private Color GetBodyColor(BodyColorPart part)
        {
            Color color;
            return CurrentLook.Colors.TryGetValue(part, out color) ? color : Look.DefaultColor(part);
        }

        private static int PresetCount(CharacterElementType type)
        {
            List<CharacterElementsPreset> presets;
            return s_Presets.TryGetValue(type, out presets) ? presets.Count : 0;
        }

        private static bool TryReadColor(JArray array, out Color color)
        {
            color = default(Color);
            if (array == null || array.Count != 4)
                return false;
            float[] channels = new float[4];
            for (int i = 0; i < 4; i++)
            {
                JValue value = array[i] as JValue;
                if (value == null || (value.Type != JTokenType.Float && value.Type != JTokenType.Integer))
                    return false;
                // Written as the shortest text of the float, so the float read back is the same
                // one (and writes the same text again).
                channels[i] = (float)Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
            }
            color = new Color(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }

        private static Dictionary<CharacterElementType, List<CharacterElementsPreset>> BuildPresets()
        {
            var presets = new Dictionary<CharacterElementType, List<CharacterElementsPreset>>();
            foreach (CharacterElementType type in Enum.GetValues(typeof(CharacterElementType)))
            {
                var list = new List<CharacterElementsPreset>(PresetsPerType);
                for (int i = 0; i < PresetsPerType; i++)
                    list.Add(new CharacterElementsPreset { name = type + "_" + (i + 1), hideParts = HiddenBy(type, i) });
                presets[type] = list;
            }
            return presets;
        }

        // Upper-body clothes cover the chest (the first half also the arms: long sleeves), lower-body
        // clothes the hip (the first half also the legs: long trousers), full-body suits all four.
        private static string[] HiddenBy(CharacterElementType type, int index)
        {
            bool longCut = index < PresetsPerType / 2;
            switch (type)
            {
                case CharacterElementType.Shirt:
                case CharacterElementType.Torso:
                    return longCut ? new[] { "Chest", "Arms" } : new[] { "Chest" };
                case CharacterElementType.Pants:
                case CharacterElementType.Legs:
                    return longCut ? new[] { "Hip", "Legs" } : new[] { "Hip" };
                case CharacterElementType.FullBody:
                    return new[] { "Chest", "Arms", "Hip", "Legs" };
                default:
                    return new string[0];
            }
        }

        /// <summary>The mutable part of a character: chosen elements, colours, hidden parts.</summary>
        private sealed class Look
        {
            public CharacterSelectedElements Selected = new CharacterSelectedElements();
            public Dictionary<BodyColorPart, Color> Colors = new Dictionary<BodyColorPart, Color>();
            public HashSet<string> HiddenParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A new character wears the first head, top, trousers, shoes and base body and nothing else.
            private static readonly CharacterElementType[] WornAtStart =
            {
                CharacterElementType.Head, CharacterElementType.Shirt, CharacterElementType.Pants,
                CharacterElementType.Shoes, CharacterElementType.Base, CharacterElementType.Torso,
                CharacterElementType.Legs
            };

            public static Look Fresh()
            {
                Look look = new Look();
                foreach (CharacterElementType type in Enum.GetValues(typeof(CharacterElementType)))
                    look.Selected.SetSelectedIndex(type, Array.IndexOf(WornAtStart, type) >= 0 ? 0 : -1);
                foreach (BodyColorPart part in Enum.GetValues(typeof(BodyColorPart)))
                    look.Colors[part] = DefaultColor(part);
                return look;
            }

            public static Color DefaultColor(BodyColorPart part)
            {
                switch (part)
                {
                    case BodyColorPart.Skin: return new Color(0.98f, 0.89f, 0.80f, 1f);
                    case BodyColorPart.Hair: return new Color(0.08f, 0.06f, 0.05f, 1f);
                    default: return new Color(0.5f, 0.5f, 0.5f, 1f);
                }
            }

            public Look Copy()
            {
                Look copy = new Look();
                copy.Selected = Selected.Copy();
                copy.Colors = new Dictionary<BodyColorPart, Color>(Colors);
                copy.HiddenParts = new HashSet<string>(HiddenParts, StringComparer.OrdinalIgnoreCase);
                return copy;
            }
        }
    }
}
