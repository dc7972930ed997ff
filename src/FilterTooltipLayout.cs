/*
 * Marks tooltips as filter tooltips and adjusts the tooltip display they share. Set and SetHeader
 * attach a FilterTooltip marker and fill either the body or the topic text. A prefix on
 * UITooltip.UpdateTextElements calls Refresh, which rebinds the display's Topic child, first child
 * panel and parent canvas whenever the display object changes. Refresh shows Topic only for
 * header-marked owners. A LateUpdate postfix on the current tooltip moves a header panel to the
 * pointer while the mouse is active, and otherwise restores it. Reset undoes the Topic and
 * position changes before the cached objects are dropped.
 */
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace VanillaChestItemCategory;

// The visible element moves under the real cursor.
internal sealed class FilterTooltip : MonoBehaviour { internal bool Header; }
internal static class FilterTooltips
{
    /// <summary>
    /// Reused buffer for GetWorldCorners. Unity fills it bottom-left, top-left, top-right,
    /// bottom-right, so index 1 is the top-left corner.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static GameObject display;
    private static GameObject topic;
    private static RectTransform panel;
    private static Canvas canvas;
    private static Vector3 originalPosition;
    /// <summary>
    /// originalPosition is meaningful only while positioned is true. hidden records whether Refresh
    /// left Topic in a state different from originalActive.
    /// </summary>
    private static bool positioned, originalActive, hidden;

    internal static void Set(UITooltip tooltip, string text)
    {
        var mark = tooltip.GetComponent<FilterTooltip>() ?? tooltip.gameObject.AddComponent<FilterTooltip>();
        mark.Header = false;
        tooltip.Set("", text);
    }

    internal static void SetHeader(UITooltip tooltip, string text)
    {
        var mark = tooltip.GetComponent<FilterTooltip>() ?? tooltip.gameObject.AddComponent<FilterTooltip>();
        mark.Header = true;
        tooltip.Set(text, "");
    }

    internal static void Refresh(UITooltip owner, GameObject currentDisplay)
    {
        if (!currentDisplay) return;
        if (display != currentDisplay)
        {
            // Reset restores the previous display's Topic and panel before the new one is cached,
            // so changes never leak onto a display that is no longer tracked.
            Reset(); display = currentDisplay;
            var value = Utils.FindChild(display.transform, "Topic");
            topic = value ? value.gameObject : null;
            originalActive = topic && topic.activeSelf;
            panel = display.transform.childCount > 0 ? display.transform.GetChild(0) as RectTransform : null;
            canvas = owner.GetComponentInParent<Canvas>();
        }
        var mark = owner.GetComponent<FilterTooltip>();
        var header = mark && mark.Header;
        // A body tooltip on the same display undoes any cursor offset left over from a header
        // tooltip.
        if (!header) RestorePosition();
        // Marked tooltips show Topic only when they are headers, since Set passes an empty topic.
        // Unmarked tooltips get Topic's original state back.
        var active = mark ? header : originalActive;
        if (topic && topic.activeSelf != active) topic.SetActive(active);
        hidden = active != originalActive;
    }

    /// <summary>
    /// Gives the world shift that puts the panel's top-left corner to the right of and below the
    /// cursor. Example: cursor (500,300), top-left (480,320), offsets 10 and 20, scale 1 gives
    /// (500+10-480, 300-20-320) = (30,-40).
    /// </summary>
    internal static Vector3 CursorShift(Vector3 cursor, Vector3 topLeft, float scale) =>
        new(cursor.x + UiTheme.Current.tooltipCursorOffsetX * scale - topLeft.x, cursor.y - UiTheme.Current.tooltipCursorOffsetY * scale - topLeft.y, 0f);
    internal static void FollowCursor(UITooltip owner, GameObject currentDisplay)
    {
        var mark = owner.GetComponent<FilterTooltip>();
        if (!mark || !mark.Header || !currentDisplay || !currentDisplay.activeSelf) return;
        if (display != currentDisplay) Refresh(owner, currentDisplay);
        if (!panel) return;
        // The layout position is saved once per follow session, so RestorePosition returns to it
        // and not to a shifted position.
        if (!positioned) { originalPosition = panel.localPosition; positioned = true; }
        panel.GetWorldCorners(Corners);
        var offset = CursorShift(ZInput.pointerPosition, Corners[1], canvas ? canvas.scaleFactor : 1f);
        if (offset.x != 0 || offset.y != 0) panel.position += offset;
        Utils.ClampUIToScreen(panel);
    }
    internal static void RestorePosition()
    {
        // positioned is cleared even when the panel is gone, so the next follow session saves a
        // fresh position.
        if (positioned && panel) panel.localPosition = originalPosition;
        positioned = false;
    }

    internal static void Reset()
    {
        // Topic is reset only if Refresh changed it.
        if (topic && hidden) topic.SetActive(originalActive);
        RestorePosition();
        topic = null; display = null; panel = null; canvas = null; hidden = false;
    }
}

[HarmonyPatch(typeof(UITooltip), "UpdateTextElements")]
internal static class FilterTooltipLayoutPatch
{
    /// <summary>
    /// Runs before each text update, so the shared state is rebound to the display that this
    /// tooltip is about to fill.
    /// </summary>
    private static void Prefix(UITooltip __instance, GameObject ___m_tooltip) => FilterTooltips.Refresh(__instance, ___m_tooltip);
}

// Only mouse sessions with an authored current tooltip follow the real pointer.
[HarmonyPatch(typeof(UITooltip), "LateUpdate")]
internal static class FilterTooltipCursorPatch
{
    private static void Postfix(UITooltip __instance, UITooltip ___m_current, GameObject ___m_tooltip)
    {
        // Every UITooltip runs LateUpdate, but only the one currently shown may move or restore
        // the shared panel.
        if (__instance != ___m_current) return;
        if (ZInput.IsMouseActive()) FilterTooltips.FollowCursor(__instance, ___m_tooltip);
        else FilterTooltips.RestorePosition();
    }
}
