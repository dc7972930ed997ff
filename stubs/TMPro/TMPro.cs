// Stand-in for the TextMeshPro package: not TextMeshPro. Text is laid out in the canvas pass with
// fixed-width glyphs (half the font size wide), lines split on '\n', no rich-text parsing; a font
// is a blank placeholder.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    /// <summary>
    /// UpperCase is 8 here, but in TextMeshPro 8 is LowerCase and UpperCase is 16, so stored or
    /// combined numeric values do not match.
    /// </summary>
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 8 }
    public enum FontWeight { Thin = 100, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Black = 900 }
    /// <summary>
    /// The values here are plain and sequential, whereas TextMeshPro's combine a horizontal and a
    /// vertical flag (TopLeft is 257); Layout in this stub reads only the member's name.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public struct TMP_CharacterInfo
    {
        /// <summary>Index of the character in the source text.</summary>
        public int index;
        public bool isVisible;
        /// <summary>Left edge of the glyph, in the text's local space; the others are y positions.</summary>
        public float origin, ascender, descender, pointSize;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
    }

    public class FastAction<A>
    {
        private readonly List<Action<A>> m_delegates = new List<Action<A>>();
        public void Add(Action<A> rhs) { if (!m_delegates.Contains(rhs)) m_delegates.Add(rhs); }
        public void Remove(Action<A> rhs) => m_delegates.Remove(rhs);
        public void Call(A a) { foreach (Action<A> action in m_delegates.ToArray()) action(a); }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<Object> TEXT_CHANGED_EVENT = new FastAction<Object>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private const float Advance = .5f, Ascent = .8f, Descent = .2f, LineSpacing = 1.2f;
        private string m_text = "";
        private TMP_FontAsset m_font;
        private float m_fontSize = 36f;
        private TextAlignmentOptions m_alignment = TextAlignmentOptions.TopLeft;
        public Material fontSharedMaterial;
        public bool richText = true;
        /// <summary>
        /// Layout here never reads overflowMode, fontStyle, fontWeight, enableAutoSizing, the size
        /// limits, the spacings or margin. In TextMeshPro these change glyph size and placement.
        /// </summary>
        public TextOverflowModes overflowMode;
        public FontStyles fontStyle;
        public FontWeight fontWeight = FontWeight.Regular;
        public bool enableAutoSizing;
        public float fontSizeMin = 18f, fontSizeMax = 72f, characterSpacing, wordSpacing;
        public Vector4 margin;

        public string text { get => m_text; set { if (m_text == (value ?? "")) return; m_text = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get => m_font; set { m_font = value; SetVerticesDirty(); } }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetVerticesDirty(); } }
        public TextAlignmentOptions alignment { get => m_alignment; set { m_alignment = value; SetVerticesDirty(); } }
        public bool havePropertiesChanged { get; set; }
        /// <summary>Null until the text is first laid out.</summary>
        public TMP_TextInfo textInfo { get; private set; }
        public Bounds textBounds { get; private set; }

        public override void SetVerticesDirty()
        {
            havePropertiesChanged = true;
            base.SetVerticesDirty();
        }

        /// <summary>Lays the text out, then raises TEXT_CHANGED_EVENT.</summary>
        internal override void Rebuild()
        {
            Layout();
            havePropertiesChanged = false;
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        private void Layout()
        {
            Rect rect = rectTransform.rect;
            string name = m_alignment.ToString();
            string[] lines = m_text.Split('\n');
            float advance = m_fontSize * Advance, lineHeight = m_fontSize * LineSpacing, height = lines.Length * lineHeight;
            float top = name.StartsWith("Top") ? rect.yMax : name.StartsWith("Bottom") ? rect.yMin + height : rect.center.y + height / 2f;
            var characters = new List<TMP_CharacterInfo>();
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            int index = 0;
            for (int line = 0; line < lines.Length; line++)
            {
                float width = lines[line].Length * advance;
                float left = name.EndsWith("Left") ? rect.xMin : name.EndsWith("Right") ? rect.xMax - width : rect.center.x - width / 2f;
                float baseLine = top - line * lineHeight - m_fontSize * Ascent;
                string content = line < lines.Length - 1 ? lines[line] + "\n" : lines[line];
                for (int column = 0; column < content.Length; column++, index++)
                {
                    var character = new TMP_CharacterInfo
                    {
                        index = index, isVisible = !char.IsWhiteSpace(content[column]),
                        origin = left + column * advance, pointSize = m_fontSize,
                        ascender = baseLine + m_fontSize * Ascent, descender = baseLine - m_fontSize * Descent
                    };
                    characters.Add(character);
                    if (!character.isVisible) continue;
                    minX = Math.Min(minX, character.origin);
                    maxX = Math.Max(maxX, character.origin + advance);
                    minY = Math.Min(minY, character.descender);
                    maxY = Math.Max(maxY, character.ascender);
                }
            }
            textInfo = new TMP_TextInfo { characterCount = characters.Count, characterInfo = characters.ToArray() };
            textBounds = minX > maxX ? new Bounds(Vector3.zero, Vector3.zero)
                : new Bounds(new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f), new Vector3(maxX - minX, maxY - minY));
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        private string m_Text = "";
        [NonSerialized] private bool m_Focused;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public LineType lineType;
        public bool customCaretColor;
        public Color caretColor = Color.white, selectionColor = new Color(.66f, .8f, 1f, .75f);
        public int caretWidth = 1;
        public float caretBlinkRate = .85f;

        /// <summary>Setting the text, as typing does, raises onValueChanged.</summary>
        public string text { get => m_Text; set => SetText(value, true); }
        public bool isFocused => m_Focused;
        public void SetTextWithoutNotify(string value) => SetText(value, false);
        /// <summary>
        /// The field focuses at once here, whereas TextMeshPro's ActivateInputField only requests
        /// focus, which takes effect on the field's next update.
        /// </summary>
        public void ActivateInputField() => m_Focused = true;
        public void DeactivateInputField(bool clearSelection = false) => m_Focused = false;

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (placeholder) placeholder.enabled = value.Length == 0;
            if (notify) onValueChanged.Invoke(value);
        }
    }
}
