// Stand-in for TextMeshPro (TMPro): TMP_Text/TextMeshProUGUI hold their text and formatting as values (no mesh);
// FontStyles, TextAlignmentOptions and the font asset type.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Alignment values are horizontal plus vertical bit flags, such as TopLeft 257 = 256 + 1.
    /// ForceMeshUpdate is empty here, while TextMeshPro rebuilds the text mesh.
    /// </summary>
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        Left = 513,
        Center = 514,
        Right = 516,
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : Graphic
    {
        string m_Text = "";

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public float fontSize { get; set; } = 36f;

        public FontStyles fontStyle { get; set; } = FontStyles.Normal;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool richText { get; set; } = true;

        public TMP_FontAsset font { get; set; }

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
