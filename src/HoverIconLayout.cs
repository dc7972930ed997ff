/*
 * Places a square icon to the left of a text line: its size is the point size times a theme scale,
 * its left edge sits a gap proportional to the point size before the text, and it is centred
 * between ascender and descender. For example, textLeft 0, ascender 30, descender -10, point size
 * 20, scale 0.8 and gap 0.25 give size 16, left -21 and bottom 2.
 */
using UnityEngine;

namespace VanillaChestItemCategory
{
    internal readonly struct HoverIconLayout
    {
        internal readonly float Left;
        internal readonly float Bottom;
        internal readonly float Size;

        private HoverIconLayout(float left, float bottom, float size)
        {
            Left = left;
            Bottom = bottom;
            Size = size;
        }

        internal static HoverIconLayout Calculate(float textLeft, float ascender, float descender, float pointSize)
        {
            var size = pointSize * UiTheme.Current.hoverIconTextScale;
            return new HoverIconLayout(textLeft - size - pointSize * UiTheme.Current.hoverIconGapRatio, (ascender + descender - size) * .5f, size);
        }
    }
}
