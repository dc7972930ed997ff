/*
 * Clones an existing button into the inventory GUI's container as an icon-only filter button and
 * keeps it just right of a tracked name label. Create clears earlier tracking, rewires the clone,
 * hides its text, sizes it from the theme, and adds a FilterIconGraphic child and a header
 * tooltip. FollowName binds a label, subscribes once to TextMeshPro's text-changed event and
 * captures the label's text bounds each time that label changes. The button is placed only after
 * bounds exist. Reset unsubscribes and clears all static tracking. FilterIconGraphic draws a
 * closed six-point outline as stroked quads.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace VanillaChestItemCategory;

internal static class HeaderFilterButton
{
    internal static Button Create(InventoryGui gui, Button source, Color iconColor, UnityEngine.Events.UnityAction action)
    {
        // Drops the earlier button's tracking and event subscription before the new button is
        // tracked.
        Reset();
        var buttonObject = Object.Instantiate(source.gameObject, gui.m_container, false);
        buttonObject.name = "ItemFilter";
        buttonObject.SetActive(false);
        var button = buttonObject.GetComponent<Button>();
        // A fresh event discards the listeners copied from the source, so only action runs on
        // click.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
        button.interactable = true;
        button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        // Inactive labels are included, so no inherited text can show on the clone.
        foreach (var label in buttonObject.GetComponentsInChildren<TMP_Text>(true))
            label.gameObject.SetActive(false);

        var size = UiTheme.Current.headerButtonSize;
        var rect = (RectTransform)buttonObject.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        // Anchors are centred and the pivot is left-middle, so the localPosition that
        // ApplyPosition sets is the button's left edge, vertically centred on the target point.
        rect.pivot = new Vector2(0f, .5f); rect.localScale = Vector3.one; rect.sizeDelta = Vector2.one * size;

        var layout = buttonObject.GetComponent<LayoutElement>() ?? buttonObject.AddComponent<LayoutElement>();
        // ignoreLayout keeps the parent's layout from moving or resizing the button, leaving
        // ApplyPosition as the only thing that places it.
        layout.ignoreLayout = true; layout.minWidth = layout.preferredWidth = layout.minHeight = layout.preferredHeight = size;

        var icon = new GameObject("FilterIcon", typeof(RectTransform), typeof(FilterIconGraphic));
        var iconRect = (RectTransform)icon.transform;
        iconRect.SetParent(rect, false); iconRect.anchorMin = iconRect.anchorMax = new Vector2(.5f, .5f);
        iconRect.pivot = new Vector2(.5f, .5f);
        iconRect.sizeDelta = Vector2.one * UiTheme.Current.headerIconSize;
        var graphic = icon.GetComponent<FilterIconGraphic>();
        // The icon takes no raycasts, so pointer events reach the button rather than its child.
        graphic.color = iconColor; graphic.raycastTarget = false;

        var tooltip = buttonObject.GetComponent<UITooltip>() ?? buttonObject.AddComponent<UITooltip>();
        if (!tooltip.m_tooltipPrefab)
        {
            // Borrows the prefab from the first tooltip in the GUI, inactive ones included, that
            // has one. If no tooltip has one, the prefab stays unset.
            var reference = gui.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(t => t.m_tooltipPrefab);
            if (reference) tooltip.m_tooltipPrefab = reference.m_tooltipPrefab;
        }
        tooltip.m_gamepadFocusObject = buttonObject;
        trackedButton = button; trackedTooltip = tooltip;
        RefreshTooltip();
        return button;
    }

    internal static bool FollowName(Button button, TMP_Text name)
    {
        // False means the button was not positioned on this call.
        if (!name || !name.isActiveAndEnabled || string.IsNullOrWhiteSpace(name.text)) return false;
        if (trackedName != name)
        {
            // A different label invalidates the old bounds until they are measured again.
            trackedName = name; boundsReady = false;
            if (!subscribed)
            {
                TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
                subscribed = true;
            }
            // A visible label may already have current bounds before its first callback.
            if (!name.havePropertiesChanged) CaptureBounds();
        }
        // The button reference is refreshed on every call, even when the label is unchanged.
        trackedButton = button;
        if (!boundsReady) return false;
        ApplyPosition(); RefreshTooltip();
        return true;
    }

    private static void OnTextChanged(UnityEngine.Object changed)
    {
        // The event fires for every TextMeshPro object, so only the tracked label triggers a
        // measurement.
        if (changed == trackedName) CaptureBounds();
    }

    private static void CaptureBounds()
    {
        if (!trackedName || trackedName.textInfo == null) return;
        var bounds = trackedName.textBounds;
        // Bounds count as ready only when the label has characters and a positive width. An empty
        // or unmeasured label leaves the button unplaced.
        boundsReady = trackedName.textInfo.characterCount > 0 && bounds.size.x > 0f;
        // Stored in the label's local space as the right edge of the text at its vertical centre.
        titleEdge = new Vector3(bounds.max.x, bounds.center.y, 0f);
    }

    private static void ApplyPosition()
    {
        var rect = (RectTransform)trackedButton.transform;
        var world = trackedName.transform.TransformPoint(titleEdge);
        // Label-local point, to world, to the button's parent space. This lets localPosition work
        // whatever transforms lie between the two objects. Example: an edge at parent x=120 with a
        // gap of 8 puts the button's left edge at 128.
        var local = rect.parent.InverseTransformPoint(world);
        // No ad hoc scale multiplication: the measured bounds, anchors and scales are already resolved by TMP.
        local.x += UiTheme.Current.headerButtonGap;
        // Writes only when the position actually changes.
        if (rect.localPosition != local) rect.localPosition = local;
    }

    private static void RefreshTooltip()
    {
        var text = Texts.Get("filter");
        // The header is set again only when the localized text differs. Because Reset nulls
        // tooltipText, the first call after a reset always sets it.
        if (trackedTooltip && text != tooltipText)
        {
            FilterTooltips.SetHeader(trackedTooltip, text);
            tooltipText = text;
        }
    }

    internal static void Reset()
    {
        // Pairs with the single Add in FollowName.
        if (subscribed) TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
        subscribed = false;
        trackedName = null; trackedButton = null; trackedTooltip = null;
        tooltipText = null; boundsReady = false;
    }
    private static TMP_Text trackedName;
    private static Button trackedButton;
    private static UITooltip trackedTooltip;
    private static string tooltipText;
    private static Vector3 titleEdge;
    private static bool boundsReady, subscribed;
}

internal sealed class FilterIconGraphic : MaskableGraphic
{
    // Closed topology: vertices 0..5.
    internal static readonly Vector2[] Outline =
    {
        new(22, 3), new(2, 3), new(10, 12.46f), new(10, 19), new(14, 21), new(14, 12.46f)
    };

    /// <summary>
    /// Draws one quad for each edge, including the closing edge from vertex 5 back to 0. Each quad
    /// is headerIconStroke wide and centred on its edge. Corners are not joined or filled.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var rect = rectTransform.rect;
        // The outline is authored in a 24-unit box and scaled to the rect's shorter side. For
        // example, a 36 by 48 rect gives a scale of 1.5.
        var scale = Mathf.Min(rect.width, rect.height) / 24f;
        var radius = UiTheme.Current.headerIconStroke * .5f;
        var vertices = new UIVertex[4];
        for (int i = 0; i < Outline.Length; i++)
        {
            var a = Point(Outline[i], rect.center, scale);
            var b = Point(Outline[(i + 1) % Outline.Length], rect.center, scale);
            var direction = (b - a).normalized;
            // Left-hand perpendicular of the edge, with a length of half the stroke width.
            var normal = new Vector2(-direction.y, direction.x) * radius;
            for (int j = 0; j < vertices.Length; j++) { vertices[j] = UIVertex.simpleVert; vertices[j].color = color; }
            vertices[0].position = a - normal; vertices[1].position = a + normal;
            vertices[2].position = b + normal; vertices[3].position = b - normal;
            mesh.AddUIVertexQuad(vertices);
        }
    }

    /// <summary>
    /// Centres the 24-unit box and flips y, because the outline's y grows downward. For example,
    /// (22,3) at scale 1.5 around (0,0) becomes (15,13.5).
    /// </summary>
    private static Vector2 Point(Vector2 point, Vector2 center, float scale) =>
        center + new Vector2(point.x - 12f, 12f - point.y) * scale;
}
