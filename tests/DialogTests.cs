/*
 * Drives the chest filter dialog through the inventory window as a player would. DialogTest opens
 * a chest with every item known, then finds the button beside the chest name and the modal's parts
 * by their object paths. The test classes cover the button's placement and visibility, the
 * dialog's contents, narrowing by search and category, and building the draft with arrows and
 * double clicks. They also cover saving through the chest's owner, including its failure paths,
 * and the ways the dialog closes.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace VanillaChestItemCategory.Tests;

/// <summary>A chest open in the inventory window, and the dialog's parts by name.</summary>
public abstract class DialogTest : PluginTest
{
    protected readonly InventoryGui Gui;
    protected readonly Container Box;

    protected DialogTest()
    {
        Gui = InventoryGui.instance;
        KnowAll(Player);
        Box = Chest();
        Gui.Show(Box);
        // Two frames are needed because the button reaches its place beside the name only one
        // frame after the name's bounds change.
        Frame.Run(2);
    }

    /// <summary>
    /// The conditional access gives null until the button has been created.
    /// </summary>
    protected Button Trigger => Gui.m_container.Find("ItemFilter")?.GetComponent<Button>();
    protected static Transform Modal => StandInWorld.Canvas.transform.Find("StorageFilterModal");
    protected static Transform Panel => Modal.Find("StorageFilterPanel");
    protected static T Part<T>(string path) => Panel.Find(path).GetComponent<T>();
    protected static string Status => Part<TMP_Text>("Status").text;
    protected static TMP_InputField Search => Part<TMP_InputField>("Search");

    /// <summary>
    /// Rows are read from each list's scroll content; Ids then orders them by Index, not by child
    /// order.
    /// </summary>
    internal static PickerRowButton[] Rows(string list) =>
        Panel.Find("ItemLists/" + list + "/ScrollView/Viewport/Content").GetComponentsInChildren<PickerRowButton>();

    protected static string[] Ids(string list) => Rows(list).OrderBy(row => row.Index).Select(row => row.ItemId).ToArray();
    internal static PickerRowButton Row(string list, string id) => Rows(list).Single(row => row.ItemId == id);

    protected void OpenDialog()
    {
        Click(Trigger.gameObject);
        Frame.Run();
    }
}

public class FilterButtonTests : DialogTest
{
    /// <summary>
    /// The right end of the name's text at its vertical centre, carried into the container panel's
    /// space so it compares with the button's localPosition.
    /// </summary>
    private Vector3 NameEdge()
    {
        TMP_Text name = Gui.m_containerName;
        Vector3 edge = new Vector3(name.textBounds.max.x, name.textBounds.center.y, 0f);
        return Gui.m_container.InverseTransformPoint(name.transform.TransformPoint(edge));
    }

    [Fact]
    public void ButtonSitsRightOfTheChestNameWithTheFilterHeaderTooltip()
    {
        Assert.True(Trigger.gameObject.activeSelf);
        Vector3 edge = NameEdge();
        // The button must sit exactly headerButtonGap to the right of that edge.
        Assert.Equal(new Vector3(edge.x + UiTheme.Current.headerButtonGap, edge.y, 0f), Trigger.transform.localPosition);
        var tooltip = Trigger.GetComponent<UITooltip>();
        Assert.Equal(("Item filter", ""), (tooltip.Topic, tooltip.Text));
        Assert.True(Trigger.GetComponent<FilterTooltip>().Header);
        // The icon mesh must hold four vertices for each entry of FilterIconGraphic.Outline, while
        // the button's own label stays hidden.
        Assert.Equal(FilterIconGraphic.Outline.Length * 4, Trigger.GetComponentInChildren<FilterIconGraphic>().canvasRenderer.vertices.Count);
        Assert.False(Trigger.GetComponentInChildren<TMP_Text>(true).gameObject.activeSelf);
    }

    [Fact]
    public void ButtonFollowsTheNameOnceItsNewBoundsAreKnown()
    {
        Container other = Chest("piece_chest");
        Gui.Show(other);
        Frame.Run();
        // After one frame the button still sits at the old name's edge; after a second it matches
        // the new one to three decimals.
        Assert.NotEqual(NameEdge().x + UiTheme.Current.headerButtonGap, Trigger.transform.localPosition.x);
        Frame.Run();
        Assert.Equal(NameEdge().x + UiTheme.Current.headerButtonGap, Trigger.transform.localPosition.x, 3);
    }

    [Fact]
    public void ButtonHidesForAnUnsupportedChestTheSettingsOffOrAHiddenInventory()
    {
        // piece_chest_small is not supported, so the button hides. It returns two frames after Box
        // is shown again, and hides once more with ShowFilterButton off, the plugin disabled or
        // the inventory hidden.
        Gui.Show(Chest("piece_chest_small"));
        Frame.Run();
        Assert.False(Trigger.gameObject.activeSelf);
        Gui.Show(Box);
        Frame.Run(2);
        Assert.True(Trigger.gameObject.activeSelf);
        Plugin.ShowFilterButton.Value = false;
        Frame.Run();
        Assert.False(Trigger.gameObject.activeSelf);
        Plugin.ShowFilterButton.Value = true;
        Plugin.Enabled.Value = false;
        Frame.Run();
        Assert.False(Trigger.gameObject.activeSelf);
        Plugin.Enabled.Value = true;
        Frame.Run();
        Assert.True(Trigger.gameObject.activeSelf);
        Gui.Hide();
        Frame.Run();
        Assert.False(Trigger.gameObject.activeSelf);
    }
}

public class DialogTests : DialogTest
{
    [Fact]
    public void ClickingTheButtonOpensTheDialogWithItsParts()
    {
        Box.GetInventory().AddItem("Stone", 3);
        // A raw payload naming Wood and the unknown id Gone; Gone must still appear in the draft,
        // labelled Missing.
        Store(Box, "Wood\nGone");
        OpenDialog();
        Assert.True(StorageFilterUi.IsOpen);
        TMP_Text title = Part<TMP_Text>("Title");
        Assert.Equal(("Chest item filter", FontStyles.Bold, TextAlignmentOptions.Center), (title.text, title.fontStyle, title.alignment));
        Assert.Equal(36f, Part<LayoutElement>("Search").preferredHeight);
        Assert.Equal((18f, FontStyles.Italic, "Search items"), (((TMP_Text)Search.placeholder).fontSize, ((TMP_Text)Search.placeholder).fontStyle, ((TMP_Text)Search.placeholder).text));
        Assert.Equal(new[] { "all", "materials", "food", "equipment", "tools", "other" },
            Panel.Find("Categories").GetComponentsInChildren<Toggle>().Select(toggle => toggle.name.Substring("Category_".Length)));
        Assert.True(Part<Toggle>("Categories/Category_all").isOn);
        // All ten items are known, and Stone, which the chest holds, must lead the list.
        Assert.Equal("Available (10)", Part<TMP_Text>("ItemLists/Available/Heading").text);
        Assert.Equal("Stone", Ids("Available")[0]);
        Assert.Equal(new[] { "Stone", "TrophyBoar", "Coins" }, Ids("Available").Take(3));
        Assert.Equal("Filter (2)", Part<TMP_Text>("ItemLists/ActiveFilters/Heading").text);
        Assert.Equal(new[] { "Wood", "Gone" }, Ids("ActiveFilters"));
        Assert.Equal("Missing: Gone", Row("ActiveFilters", "Gone").GetComponentInChildren<TMP_Text>().text);
        Assert.Equal("Pick an item, then use the arrows or double-click", Status);
        Assert.Equal(new[] { "Confirm", "Clear", "Close" }, new[] { "Confirm", "ClearFilter", "Close" }.Select(name => Part<TMP_Text>("Actions/" + name + "/Text").text));
        // Keyboard focus must start on the search field.
        Assert.True(UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == Search.gameObject);
    }

    [Fact]
    public void ShowUndiscoveredItemsWidensTheAvailableList()
    {
        // With only wood known, the list shows 1; turning ShowUndiscoveredItems on brings back all
        // 10 on the next open.
        Player.m_knownMaterial.Clear();
        Player.m_knownMaterial.Add("$item_wood");
        OpenDialog();
        Assert.Equal("Available (1)", Part<TMP_Text>("ItemLists/Available/Heading").text);
        Click(Part<Button>("Actions/Close").gameObject);
        Plugin.ShowUndiscoveredItems.Value = true;
        OpenDialog();
        Assert.Equal("Available (10)", Part<TMP_Text>("ItemLists/Available/Heading").text);
    }

    [Fact]
    public void SearchAndCategoriesNarrowTheAvailableList()
    {
        OpenDialog();
        TMP_Text heading = Part<TMP_Text>("ItemLists/Available/Heading");
        // The search ignores case: stone finds both Stone and AxeStone.
        Search.text = "stone";
        Assert.Equal("Available (2)", heading.text);
        Assert.Equal(new[] { "Stone", "AxeStone" }, Ids("Available"));
        Search.text = "";
        // Picking materials turns all off, and adding tools shows the union of both. The search o
        // then narrows within that union, and picking all clears the other categories while the
        // search still leaves 7.
        Click(Part<Toggle>("Categories/Category_materials").gameObject);
        Assert.Equal("Available (3)", heading.text);
        Assert.False(Part<Toggle>("Categories/Category_all").isOn);
        Click(Part<Toggle>("Categories/Category_tools").gameObject);
        Assert.Equal(new[] { "Hammer", "Resin", "Stone", "Torch", "Wood" }, Ids("Available"));
        Search.text = "o";
        Assert.Equal(new[] { "Stone", "Torch", "Wood" }, Ids("Available"));
        Click(Part<Toggle>("Categories/Category_all").gameObject);
        Assert.False(Part<Toggle>("Categories/Category_tools").isOn);
        Assert.Equal("Available (7)", heading.text);
    }

    [Fact]
    public void ArrowsAndDoubleClicksBuildTheDraft()
    {
        OpenDialog();
        // One click selects a row and the arrow moves it. The add arrow then turns
        // non-interactable because the selected item is already in the draft.
        Click(Row("Available", "Hammer").gameObject);
        Click(Part<Button>("ItemLists/Transfer/AddToFilter").gameObject);
        Assert.Equal(new[] { "Hammer" }, Ids("ActiveFilters"));
        Assert.Equal("Already in the filter", Status);
        Assert.False(Part<Button>("ItemLists/Transfer/AddToFilter").interactable);

        PickerRowButton resin = Row("Available", "Resin");
        // The second argument is the click count, so 1 then 2 on the same row makes a double
        // click, which adds the row.
        Click(resin.gameObject, 1);
        Click(resin.gameObject, 2);
        Click(Row("Available", "Coins").gameObject, 1);
        Click(Row("Available", "Coins").gameObject, 2);
        Assert.Equal(new[] { "Hammer", "Resin", "Coins" }, Ids("ActiveFilters"));
        Assert.Equal("Filter (3)", Part<TMP_Text>("ItemLists/ActiveFilters/Heading").text);

        // Removing the selected Coins moves the selection outline to Resin, and a double click in
        // the filter list removes Hammer.
        Click(Row("ActiveFilters", "Coins").gameObject);
        Click(Part<Button>("ItemLists/Transfer/RemoveFromFilter").gameObject);
        Assert.Equal(new[] { "Hammer", "Resin" }, Ids("ActiveFilters"));
        Assert.True(Row("ActiveFilters", "Resin").GetComponent<Outline>().enabled);
        Click(Row("ActiveFilters", "Hammer").gameObject, 1);
        Click(Row("ActiveFilters", "Hammer").gameObject, 2);
        Assert.Equal(new[] { "Resin" }, Ids("ActiveFilters"));
    }

    [Fact]
    public void ASecondClickOnAnotherRowDoesNotActivate()
    {
        OpenDialog();
        Click(Row("Available", "Resin").gameObject, 1);
        // A count-2 click on a different row from the first click adds nothing.
        Click(Row("Available", "Coins").gameObject, 2);
        Assert.Empty(Ids("ActiveFilters"));
    }

    [Fact]
    public void AddingAnItemAlreadyInTheDraftShowsAlready()
    {
        // Coins is already saved before opening, so double-clicking it only reports Already.
        Filter(Box, "Coins");
        OpenDialog();
        Click(Row("Available", "Coins").gameObject, 1);
        Click(Row("Available", "Coins").gameObject, 2);
        Assert.Equal("Already in the filter", Status);
        Assert.Equal(new[] { "Coins" }, Ids("ActiveFilters"));
    }
}

public class SaveTests : DialogTest
{
    /// <summary>
    /// Each id is searched first so its row is listed, then double-clicked into the draft.
    /// </summary>
    private void Pick(params string[] ids)
    {
        OpenDialog();
        foreach (string id in ids)
        {
            Search.text = id;
            Click(Row("Available", id).gameObject, 1);
            Click(Row("Available", id).gameObject, 2);
        }
    }

    private static Button Confirm => Part<Button>("Actions/Confirm");
    private ZDO Zdo => Box.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void ConfirmWritesTheDraftShowsSavedAndCloses()
    {
        Pick("Wood", "Resin");
        Click(Confirm.gameObject);
        // The draft is stored in the chest's ZDO as ids joined by newlines, in the order they were
        // picked.
        Assert.Equal("Wood\nResin", Zdo.GetString("StorageFilter.Items"));
        Assert.Equal((MessageHud.MessageType.Center, "Filter saved"), MessageHud.instance.m_messages.Last());
        Assert.False(StorageFilterUi.IsOpen);
        // Focus must return to the header button once the dialog closes.
        Assert.True(UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == Trigger.gameObject);
    }

    [Fact]
    public void ConfirmOnANonOwnerIsAppliedByTheOwner()
    {
        // Another peer owns the chest, yet the save lands after one click, applied by that owner.
        Zdo.SetOwner(ZNet.Connect());
        Pick("Wood");
        Click(Confirm.gameObject);
        Assert.Equal("Wood", Zdo.GetString("StorageFilter.Items"));
        Assert.False(StorageFilterUi.IsOpen);
    }

    [Fact]
    public void NoAnswerWithinTheTimeoutShowsFailedAndUnlocks()
    {
        long owner = ZNet.Connect();
        Zdo.SetOwner(owner);
        Pick("Wood");
        // The owner leaves before Confirm, so no answer ever comes. The controls stay locked at
        // Saving... until unscaledTime passes requestTimeout; then the failure shows and the
        // dialog stays open.
        ZNet.Disconnect(owner);
        Click(Confirm.gameObject);
        Frame.Run();
        Assert.Equal(("Saving...", false, false), (Status, Confirm.interactable, Search.interactable));
        Time.unscaledTime += UiTheme.Current.requestTimeout;
        Frame.Run();
        Assert.Equal(("The filter could not be saved", true), (Status, Confirm.interactable));
        Assert.True(StorageFilterUi.IsOpen);
    }

    [Fact]
    public void AChestChangedSinceOpeningOrWithoutAccessShowsFailed()
    {
        Pick("Wood");
        // A filter change made after opening makes Confirm fail and keeps the newer Stone. Later,
        // making the chest private to creator 300 fails too, and the next frame closes the dialog
        // for lost access.
        Filter(Box, "Stone");
        Click(Confirm.gameObject);
        Assert.Equal("The filter could not be saved", Status);
        Assert.Equal("Stone", Zdo.GetString("StorageFilter.Items"));

        Click(Part<Button>("Actions/Close").gameObject);
        Pick("Resin");
        Box.m_privacy = Container.PrivacySetting.Private;
        Box.GetComponent<Piece>().SetCreator(300);
        Click(Confirm.gameObject);
        Assert.Equal("The filter could not be saved", Status);
        Frame.Run();
        Assert.False(StorageFilterUi.IsOpen);
    }

    [Fact]
    public void ClearSavesAnEmptyFilterAndTheChestAcceptsEverything()
    {
        Filter(Box, "Wood");
        OpenDialog();
        Click(Part<Button>("Actions/ClearFilter").gameObject);
        // Clear stores the filter as disabled instead of keeping Wood, so Stone is taken again.
        Assert.False(Zdo.GetBool("StorageFilter.Enabled"));
        Assert.False(StorageFilterUi.IsOpen);
        Assert.True(Box.GetInventory().AddItem(Item("Stone")));
    }
}

public class CloseTests : DialogTest
{
    [Fact]
    public void CloseButtonEscapeAndPadBCloseTheDialogOnly()
    {
        OpenDialog();
        Click(Part<Button>("Actions/Close").gameObject);
        Assert.False(StorageFilterUi.IsOpen);

        OpenDialog();
        Input.Press(KeyCode.Escape);
        Frame.Run();
        Assert.False(StorageFilterUi.IsOpen);
        Assert.True(InventoryGui.IsVisible());

        OpenDialog();
        ZInput.PressButton("JoyButtonB");
        Frame.Run();
        Assert.False(StorageFilterUi.IsOpen);
        Assert.True(InventoryGui.IsVisible());
        Input.Press(KeyCode.Escape);
        Frame.Run();
        Assert.False(InventoryGui.IsVisible());
    }

    [Fact]
    public void HidingTheInventorySwitchingChestOrLosingAccessCloses()
    {
        OpenDialog();
        // Hiding the window closes the dialog at once, while switching chests closes it on the
        // next frame.
        Gui.Hide();
        Assert.False(StorageFilterUi.IsOpen);

        Gui.Show(Box);
        Frame.Run();
        OpenDialog();
        Gui.Show(Chest());
        Frame.Run();
        Assert.False(StorageFilterUi.IsOpen);

        Gui.Show(Box);
        Frame.Run();
        OpenDialog();
        // A PrivateArea piece created by 300 takes away access, and the open dialog closes on the
        // next frame.
        new GameObject("guard_stone", typeof(Piece), typeof(PrivateArea)).GetComponent<Piece>().SetCreator(300);
        Frame.Run();
        Assert.False(StorageFilterUi.IsOpen);
    }
}
