/*
 * Builds picker UI controls by cloning a template button and copying from a font source text and
 * optional tooltip and scrollbar styles. Sizes and opacities come from UiTheme.Current, and
 * SettingsUiStyle adds further styling. Static helpers create RectTransform nodes, stretch them
 * over the parent and pin their layout size. Instance methods build labels, buttons, checkboxes,
 * tooltips and arrow buttons on top of those helpers. PickerGlyph draws the arrow icons as stroked
 * line quads scaled from a 24-unit grid, so they need no sprite.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UImage = UnityEngine.UI.Image;

namespace VanillaChestItemCategory;

internal sealed class PickerControls {
  internal readonly UnityEngine.UI.Button Template;
  internal readonly TMP_Text FontSource;
  internal readonly UITooltip TooltipStyle;
  internal readonly Scrollbar ScrollbarStyle;
  /// <summary>
  /// T reads the theme on every access, so controls built after a theme change use the new values.
  /// </summary>
  UiTheme T => UiTheme.Current;
  readonly SettingsUiStyle settings = new();

  internal PickerControls(UnityEngine.UI.Button template, TMP_Text fontSource, UITooltip tooltipStyle, Scrollbar scrollbarStyle) {
    Template = template;
    FontSource = fontSource;
    TooltipStyle = tooltipStyle;
    ScrollbarStyle = scrollbarStyle;
  }

  internal static RectTransform Node(string name, Transform parent) {
    var result = new GameObject(name, typeof(RectTransform));
    // false keeps the node's local position, rotation and scale instead of preserving its world
    // placement.
    result.transform.SetParent(parent, false);
    return (RectTransform)result.transform;
  }

  internal static void Stretch(RectTransform rect, float inset = 0) {
    rect.anchorMin = Vector2.zero;
    rect.anchorMax = Vector2.one;
    // inset shrinks the rect equally on every side, so an inset of 4 leaves a 4-unit margin at
    // each edge.
    rect.offsetMin = Vector2.one * inset;
    rect.offsetMax = -Vector2.one * inset;
  }

  internal static LayoutElement Size(GameObject obj, float height, float width = -1) {
    var layout = obj.GetComponent<LayoutElement>() ?? obj.AddComponent<LayoutElement>();
    // Min equals preferred so layout groups cannot shrink the element; a negative width leaves the
    // width to the layout.
    layout.preferredHeight = layout.minHeight = height;
    if (width >= 0) layout.preferredWidth = layout.minWidth = width;
    return layout;
  }

  internal UImage Background(GameObject obj, UImage source = null) {
    var image = obj.AddComponent<UImage>();
    // Without a given source, the template button's image is copied; if neither exists, the image
    // keeps its defaults.
    source = source ? source : Template.GetComponent<UImage>();
    if (source) {
      image.sprite = source.sprite;
      image.type = source.type;
      image.color = source.color;
      image.material = source.material;
    }
    return image;
  }

  internal TMP_Text Text(Transform parent, string name, string text, float size, float height = -1) {
    var node = Node(name, parent);
    // The node stays inactive while the text is configured, so the label first enables with its
    // font, material, size and text already set.
    node.gameObject.SetActive(false);
    var label = node.gameObject.AddComponent<TextMeshProUGUI>();
    label.font = FontSource.font;
    label.fontSharedMaterial = FontSource.fontSharedMaterial;
    label.color = FontSource.color;
    label.fontSize = size;
    label.text = text;
    label.raycastTarget = false;
    // With rich text off, tag characters in item names show as typed, and overlong names end in an
    // ellipsis.
    label.richText = false;
    label.alignment = TextAlignmentOptions.Left;
    label.overflowMode = TextOverflowModes.Ellipsis;
    if (height >= 0) Size(node.gameObject, height);
    node.gameObject.SetActive(true);
    return label;
  }

  internal TMP_Text ItemText(Transform parent, string name, string text) {
    var label = Text(parent, name, text, T.itemTextSize);
    settings.ApplyText(label);
    return label;
  }

  internal UnityEngine.UI.Button Button(Transform parent, string name, string label, UnityEngine.Events.UnityAction action) {
    var obj = UnityEngine.Object.Instantiate(Template.gameObject, parent, false);
    obj.name = name;
    var button = obj.GetComponent<UnityEngine.UI.Button>();
    // Instantiate copies the template's persistent click listeners, and a fresh event drops them
    // so only action runs.
    button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
    button.onClick.AddListener(action);
    button.interactable = true;
    // Every text in the clone, inactive ones included, gets the label and the body size.
    foreach (var text in obj.GetComponentsInChildren<TMP_Text>(true)) {
      text.text = label;
      text.fontSize = T.bodySize;
    }
    // The LayoutElement gives the height to layout groups, while sizeDelta covers parents without
    // one.
    Size(obj, T.controlHeight);
    ((RectTransform)obj.transform).sizeDelta = new Vector2(T.buttonWidth, T.controlHeight);
    obj.SetActive(true);
    return button;
  }

  internal UITooltip Tooltip(GameObject obj, string text) {
    // An existing tooltip is reused, and the prefab is copied only when a tooltip style was
    // supplied.
    var tooltip = obj.GetComponent<UITooltip>() ?? obj.AddComponent<UITooltip>();
    if (TooltipStyle) tooltip.m_tooltipPrefab = TooltipStyle.m_tooltipPrefab;
    tooltip.m_gamepadFocusObject = obj;
    FilterTooltips.Set(tooltip, text);
    return tooltip;
  }

  internal ColorBlock ListColors() {
    // ColorBlock is a struct, so the template is untouched. Each state is white with only its
    // theme opacity, so states differ only in how strongly the row graphic shows.
    var colors = Template.colors;
    colors.normalColor = new Color(1f, 1f, 1f, T.rowOpacity);
    colors.highlightedColor = new Color(1f, 1f, 1f, T.rowHoverOpacity);
    colors.selectedColor = new Color(1f, 1f, 1f, T.rowSelectedOpacity);
    colors.pressedColor = new Color(1f, 1f, 1f, T.rowPressedOpacity);
    colors.disabledColor = new Color(1f, 1f, 1f, T.rowDisabledOpacity);
    return colors;
  }

  internal UnityEngine.UI.Toggle Checkbox(Transform parent, string key, Action<bool> changed) {
    var row = Node("Category_" + key, parent);
    var background = Background(row.gameObject);
    background.sprite = null;
    // The row background drops the template sprite and becomes a flat grey of checkboxShade at
    // checkboxOpacity.
    background.color = new Color(T.checkboxShade, T.checkboxShade, T.checkboxShade, T.checkboxOpacity);
    var toggle = row.gameObject.AddComponent<UnityEngine.UI.Toggle>();
    toggle.targetGraphic = background;
    toggle.colors = Template.colors;
    toggle.toggleTransition = UnityEngine.UI.Toggle.ToggleTransition.None;
    var box = Node("Box", row);
    box.anchorMin = box.anchorMax = new Vector2(0f, .5f);
    box.pivot = new Vector2(0f, .5f);
    // The box is a square of item text size times categoryCheckTextScale, set one gap in from the
    // left middle. With size 20, scale 0.8 and gap 4, the box spans x 4 to 20 and the label starts
    // at 24, one gap past the box.
    var dimension = T.itemTextSize * T.categoryCheckTextScale;
    box.anchoredPosition = new Vector2(T.gap, 0);
    box.sizeDelta = Vector2.one * dimension;
    var mark = Node("Check", box);
    Stretch(mark);
    settings.ApplyToggle(toggle, box, mark);
    var label = ItemText(row, "Label", Texts.Get(key));
    Stretch((RectTransform)label.transform);
    ((RectTransform)label.transform).offsetMin = new Vector2(dimension + T.gap * 2, 0);
    ((RectTransform)label.transform).offsetMax = new Vector2(-T.gap, 0);
    // The lambda passes the toggle's new value on to the caller's Action.
    toggle.onValueChanged.AddListener(value => changed(value));
    return toggle;
  }

  internal UnityEngine.UI.Button Arrow(Transform parent, string name, PickerGlyphKind kind, string tooltip, UnityEngine.Events.UnityAction action, float size = -1) {
    // A label-less button is forced square, its template texts are hidden and a centred
    // PickerGlyph is added in the font colour.
    var button = Button(parent, name, "", action);
    var side = size > 0 ? size : T.transferButtonSize;
    Size(button.gameObject, side, side);
    var rect = (RectTransform)button.transform;
    rect.sizeDelta = Vector2.one * side;
    foreach (var label in button.GetComponentsInChildren<TMP_Text>(true)) label.gameObject.SetActive(false);
    var node = Node("Icon", rect);
    node.anchorMin = node.anchorMax = node.pivot = new Vector2(.5f, .5f);
    // With an explicit size the glyph scales with the button by scrollArrowIconRatio; otherwise it
    // takes the fixed listIconSize.
    node.sizeDelta = Vector2.one * (size > 0 ? side * T.scrollArrowIconRatio : T.listIconSize);
    var glyph = node.gameObject.AddComponent<PickerGlyph>();
    glyph.Kind = kind;
    glyph.color = FontSource.color;
    glyph.raycastTarget = false;
    Tooltip(button.gameObject, tooltip);
    return button;
  }

}

internal sealed class PickerGlyph : MaskableGraphic {
  internal PickerGlyphKind Kind;

  protected override void OnPopulateMesh(VertexHelper mesh) {
    mesh.Clear();
    var vertical = Kind == PickerGlyphKind.Up || Kind == PickerGlyphKind.Down;
    // sign is +1 for Right and Down and -1 for Left and Up, and grid y grows downward. For Right,
    // the shaft runs from (4,12) to (20,12) and the head strokes run from (14,5) and (14,19) to
    // the tip at (21,12).
    float sign = Kind == PickerGlyphKind.Right || Kind == PickerGlyphKind.Down ? 1 : -1;
    if (vertical) {
      Line(mesh, 12, 12 - 8 * sign, 12, 12 + 8 * sign);
      Line(mesh, 5, 12 + sign * 2, 12, 12 + sign * 9);
      Line(mesh, 12, 12 + sign * 9, 19, 12 + sign * 2);
    } else {
      Line(mesh, 12 - 8 * sign, 12, 12 + 8 * sign, 12);
      Line(mesh, 12 + sign * 2, 5, 12 + sign * 9, 12);
      Line(mesh, 12 + sign * 9, 12, 12 + sign * 2, 19);
    }
  }

  void Line(VertexHelper mesh, float x1, float y1, float x2, float y2) {
    var rect = rectTransform.rect;
    // The smaller side sets the scale, so the 24-unit grid stays square and centred in any rect; y
    // is flipped because UI y grows upward.
    var scale = Mathf.Min(rect.width, rect.height) / 24f;
    var start = rect.center + new Vector2(x1 - 12, 12 - y1) * scale;
    var end = rect.center + new Vector2(x2 - 12, 12 - y2) * scale;
    var direction = (end - start).normalized;
    // The stroke width is the theme value in rect units, not scaled with the glyph. Each line
    // becomes a quad of four vertices split into two triangles.
    var offset = new Vector2(-direction.y, direction.x) * UiTheme.Current.headerIconStroke * .5f;
    int index = mesh.currentVertCount;
    mesh.AddVert(start - offset, color, Vector2.zero);
    mesh.AddVert(start + offset, color, Vector2.zero);
    mesh.AddVert(end + offset, color, Vector2.zero);
    mesh.AddVert(end - offset, color, Vector2.zero);
    mesh.AddTriangle(index, index + 1, index + 2);
    mesh.AddTriangle(index, index + 2, index + 3);
  }
}
