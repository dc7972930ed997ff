/*
 * Drives a modal picker for editing a per-container item filter from the inventory screen. On each
 * call, Tick hides or tears down the UI when the inventory, the plugin setting, the container or
 * its support check rule it out. Otherwise it creates a header button from the take-all button
 * once. While the modal is open, Tick also refreshes layout, flushes list refreshes, times out a
 * pending save and handles Tab cycling. Open loads the container's filter into the shared
 * PickerModel; the lists, checkboxes and search field edit that model, and Save sends the draft.
 * While a save is pending, the controls stay disabled until OnCompleted or the timeout clears the
 * pending flag.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static VanillaChestItemCategory.PickerControls;

namespace VanillaChestItemCategory;

internal static class StorageFilterUi {
  /// <summary>
  /// Reads InventoryGui's m_currentContainer by reflection for CurrentContainer.
  /// </summary>
  private static readonly FieldInfo CurrentField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
  /// <summary>
  /// One model is reused across every open; Open reloads its draft from the container being edited.
  /// </summary>
  private static readonly PickerModel model = new PickerModel();
  /// <summary>
  /// Maps each category key to its checkbox; Build fills it with Add, so Dispose must clear it
  /// before a rebuild or the keys would collide.
  /// </summary>
  private static readonly System.Collections.Generic.Dictionary<string, Toggle> categories =
      new System.Collections.Generic.Dictionary<string, Toggle>(StringComparer.Ordinal);
  static Button trigger, template;
  static Button confirm, clear, add, remove;
  static GameObject modal;
  static RectTransform panel;
  static GridLayoutGroup categoryGrid;
  static LayoutElement titleLayout;
  static TMP_InputField search;
  static TMP_Text status, fontSource;
  static PickerControls ui;
  static PickerListView available, active;
  static Container editing, headerContainer;
  /// <summary>
  /// headerSupported caches IsSupported for headerContainer only; pending is true from a sent Save
  /// until OnCompleted, a failed send or the timeout in Tick.
  /// </summary>
  static bool headerSupported, uiInitialized, modalLayoutValid, navigationDirty, pending;
  static Vector2 lastModalSpace;
  /// <summary>
  /// Snapshot of the container taken at Open; Save refuses to send if the container's snapshot no
  /// longer matches it.
  /// </summary>
  static string baseline;
  static float requestedAt;
  static System.Collections.Generic.List<CatalogItem> catalog;
  static UiTheme T => UiTheme.Current;

  internal static bool IsOpen => modal && modal.activeSelf;
  internal static Container CurrentContainer =>
      InventoryGui.instance ? (Container)CurrentField.GetValue(InventoryGui.instance) : null;

  internal static void Tick() {
    InventoryGui gui = InventoryGui.instance;
    if (!gui || !gui.m_container) {
      // The inventory GUI or its container is gone, so built objects are destroyed, but only if
      // they were ever built.
      if (uiInitialized) Dispose();
      return;
    }
    Container container = CurrentContainer;
    if (!Plugin.Enabled.Value || !InventoryGui.IsVisible() || !container) {
      Hide();
      // Forgetting the header container makes the support check run again when a container next
      // shows.
      headerContainer = null;
      return;
    }
    if (headerContainer != container) {
      headerContainer = container;
      headerSupported = StorageFilterCore.IsSupported(container);
    }
    if (!headerSupported) {
      Hide();
      return;
    }
    // If the template or its font is missing, this returns before uiInitialized is set, so a later
    // Tick retries the creation.
    if (!trigger) {
      template = gui.m_takeAllButton;
      if (!template) return;
      fontSource = template.GetComponentInChildren<TMP_Text>(true);
      if (!fontSource || !fontSource.font) return;
      trigger = HeaderFilterButton.Create(gui, template, fontSource.color, Open);
      uiInitialized = true;
      // Removing before adding keeps exactly one OnCompleted subscription even after Dispose and a
      // rebuild.
      StorageFilterPersistence.Completed -= OnCompleted;
      StorageFilterPersistence.Completed += OnCompleted;
    }
    bool followName = Plugin.ShowFilterButton.Value && HeaderFilterButton.FollowName(trigger, gui.m_containerName);
    if (trigger.gameObject.activeSelf != followName)
      trigger.gameObject.SetActive(followName);
    if (!IsOpen) return;
    // The modal closes when the shown container is no longer the one being edited, or when
    // CanAccess fails with the 10f argument.
    if (editing != container || !StorageFilterPersistence.CanAccess(editing, Player.m_localPlayer, 10f)) {
      Close();
      return;
    }
    RefreshModalLayout();
    available.FlushPendingRefresh();
    active.FlushPendingRefresh();
    // The timeout uses unscaled time; for example, with requestedAt 100 and a requestTimeout of 5,
    // the request is abandoned at 105.
    if (pending && Time.unscaledTime - requestedAt >= T.requestTimeout) {
      pending = false;
      RefreshState();
      status.text = Texts.Get("failed");
    }
    if (navigationDirty) WireNavigation();
    // Tab steps through Controls() with wraparound; with 4 controls and index 3 selected, Tab
    // picks (3+1+4)%4 = 0. With nothing selected, Tab picks index 0, and Shift+Tab sets current to
    // 0 so it picks (0-1+4)%4 = 3, the last control.
    if (Input.GetKeyDown(KeyCode.Tab)) {
      Selectable[] controls = Controls();
      int current = Array.FindIndex(controls, c => EventSystem.current &&
          EventSystem.current.currentSelectedGameObject == c.gameObject);
      int direction = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1;
      if (current < 0 && direction < 0) current = 0;
      if (controls.Length != 0) controls[(current + direction + controls.Length) % controls.Length].Select();
    }
  }

  static void Hide() {
    if (trigger && trigger.gameObject.activeSelf) trigger.gameObject.SetActive(false);
    // Close also runs when editing is still set but the modal is hidden, so the edit state is
    // dropped too.
    if (IsOpen || editing) Close();
  }

  static void Open() {
    editing = CurrentContainer;
    if (!editing || !StorageFilterPersistence.CanAccess(editing, Player.m_localPlayer, 10f)) return;
    // The modal is built on first open, before the model, search field and checkboxes are touched
    // below.
    if (!modal) Build();
    model.Load(StorageFilterCore.TryGetFilter(editing, out StorageFilter current) ? (System.Collections.Generic.IReadOnlyList<string>)current.PrefabIds : Array.Empty<string>());
    baseline = StorageFilterPersistence.Snapshot(editing);
    pending = false;
    // Clears the field without firing the onValueChanged listener.
    search.SetTextWithoutNotify("");
    SyncCategories();
    catalog = ItemCatalog.Build(Player.m_localPlayer);
    modal.SetActive(true);
    // Forces a layout pass, because RefreshModalLayout skips work when the size is unchanged and
    // the layout is marked valid.
    modalLayoutValid = false;
    RefreshModalLayout();
    RefreshAvailable();
    RefreshActive();
    RefreshState();
    search.Select();
    search.ActivateInputField();
  }
  /// <summary>
  /// Builds the whole modal hierarchy once, borrowing a tooltip and a scrollbar from the existing
  /// inventory UI for PickerControls.
  /// </summary>
  static void Build() {
    InventoryGui gui = InventoryGui.instance;
    UITooltip tooltip = gui.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(t => t.m_tooltipPrefab);
    Scrollbar scrollbar = gui.GetComponentsInChildren<Scrollbar>(true).FirstOrDefault(s => s.handleRect);
    ui = new PickerControls(template, fontSource, tooltip, scrollbar);
    Canvas canvas = gui.GetComponentInParent<Canvas>();
    modal = Node("StorageFilterModal", canvas ? canvas.transform : gui.m_container.parent).gameObject;
    modal.SetActive(false);
    Stretch((RectTransform)modal.transform);
    // A clear full-screen Image is a raycast target by default, so pointer events outside the
    // panel land on the modal.
    modal.AddComponent<Image>().color = Color.clear;
    panel = Node("StorageFilterPanel", modal.transform);
    panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
    panel.sizeDelta = new Vector2(T.panelWidth, T.panelHeight);
    Image inventoryBackground = gui.m_container.Find("Bkg")?.GetComponent<Image>();
    ui.Background(panel.gameObject, inventoryBackground);
    VerticalLayoutGroup layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
    layout.padding = new RectOffset((int)T.padding, (int)T.padding, (int)T.padding, (int)T.padding);
    layout.spacing = T.gap;
    layout.childControlHeight = layout.childControlWidth = true;
    layout.childForceExpandWidth = true;
    layout.childForceExpandHeight = false;
    titleLayout = ui.Text(panel, "Title", Texts.Get("title"), T.titleSize, T.controlHeight + T.gap).GetComponent<LayoutElement>();
    BuildSearch();
    RectTransform categorySection = Node("Categories", panel);
    categoryGrid = categorySection.gameObject.AddComponent<GridLayoutGroup>();
    categoryGrid.spacing = Vector2.one * T.gap;
    categoryGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
    Size(categorySection.gameObject, T.controlHeight * 2f + T.gap);
    foreach (string key in PickerModel.CategoryKeys) {
      string captured = key;
      categories.Add(key, ui.Checkbox(categorySection, key, value => CategoryChanged(captured, value)));
    }
    RectTransform lists = Node("ItemLists", panel);
    LayoutElement listLayout = Size(lists.gameObject, T.listRowHeight * 3f + T.listHeaderHeight + T.gap);
    listLayout.flexibleHeight = 1f;
    HorizontalLayoutGroup listGroup = lists.gameObject.AddComponent<HorizontalLayoutGroup>();
    listGroup.spacing = T.gap;
    listGroup.childControlHeight = listGroup.childControlWidth = true;
    listGroup.childForceExpandWidth = false;
    listGroup.childForceExpandHeight = true;
    // The first callback only selects an available item; the last one selects it and adds it to
    // the draft at once.
    available = new PickerListView(ui, lists, "Available", "", Texts.Get("empty"),
        id => { model.SelectLeft(id); RefreshState(); }, MarkNavigation,
        id => { model.SelectLeft(id); AddSelected(); });
    RectTransform transfer = Node("Transfer", lists);
    LayoutElement transferLayout = Size(transfer.gameObject, 0f, T.transferButtonSize);
    transferLayout.flexibleWidth = 0f;
    VerticalLayoutGroup transferGroup = transfer.gameObject.AddComponent<VerticalLayoutGroup>();
    transferGroup.spacing = T.gap;
    // Top padding equal to a list header plus a gap lines the arrow buttons up with the list rows.
    transferGroup.padding.top = (int)(T.listHeaderHeight + T.gap);
    transferGroup.childAlignment = TextAnchor.UpperCenter;
    transferGroup.childControlHeight = transferGroup.childControlWidth = true;
    transferGroup.childForceExpandHeight = transferGroup.childForceExpandWidth = false;
    add = ui.Arrow(transfer, "AddToFilter", PickerGlyphKind.Right, Texts.Get("add"), AddSelected);
    remove = ui.Arrow(transfer, "RemoveFromFilter", PickerGlyphKind.Left, Texts.Get("remove"), RemoveSelected);
    active = new PickerListView(ui, lists, "ActiveFilters", "", Texts.Get("emptyfilter"), id => {
      model.SelectRight(id);
      RefreshState(); }, MarkNavigation);
    status = ui.Text(panel, "Status", "", T.bodySize, T.controlHeight);
    RectTransform actions = Node("Actions", panel);
    Size(actions.gameObject, T.controlHeight);
    HorizontalLayoutGroup group = actions.gameObject.AddComponent<HorizontalLayoutGroup>();
    group.spacing = T.gap;
    group.childControlHeight = group.childControlWidth = true;
    group.childForceExpandWidth = true;
    group.childForceExpandHeight = false;
    // Confirm sends the draft; ClearFilter sends an empty list through the same Save path.
    confirm = ui.Button(actions, "Confirm", Texts.Get("confirm"), () => Save(false));
    clear = ui.Button(actions, "ClearFilter", Texts.Get("clear"), () => Save(true));
    ui.Button(actions, "Close", Texts.Get("close"), Close);
  }
  static void BuildSearch() {
    RectTransform field = Node("Search", panel);
    Size(field.gameObject, T.controlHeight);
    ui.Background(field.gameObject);
    search = field.gameObject.AddComponent<TMP_InputField>();
    RectTransform viewport = Node("Text Area", field);
    Stretch(viewport, T.gap);
    viewport.gameObject.AddComponent<RectMask2D>();
    TMP_Text text = ui.Text(viewport, "Text", "", T.bodySize);
    Stretch((RectTransform)text.transform);
    TMP_Text placeholder = ui.Text(viewport, "Placeholder", Texts.Get("search"), T.bodySize);
    Stretch((RectTransform)placeholder.transform);
    search.textViewport = viewport;
    search.textComponent = text;
    search.placeholder = placeholder;
    search.targetGraphic = field.GetComponent<Image>();
    search.colors = template.colors;
    search.lineType = TMP_InputField.LineType.SingleLine;
    // Each edit of the search text re-filters the available list and updates the button states.
    search.onValueChanged.AddListener(value => { model.Search = value; RefreshAvailable(); RefreshState(); });
  }
  static void CategoryChanged(string key, bool enabled) {
    // Checkbox changes are ignored while a save is pending.
    if (pending) return;
    model.SetCategory(key, enabled);
    // All checkboxes are re-read from the model, since the model decides the checked state of
    // every key after a change.
    SyncCategories();
    RefreshAvailable();
    RefreshState();
  }
  static void SyncCategories() {
    foreach (string key in PickerModel.CategoryKeys)
      categories[key].SetIsOnWithoutNotify(model.CategoryChecked(key));
  }
  static void RefreshAvailable() {
    if (catalog == null || available == null) return;
    // The available list holds the catalog entries that match the search and categories;
    // KeepVisibleLeft is given only their ids.
    var matches = catalog.Where(item => model.Matches(item.Id, item.Name, item.Category)).ToList();
    model.KeepVisibleLeft(matches.Select(item => item.Id));
    available.Heading.text = string.Format(Texts.Get("available"), matches.Count);
    available.SetItems(matches, model.LeftId, true);
  }
  static void RefreshActive() {
    active.SetItems(model.Draft.Select(ItemCatalog.Resolve).ToList(), model.RightId, false);
    active.Heading.text = string.Format(Texts.Get("active"), model.Draft.Count);
  }
  static void AddSelected() {
    if (pending) return;
    // A false result from Add leaves the lists as they are and only shows the "already" hint.
    if (!model.Add()) status.text = Texts.Get("already");
    else { RefreshActive(); RefreshState(); available.FocusTarget?.Select(); }
  }
  static void RemoveSelected() {
    if (pending || !model.Remove()) return;
    // After a removal, focus goes to the active list, or to the available list when the active
    // list has no target.
    RefreshActive(); RefreshState(); (active.FocusTarget ?? available.FocusTarget)?.Select();
  }
  static void RefreshState() {
    // confirm is null until Build, so this returns before the modal exists.
    if (!confirm) return;
    add.interactable = !pending && model.CanAdd;
    remove.interactable = !pending && model.CanRemove;
    available.SetSelection(model.LeftId);
    active.SetSelection(model.RightId);
    available.SetInteractable(!pending);
    active.SetInteractable(!pending);
    foreach (string key in PickerModel.CategoryKeys) categories[key].interactable = !pending;
    confirm.interactable = clear.interactable = search.interactable = !pending;
    // The status line shows loading while pending, "already" when the selected available item is
    // in the draft, and otherwise the general hint.
    string hint = pending ? "loading" : model.LeftId != null && model.Draft.Contains(model.LeftId)
        ? "already" : "pickerhint";
    status.text = Texts.Get(hint);
    // Interactable changes alter which controls Controls() returns, so navigation is rewired on
    // the next Tick.
    MarkNavigation();
  }
  static void RefreshModalLayout() {
    RectTransform space = (RectTransform)modal.transform;
    Vector2 size = space.rect.size;
    if (modalLayoutValid && size == lastModalSpace) return;
    lastModalSpace = size;
    modalLayoutValid = true;
    // The panel shrinks to fit the modal minus padding but never below controlHeight; for example,
    // a panelWidth of 800, padding of 20 and modal width of 600 give min(800, 560) = 560.
    panel.sizeDelta = new Vector2(
        Mathf.Max(T.controlHeight, Mathf.Min(T.panelWidth, size.x - T.padding * 2f)),
        Mathf.Max(T.controlHeight, Mathf.Min(T.panelHeight, size.y - T.padding * 2f)));
    float content = panel.sizeDelta.x - T.padding * 2f;
    // Three category columns are used only when the content width holds three buttonWidth cells;
    // otherwise two are used.
    int columns = content >= T.buttonWidth * 3f ? 3 : 2;
    categoryGrid.constraintCount = columns;
    // Cells share the width after the gaps; content 560, gap 10 and 3 columns give (560 - 20) / 3
    // = 180.
    categoryGrid.cellSize = new Vector2((content - T.gap * (columns - 1)) / columns, T.controlHeight);
    // The row count is the integer quotient of the key count by columns; 6 keys in 3 columns give
    // 2 rows, which is 2 × (controlHeight + gap) - gap.
    Size(categoryGrid.gameObject, (T.controlHeight + T.gap) * (PickerModel.CategoryKeys.Length / columns) - T.gap);
    titleLayout.minHeight = titleLayout.preferredHeight =
        columns == 3 ? T.controlHeight + T.gap : T.titleSize * 2f + T.gap;
    MarkNavigation();
  }
  static void MarkNavigation() { navigationDirty = true; }
  /// <summary>
  /// GetComponentsInChildren without includeInactive skips inactive objects, and the result keeps
  /// hierarchy order, which sets the Tab and arrow-key order.
  /// </summary>
  static Selectable[] Controls() => modal.GetComponentsInChildren<Selectable>()
      .Where(control => control.IsActive() && control.IsInteractable()).ToArray();
  /// <summary>
  /// Links every active, interactable control into a ring; left and up go to the previous control,
  /// right and down to the next. The list and arrow edges are then overridden.
  /// </summary>
  static void WireNavigation() {
    navigationDirty = false;
    Selectable[] controls = Controls();
    for (int i = 0; i < controls.Length; ++i) {
      Selectable previous = controls[(i + controls.Length - 1) % controls.Length];
      Selectable next = controls[(i + 1) % controls.Length];
      controls[i].navigation = new Navigation {
          mode = Navigation.Mode.Explicit, selectOnLeft = previous, selectOnRight = next,
          selectOnUp = previous, selectOnDown = next };
    }
    // When an arrow button is disabled, the list's horizontal neighbour becomes the other list, or
    // the search field.
    available.ConnectHorizontal(add.interactable ? add : active.FocusTarget ?? search);
    active.ConnectHorizontal(remove.interactable ? remove : available.FocusTarget ?? search);
    // Navigation is a struct, so it is copied, changed and assigned back.
    Navigation addNavigation = add.navigation;
    addNavigation.selectOnLeft = available.FocusTarget ?? search;
    addNavigation.selectOnRight = active.FocusTarget ?? confirm;
    add.navigation = addNavigation;
    Navigation removeNavigation = remove.navigation;
    removeNavigation.selectOnLeft = available.FocusTarget ?? search;
    removeNavigation.selectOnRight = active.FocusTarget ?? confirm;
    remove.navigation = removeNavigation;
  }
  static void Save(bool reset) {
    if (pending) return;
    // A changed snapshot means the container's filter moved on since Open, so the draft is not
    // sent.
    if (StorageFilterPersistence.Snapshot(editing) != baseline) {
      status.text = Texts.Get("failed");
      return;
    }
    // pending and requestedAt are set before sending, so OnCompleted can match this request and
    // the Tick timeout can expire it.
    pending = true;
    requestedAt = Time.unscaledTime;
    RefreshState();
    // A false return from SetFilter is a failure to send, so the controls are unlocked at once.
    if (!StorageFilterCore.SetFilter(editing, reset ? Array.Empty<string>() : model.Draft.ToArray())) {
      pending = false;
      RefreshState();
      status.text = Texts.Get("failed");
    }
  }
  static void OnCompleted(Container container, bool accepted) {
    // Completions for other containers, or with no request outstanding, are ignored.
    if (!IsOpen || editing != container || !pending) return;
    pending = false;
    if (accepted) {
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Texts.Get("saved"));
      Close();
    } else {
      RefreshState();
      status.text = Texts.Get("failed");
    }
  }
  internal static void Close() {
    // Captured before deactivating, because IsOpen reads the modal's active state.
    bool wasOpen = IsOpen;
    if (modal && modal.activeSelf) modal.SetActive(false);
    editing = null;
    pending = false;
    if (search && search.isFocused) search.DeactivateInputField(false);
    // Focus returns to the header button only if the modal was actually open and the button can
    // take it.
    if (wasOpen && trigger && trigger.gameObject.activeInHierarchy && trigger.IsInteractable()) trigger.Select();
  }
  internal static void RejectedMessage() =>
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Texts.Get("rejected"));
  /// <summary>
  /// Closes, destroys the built objects and resets every flag, so the next Tick builds the button
  /// again from scratch.
  /// </summary>
  internal static void Dispose() {
    Close();
    if (modal) UnityEngine.Object.Destroy(modal);
    if (trigger) UnityEngine.Object.Destroy(trigger.gameObject);
    modal = null;
    trigger = null;
    active = available = null;
    catalog = null;
    ui = null;
    // Cleared so Build can Add the same keys again.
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
