/*
 * Names the four directions a picker glyph can point.
 */
namespace VanillaChestItemCategory;

enum PickerGlyphKind
{
    Right,
    Left,
    Up,
    Down
}
