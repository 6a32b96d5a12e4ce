// Stand-in for TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_FontAsset), the engine's text
// package, which cannot be had here. A text holds what is set on it; its preferred size is measured with a plain
// font metric (each character half the font size wide plus the spacing, lines 1.2 font sizes high, rich-text tags
// not counted). An input field is focused when activated and then is the event system's selected object; what is
// typed while it is focused goes into its text.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public TMP_FontAsset(string name) { this.name = name; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private const float CharacterWidth = 0.5f, LineHeight = 1.2f;
        private static readonly Regex Tags = new("<[^>]*>");

        public string text { get; set; } = string.Empty;

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool enableWordWrapping { get; set; } = true;

        public bool enableAutoSizing { get; set; }

        public TextOverflowModes overflowMode { get; set; }

        public float characterSpacing { get; set; }

        public Vector4 margin { get; set; }

        public bool richText { get; set; } = true;

        public float alpha
        {
            get => color.a;
            set => color = new Color(color.r, color.g, color.b, value);
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        // The size the text needs; with word wrapping on, lines break at width (0 or less: no limit).
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string shown = richText ? Tags.Replace(text ?? string.Empty, string.Empty) : text ?? string.Empty;
            float perCharacter = fontSize * CharacterWidth + characterSpacing * fontSize / 100f;
            float room = width > 0f && enableWordWrapping ? width - margin.x - margin.z : float.PositiveInfinity;
            int lines = 0;
            float widest = 0f;
            foreach (string paragraph in shown.Split('\n'))
            {
                float line = 0f;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    float wordWidth = word.Length * perCharacter, space = line > 0f ? perCharacter : 0f;
                    if (line > 0f && line + space + wordWidth > room)
                    {
                        widest = Math.Max(widest, line);
                        lines++;
                        line = wordWidth;
                    }
                    else line += space + wordWidth;
                }
                widest = Math.Max(widest, line);
            }
            return new Vector2(widest + margin.x + margin.z, lines * fontSize * LineHeight + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public bool isFocused { get; private set; }

        public string text { get; set; } = string.Empty;

        private void Update()
        {
            if (isFocused) text += Input.inputString;
        }

        public void ActivateInputField()
        {
            isFocused = true;
            EventSystem.current?.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            isFocused = false;
            if (EventSystem.current?.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
        }
    }
}
