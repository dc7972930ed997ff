/*
 * Builds native-looking Valheim uGUI controls by copying the template button, font and tooltip
 * given to the constructor, with sizes and opacities read from UiTheme.Current. The static helpers
 * create, stretch and size RectTransform nodes. The instance builders use them for text, buttons,
 * checkboxes and arrow buttons. PickerGlyph draws the box, check and arrow icons as line quads, so
 * these icons need no sprites.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaChestItemCategory
{
    /// <summary>Shared native Valheim controls for the filter, category, and picker surfaces.</summary>
    internal sealed class PickerControls
    {
        /// <summary>
        /// The theme is read again on each access, so a theme change affects controls built
        /// afterward, not ones already built.
        /// </summary>
        private static UiTheme T { get { return UiTheme.Current; } }
        internal readonly Button Template;
        internal readonly TMP_Text Font;
        internal readonly UITooltip TooltipStyle;
        internal readonly Scrollbar ScrollbarStyle;
        internal PickerControls(Button template, TMP_Text font, UITooltip tooltipStyle, Scrollbar scrollbarStyle) { Template = template; Font = font; TooltipStyle = tooltipStyle; ScrollbarStyle = scrollbarStyle; }
        /// <summary>
        /// SetParent with worldPositionStays false keeps the new node's local layout relative to
        /// its parent.
        /// </summary>
        internal static RectTransform Node(string name, Transform parent) { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false); return (RectTransform)go.transform; }
        /// <summary>
        /// With inset 4, the rect fills its parent less 4 units on every side.
        /// </summary>
        internal static void Stretch(RectTransform rect, float inset = 0f) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.one * inset; rect.offsetMax = -Vector2.one * inset; }
        /// <summary>
        /// Setting both min and preferred keeps layout groups from shrinking the control. A
        /// negative width leaves the width untouched. An existing LayoutElement is reused.
        /// </summary>
        internal static LayoutElement Size(GameObject obj, float height, float width = -1f) { var layout = obj.GetComponent<LayoutElement>() ?? obj.AddComponent<LayoutElement>(); layout.preferredHeight = layout.minHeight = height; if (width >= 0f) layout.preferredWidth = layout.minWidth = width; return layout; }
        /// <summary>
        /// The image takes its look from the source image, or else from the template's image. With
        /// neither, it stays a plain default Image.
        /// </summary>
        internal Image Background(GameObject obj, Image source = null) { var result = obj.AddComponent<Image>(); var reference = source ? source : Template.GetComponent<Image>(); if (reference) { result.sprite = reference.sprite; result.type = reference.type; result.color = reference.color; result.material = reference.material; } return result; }
        internal TMP_Text Text(Transform parent, string name, string text, float size, float height = -1f)
        {
            // The label is configured while inactive and is only enabled once font, size and
            // layout are set.
            var node = Node(name, parent); node.gameObject.SetActive(false);
            // Raycasts are off so clicks reach the control behind the label. Rich text is off so
            // names are shown literally. Long text ends in an ellipsis.
            var label = node.gameObject.AddComponent<TextMeshProUGUI>(); label.font = Font.font; label.fontSharedMaterial = Font.fontSharedMaterial; label.color = Font.color; label.fontSize = size; label.text = text; label.raycastTarget = false; label.richText = false; label.alignment = TextAlignmentOptions.MidlineLeft; label.overflowMode = TextOverflowModes.Ellipsis;
            if (height >= 0f) Size(node.gameObject, height); node.gameObject.SetActive(true); return label;
        }
        internal Button Button(Transform parent, string name, string label, UnityEngine.Events.UnityAction action)
        {
            var go = UnityEngine.Object.Instantiate(Template.gameObject, parent, false); go.name = name;
            // Replacing onClick drops any listeners cloned from the template, leaving only the
            // given action.
            var button = go.GetComponent<Button>(); button.onClick = new Button.ButtonClickedEvent(); button.onClick.AddListener(action); button.interactable = true;
            // Every text child, including inactive ones, gets the label and the body size.
            foreach (var text in go.GetComponentsInChildren<TMP_Text>(true)) { text.text = label; text.fontSize = T.bodySize; }
            Size(go, T.controlHeight); ((RectTransform)go.transform).sizeDelta = new Vector2(T.buttonWidth, T.controlHeight); go.SetActive(true); return button;
        }
        internal UITooltip Tooltip(GameObject obj, string text)
        {
            // Calling this again on the same object reuses its tooltip instead of adding another.
            var tip = obj.GetComponent<UITooltip>() ?? obj.AddComponent<UITooltip>();
            // The tooltip prefab is copied only when a style was supplied. Gamepad focus points
            // back at the object itself.
            if (TooltipStyle) tip.m_tooltipPrefab = TooltipStyle.m_tooltipPrefab; tip.m_gamepadFocusObject = obj; FilterTooltips.Set(tip, text); return tip;
        }
        /// <summary>
        /// Starting from the template keeps its fade settings. Only the per-state tints change, to
        /// white with theme alphas.
        /// </summary>
        internal ColorBlock ListColors() { var colors = Template.colors; colors.normalColor = new Color(1f,1f,1f,T.rowOpacity); colors.highlightedColor = new Color(1f,1f,1f,T.rowHoverOpacity); colors.selectedColor = new Color(1f,1f,1f,T.rowSelectedOpacity); colors.pressedColor = new Color(1f,1f,1f,T.rowPressedOpacity); colors.disabledColor = new Color(1f,1f,1f,T.rowDisabledOpacity); return colors; }
        internal Toggle Checkbox(Transform parent, string key, Action<bool> changed)
        {
            // The row uses a flat grey fill instead of the template sprite.
            var row = Node("Category_" + key, parent); var bg = Background(row.gameObject); bg.sprite = null; bg.color = new Color(T.checkboxShade,T.checkboxShade,T.checkboxShade,T.checkboxOpacity);
            // With no transition, the check mark appears and disappears at once.
            var toggle = row.gameObject.AddComponent<Toggle>(); toggle.targetGraphic = bg; toggle.colors = Template.colors; toggle.toggleTransition = Toggle.ToggleTransition.None;
            // The box is a square pinned to the row's left middle, one gap in from the edge.
            var box = Node("Box", row); box.anchorMin = box.anchorMax = new Vector2(0f, .5f); box.pivot = new Vector2(0f, .5f); box.anchoredPosition = new Vector2(T.gap, 0f); box.sizeDelta = Vector2.one * T.categoryCheckSize;
            var boxGlyph = box.gameObject.AddComponent<PickerGlyph>(); boxGlyph.Kind = PickerGlyphKind.Box; boxGlyph.color = Font.color; boxGlyph.raycastTarget = false;
            // As the toggle's graphic, the check glyph is shown only while the toggle is on.
            var check = Node("Check", box); Stretch(check); var checkGlyph = check.gameObject.AddComponent<PickerGlyph>(); checkGlyph.Kind = PickerGlyphKind.Check; checkGlyph.color = Font.color; checkGlyph.raycastTarget = false; toggle.graphic = checkGlyph;
            // The label starts past the box. With a check size of 20 and a gap of 6, its left edge
            // is at 20 + 12 = 32.
            var label = Text(row, "Label", Texts.Get(key), T.bodySize); Stretch((RectTransform)label.transform); ((RectTransform)label.transform).offsetMin = new Vector2(T.categoryCheckSize + T.gap * 2f, 0f); ((RectTransform)label.transform).offsetMax = new Vector2(-T.gap, 0f);
            toggle.onValueChanged.AddListener(delegate(bool value) { changed(value); }); return toggle;
        }
        internal Button Arrow(Transform parent,string name,PickerGlyphKind kind,string tooltip,UnityEngine.Events.UnityAction action,float size=-1f)
        {
            // The side is the given size when positive, or else the theme's transfer button size.
            // The cloned label texts are hidden so only the glyph shows.
            var button = Button(parent,name,"",action); float side=size>0?size:T.transferButtonSize; Size(button.gameObject,side,side); var rect = (RectTransform)button.transform; rect.sizeDelta = Vector2.one*side; foreach(var text in button.GetComponentsInChildren<TMP_Text>(true)) text.gameObject.SetActive(false);
            // With an explicit size, the icon scales with the button. Otherwise it uses the fixed
            // list icon size.
            var icon = Node("Icon",rect); icon.anchorMin=icon.anchorMax=new Vector2(.5f,.5f); icon.pivot=new Vector2(.5f,.5f); icon.sizeDelta=Vector2.one*(size>0?side*T.scrollArrowIconRatio:T.listIconSize); var glyph=icon.gameObject.AddComponent<PickerGlyph>(); glyph.Kind=kind; glyph.color=Font.color; glyph.raycastTarget=false; Tooltip(button.gameObject,tooltip); return button;
        }
    }

    /// <summary>Vector glyph drawn from line quads on a 24-unit grid.</summary>
    internal sealed class PickerGlyph : MaskableGraphic
    {
        /// <summary>
        /// This is a plain field, so changing it does not redraw the glyph until the graphic's
        /// vertices are marked dirty.
        /// </summary>
        internal PickerGlyphKind Kind;
        /// <summary>
        /// Grid coordinates run from 0 to 24 with y growing downward. Line maps them into the rect.
        /// </summary>
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
        {
            mesh.Clear();
            if (Kind == PickerGlyphKind.Box)
            {
                // A square outline inset 3 units from each edge.
                Line(mesh, 3, 3, 21, 3); Line(mesh, 21, 3, 21, 21); Line(mesh, 21, 21, 3, 21); Line(mesh, 3, 21, 3, 3);
            }
            else if (Kind == PickerGlyphKind.Check)
            {
                // Two strokes: the long arm from (20,6) down to (9,17), then up to (4,12).
                Line(mesh, 20, 6, 9, 17); Line(mesh, 9, 17, 4, 12);
            }
            else
            {
                // Any kind other than Box or Check is drawn as an arrow. The direction is +1 for
                // Right and Down and -1 otherwise, and it flips every offset from the centre.
                bool vertical = Kind == PickerGlyphKind.Up || Kind == PickerGlyphKind.Down; float direction = Kind == PickerGlyphKind.Right || Kind == PickerGlyphKind.Down ? 1f : -1f;
                // For Down (direction 1), the shaft runs from y 4 to y 20, and the arms go from
                // (5,14) and (19,14) to the tip at (12,21).
                if (vertical){Line(mesh,12,12-8*direction,12,12+8*direction);Line(mesh,5,12+direction*2,12,12+direction*9);Line(mesh,12,12+direction*9,19,12+direction*2);}
                else{Line(mesh,12-8*direction,12,12+8*direction,12);Line(mesh,12+direction*2,5,12+direction*9,12);Line(mesh,12+direction*9,12,12+direction*2,19);}
            }
        }
        /// <summary>
        /// Each line is a quad of four vertices and two triangles, appended after whatever the mesh
        /// already holds.
        /// </summary>
        private void Line(UnityEngine.UI.VertexHelper mesh,float x1,float y1,float x2,float y2)
        {
            // One grid unit is the shorter side divided by 24, which keeps glyphs square and
            // centred. For a 48x32 rect, a unit is 32/24 ≈ 1.33. The y term is flipped because UI
            // y grows upward. The stroke width is in UI units, and p is half of it, set
            // perpendicular to the line.
            var r=rectTransform.rect; float unit=Mathf.Min(r.width,r.height)/24f; var a=r.center+new Vector2(x1-12,12-y1)*unit; var b=r.center+new Vector2(x2-12,12-y2)*unit; var n=(b-a).normalized; var p=new Vector2(-n.y,n.x)*UiTheme.Current.headerIconStroke*.5f; int i=mesh.currentVertCount;
            // Indices start at the vertex count before this line, so several lines can share one
            // mesh.
            mesh.AddVert(a-p,color,Vector2.zero); mesh.AddVert(a+p,color,Vector2.zero); mesh.AddVert(b+p,color,Vector2.zero); mesh.AddVert(b-p,color,Vector2.zero); mesh.AddTriangle(i,i+1,i+2); mesh.AddTriangle(i,i+2,i+3);
        }
    }
}
