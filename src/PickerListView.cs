/*
 * Shows a long list of catalog items in a scroll view while building only as many row objects as
 * the visible slice needs. SetItems sizes the content to one fixed row height per item.
 * RefreshVisible asks VisibleRows for the slice, grows a shared row pool and rebinds each pooled
 * row to an item index. It runs on scroll, on viewport resize or enable, and after item changes or
 * arrow steps. Clicks, keyboard moves and focus on a PickerRowButton call back into the view,
 * which keeps selectedId, raises the selected and activated callbacks and calls changed after each
 * completed refresh pass.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace VanillaChestItemCategory
{
    internal sealed class PickerListView
    {
        readonly PickerControls ui; readonly Action<string> selected, activated; readonly Action changed;
        readonly RectTransform content, viewport; readonly ScrollRect scroll; readonly Scrollbar scrollbar; readonly Button scrollUp, scrollDown;
        readonly TMP_Text empty;
        /// <summary>
        /// refreshing drops re-entrant refreshes while rows are being rebound; refreshPending
        /// records a refresh skipped during a canvas rebuild until FlushPendingRefresh runs it.
        /// </summary>
        string selectedId; bool refreshing, refreshPending;
        internal readonly RectTransform Column; internal readonly TMP_Text Heading;
        UiTheme T => UiTheme.Current;
        /// <summary>
        /// The row pool only grows: slots beyond the current slice are deactivated and kept for
        /// reuse, never destroyed.
        /// </summary>
        readonly List<Row> rows = new List<Row>(); IReadOnlyList<CatalogItem> items = Array.Empty<CatalogItem>(); bool interactable = true;
        internal PickerListView(PickerControls ui, Transform parent, string name, string heading, string emptyText, Action<string> selected, Action changed, Action<string> activated = null)
        {
            this.ui = ui; this.selected = selected; this.changed = changed; this.activated = activated;
            // The column may shrink to zero width and shares spare horizontal space through a
            // flexible width of one.
            Column = PickerControls.Node(name, parent); Column.gameObject.AddComponent<LayoutElement>().minWidth = 0f; Column.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
            var layout = Column.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing = T.gap; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            Heading = ui.Text(Column, "Heading", heading, T.bodySize, T.listHeaderHeight);
            var view = PickerControls.Node("ScrollView", Column);
            var viewLayout = PickerControls.Size(view.gameObject, T.listRowHeight * 2, -1); viewLayout.flexibleHeight = 1f;
            scroll = view.gameObject.AddComponent<ScrollRect>(); var surface = ui.Background(view.gameObject).GetComponent<Image>(); surface.sprite = null;
            surface.color = new Color(T.listSurfaceShade, T.listSurfaceShade, T.listSurfaceShade, T.listSurfaceOpacity);
            scroll.horizontal = false; scroll.inertia = false; scroll.scrollSensitivity = T.scrollSensitivity; scroll.movementType = ScrollRect.MovementType.Clamped;
            viewport = PickerControls.Node("Viewport", view);
            // The viewport stops short of the right edge by the scrollbar width plus the gap,
            // leaving that strip for the scrollbar.
            PickerControls.Stretch(viewport); viewport.offsetMax = new Vector2(-T.scrollbarWidth - T.scrollbarGap, 0f);
            // The clear image together with RectMask2D clips rows that are scrolled outside the
            // viewport.
            var mask = viewport.gameObject.AddComponent<Image>(); mask.color = Color.clear; viewport.gameObject.AddComponent<RectMask2D>();
            // Content is anchored and pivoted at the top, so anchoredPosition.y is the scroll
            // offset in pixels down from the first row; its height is set in SetItems.
            content = PickerControls.Node("Content", viewport); content.anchorMin = new Vector2(0f, 1f); content.anchorMax = Vector2.one; content.pivot = new Vector2(0.5f, 1f); content.sizeDelta = Vector2.zero;
            scroll.content = content; scroll.viewport = viewport;
            // The scrollbar column sits on the right edge, with an up arrow at its top, a down
            // arrow at its bottom and the track between them.
            var bar = PickerControls.Node("Scrollbar", view); bar.anchorMin = new Vector2(1f, 0f); bar.anchorMax = Vector2.one; bar.pivot = Vector2.one; bar.sizeDelta = new Vector2(T.scrollbarWidth, 0f);
            scrollUp = ui.Arrow(bar, "ScrollUp", PickerGlyphKind.Up, Texts.Get("scrollup"), () => StepScroll(-1), T.scrollbarWidth);
            var upRect = (RectTransform)scrollUp.transform; upRect.anchorMin = upRect.anchorMax = new Vector2(0.5f, 1f); upRect.pivot = new Vector2(0.5f, 1f); upRect.anchoredPosition = Vector2.zero;
            scrollDown = ui.Arrow(bar, "ScrollDown", PickerGlyphKind.Down, Texts.Get("scrolldown"), () => StepScroll(1), T.scrollbarWidth);
            var downRect = (RectTransform)scrollDown.transform; downRect.anchorMin = downRect.anchorMax = new Vector2(0.5f, 0f); downRect.pivot = new Vector2(0.5f, 0f); downRect.anchoredPosition = Vector2.zero;
            var track = PickerControls.Node("Track", bar);
            // The track is inset at each end by one arrow size plus the gap, so the handle never
            // runs under either arrow.
            PickerControls.Stretch(track); track.offsetMin = new Vector2(0f, T.scrollbarWidth + T.scrollbarGap); track.offsetMax = new Vector2(0f, -T.scrollbarWidth - T.scrollbarGap);
            var trackImage = ui.Background(track.gameObject); trackImage.color = new Color(trackImage.color.r, trackImage.color.g, trackImage.color.b, trackImage.color.a * T.scrollTrackOpacity);
            scrollbar = track.gameObject.AddComponent<Scrollbar>(); var handle = PickerControls.Node("Handle", track); PickerControls.Stretch(handle);
            var handleImage = ui.Background(handle.gameObject, ui.ScrollbarStyle ? ui.ScrollbarStyle.targetGraphic as Image : null);
            handleImage.color = new Color(ui.Font.color.r, ui.Font.color.g, ui.Font.color.b, T.scrollHandleOpacity);
            scrollbar.handleRect = handle; scrollbar.targetGraphic = handleImage; scrollbar.direction = Scrollbar.Direction.BottomToTop; scrollbar.colors = ui.Template.colors;
            scroll.verticalScrollbar = scrollbar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            // The empty text is placed inside the viewport and is shown by SetItems only when the
            // list has no items.
            empty = ui.Text(viewport, "Empty", emptyText, T.bodySize, -1); PickerControls.Stretch((RectTransform)empty.transform, T.gap);
            empty.alignment = TextAlignmentOptions.TopLeft; empty.overflowMode = TextOverflowModes.Overflow;
            // Every scroll, whether by wheel, drag or scrollbar, rebinds the rows to the newly
            // visible slice.
            scroll.onValueChanged.AddListener(_ => RefreshVisible());
            viewport.gameObject.AddComponent<PickerViewportWatcher>().Owner = this;
        }
        /// <summary>
        /// Replaces the items and the selection. Content height becomes count × row height, e.g. 25
        /// items at 30 px give 750 px; with resetScroll false the previous offset is kept.
        /// </summary>
        internal void SetItems(IReadOnlyList<CatalogItem> values, string selection, bool resetScroll)
        {
            items = values; selectedId = selection;
            content.sizeDelta = new Vector2(0f, items.Count * T.listRowHeight); if (resetScroll)
                content.anchoredPosition = Vector2.zero; empty.gameObject.SetActive(items.Count == 0); RefreshVisible();
        }
        /// <summary>
        /// Only the outlines of pooled rows change here, and the selected callback is not raised;
        /// rows bound later pick up selectedId in RefreshVisible.
        /// </summary>
        internal void SetSelection(string id)
        {
            selectedId = id;
            foreach (var row in rows)
                row.Selection.enabled = row.Item != null && row.Item.Id == id;
        }
        /// <summary>
        /// Applies to the current row buttons and the arrows; rows bound later get the flag in
        /// RefreshVisible.
        /// </summary>
        internal void SetInteractable(bool enabled) { interactable = enabled; foreach (var row in rows) row.Button.interactable = enabled; UpdateScrollButtons(); }
        internal void RefreshVisible()
        {
            if (refreshing || !viewport)
                return; if (CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics())
            {
                // Rows are not changed while the canvas rebuilds layout or graphics; the refresh
                // is flagged and FlushPendingRefresh replays it.
                refreshPending = true; return;
            }
            refreshPending = false; refreshing = true; try
            {
                // If the viewport has no laid-out height yet, T.panelHeight is used instead, so
                // the first pass still builds rows.
                var range = VisibleRows.Calculate(items.Count, T.listRowHeight, content.anchoredPosition.y, viewport.rect.height > 0 ? viewport.rect.height : T.panelHeight, T.listOverscan);
                // Pool slot n always shows item range.First + n, so pool order matches item order.
                while (rows.Count < range.Count) rows.Add(CreateRow()); for (var row = 0; row < rows.Count; row++)
                {
                    var visualRow = rows[row]; var active = row < range.Count; if (!active)
                    {
                        // Slots past the slice are hidden, calling SetActive only when the state
                        // actually changes.
                        if (visualRow.Button.gameObject.activeSelf)
                            visualRow.Button.gameObject.SetActive(false); continue;
                    }
                    // A focused slot that is about to show a different index loses focus, so
                    // keyboard focus does not jump to another item without OnSelect running.
                    var index = range.First + row; if (visualRow.Button.Index != index && EventSystem.current &&
                        EventSystem.current.currentSelectedGameObject == visualRow.Button.gameObject)
                        EventSystem.current.SetSelectedGameObject(null);
                    // Rows are placed by index, not by slot: index 7 with 30 px rows sits at y =
                    // −210.
                    visualRow.Button.Index = index; var rect = (RectTransform)visualRow.Button.transform; var position = new Vector2(0f, -index * T.listRowHeight);
                    // The position is written only on change. ItemId is refreshed each pass for
                    // the click tracker, while label, icon and tooltip are rebuilt only when the
                    // slot holds a different item instance.
                    if (rect.anchoredPosition != position)
                        rect.anchoredPosition = position; var item = items[index]; visualRow.Button.ItemId = item.Id; if (!ReferenceEquals(visualRow.Item, item))
                    {
                        // An item whose Icon is missing hides the icon object.
                        visualRow.Item = item; visualRow.Label.text = item.Name; visualRow.Icon.sprite = item.Icon; visualRow.Icon.gameObject.SetActive(item.Icon); FilterTooltips.Set(visualRow.Tooltip, item.Name);
                    }
                    // Selection and interactable state are reapplied on every pass because a slot
                    // may have shown another item before.
                    visualRow.Selection.enabled = item.Id == selectedId; visualRow.Button.interactable = interactable; if (!visualRow.Button.gameObject.activeSelf)
                        visualRow.Button.gameObject.SetActive(true);
                } UpdateScrollButtons(); changed();
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// Runs a refresh that was deferred during a canvas rebuild; does nothing when none is
        /// pending.
        /// </summary>
        internal void FlushPendingRefresh() { if (refreshPending) RefreshVisible(); }
        /// <summary>
        /// Moves one row per arrow press. ScrollPosition.Step clamps the offset to the scrollable
        /// range, and the rows are rebound at once.
        /// </summary>
        void StepScroll(int direction)
        {
            if (!interactable) return;
            var position = ScrollPosition.Step(items.Count, T.listRowHeight, viewport.rect.height, content.anchoredPosition.y, direction);
            content.anchoredPosition = new Vector2(0f, position); RefreshVisible();
        }
        /// <summary>
        /// Sizes the handle to the visible fraction, never smaller than a square of the bar width,
        /// and enables each arrow only when it can still move. Example: 20 rows of 30 px in a 150
        /// px viewport give limit 450 and fraction 0.25. A 100 px track with 10 px width gives a
        /// minimum of 0.1, so size is 0.25.
        /// </summary>
        void UpdateScrollButtons()
        {
            var limit = Mathf.Max(0f, items.Count * T.listRowHeight - viewport.rect.height);
            var trackHeight = ((RectTransform)scrollbar.transform).rect.height;
            var remainder = Mathf.Clamp01(viewport.rect.height / Mathf.Max(1f, items.Count * T.listRowHeight));
            var minimumHandle = Mathf.Clamp01(T.scrollbarWidth / Mathf.Max(T.scrollbarWidth, trackHeight));
            scrollbar.size = Mathf.Max(remainder, minimumHandle);
            scrollUp.interactable = interactable && content.anchoredPosition.y > 0f; scrollDown.interactable = interactable && content.anchoredPosition.y < limit; scrollbar.interactable = interactable && limit > 0f;
        }
        /// <summary>
        /// Builds one pooled row that stays hidden until RefreshVisible binds it. It is
        /// top-anchored and one row height minus the gap tall, with a disabled outline as selection
        /// marker, an icon on the left and a label starting past the icon.
        /// </summary>
        Row CreateRow()
        {
            var rect = PickerControls.Node("ItemRow", content);
            rect.gameObject.SetActive(false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, T.listRowHeight - T.listRowGap);
            var surface = ui.Background(rect.gameObject);
            var button = rect.gameObject.AddComponent<PickerRowButton>();
            button.Owner = this;
            // Index −1 marks an unbound slot, which SelectIndex ignores.
            button.Index = -1;
            button.targetGraphic = surface;
            button.colors = ui.ListColors();
            // The handler reads button.Index when the click happens, so a reused row reports the
            // item it currently shows.
            button.onClick.AddListener(() => SelectIndex(button.Index));
            var outline = rect.gameObject.AddComponent<Outline>();
            outline.effectColor = ui.Font.color;
            outline.effectDistance = Vector2.one * T.selectionOutline;
            outline.useGraphicAlpha = false;
            outline.enabled = false;
            var iconRect = PickerControls.Node("Icon", rect);

            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(T.listRowPadding, 0f);
            iconRect.sizeDelta = Vector2.one * T.listIconSize;
            var icon = iconRect.gameObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            var label = ui.Text(rect, "Name", "", T.bodySize, -1);
            label.richText = true;
            var labelRect = (RectTransform)label.transform;
            PickerControls.Stretch(labelRect);
            labelRect.offsetMin = new Vector2(T.listRowPadding * 2f + T.listIconSize, 0f);
            labelRect.offsetMax = new Vector2(-T.listRowPadding, 0f);
            return new Row
            {
                Button = button,
                Icon = icon,
                Label = label,
                Selection = outline,
                Tooltip = ui.Tooltip(rect.gameObject, "")
            };
        }
        /// <summary>
        /// Out-of-range indexes, a disabled list and the already selected id are ignored, so the
        /// selected callback fires only on a real change.
        /// </summary>
        internal void SelectIndex(int index)
        {
            if (interactable && index >= 0 && index < items.Count)
            {
                var id = items[index].Id;
                if (selectedId == id) return;
                SetSelection(id); selected(id);
            }
        }
        /// <summary>
        /// Selects the row first and then raises activated with its id; without an activated
        /// callback nothing happens.
        /// </summary>
        internal void ActivateIndex(int index)
        {
            if (!interactable || index < 0 || index >= items.Count || activated == null) return;
            SelectIndex(index); activated(items[index].Id);
        }
        private sealed class Row
        {
            internal PickerRowButton Button;
            internal Image Icon;
            internal TMP_Text Label;
            internal Outline Selection;
            internal UITooltip Tooltip;
            internal CatalogItem Item;
        }

        /// <summary>
        /// Moves selection by delta rows, clamped to the list, and scrolls just enough to show the
        /// target row whole. Example: 30 px rows, a 90 px viewport, offset 0 and target 4 give row
        /// top 120. Since 120 + 30 passes 90, the offset becomes 60. After rebinding, the item is
        /// selected and the row showing it is focused.
        /// </summary>
        internal void Move(int current, int delta)
        {
            if (!interactable || items.Count == 0) return;
            var target = Mathf.Clamp(current + delta, 0, items.Count - 1);
            var rowTop = target * T.listRowHeight;
            var offset = content.anchoredPosition.y;
            if (rowTop < offset) content.anchoredPosition = new Vector2(0f, rowTop);
            else if (rowTop + T.listRowHeight > offset + viewport.rect.height) content.anchoredPosition = new Vector2(0f, rowTop + T.listRowHeight - viewport.rect.height);
            RefreshVisible(); SelectIndex(target); foreach (var row in rows) if (row.Button.Index == target && row.Button.gameObject.activeInHierarchy) { row.Button.Select(); break; }
        }
        /// <summary>
        /// Prefers the active row showing the selected item, then the first active row in pool
        /// order, which has the lowest bound index; returns null when no row is active.
        /// </summary>
        internal Selectable FocusTarget
        {
            get
            {
                foreach (var row in rows)
                    if (row.Button.gameObject.activeInHierarchy && row.Item?.Id == selectedId)
                        return row.Button; foreach (var row in rows)
                    if (row.Button.gameObject.activeInHierarchy)
                        return row.Button; return null;
            }
        }
        /// <summary>
        /// Left and right from each pooled row lead to target; only rows already in the pool get
        /// this, and up and down are handled in PickerRowButton.OnMove.
        /// </summary>
        internal void ConnectHorizontal(Selectable target)
        {
            foreach (var row in rows)
            {
                var n = row.Button.navigation; n.mode = Navigation.Mode.Explicit; n.selectOnLeft = n.selectOnRight = target; row.Button.navigation = n;
            }
        }
    }
    /// <summary>
    /// A list row that remembers the item index it shows, turning pointer double clicks into
    /// activation, up and down moves into list moves that can scroll, and focus into selection.
    /// </summary>
    internal sealed class PickerRowButton : Button
    {
        internal PickerListView Owner;
        internal int Index;
        internal string ItemId;
        readonly RowClickSequence clicks = new RowClickSequence();
        public override void OnPointerClick(PointerEventData data)
        {
            // The click is registered before base handling, using the enabled state at the moment
            // of the click; base.OnPointerClick then fires onClick, which selects the row.
            var activate = clicks.Register(ItemId, data.clickCount, data.button == PointerEventData.InputButton.Left, IsActive() && IsInteractable());
            base.OnPointerClick(data);
            if (activate)
                Owner?.ActivateIndex(Index);
        }
        protected override void OnDisable()
        {
            // A row hidden between two clicks starts with no click history when it is shown again.
            clicks.Reset();
            base.OnDisable();
        }
        public override void OnMove(AxisEventData data)
        {
            // Up and down are handed to the view, which can reach items that have no row yet, and
            // Use stops the default navigation; left and right follow the explicit navigation.
            if (data.moveDir == MoveDirection.Up || data.moveDir == MoveDirection.Down)
            {
                Owner?.Move(Index, data.moveDir == MoveDirection.Up ? -1 : 1);
                data.Use();
            }
            else
                base.OnMove(data);
        }
        /// <summary>
        /// Focusing a row, by keyboard or pointer, makes its item the selection.
        /// </summary>
        public override void OnSelect(BaseEventData data) { base.OnSelect(data); Owner?.SelectIndex(Index); }
    }
    /// <summary>
    /// Rebinds rows whenever the viewport is resized or enabled, because the visible slice depends
    /// on the viewport's height.
    /// </summary>
    internal sealed class PickerViewportWatcher : MonoBehaviour
    {
        internal PickerListView Owner;
        void OnRectTransformDimensionsChange() { Owner?.RefreshVisible(); }
        void OnEnable() { Owner?.RefreshVisible(); }
    }
}
