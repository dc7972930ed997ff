/*
 * Adds a per-container item-filter picker to the inventory screen. Tick builds a header button
 * from the take-all button, shows or hides it for supported containers and, while the modal is
 * open, keeps contents, layout, save timeout and keyboard navigation current. Open loads the
 * container's stored filter into the shared PickerModel, takes a persisted snapshot as a baseline
 * and builds the modal on first use. The checkboxes, search field and both list views all write
 * through the model and then call RefreshState, which locks every editing control while a save is
 * pending. Save submits the draft and waits for the persistence Completed event or the timeout;
 * Close and Dispose reset the static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VanillaChestItemCategory;

internal static class StorageFilterUi
{
    /// <summary>
    /// Reflection handle on InventoryGui's private m_currentContainer field; CurrentContainer reads
    /// it.
    /// </summary>
    private static readonly FieldInfo CurrentField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly PickerModel model = new();
    /// <summary>
    /// One checkbox per category key, filled by Build and cleared by Dispose, so the keys must be
    /// unique or Add throws.
    /// </summary>
    private static readonly Dictionary<string, Toggle> categories = new(StringComparer.Ordinal);
    private static Button trigger;
    private static Button template;
    private static Button confirm;
    private static Button clear;
    private static Button add;
    private static Button remove;
    private static GameObject modal;
    private static RectTransform panel;
    private static GridLayoutGroup categoryGrid;
    private static LayoutElement titleLayout;
    private static TMP_InputField search;
    private static TMP_Text status;
    private static TMP_Text fontSource;
    private static PickerControls ui;
    private static PickerListView available;
    private static PickerListView active;
    private static Container editing;
    private static Container headerContainer;
    private static bool headerSupported;
    private static bool uiInitialized;
    private static bool modalLayoutValid;
    private static bool navigationDirty;
    /// <summary>
    /// True from a submitted Save until its Completed callback or the timeout; while set, edit
    /// handlers return early and RefreshState disables the controls.
    /// </summary>
    private static bool pending;
    private static Vector2 lastModalSpace;
    /// <summary>
    /// Persisted snapshot taken at Open; Save refuses to submit if the current snapshot differs, so
    /// a change made elsewhere meanwhile is not overwritten.
    /// </summary>
    private static string baseline;
    private static float requestedAt;
    private static List<CatalogItem> catalog;
    private static List<CatalogItem> contents;
    private static Inventory observedInventory;
    /// <summary>
    /// Set by the inventory change event and consumed in Tick, so several changes within one frame
    /// cause a single refresh.
    /// </summary>
    private static bool contentsDirty;
    private static UiTheme T => UiTheme.Current;

    internal static bool IsOpen => modal && modal.activeSelf;
    internal static Container CurrentContainer => InventoryGui.instance ? (Container)CurrentField.GetValue(InventoryGui.instance) : null;

    internal static void Tick()
    {
        InventoryGui gui = InventoryGui.instance;
        // With no GUI or container panel, everything that was built is torn down instead of just
        // hidden.
        if (!gui || !gui.m_container)
        {
            if (uiInitialized) Dispose();
            return;
        }
        Container container = CurrentContainer;
        // Hide also closes the modal; clearing headerContainer forces support to be checked again
        // when a container next shows.
        if (!Plugin.Enabled.Value || !InventoryGui.IsVisible() || !container)
        {
            Hide();
            headerContainer = null;
            return;
        }
        // IsSupported is evaluated only when the container changes, and its result is cached in
        // headerSupported.
        if (headerContainer != container)
        {
            headerContainer = container;
            headerSupported = StorageFilterCore.IsSupported(container);
        }
        if (!headerSupported)
        {
            Hide();
            return;
        }
        // The button is built lazily and retried on later ticks while the take-all template or its
        // font is not ready. Unsubscribing before subscribing keeps OnCompleted attached at most
        // once.
        if (!trigger)
        {
            template = gui.m_takeAllButton;
            if (!template) return;
            fontSource = template.GetComponentInChildren<TMP_Text>(true);
            if (!fontSource || !fontSource.font) return;
            trigger = HeaderFilterButton.Create(gui, template, fontSource.color, Open);
            uiInitialized = true;
            StorageFilterPersistence.Completed -= OnCompleted;
            StorageFilterPersistence.Completed += OnCompleted;
        }
        // The button shows only when the config allows it and FollowName returns true.
        bool triggerVisible = Plugin.ShowFilterButton.Value && HeaderFilterButton.FollowName(trigger, gui.m_containerName);
        if (trigger.gameObject.activeSelf != triggerVisible) trigger.gameObject.SetActive(triggerVisible);
        if (!IsOpen) return;
        // Closes if the GUI switched to another container or the local player lost access to the
        // one being edited.
        if (editing != container || !StorageFilterPersistence.CanAccess(editing, Player.m_localPlayer))
        {
            Close();
            return;
        }
        // Contents are rebuilt first because the available rows are computed from them.
        if (contentsDirty) { RefreshContents(); RefreshAvailable(); RefreshState(); }
        RefreshModalLayout();
        available.FlushPendingRefresh();
        active.FlushPendingRefresh();
        // Unscaled time keeps the timeout independent of the time scale; when it expires, the
        // controls unlock and the status reports failure.
        if (pending && Time.unscaledTime - requestedAt >= T.requestTimeout)
        {
            pending = false;
            RefreshState();
            status.text = Texts.Get("failed");
        }
        if (navigationDirty) WireNavigation();
        // Tab moves through Controls() and wraps; Shift reverses. With 5 controls and nothing
        // selected, index -1 gives (-1+1+5)%5 = 0; with Shift, index becomes 0 and (0-1+5)%5 = 4
        // selects the last control.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            Selectable[] controls = Controls();
            int index = Array.FindIndex(controls, control => EventSystem.current && EventSystem.current.currentSelectedGameObject == control.gameObject);
            int step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1;
            if (index < 0 && step < 0) index = 0;
            if (controls.Length > 0) controls[(index + step + controls.Length) % controls.Length].Select();
        }
    }

    private static void Hide()
    {
        if (trigger && trigger.gameObject.activeSelf) trigger.gameObject.SetActive(false);
        // Also closes when editing is still set while the modal is hidden, so the inventory
        // subscription and pending state are dropped.
        if (IsOpen || editing) Close();
    }

    private static void Open()
    {
        editing = CurrentContainer;
        if (!editing || !StorageFilterPersistence.CanAccess(editing, Player.m_localPlayer)) return;
        if (!modal) Build();
        // Seeds the draft from the stored filter, or with an empty list when the container has
        // none.
        model.Load(StorageFilterCore.TryGetFilter(editing, out StorageFilter filter) ? filter.PrefabIds : Array.Empty<string>());
        baseline = StorageFilterPersistence.Snapshot(editing);
        pending = false;
        search.SetTextWithoutNotify("");
        SyncCategories();
        catalog = ItemCatalog.Build(Player.m_localPlayer);
        // Subscribes to this container's inventory so later item changes mark the contents dirty.
        ObserveInventory(editing.GetInventory());
        RefreshContents();
        modal.SetActive(true);
        // The modal is active before the layout pass, and invalidating the cache forces a
        // recompute even if the rect size is unchanged.
        modalLayoutValid = false;
        RefreshModalLayout();
        RefreshAvailable();
        RefreshActive();
        RefreshState();
        // Focuses the search field so typing filters immediately.
        search.Select();
        search.ActivateInputField();
    }

    private static void Build()
    {
        InventoryGui gui = InventoryGui.instance;
        // Borrows the first tooltip that has a prefab and the first scrollbar that has a handle
        // from the game GUI for styling; either may be null.
        var tooltipHost = gui.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(t => t.m_tooltipPrefab);
        var scrollbar = gui.GetComponentsInChildren<Scrollbar>(true).FirstOrDefault(s => s.handleRect);
        ui = new PickerControls(template, fontSource, tooltipHost, scrollbar);
        Canvas canvas = gui.GetComponentInParent<Canvas>();

        // Parented to the canvas when one is found, otherwise to the container panel's parent. The
        // clear Image stretched over it lets the whole modal area receive pointer raycasts.
        modal = PickerControls.Node("StorageFilterModal", canvas ? canvas.transform : gui.m_container.parent).gameObject;
        modal.SetActive(false);
        PickerControls.Stretch((RectTransform)modal.transform);
        modal.AddComponent<Image>().color = Color.clear;

        panel = PickerControls.Node("StorageFilterPanel", modal.transform);
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
        panel.sizeDelta = new Vector2(T.panelWidth, T.panelHeight);
        ui.Background(panel.gameObject, gui.m_container.Find("Bkg")?.GetComponent<Image>());
        var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset((int)T.padding, (int)T.padding, (int)T.padding, (int)T.padding);
        layout.spacing = T.gap;
        layout.childControlHeight = layout.childControlWidth = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // Title height here suits the three-column layout; RefreshModalLayout overrides it for two
        // columns.
        var title = ui.Text(panel, "Title", Texts.Get("title"), T.titleSize, T.controlHeight + T.gap);
        InventoryTitleStyle.Apply(title, gui);
        title.alignment = TextAlignmentOptions.Center;
        titleLayout = title.GetComponent<LayoutElement>();
        BuildSearch();
        var cats = PickerControls.Node("Categories", panel);
        categoryGrid = cats.gameObject.AddComponent<GridLayoutGroup>();
        categoryGrid.spacing = Vector2.one * T.gap;
        categoryGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        PickerControls.Size(cats.gameObject, T.controlHeight * 2f + T.gap);
        foreach (string key in PickerModel.CategoryKeys)
        {
            string captured = key;
            categories.Add(key, ui.Checkbox(cats, key, value => CategoryChanged(captured, value)));
        }
        var lists = PickerControls.Node("ItemLists", panel);
        // Minimum height fits a header plus three rows, and flexibleHeight lets the lists absorb
        // the panel's remaining height.
        var listLayout = PickerControls.Size(lists.gameObject, T.listRowHeight * 3f + T.listHeaderHeight + T.gap);
        listLayout.flexibleHeight = 1;
        var listsLayout = lists.gameObject.AddComponent<HorizontalLayoutGroup>();
        listsLayout.spacing = T.gap;
        listsLayout.childControlHeight = listsLayout.childControlWidth = true;
        listsLayout.childForceExpandWidth = false;
        listsLayout.childForceExpandHeight = true;
        // The first callback only moves the left selection; the third selects and adds in one
        // step.
        available = new PickerListView(ui, lists, "Available", "", Texts.Get("empty"),
            id => { model.SelectLeft(id); RefreshState(); }, MarkNavigation, id => { model.SelectLeft(id); AddSelected(); });
        var transfer = PickerControls.Node("Transfer", lists);
        var transferLayout = PickerControls.Size(transfer.gameObject, 0f, T.transferButtonSize);
        transferLayout.flexibleWidth = 0;
        var transferButtons = transfer.gameObject.AddComponent<VerticalLayoutGroup>();
        transferButtons.spacing = T.gap;
        // Top padding pushes the arrows below the list headings so they line up with the rows.
        transferButtons.padding.top = (int)(T.listHeaderHeight + T.gap);
        transferButtons.childAlignment = TextAnchor.UpperCenter;
        transferButtons.childControlHeight = transferButtons.childControlWidth = true;
        transferButtons.childForceExpandHeight = transferButtons.childForceExpandWidth = false;
        add = ui.Arrow(transfer, "AddToFilter", PickerGlyphKind.Right, Texts.Get("add"), AddSelected);
        remove = ui.Arrow(transfer, "RemoveFromFilter", PickerGlyphKind.Left, Texts.Get("remove"), RemoveSelected);
        active = new PickerListView(ui, lists, "ActiveFilters", "", Texts.Get("emptyfilter"),
            id => { model.SelectRight(id); RefreshState(); }, MarkNavigation, id => { model.SelectRight(id); RemoveSelected(); });
        status = ui.Text(panel, "Status", "", T.listCaptionSize, T.controlHeight);
        var actions = PickerControls.Node("Actions", panel);
        PickerControls.Size(actions.gameObject, T.controlHeight);
        var actionsLayout = actions.gameObject.AddComponent<HorizontalLayoutGroup>();
        actionsLayout.spacing = T.gap;
        actionsLayout.childControlHeight = actionsLayout.childControlWidth = true;
        actionsLayout.childForceExpandWidth = true;
        actionsLayout.childForceExpandHeight = false;
        // Confirm stores the draft, while Clear stores an empty list and so removes the filter.
        confirm = ui.Button(actions, "Confirm", Texts.Get("confirm"), () => Save(false));
        clear = ui.Button(actions, "ClearFilter", Texts.Get("clear"), () => Save(true));
        ui.Button(actions, "Close", Texts.Get("close"), Close);
    }

    private static void BuildSearch()
    {
        var field = PickerControls.Node("Search", panel);
        PickerControls.Size(field.gameObject, T.controlHeight);
        ui.Background(field.gameObject);
        search = field.gameObject.AddComponent<TMP_InputField>();
        var area = PickerControls.Node("Text Area", field);
        PickerControls.Stretch(area, T.gap);
        area.gameObject.AddComponent<RectMask2D>();
        var text = ui.Text(area, "Text", "", T.bodySize);
        PickerControls.Stretch((RectTransform)text.transform);
        var placeholder = ui.Text(area, "Placeholder", Texts.Get("search"), T.bodySize);
        PickerControls.Stretch((RectTransform)placeholder.transform);
        search.textViewport = area;
        search.textComponent = text;
        search.placeholder = placeholder;
        search.targetGraphic = field.GetComponent<Image>();
        search.colors = template.colors;
        search.lineType = TMP_InputField.LineType.SingleLine;
        // Every edit of the search text updates the model and rebuilds the available list.
        search.onValueChanged.AddListener(value =>
        {
            model.Search = value;
            RefreshAvailable();
            RefreshState();
        });
        BuildSearchStyle.Apply(search);
    }

    private static void CategoryChanged(string key, bool enabled)
    {
        // Toggles are ignored while a save is pending. Afterwards every checkbox is re-read from
        // the model rather than trusting the clicked toggle.
        if (pending) return;
        model.SetCategory(key, enabled);
        SyncCategories();
        RefreshAvailable();
        RefreshState();
    }

    private static void SyncCategories()
    {
        // SetIsOnWithoutNotify keeps syncing from re-entering CategoryChanged.
        foreach (string key in PickerModel.CategoryKeys) categories[key].SetIsOnWithoutNotify(model.CategoryChecked(key));
    }

    private static void RefreshAvailable()
    {
        if (catalog == null || available == null) return;
        // Null contents are treated as an empty list. The visible ids are passed to the model so
        // it can reconcile the left selection before the list is drawn.
        var rows = model.Available(catalog, contents ?? new List<CatalogItem>());
        model.KeepVisibleLeft(rows.Select(item => item.Id));
        available.Heading.text = string.Format(Texts.Get("available"), rows.Count);
        available.SetItems(rows, model.LeftId, true);
    }

    private static void ObserveInventory(Inventory inventory)
    {
        // Detaches from the previous inventory before attaching, so at most one inventory feeds
        // OnContentsChanged; passing null only detaches.
        if (observedInventory != null) observedInventory.m_onChanged -= OnContentsChanged;
        observedInventory = inventory;
        if (observedInventory != null) observedInventory.m_onChanged += OnContentsChanged;
    }

    private static void OnContentsChanged()
    {
        contentsDirty = true;
    }

    private static void RefreshContents()
    {
        contents = ItemCatalog.Contents(observedInventory);
        contentsDirty = false;
    }

    private static void RefreshActive()
    {
        // Right-hand rows resolve each draft id in draft order.
        active.SetItems(model.Draft.Select(ItemCatalog.Resolve).ToList(), model.RightId, false);
        active.Heading.text = string.Format(Texts.Get("active"), model.Draft.Count);
    }

    private static void AddSelected()
    {
        if (pending) return;
        // When the model rejects the add, only the status message changes.
        if (!model.Add()) { status.text = Texts.Get("already"); return; }
        RefreshActive();
        RefreshState();
        // Focus returns to the left list so further items can be picked.
        available.FocusTarget?.Select();
    }

    private static void RemoveSelected()
    {
        if (pending || !model.Remove()) return;
        RefreshActive();
        RefreshState();
        (active.FocusTarget ?? available.FocusTarget)?.Select();
    }

    private static void RefreshState()
    {
        if (!confirm) return;
        add.interactable = !pending && model.CanAdd;
        remove.interactable = !pending && model.CanRemove;
        available.SetSelection(model.LeftId);
        active.SetSelection(model.RightId);
        available.SetInteractable(!pending);
        active.SetInteractable(!pending);
        foreach (string key in PickerModel.CategoryKeys) categories[key].interactable = !pending;
        confirm.interactable = clear.interactable = search.interactable = !pending;
        // Priority order: "loading" while pending, then "already" when the left selection is in
        // the draft, otherwise the hint.
        string message = pending ? "loading"
            : model.LeftId != null && model.Draft.Contains(model.LeftId) ? "already"
            : "pickerhint";
        status.text = Texts.Get(message);
        // Interactability changes alter which controls Controls() returns, so navigation is
        // rewired on the next tick.
        MarkNavigation();
    }

    private static void RefreshModalLayout()
    {
        var space = (RectTransform)modal.transform;
        Vector2 size = space.rect.size;
        // Recomputes only when the modal rect size changed or the cache was invalidated.
        if (modalLayoutValid && size == lastModalSpace) return;
        lastModalSpace = size;
        modalLayoutValid = true;
        // The panel is the theme size clamped to the modal minus padding on each side, but never
        // below controlHeight. Example: panelWidth 800, padding 20 and a modal 700 wide give
        // min(800, 660) = 660.
        panel.sizeDelta = new Vector2(
            Mathf.Max(T.controlHeight, Mathf.Min(T.panelWidth, size.x - T.padding * 2f)),
            Mathf.Max(T.controlHeight, Mathf.Min(T.panelHeight, size.y - T.padding * 2f)));
        float width = panel.sizeDelta.x - T.padding * 2f;
        // Three columns when the inner width fits three button widths, otherwise two. Example:
        // width 620 and buttonWidth 200 give 3 columns, each (620 - 2·gap)/3 wide.
        int columns = width >= T.buttonWidth * 3f ? 3 : 2;
        categoryGrid.constraintCount = columns;
        categoryGrid.cellSize = new Vector2((width - T.gap * (columns - 1)) / columns, T.controlHeight);
        // The row count uses integer division, so 6 keys in 3 columns give 2 rows and a height of
        // 2·(controlHeight+gap) - gap.
        PickerControls.Size(categoryGrid.gameObject, (T.controlHeight + T.gap) * (PickerModel.CategoryKeys.Length / columns) - T.gap);
        // In the narrower two-column layout the title gets twice the title font size in height.
        titleLayout.minHeight = titleLayout.preferredHeight = columns == 3 ? T.controlHeight + T.gap : T.titleSize * 2f + T.gap;
        MarkNavigation();
    }

    private static void MarkNavigation() => navigationDirty = true;

    /// <summary>
    /// Only active, interactable selectables are included, in hierarchy order, and this order is
    /// the Tab and navigation order.
    /// </summary>
    private static Selectable[] Controls() => modal.GetComponentsInChildren<Selectable>().Where(control => control.IsActive() && control.IsInteractable()).ToArray();

    private static void WireNavigation()
    {
        // The flag is cleared first, so a change made during wiring schedules another pass.
        navigationDirty = false;
        Selectable[] controls = Controls();
        for (int i = 0; i < controls.Length; i++)
        {
            Selectable previous = controls[(i + controls.Length - 1) % controls.Length];
            Selectable next = controls[(i + 1) % controls.Length];
            // Each control forms a ring with its neighbours: left and up go to the previous
            // control, right and down to the next, wrapping at both ends.
            controls[i].navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = previous, selectOnRight = next, selectOnUp = previous, selectOnDown = next };
        }
        // These override the ring: the lists' horizontal moves go to a usable arrow, otherwise to
        // the opposite list, or to search when that has no focus target.
        available.ConnectHorizontal(add.interactable ? add : active.FocusTarget ?? search);
        active.ConnectHorizontal(remove.interactable ? remove : available.FocusTarget ?? search);
        var addNavigation = add.navigation;
        addNavigation.selectOnLeft = available.FocusTarget ?? search;
        addNavigation.selectOnRight = active.FocusTarget ?? confirm;
        add.navigation = addNavigation;
        var removeNavigation = remove.navigation;
        removeNavigation.selectOnLeft = available.FocusTarget ?? search;
        removeNavigation.selectOnRight = active.FocusTarget ?? confirm;
        remove.navigation = removeNavigation;
    }

    private static void Save(bool reset)
    {
        if (pending) return;
        // When the persisted state changed since Open, nothing is submitted.
        if (StorageFilterPersistence.Snapshot(editing) != baseline) { status.text = Texts.Get("failed"); return; }
        // The controls are locked before SetFilter is called, and a false return unlocks them
        // again at once.
        pending = true;
        requestedAt = Time.unscaledTime;
        RefreshState();
        if (!StorageFilterCore.SetFilter(editing, reset ? Array.Empty<string>() : model.Draft.ToArray()))
        {
            pending = false;
            RefreshState();
            status.text = Texts.Get("failed");
        }
    }

    private static void OnCompleted(Container container, bool accepted)
    {
        // Ignores completions for other containers, a closed modal, or when no save is waiting.
        if (!IsOpen || editing != container || !pending) return;
        pending = false;
        if (accepted) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Texts.Get("saved")); Close(); }
        else { RefreshState(); status.text = Texts.Get("failed"); }
    }

    internal static void Close()
    {
        // Captured before hiding, so focus goes back to the trigger only if the modal was visible.
        bool wasOpen = IsOpen;
        if (modal && modal.activeSelf) modal.SetActive(false);
        editing = null;
        pending = false;
        ObserveInventory(null);
        contentsDirty = false;
        if (search && search.isFocused) search.DeactivateInputField();
        if (wasOpen && trigger && trigger.gameObject.activeInHierarchy && trigger.IsInteractable()) trigger.Select();
    }

    internal static void RejectedMessage() => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Texts.Get("rejected"));

    /// <summary>
    /// Close runs first to drop the inventory subscription. All references are then nulled so the
    /// next Tick rebuilds from scratch, and the Completed handler is removed.
    /// </summary>
    internal static void Dispose()
    {
        Close();
        if (modal) UnityEngine.Object.Destroy(modal);
        if (trigger) UnityEngine.Object.Destroy(trigger.gameObject);
        modal = null;
        trigger = null;
        active = available = null;
        catalog = null;
        ui = null;
        categories.Clear();
        headerContainer = null;
        headerSupported = false;
        uiInitialized = false;
        modalLayoutValid = false;
        HeaderFilterButton.Reset();
        FilterTooltips.Reset();
        StorageFilterPersistence.Completed -= OnCompleted;
    }
}
