/*
 * Checks keyboard navigation and the virtualized item list in the filter dialog. This covers Tab
 * cycling, rewired arrow navigation, moving the selection into view, a fixed pool of row objects
 * reused while scrolling, and scroll arrows that repeat when held. ListRuleTests then pin down the
 * pure helpers VisibleRows, ScrollPosition, ScrollRepeat and RowClickSequence with literal
 * numbers. This lets their edge cases be seen without running the UI.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace VanillaChestItemCategory.Tests;

public class KeyboardTests : DialogTest
{
    private static GameObject Selected => EventSystem.current.currentSelectedGameObject;
    private static Button Add => Part<Button>("ItemLists/Transfer/AddToFilter");

    /// <summary>
    /// All keys are pressed before one frame runs, so the frame sees them held together. They are
    /// released only after that frame.
    /// </summary>
    private static void Key(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.Press(key);
        Frame.Run();
        foreach (KeyCode key in keys) Input.Release(key);
    }

    [Fact]
    public void TabAndShiftTabCycleTheActiveControls()
    {
        OpenDialog();
        // From Search, Tab goes to Category_all and Shift+Tab goes back. A second Shift+Tab wraps
        // to Close, and Tab from Close wraps to Search.
        Key(KeyCode.Tab);
        Assert.True(Selected == Part<Toggle>("Categories/Category_all").gameObject);
        Key(KeyCode.LeftShift, KeyCode.Tab);
        Assert.True(Selected == Search.gameObject);
        Key(KeyCode.LeftShift, KeyCode.Tab);
        Assert.True(Selected == Part<Button>("Actions/Close").gameObject);
        Key(KeyCode.Tab);
        Assert.True(Selected == Search.gameObject);
        // Non-interactable controls are skipped, so Shift+Tab from Search lands on ClearFilter
        // once Close is disabled. Either shift key works.
        Part<Button>("Actions/Close").interactable = false;
        Key(KeyCode.RightShift, KeyCode.Tab);
        Assert.True(Selected == Part<Button>("Actions/ClearFilter").gameObject);
    }

    [Fact]
    public void NavigationIsRewiredBetweenListsArrowsSearchAndConfirm()
    {
        OpenDialog();
        PickerRowButton first = Rows("Available").First();
        // Until a row is selected, right from a row goes to Search. Selecting a row enables Add
        // and rewires the row and Add to point at each other, with Add leading right to Confirm.
        Assert.True(first.navigation.selectOnRight == Search);
        first.Select();
        Frame.Run();
        Assert.True(Add.interactable);
        Assert.True(first.navigation.selectOnRight == Add);
        Assert.True(Add.navigation.selectOnLeft == first);
        Assert.True(Add.navigation.selectOnRight == Part<Button>("Actions/Confirm"));
        EventSystem.current.Move(MoveDirection.Right);
        Assert.True(Selected == Add.gameObject);
        EventSystem.current.Move(MoveDirection.Left);
        Assert.True(Selected == first.gameObject);
        // Category toggles are also linked sideways: left from food reaches materials.
        Assert.True(Part<Toggle>("Categories/Category_food").navigation.selectOnLeft == Part<Toggle>("Categories/Category_materials"));
    }

    [Fact]
    public void UpAndDownMoveTheSelectionAndScrollItIntoView()
    {
        OpenDialog();
        Rows("Available").First().Select();
        // The list has 10 rows, so twelve Down moves from index 0 stop at the last index, 9
        // (Wood), and the extra moves do nothing.
        for (int i = 0; i < 12; i++) EventSystem.current.Move(MoveDirection.Down);
        var selected = Selected.GetComponent<PickerRowButton>();
        Assert.Equal(("Wood", 9), (selected.ItemId, selected.Index));
        RectTransform content = (RectTransform)selected.transform.parent;
        // The content scrolls just far enough to bring the last row into view: 10·rowHeight −
        // viewport height. With rows of 30 and a 200 viewport, that is 100.
        Assert.Equal(10 * UiTheme.Current.listRowHeight - ((RectTransform)content.parent).rect.height, content.anchoredPosition.y);
        Assert.True(selected.GetComponent<Outline>().enabled);
        EventSystem.current.Move(MoveDirection.Up);
        Assert.Equal("Torch", Selected.GetComponent<PickerRowButton>().ItemId);
        // Add moves the currently selected row's id (Torch) into ActiveFilters.
        Click(Add.gameObject);
        Assert.Equal(new[] { "Torch" }, Ids("ActiveFilters"));
    }
}

public class LongListTests : DialogTest
{
    private static RectTransform Content => (RectTransform)Panel.Find("ItemLists/Available/ScrollView/Viewport/Content");
    private static Button Down => Part<Button>("ItemLists/Available/ScrollView/Scrollbar/ScrollDown");
    private static Button Up => Part<Button>("ItemLists/Available/ScrollView/Scrollbar/ScrollUp");

    [Fact]
    public void OnlyTheVisibleRowsExistAndAreReusedWhileScrolling()
    {
        OpenDialog();
        float viewport = ((RectTransform)Content.parent).rect.height;
        PickerRowButton[] pooled = Content.GetComponentsInChildren<PickerRowButton>(true);
        // At scroll 0 the pool holds exactly the VisibleRows window, which is fewer objects than
        // the 10 rows.
        Assert.Equal(VisibleRows.Calculate(10, UiTheme.Current.listRowHeight, 0f, viewport, UiTheme.Current.listOverscan).Count, pooled.Length);
        Assert.True(pooled.Length < 10);
        // Scrolling to the end keeps the same row objects and reassigns their indexes to the tail.
        // A pool of 7 would then hold indexes 3 to 9.
        Content.anchoredPosition = new Vector2(0f, 10 * UiTheme.Current.listRowHeight - viewport);
        Frame.Run();
        Assert.Equal(pooled.ToHashSet(), Content.GetComponentsInChildren<PickerRowButton>(true).ToHashSet());
        Assert.Equal(Enumerable.Range(10 - pooled.Length, pooled.Length), pooled.Select(row => row.Index).OrderBy(index => index));
        Assert.Equal("Wood", pooled.Single(row => row.Index == 9).ItemId);
    }

    [Fact]
    public void ScrollArrowsStepOneRowAndDisableAtTheEnds()
    {
        OpenDialog();
        // Up starts disabled at the top. Each Down click moves by exactly one rowHeight. Ten more
        // clicks hit the end offset and disable Down, and one Up click enables it again.
        Assert.False(Up.interactable);
        Click(Down.gameObject);
        Assert.Equal(UiTheme.Current.listRowHeight, Content.anchoredPosition.y);
        Assert.True(Up.interactable);
        for (int i = 0; i < 10; i++) Click(Down.gameObject);
        Assert.False(Down.interactable);
        Assert.Equal(10 * UiTheme.Current.listRowHeight - ((RectTransform)Content.parent).rect.height, Content.anchoredPosition.y);
        Click(Up.gameObject);
        Assert.True(Down.interactable);
    }

    [Fact]
    public void HoldingAnArrowRepeatsAfterTheDelayAndTheReleaseAddsNoClick()
    {
        OpenDialog();
        // The press is built as an eligible single left click, so its release could count as a
        // click.
        var press = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, eligibleForClick = true, clickCount = 1 };
        Input.SetMouseButton(0, true);
        EventSystem.current.PointerDown(Down.gameObject, press);
        // Time is moved to two frame steps short of the hold delay, and no row is stepped by then.
        Time.unscaledTimeAsDouble += UiTheme.Current.scrollHoldDelayMs / 1000d - 2 * Time.FrameStep;
        Frame.Run();
        Assert.Equal(0f, Content.anchoredPosition.y);
        // Passing the delay and two more intervals makes three steps due, so the content jumps
        // three rows in one frame.
        Time.unscaledTimeAsDouble += (2 * UiTheme.Current.scrollHoldIntervalMs + 10) / 1000d;
        Frame.Run();
        Assert.Equal(3 * UiTheme.Current.listRowHeight, Content.anchoredPosition.y);
        // Once repeating has happened, the release does not add a click step.
        Input.SetMouseButton(0, false);
        EventSystem.current.PointerUp(Down.gameObject, press);
        Frame.Run();
        Assert.Equal(3 * UiTheme.Current.listRowHeight, Content.anchoredPosition.y);
    }
}

public class ListRuleTests
{
    [Fact]
    public void VisibleRowsCoverTheViewportPlusOverscanWithinTheList()
    {
        // Arguments are count, rowHeight, scroll, viewport and overscan. The asserted windows fit
        // this rule: take the rows the viewport touches, add overscan on each side, and slide the
        // window back inside the list. At scroll 95, rows 3–9 plus 2 on each side give First 1,
        // Count 11. At scroll 5000, 8 touched rows plus 4 give 12, ending at row 49. No rows or a
        // zero row height give an empty window, and a 3-row list is shown whole.
        Assert.Equal((0, 0), Window(VisibleRows.Calculate(0, 30f, 0f, 200f, 2)));
        Assert.Equal((0, 0), Window(VisibleRows.Calculate(5, 0f, 0f, 200f, 2)));
        Assert.Equal((0, 11), Window(VisibleRows.Calculate(50, 30f, -40f, 200f, 2)));
        Assert.Equal((1, 11), Window(VisibleRows.Calculate(50, 30f, 95f, 200f, 2)));
        Assert.Equal((38, 12), Window(VisibleRows.Calculate(50, 30f, 5000f, 200f, 2)));
        Assert.Equal((0, 4), Window(VisibleRows.Calculate(50, 30f, 15f, 90f, 0)));
        Assert.Equal((0, 5), Window(VisibleRows.Calculate(50, 30f, 0f, 0f, 2)));
        Assert.Equal((0, 3), Window(VisibleRows.Calculate(3, 30f, 60f, 200f, 2)));
    }

    private static (int, int) Window(VisibleRows rows) => (rows.First, rows.Count);

    [Fact]
    public void ScrollStepsStayBetweenTopAndEnd()
    {
        // The end offset is rows·rowHeight − viewport, here 10·30 − 100 = 200. 10 − 30 clamps to 0
        // and 190 + 30 clamps to 200. 15 + 30 stays 45, so steps are not snapped to rows. Two rows
        // fit inside the viewport, so the end is 0.
        Assert.Equal(0f, ScrollPosition.Step(10, 30f, 100f, 10f, -1));
        Assert.Equal(200f, ScrollPosition.Step(10, 30f, 100f, 190f, 1));
        Assert.Equal(45f, ScrollPosition.Step(10, 30f, 100f, 15f, 1));
        Assert.Equal(0f, ScrollPosition.Step(2, 30f, 100f, 0f, 3));
    }

    [Fact]
    public void ScrollRepeatEmitsEachDueStepOnce()
    {
        var repeat = new ScrollRepeat();
        // Advance(now, delay, interval) yields 0 before a press and before the press time. The
        // first step is due at press + delay, 1400. The next ones come every interval: 1480, 1560
        // and 1640, which is three at once. An interval of 0 or a negative delay yields nothing,
        // and Release stops stepping. A new Press clears Repeated.
        Assert.Equal(0, repeat.Advance(1000, 400, 80));
        repeat.Press(1000);
        Assert.Equal(0, repeat.Advance(900, 400, 80));
        Assert.Equal(0, repeat.Advance(1399, 400, 80));
        Assert.False(repeat.Repeated);
        Assert.Equal(1, repeat.Advance(1400, 400, 80));
        Assert.Equal(0, repeat.Advance(1479, 400, 80));
        Assert.Equal(3, repeat.Advance(1640, 400, 80));
        Assert.True(repeat.Repeated);
        Assert.Equal(0, repeat.Advance(2000, 400, 0));
        Assert.Equal(0, repeat.Advance(2000, -1, 80));
        repeat.Release();
        Assert.Equal(0, repeat.Advance(3000, 400, 80));
        repeat.Press(5000);
        Assert.False(repeat.Repeated);
    }

    [Fact]
    public void RowClickSequenceActivatesOnlyASecondClickOnTheSameId()
    {
        var clicks = new RowClickSequence();
        // Only a click count of 2 directly after a count-1 click on the same id activates.
        // Otherwise the result is false: on a third click, a different id, either boolean false,
        // or a null id.
        Assert.False(clicks.Register("Wood", 1, true, true));
        Assert.True(clicks.Register("Wood", 2, true, true));
        Assert.False(clicks.Register("Wood", 3, true, true));
        Assert.False(clicks.Register("Wood", 1, true, true));
        Assert.False(clicks.Register("Stone", 2, true, true));
        Assert.False(clicks.Register("Wood", 1, true, true));
        Assert.False(clicks.Register("Wood", 2, false, true));
        Assert.False(clicks.Register("Wood", 1, true, true));
        Assert.False(clicks.Register("Wood", 2, true, false));
        Assert.False(clicks.Register(null, 1, true, true));
    }
}
