/*
 * Shows a long list of catalog items in a scroll view that only creates enough row objects to fill
 * the viewport, then moves and relabels that pool as the content scrolls. PickerListView builds
 * the heading, scroll rect, masked viewport and a custom scrollbar with arrow buttons. Its
 * RefreshVisible turns the current scroll offset into a window of item indexes and binds the
 * pooled rows to them. PickerRowButton routes clicks, double clicks, focus and up/down keys back
 * to the view by the row's current index, and PickerViewportWatcher re-runs the refresh when the
 * viewport is resized or enabled. Selection changes reach the owner through the selected callback,
 * double clicks through activated, and every completed refresh through changed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace VanillaChestItemCategory;

/// <summary>
/// Owns the row pool and the scroll state; content.anchoredPosition.y is the scroll offset in
/// pixels from the top, and every method that reads or moves the visible window works from it.
/// </summary>
internal sealed class PickerListView
{
    private readonly PickerControls ui;
    private readonly Action<string> selected;
    private readonly Action<string> activated;
    private readonly Action changed;
    private readonly RectTransform content;
    private readonly RectTransform viewport;
    private readonly ScrollRect scroll;
    private readonly Scrollbar scrollbar;
    private readonly Button scrollUp;
    private readonly Button scrollDown;
    private readonly TMP_Text empty;
    /// <summary>
    /// Starts empty so RefreshVisible and UpdateScrollButtons work before SetItems; SetItems swaps
    /// in the caller's list by reference.
    /// </summary>
    private IReadOnlyList<CatalogItem> items = Array.Empty<CatalogItem>();
    /// <summary>
    /// Id of the selected item, compared with each item's Id; it can name an item that is not
    /// currently rendered by any pooled row.
    /// </summary>
    private string selectedId;
    private bool interactable = true;
    /// <summary>
    /// refreshing blocks re-entrant RefreshVisible calls, and refreshPending records a refresh
    /// skipped during a canvas rebuild.
    /// </summary>
    private bool refreshing;
    private bool refreshPending;
    internal readonly RectTransform Column;
    internal readonly TMP_Text Heading;
    /// <summary>
    /// Rows beyond the current window are deactivated rather than destroyed, and reused on later
    /// refreshes.
    /// </summary>
    private readonly List<Row> rows = new List<Row>();
    internal PickerListView(
        PickerControls ui,
        Transform parent,
        string name,
        string heading,
        string emptyText,
        Action<string> selected,
        Action changed,
        Action<string> activated = null)
    {
        this.ui = ui;
        this.selected = selected;
        this.changed = changed;
        this.activated = activated;
        Column = PickerControls.Node(name, parent);
        LayoutElement columnLayout = Column.gameObject.AddComponent<LayoutElement>();
        // Shrink with the dialog instead of dragging the whole vertical
        // layout below its viewport, which would clip the lower controls.
        columnLayout.minWidth = 0f;
        columnLayout.flexibleWidth = 1f;
        VerticalLayoutGroup columnStack = Column.gameObject.AddComponent<VerticalLayoutGroup>();
        columnStack.spacing = T.gap;
        columnStack.childControlWidth = columnStack.childControlHeight = true;
        columnStack.childForceExpandWidth = true;
        columnStack.childForceExpandHeight = false;
        Heading = ui.Text(Column, "Heading", heading,
            T.listCaptionSize, T.listHeaderHeight);

        RectTransform wrapper = PickerControls.Node("ScrollView", Column);
        LayoutElement wrapperLayout = PickerControls.Size(wrapper.gameObject,
            T.listRowHeight * 2f, -1f);
        // Takes the column height left over after the heading, so the list grows and shrinks with
        // the dialog.
        wrapperLayout.flexibleHeight = 1f;
        scroll = wrapper.gameObject.AddComponent<ScrollRect>();
        Image wrap = ui.Background(wrapper.gameObject, null);
        wrap.sprite = null;
        wrap.color = new Color(T.listSurfaceShade, T.listSurfaceShade,
            T.listSurfaceShade, T.listSurfaceOpacity);
        scroll.horizontal = false;
        // No inertia and clamped movement keep the offset between zero and the maximum, the same
        // range ScrollPosition.Step and UpdateScrollButtons work with.
        scroll.inertia = false;
        scroll.scrollSensitivity = T.scrollSensitivity;
        scroll.movementType = ScrollRect.MovementType.Clamped;

        viewport = PickerControls.Node("Viewport", wrapper);
        PickerControls.Stretch(viewport);
        // Leaves room on the right for the scrollbar column and its gap.
        viewport.offsetMax = new Vector2(-T.scrollbarWidth - T.scrollbarGap, 0f);
        // The image makes the masked viewport itself hit-testable.
        Image viewportHitTarget = viewport.gameObject.AddComponent<Image>();
        viewportHitTarget.color = Color.clear;
        // Clips pooled rows that reach past the viewport edges.
        viewport.gameObject.AddComponent<RectMask2D>();

        content = PickerControls.Node("Content", viewport);
        // Anchored to the top and stretched across, so anchoredPosition.y grows as the list
        // scrolls down and SetItems only has to set the height.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 1f);
        content.sizeDelta = Vector2.zero;
        scroll.content = content;
        scroll.viewport = viewport;

        RectTransform scrollbarColumn = PickerControls.Node("Scrollbar", wrapper);
        scrollbarColumn.anchorMin = new Vector2(1f, 0f);
        scrollbarColumn.anchorMax = Vector2.one;
        scrollbarColumn.pivot = Vector2.one;
        // A column one scrollbar width wide, pinned to the wrapper's right edge for its full
        // height.
        scrollbarColumn.sizeDelta = new Vector2(T.scrollbarWidth, 0f);

        scrollUp = ui.Arrow(scrollbarColumn, "ScrollUp",
            PickerGlyphKind.Up, Texts.Get("scrollup"), ScrollUp,
            T.scrollbarWidth);
        RectTransform upRect = (RectTransform)scrollUp.transform;
        upRect.anchorMin = upRect.anchorMax = new Vector2(0.5f, 1f);
        upRect.pivot = new Vector2(0.5f, 1f);
        upRect.anchoredPosition = Vector2.zero;
        scrollDown = ui.Arrow(scrollbarColumn, "ScrollDown",
            PickerGlyphKind.Down, Texts.Get("scrolldown"), ScrollDown,
            T.scrollbarWidth);
        // The hold components report a count of due repeat steps; the up arrow negates it so one
        // call scrolls that many rows upward.
        scrollUp.gameObject.AddComponent<ScrollArrowHold>().Configure(
            scrollUp, count => StepScroll(-count));
        scrollDown.gameObject.AddComponent<ScrollArrowHold>().Configure(
            scrollDown, count => StepScroll(count));
        RectTransform downRect = (RectTransform)scrollDown.transform;
        downRect.anchorMin = downRect.anchorMax = new Vector2(0.5f, 0f);
        downRect.pivot = new Vector2(0.5f, 0f);
        downRect.anchoredPosition = Vector2.zero;
        RectTransform track = PickerControls.Node("Track", scrollbarColumn);
        PickerControls.Stretch(track);
        // The track is inset at both ends by the arrow size plus the gap, so the handle moves only
        // between the two arrows.
        track.offsetMin = new Vector2(0f,
            T.scrollbarWidth + T.scrollbarGap);
        track.offsetMax = new Vector2(0f,
            -T.scrollbarWidth - T.scrollbarGap);
        Image trackImage = ui.Background(track.gameObject, null);
        trackImage.color = new Color(trackImage.color.r, trackImage.color.g,
            trackImage.color.b,
            trackImage.color.a * T.scrollTrackOpacity);

        scrollbar = track.gameObject.AddComponent<Scrollbar>();
        RectTransform handle = PickerControls.Node("Handle", track);
        PickerControls.Stretch(handle);
        Image handleImage = ui.Background(
            handle.gameObject,
            ui.ScrollbarStyle
                ? ui.ScrollbarStyle.targetGraphic as Image
                : null);
        // Make the handle's resting contrast explicit.
        handleImage.color = new Color(ui.FontSource.color.r, ui.FontSource.color.g,
            ui.FontSource.color.b, T.scrollHandleOpacity);
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;
        // BottomToTop matches ScrollRect's vertical normalized position, where 1 is the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.colors = ui.Template.colors;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility =
            ScrollRect.ScrollbarVisibility.Permanent;

        // Parented to the viewport, not the content, so the empty message does not scroll;
        // SetItems shows it only when there are no items.
        empty = ui.Text(viewport, "Empty", emptyText, T.bodySize);
        PickerControls.Stretch(empty.transform as RectTransform, T.gap);
        empty.alignment = TextAlignmentOptions.TopLeft;
        empty.overflowMode = TextOverflowModes.Overflow;
        // Each change of the content position through dragging, the wheel or the scrollbar rebinds
        // the rows to the new window.
        scroll.onValueChanged.AddListener(_ => RefreshVisible());
        // Refreshes again when the viewport is resized or re-enabled, since the number of rows
        // needed depends on its height.
        viewport.gameObject.AddComponent<PickerViewportWatcher>().Owner = this;
    }

    /// <summary>
    /// With resetScroll false the previous offset is kept, so a refilled list can stay where the
    /// user left it.
    /// </summary>
    internal void SetItems(IReadOnlyList<CatalogItem> values, string selection,
        bool resetScroll)
    {
        items = values;
        selectedId = selection;
        // One row pitch per item: 50 items with rows of 30 make the content 1500 high.
        content.sizeDelta = new Vector2(0f, items.Count * T.listRowHeight);
        if (resetScroll) content.anchoredPosition = Vector2.zero;
        empty.gameObject.SetActive(items.Count == 0);
        RefreshVisible();
    }

    /// <summary>
    /// Only updates the outlines of pooled rows and never raises the selected callback; rows bound
    /// later pick up selectedId in RefreshVisible.
    /// </summary>
    internal void SetSelection(string id)
    {
        selectedId = id;
        foreach (Row row in rows)
            row.Selection.enabled = row.Item != null && row.Item.Id == id;
    }

    /// <summary>
    /// Rows with no bound item stay non-interactable, and the scroll arrows are re-evaluated as
    /// well.
    /// </summary>
    internal void SetInteractable(bool enabled)
    {
        interactable = enabled;
        foreach (Row row in rows)
            row.Button.interactable = enabled && row.Item != null;
        UpdateScrollButtons();
    }

    internal void RefreshVisible()
    {
        // Re-entrant calls, for instance from the changed callback or a scroll event raised while
        // binding, are dropped, and nothing runs once the viewport has been destroyed.
        if (refreshing || !viewport) return;
        // During a layout or graphics rebuild the viewport and content
        // heights may still contain the previous dialog size. Defer until
        // FlushPendingRefresh renders the final size.
        if (CanvasUpdateRegistry.IsRebuildingLayout()
            || CanvasUpdateRegistry.IsRebuildingGraphics())
        {
            refreshPending = true;
            return;
        }
        refreshPending = false;
        refreshing = true;
        try
        {
            // Before the first layout the viewport height is zero, so the panel height sizes the
            // first window. With at least 12 items, an offset of 95, rows of 30, a 200 viewport
            // and overscan 2, eleven rows are bound starting at index 1.
            VisibleRows visible = VisibleRows.Calculate(
                items.Count, T.listRowHeight, content.anchoredPosition.y,
                viewport.rect.height > 0f ? viewport.rect.height : T.panelHeight,
                T.listOverscan);
            // Pool only while the dialog grows.
            while (rows.Count < visible.Count) rows.Add(CreateRow());
            for (int slot = 0; slot < rows.Count; slot++)
            {
                Row row = rows[slot];
                bool used = slot < visible.Count;
                if (!used)
                {
                    if (row.Button.gameObject.activeSelf)
                        row.Button.gameObject.SetActive(false);
                    continue;
                }
                // Slot n always shows item First + n, so rows are rebound in order as the window
                // moves.
                int index = visible.First + slot;
                // A row can be reused for a new item while it is still the
                // selected object; release that old selection.
                if (row.Button.Index != index
                    && EventSystem.current
                    && EventSystem.current.currentSelectedGameObject
                        == row.Button.gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                row.Button.Index = index;
                RectTransform rect = (RectTransform)row.Button.transform;
                // Rows sit at their absolute index inside the content, not inside the viewport, so
                // moving the content alone keeps them aligned until the next rebind.
                Vector2 position = new Vector2(0f, -index * T.listRowHeight);
                if (rect.anchoredPosition != position)
                    rect.anchoredPosition = position;
                CatalogItem item = items[index];
                // ItemId is set on every bind so the double-click check compares the item the row
                // currently shows.
                row.Button.ItemId = item.Id;
                // Label, icon and tooltip are rebuilt only when the row receives a different
                // CatalogItem instance.
                if (!ReferenceEquals(row.Item, item))
                {
                    row.Item = item;
                    row.Label.text = item.Name;
                    row.Icon.sprite = item.Icon;
                    // Hides the icon object when the item has no sprite.
                    row.Icon.gameObject.SetActive(item.Icon);
                    FilterTooltips.Set(row.Tooltip, item.Name);
                }
                // Selection and interactability are applied on every pass because they can change
                // while the bound item stays the same.
                row.Selection.enabled = item.Id == selectedId;
                row.Button.interactable = interactable;
                if (!row.Button.gameObject.activeSelf)
                    row.Button.gameObject.SetActive(true);
            }
            UpdateScrollButtons();
            // The owner is notified after every completed refresh, including ones caused by plain
            // scrolling.
            changed();
        }
        finally
        {
            // Cleared in finally so an exception while binding does not block every later refresh.
            refreshing = false;
        }
    }

    /// <summary>Renders the final visible window once layouts have settled.</summary>
    internal void FlushPendingRefresh()
    {
        // Carries out a refresh that RefreshVisible deferred during a canvas rebuild, and does
        // nothing otherwise.
        if (refreshPending) RefreshVisible();
    }

    /// <summary>
    /// direction is a signed number of rows: arrow clicks pass one, and hold repeats pass the count
    /// of steps that have come due.
    /// </summary>
    private void StepScroll(int direction)
    {
        if (!interactable) return;
        // With 50 rows of 30 in a 200 viewport the maximum is 1300, so an offset of 40 stepped
        // down by one row becomes 70, and no step goes past 1300.
        float position = ScrollPosition.Step(items.Count, T.listRowHeight,
            viewport.rect.height, content.anchoredPosition.y, direction);
        content.anchoredPosition = new Vector2(0f, position);
        RefreshVisible();
    }

    private void UpdateScrollButtons()
    {
        // Same maximum offset as ScrollPosition.Step, used to disable the down arrow at the
        // bottom.
        float maximum = Mathf.Max(0f,
            items.Count * T.listRowHeight - viewport.rect.height);
        float scrollable = ((RectTransform)scrollbar.transform).rect.height;
        float natural = Mathf.Clamp01(viewport.rect.height
            / Mathf.Max(1f, items.Count * T.listRowHeight));
        // Keeps the handle at least as tall as the scrollbar is wide. With rows of 30, 500 items
        // in a 200 viewport give a natural size of about 0.013, but a 20 wide scrollbar on a 160
        // track raises it to 0.125.
        float usableMinimum = Mathf.Clamp01(T.scrollbarWidth
            / Mathf.Max(T.scrollbarWidth, scrollable));
        scrollbar.size = Mathf.Max(natural, usableMinimum);
        // Up is available whenever the list is scrolled down at all, and down until the maximum
        // offset is reached.
        scrollUp.interactable = interactable
            && content.anchoredPosition.y > 0f;
        scrollDown.interactable = interactable
            && content.anchoredPosition.y < maximum;
        // The scrollbar is disabled when every row fits in the viewport.
        scrollbar.interactable = interactable && maximum > 0f;
    }

    private Row CreateRow()
    {
        // New rows start inactive; RefreshVisible positions, binds and activates them.
        RectTransform rect = PickerControls.Node("ItemRow", content);
        rect.gameObject.SetActive(false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 1f);
        // Each row is one gap shorter than the row pitch, leaving a visible space between rows.
        rect.sizeDelta = new Vector2(0f, T.listRowHeight - T.listRowGap);
        Image background = ui.Background(rect.gameObject, null);
        PickerRowButton button = rect.gameObject.AddComponent<PickerRowButton>();
        button.Owner = this;
        button.Index = -1;
        button.targetGraphic = background;
        button.colors = ui.ListColors();
        // The listener reads button.Index at click time, so it follows whatever item the recycled
        // row currently shows.
        button.onClick.AddListener(() => ClickIndex(button.Index));
        Outline selectionOutline = rect.gameObject.AddComponent<Outline>();
        selectionOutline.effectColor = ui.FontSource.color;
        selectionOutline.effectDistance = Vector2.one * T.selectionOutline;
        selectionOutline.useGraphicAlpha = false;
        // Stays off until SetSelection or RefreshVisible finds that this row shows the selected
        // item.
        selectionOutline.enabled = false;
        RectTransform iconRect = PickerControls.Node("Icon", rect);
        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
        iconRect.pivot = new Vector2(0f, 0.5f);
        iconRect.anchoredPosition = new Vector2(T.listRowPadding, 0f);
        iconRect.sizeDelta = Vector2.one * T.listIconSize;
        Image icon = iconRect.gameObject.AddComponent<Image>();
        icon.preserveAspect = true;
        // The icon catches no raycasts, so clicks on it reach the row button.
        icon.raycastTarget = false;
        TMP_Text label = ui.ItemText(rect, "Name", "");
        label.richText = true;
        RectTransform labelRect = (RectTransform)label.transform;
        PickerControls.Stretch(labelRect, 0f);
        // The text starts after the left padding, the icon and a second padding, and stops one
        // padding short of the right edge.
        labelRect.offsetMin = new Vector2(
            T.listRowPadding * 2f + T.listIconSize, 0f);
        labelRect.offsetMax = new Vector2(-T.listRowPadding, 0f);
        return new Row {
            Button = button,
            Icon = icon,
            Label = label,
            Selection = selectionOutline,
            Tooltip = ui.Tooltip(rect.gameObject, "")
        };
    }

    /// <summary>
    /// A single click only selects; activation on double click goes through PickerRowButton.
    /// </summary>
    private void ClickIndex(int index)
    {
        if (!interactable || index < 0 || index >= items.Count) return;
        SelectIndex(index);
    }

    /// <summary>
    /// Does nothing for an id that is already selected, so the selected callback fires only on real
    /// changes, and the extra call from OnSelect after Move selects a row is harmless.
    /// </summary>
    internal void SelectIndex(int index)
    {
        if (!interactable || index < 0 || index >= items.Count) return;
        string id = items[index].Id;
        if (selectedId == id) return;
        SetSelection(id);
        selected(id);
    }

    /// <summary>
    /// Selects the row first, so the owner sees the selection before the activation; without an
    /// activated callback nothing happens at all.
    /// </summary>
    internal void ActivateIndex(int index)
    {
        if (!interactable || index < 0 || index >= items.Count
            || activated == null) return;
        SelectIndex(index);
        activated(items[index].Id);
    }

    /// <summary>Moves the keyboard selection, scrolling it into view.</summary>
    internal void Move(int current, int delta)
    {
        if (!interactable || items.Count == 0) return;
        // The target index is clamped to the list, so moving past either end stays on the first or
        // last row.
        int index = Math.Min(items.Count - 1, Math.Max(0, current + delta));
        float top = index * T.listRowHeight;
        float y = content.anchoredPosition.y;
        // Scrolls only as far as needed: a row above the view is aligned to the top, and a row
        // below it to the bottom. With rows of 30, a 200 viewport and offset 0, moving to index 7
        // (top 210) sets the offset to 40.
        if (top < y)
            content.anchoredPosition = new Vector2(0f, top);
        else if (top + T.listRowHeight > y + viewport.rect.height)
            content.anchoredPosition = new Vector2(0f,
                top + T.listRowHeight - viewport.rect.height);
        // Rebinding first ensures a pooled row carries the target index before keyboard focus is
        // moved onto it.
        RefreshVisible();
        SelectIndex(index);
        foreach (Row row in rows)
            if (row.Button.Index == index && row.Button.gameObject.activeInHierarchy)
            {
                row.Button.Select();
                break;
            }
    }

    /// <summary>
    /// Prefers the active row showing the selected item, falls back to the first active
    /// interactable row, and returns null when no row qualifies.
    /// </summary>
    internal Selectable FocusTarget
    {
        get
        {
            foreach (Row row in rows)
                if (selectedId != null
                    && row.Button.gameObject.activeInHierarchy
                    && row.Button.IsInteractable()
                    && row.Item?.Id == selectedId)
                    return row.Button;
            foreach (Row row in rows)
                if (row.Button.gameObject.activeInHierarchy
                    && row.Button.IsInteractable()) return row.Button;
            return null;
        }
    }

    /// <summary>
    /// Left and right from each currently pooled row lead to target; up and down are not linked
    /// here because PickerRowButton.OnMove handles them.
    /// </summary>
    internal void ConnectHorizontal(Selectable target)
    {
        foreach (Row row in rows)
        {
            Navigation n = row.Button.navigation;
            n.mode = Navigation.Mode.Explicit;
            n.selectOnLeft = n.selectOnRight = target;
            row.Button.navigation = n;
        }
    }

    private sealed class Row
    {
        internal PickerRowButton Button;
        internal Image Icon;
        internal TMP_Text Label;
        internal Outline Selection;
        internal UITooltip Tooltip;
        /// <summary>
        /// The CatalogItem this row last rendered, which lets RefreshVisible skip rebuilding text
        /// and icon for the same instance.
        /// </summary>
        internal CatalogItem Item;
    }

    /// <summary>
    /// Read on each use, so sizes follow whatever theme is current at the time of the call.
    /// </summary>
    private UiTheme T => UiTheme.Current;
    private void ScrollUp() => StepScroll(-1);
    private void ScrollDown() => StepScroll(1);
}

/// <summary>Directional keyboard navigation for pooled list rows.</summary>
internal sealed class PickerRowButton : Button
{
    /// <summary>
    /// Set by CreateRow; RefreshVisible rewrites Index and ItemId whenever the row is rebound.
    /// </summary>
    internal PickerListView Owner;
    internal int Index;
    internal string ItemId;
    private readonly RowClickSequence clicks = new RowClickSequence();
    public override void OnPointerClick(PointerEventData data)
    {
        // Registered before base.OnPointerClick, whose onClick selects the row, so a double click
        // on the same item first selects it and then activates it.
        bool activate = clicks.Register(ItemId, data.clickCount,
            data.button == PointerEventData.InputButton.Left,
            IsActive() && IsInteractable());
        base.OnPointerClick(data);
        if (activate) Owner?.ActivateIndex(Index);
    }

    /// <summary>
    /// Drops any half-finished double click when the row is hidden or recycled.
    /// </summary>
    protected override void OnDisable()
    {
        clicks.Reset();
        base.OnDisable();
    }

    public override void OnMove(AxisEventData data)
    {
        // Up and down go to the view so it can scroll and reveal rows that are not bound yet; the
        // event is used so Unity's own navigation does not move focus as well.
        if (data.moveDir == MoveDirection.Up || data.moveDir == MoveDirection.Down)
        {
            Owner?.Move(Index, data.moveDir == MoveDirection.Up ? -1 : 1);
            data.Use();
        }
        else
        {
            base.OnMove(data);
        }
    }

    /// <summary>
    /// Focusing a row, by pointer or by navigation, also selects its item.
    /// </summary>
    public override void OnSelect(BaseEventData data)
    {
        base.OnSelect(data);
        Owner?.SelectIndex(Index);
    }
}

/// <summary>Rebuilds only the visible window after its real viewport size changes.</summary>
internal sealed class PickerViewportWatcher : MonoBehaviour
{
    internal PickerListView Owner;

    /// <summary>
    /// Fires when the viewport's size changes; RefreshVisible defers itself if this happens during
    /// a layout rebuild.
    /// </summary>
    private void OnRectTransformDimensionsChange() => Owner?.RefreshVisible();

    private void OnEnable() => Owner?.RefreshVisible();
}
