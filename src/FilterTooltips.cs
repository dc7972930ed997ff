/*
 * Handles tooltips tagged with a FilterTooltip marker, either as body-text tooltips or as header
 * tooltips that show only the title and follow the mouse. Shared static state describes one
 * displayed tooltip object at a time. The UpdateTextElements prefix calls Refresh, which caches
 * the display's "Topic" child, first child panel and canvas, and sets the topic's visibility. The
 * LateUpdate postfix moves the panel to the cursor while the mouse is active and otherwise
 * restores its position. Whenever a different display object appears, Reset first puts the
 * previous topic visibility and panel position back.
 */
using HarmonyLib;
using UnityEngine;

namespace VanillaChestItemCategory
{
    internal sealed class FilterTooltip : MonoBehaviour
    {
        /// <summary>
        /// True selects title-only mode, which hides the body, shows the topic and makes the
        /// tooltip follow the cursor.
        /// </summary>
        internal bool Header;
    }

    internal static class FilterTooltips
    {
        private static GameObject display, topic;
        private static RectTransform panel;
        private static Canvas canvas;
        private static readonly Vector3[] Corners = new Vector3[4];
        private static Vector3 originalPosition;
        private static bool positioned, originalActive, toggled;
        internal static void Set(UITooltip tooltip, string text)
        {
            // The marker is added on first use and reused after that, so repeated calls only flip
            // Header.
            var filter = tooltip.GetComponent<FilterTooltip>() ?? tooltip.gameObject.AddComponent<FilterTooltip>();
            filter.Header = false;
            tooltip.Set("", text);
        }
        internal static void SetHeader(UITooltip tooltip, string text)
        {
            var filter = tooltip.GetComponent<FilterTooltip>() ?? tooltip.gameObject.AddComponent<FilterTooltip>();
            filter.Header = true;
            tooltip.Set(text, "");
        }
        internal static void Refresh(UITooltip owner, GameObject currentDisplay)
        {
            if (!currentDisplay) return;
            // A new display object means the cached references are stale, so the old topic and
            // panel are restored before the new ones are adopted.
            if (display != currentDisplay)
            {
                Reset();
                display = currentDisplay;
                var child = Utils.FindChild(display.transform, "Topic");
                topic = child ? child.gameObject : null;
                // Records the topic's own active flag as first seen, so Reset can return it to
                // that state.
                originalActive = topic && topic.activeSelf;
                panel = display.transform.childCount > 0 ? display.transform.GetChild(0) as RectTransform : null;
                canvas = owner.GetComponentInParent<Canvas>();
            }
            var filter = owner.GetComponent<FilterTooltip>();
            var header = filter && filter.Header;
            if (!header) RestorePosition();
            // Tooltips without a marker keep the original topic state, and tagged ones show the
            // topic only in header mode. For example, with originalActive true and a body-mode
            // tooltip, active is false and toggled becomes true.
            var active = filter ? header : originalActive;
            if (topic && topic.activeSelf != active) topic.SetActive(active);
            toggled = active != originalActive;
        }
    /// <summary>
    /// Returns the move needed to put the panel's top-left corner at the cursor plus the theme
    /// offsets, scaled by the canvas. For example, cursor (500,300), offsets 10 and 20, scale 2 and
    /// top-left (480,260) give (40,0).
    /// </summary>
    internal static Vector3 CursorShift(Vector3 cursor, Vector3 topLeft, float scale) => new Vector3(cursor.x + UiTheme.Current.tooltipCursorOffsetX * scale - topLeft.x, cursor.y - UiTheme.Current.tooltipCursorOffsetY * scale - topLeft.y, 0);
        internal static void FollowCursor(UITooltip owner, GameObject currentDisplay)
        {
            var filter = owner.GetComponent<FilterTooltip>();
            if (!filter || !filter.Header || !currentDisplay || !currentDisplay.activeSelf) return;
            if (display != currentDisplay) Refresh(owner, currentDisplay);
            if (!panel) return;
            // The unmoved local position is captured once per follow session, so RestorePosition
            // can return the panel to it.
            if (!positioned) { originalPosition = panel.localPosition; positioned = true; }
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so Corners[1]
            // is the top-left corner.
            panel.GetWorldCorners(Corners);
            var offset = CursorShift(ZInput.pointerPosition, Corners[1], canvas ? canvas.scaleFactor : 1);
            if (offset.x != 0 || offset.y != 0) panel.position += offset;
            Utils.ClampUIToScreen(panel);
        }
        internal static void RestorePosition()
        {
            if (positioned && panel) panel.localPosition = originalPosition;
            positioned = false;
        }
        internal static void Reset()
        {
            if (topic && toggled) topic.SetActive(originalActive);
            RestorePosition();
            topic = null; display = null; panel = null; canvas = null; toggled = false;
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.UpdateTextElements))]
    internal static class FilterTooltipLayoutPatch
    {
        private static void Prefix(UITooltip __instance, GameObject ___m_tooltip) => FilterTooltips.Refresh(__instance, ___m_tooltip);
    }

    [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
    internal static class FilterTooltipCursorPatch
    {
        private static void Postfix(UITooltip __instance, UITooltip ___m_current, GameObject ___m_tooltip)
        {
            // LateUpdate runs on every tooltip, so only the currently shown one acts.
            if (__instance != ___m_current) return;
            if (ZInput.IsMouseActive()) FilterTooltips.FollowCursor(__instance, ___m_tooltip); else FilterTooltips.RestorePosition();
        }
    }
}
