/*
 * Adds a small filter button that sits just right of a title text, shows a drawn funnel icon and
 * has a header-style tooltip. Create clones an existing button, strips its click listeners and
 * labels, sizes it from the theme and attaches a FilterIconGraphic and a UITooltip. Static fields
 * track one button, title and tooltip at a time, and Create calls Reset first. FollowName
 * subscribes once to TMP's text-changed event and places the button only after the title's text
 * bounds have been measured. FilterIconGraphic draws the funnel outline as one stroked quad per
 * edge.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VanillaChestItemCategory
{
    internal static class HeaderFilterButton
    {
        private static TMP_Text trackedName;
        private static Button trackedButton;
        private static UITooltip trackedTooltip;
        private static string tooltipText;
        /// <summary>
        /// The midpoint of the title text's right edge, in the title's local space.
        /// </summary>
        private static Vector3 titleEdge;
        /// <summary>
        /// boundsReady is set once titleEdge holds a measured value. subscribed is set while
        /// OnTextChanged is registered with TMP.
        /// </summary>
        private static bool boundsReady, subscribed;

        internal static Button Create(InventoryGui gui, Button source, Color iconColor, UnityAction action)
        {
            // Clears any earlier subscription and tracking, so the new button starts with no stale
            // title or tooltip.
            Reset();
            var gameObject = Object.Instantiate(source.gameObject, gui.m_container, false);
            gameObject.name = "ItemFilter";
            gameObject.SetActive(false);
            var button = gameObject.GetComponent<Button>();
            // A new event replaces the one cloned from the source, so the clone does not inherit
            // the source button's click listeners.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
            button.interactable = true;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // The cloned labels are hidden so only the drawn icon shows.
            foreach (var label in gameObject.GetComponentsInChildren<TMP_Text>(true))
                label.gameObject.SetActive(false);
            var size = UiTheme.Current.headerButtonSize;
            var transform = (RectTransform)gameObject.transform;
            // With centred anchors and a left-middle pivot, the localPosition set in ApplyPosition
            // places the button's left edge at that point.
            transform.anchorMin = transform.anchorMax = new Vector2(.5f, .5f);
            transform.pivot = new Vector2(0, .5f);
            transform.localScale = Vector3.one;
            transform.sizeDelta = Vector2.one * size;
            var layout = gameObject.GetComponent<LayoutElement>() ?? gameObject.AddComponent<LayoutElement>();
            // ignoreLayout keeps any parent layout group from moving the button, which is
            // positioned by hand.
            layout.ignoreLayout = true;
            layout.minWidth = layout.preferredWidth = layout.minHeight = layout.preferredHeight = size;
            var iconObject = new GameObject("FilterIcon", typeof(RectTransform), typeof(FilterIconGraphic));
            var iconTransform = (RectTransform)iconObject.transform;
            iconTransform.SetParent(transform, false);
            iconTransform.anchorMin = iconTransform.anchorMax = new Vector2(.5f, .5f);
            iconTransform.pivot = new Vector2(.5f, .5f);
            iconTransform.sizeDelta = Vector2.one * UiTheme.Current.headerIconSize;
            var icon = iconObject.GetComponent<FilterIconGraphic>();
            icon.color = iconColor;
            // With raycasts off, the icon does not catch pointer events, which go to the button
            // instead.
            icon.raycastTarget = false;
            var tooltip = gameObject.GetComponent<UITooltip>() ?? gameObject.AddComponent<UITooltip>();
            // Borrows the prefab from the first tooltip under the inventory GUI that has one. If
            // none is found, the prefab stays unset.
            if (!tooltip.m_tooltipPrefab)
            {
                var donor = gui.GetComponentsInChildren<UITooltip>(true)
                    .FirstOrDefault(candidate => candidate.m_tooltipPrefab);
                if (donor) tooltip.m_tooltipPrefab = donor.m_tooltipPrefab;
            }
            tooltip.m_gamepadFocusObject = gameObject;
            trackedButton = button; trackedTooltip = tooltip;
            RefreshTooltip();
            return button;
        }

        internal static bool FollowName(Button button, TMP_Text name)
        {
            // Returns false for a missing, inactive or blank title, so the caller can tell the
            // button was not placed.
            if (!name || !name.isActiveAndEnabled || string.IsNullOrWhiteSpace(name.text)) return false;
            if (trackedName != name)
            {
                trackedName = name; boundsReady = false;
                if (!subscribed) { TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged); subscribed = true; }
                // While properties are still pending, the text mesh has not been rebuilt and the
                // bounds would be stale, so the measurement waits for the text-changed event.
                if (!name.havePropertiesChanged) CaptureBounds();
            }
            trackedButton = button;
            // Returns false until bounds exist, and the button is not moved.
            if (!boundsReady) return false;
            ApplyPosition();
            RefreshTooltip();
            return true;
        }

        private static void OnTextChanged(Object changed)
        {
            if (changed != trackedName) return;
            CaptureBounds();
        }

        private static void CaptureBounds()
        {
            if (!trackedName || trackedName.textInfo == null) return;
            var bounds = trackedName.textBounds;
            // Bounds are treated as usable only with at least one character and a positive width.
            // An empty title keeps boundsReady false.
            boundsReady = trackedName.textInfo.characterCount > 0 && bounds.size.x > 0;
            titleEdge = new Vector3(bounds.max.x, bounds.center.y, 0);
        }

        private static void ApplyPosition()
        {
            var rect = (RectTransform)trackedButton.transform;
            // Converts the title-local edge to world space and then into the button parent's
            // space. The gap is added there, in the parent's local units.
            var worldPoint = trackedName.transform.TransformPoint(titleEdge);
            var localPoint = rect.parent.InverseTransformPoint(worldPoint);
            localPoint.x += UiTheme.Current.headerButtonGap;
            if (rect.localPosition != localPoint) rect.localPosition = localPoint;
        }

        private static void RefreshTooltip()
        {
            var text = Texts.Get("filter");
            // Skips the call when the text is unchanged, so the tooltip is not set again on every
            // FollowName call.
            if (!trackedTooltip || text == tooltipText) return;
            FilterTooltips.SetHeader(trackedTooltip, text);
            tooltipText = text;
        }

        internal static void Reset()
        {
            // Removing the listener here lets FollowName subscribe again later without adding it
            // twice.
            if (subscribed) TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
            subscribed = false; trackedName = null; trackedButton = null; trackedTooltip = null; tooltipText = null; boundsReady = false;
        }
    }

    internal sealed class FilterIconGraphic : MaskableGraphic
    {
        /// <summary>
        /// Six corner points of a closed funnel shape in a 24 by 24 box, with y pointing down. The
        /// last point joins back to the first.
        /// </summary>
        internal static readonly Vector2[] Outline =
        {
            new Vector2(22, 3), new Vector2(2, 3), new Vector2(10, 12.46f),
            new Vector2(10, 19), new Vector2(14, 21), new Vector2(14, 12.46f)
        };

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            // Fits the 24-unit design into the smaller side of the rect. For example, a 36 by 48
            // rect gives a scale of 1.5.
            var scale = Mathf.Min(rect.width, rect.height) / 24;
            var half = UiTheme.Current.headerIconStroke * .5f;
            var vertices = new UIVertex[4];
            for (var index = 0; index < Outline.Length; index++)
            {
                var start = Point(Outline[index], rect.center, scale);
                var end = Point(Outline[(index + 1) % Outline.Length], rect.center, scale);
                var tangent = (end - start).normalized;
                // A perpendicular half the stroke width long, so each quad is as wide as the
                // stroke.
                var normal = new Vector2(-tangent.y, tangent.x) * half;
                for (var i = 0; i < vertices.Length; i++) { vertices[i] = UIVertex.simpleVert; vertices[i].color = color; }
                vertices[0].position = start - normal; vertices[1].position = start + normal;
                vertices[2].position = end + normal; vertices[3].position = end - normal;
                mesh.AddUIVertexQuad(vertices);
            }
        }

        /// <summary>
        /// Moves the origin to the box centre and flips y. For example, (22,3) at scale 1.5 around
        /// (0,0) becomes (15,13.5).
        /// </summary>
        private static Vector2 Point(Vector2 point, Vector2 center, float scale) => center + new Vector2(point.x - 12, 12 - point.y) * scale;
    }
}
