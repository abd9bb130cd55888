// Stand-in for TextMeshPro (TMPro): text labels with a plain fixed-advance layout (each character
// fontSize x 0.5 wide, lines fontSize high, word wrap at the rect's width, rich-text tags are no
// characters), the dropdown, the input field and font assets. Only the members called.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_FontAsset : Object
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public AtlasPopulationMode atlasPopulationMode;
        public Font sourceFontFile;
        internal readonly HashSet<char> characters = new HashSet<char>();

        /// <summary>Only a dynamic atlas with its source font can take new characters.</summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            var canAdd = atlasPopulationMode == AtlasPopulationMode.Dynamic && sourceFontFile != null;
            if (canAdd) this.characters.UnionWith(characters);
            missingCharacters = canAdd ? string.Empty : characters;
            return canAdd;
        }
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int lineNumber;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = string.Empty;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public bool enableWordWrapping = true;
        public bool richText = true;
        public TextOverflowModes overflowMode;
        [System.NonSerialized] private TMP_TextInfo m_textInfo = new TMP_TextInfo();

        public string text { get => m_text; set => m_text = value ?? string.Empty; }
        public TMP_TextInfo textInfo => m_textInfo;
        public float renderedHeight => m_textInfo.characterInfo.Select(c => c.lineNumber + 1).DefaultIfEmpty(0).Max() * fontSize;

        public Vector2 GetPreferredValues(string source, float width, float height)
        {
            var layout = Layout(source, width);
            var lines = layout.Select(c => c.lineNumber + 1).DefaultIfEmpty(0).Max();
            var widest = layout.Select(c => c.topRight.x).DefaultIfEmpty(0f).Max();
            return new Vector2(widest, lines * fontSize);
        }

        /// <summary>
        /// Here alignment, enableAutoSizing and overflowMode are ignored: characters always start
        /// at the rect's left edge at fontSize, unlike TextMeshPro, which aligns, scales and cuts
        /// the text by these settings.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var rect = ((RectTransform)transform).rect;
            var layout = Layout(m_text, rect.width);
            for (var i = 0; i < layout.Length; i++)
            {
                layout[i].bottomLeft += new Vector3(rect.xMin, rect.yMax, 0f);
                layout[i].topRight += new Vector3(rect.xMin, rect.yMax, 0f);
            }
            m_textInfo = new TMP_TextInfo { characterCount = layout.Length, characterInfo = layout };
        }

        /// <summary>Characters placed from the top-left corner, y going down by one line each.</summary>
        private TMP_CharacterInfo[] Layout(string source, float width)
        {
            var chars = new List<char>();
            for (var i = 0; i < source.Length; i++)
            {
                // Any text from '<' to the next '>' is dropped as a tag, whatever it holds;
                // TextMeshPro removes only the tags it knows and shows unknown ones as plain
                // characters.
                var close = richText && source[i] == '<' ? source.IndexOf('>', i) : -1;
                if (close > 0) i = close;
                else chars.Add(source[i]);
            }
            var advance = fontSize * 0.5f;
            var result = new TMP_CharacterInfo[chars.Count];
            int line = 0, column = 0;
            for (var i = 0; i < chars.Count; i++)
            {
                var c = chars[i];
                if (c == '\n')
                {
                    result[i] = Place(c, line, column, advance);
                    line++;
                    column = 0;
                    continue;
                }
                var startsWord = i == 0 || char.IsWhiteSpace(chars[i - 1]);
                if (enableWordWrapping && startsWord && !char.IsWhiteSpace(c) && column > 0
                    && (column + chars.Skip(i).TakeWhile(ch => !char.IsWhiteSpace(ch)).Count()) * advance > width)
                {
                    line++;
                    column = 0;
                }
                result[i] = Place(c, line, column++, advance);
            }
            return result;
        }

        private TMP_CharacterInfo Place(char c, int line, int column, float advance) => new TMP_CharacterInfo
        {
            isVisible = !char.IsWhiteSpace(c),
            lineNumber = line,
            bottomLeft = new Vector3(column * advance, -(line + 1) * fontSize, 0f),
            topRight = new Vector3((column + 1) * advance, -line * fontSize, 0f)
        };
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new List<OptionData>();
        public TMP_Text captionText;
        [SerializeField] private int m_Value;

        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        public void ClearOptions() { options.Clear(); m_Value = 0; }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Value < options.Count ? options[m_Value].text : string.Empty;
        }

        private void Set(int input, bool notify)
        {
            input = System.Math.Clamp(input, 0, System.Math.Max(0, options.Count - 1));
            if (m_Value == input) return;
            m_Value = input;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(input);
        }
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new SubmitEvent();
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public LineType lineType;
        public bool richText = true;
        [SerializeField] private string m_Text = string.Empty;

        public string text { get => m_Text; set => SetTextWithoutNotify(value); }

        public void SetTextWithoutNotify(string input)
        {
            m_Text = input ?? string.Empty;
            if (textComponent != null) textComponent.text = m_Text;
        }

        /// <summary>What typing into the field and leaving it does.</summary>
        internal void Type(string input)
        {
            text = input;
            onEndEdit.Invoke(m_Text);
        }
    }
}
