/*
 * Checks three things: a filtered chest's hover text gains a localized filter line, a funnel icon
 * is placed beside that line in the HUD hover label, and the inventory tooltip shows a topic and
 * follows the cursor. Hover state is set through Player.m_hovering or pointer events, and it only
 * reaches the HUD after Frame.Run advances the loop. So every assertion on HUD or tooltip objects
 * comes after at least one frame.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace VanillaChestItemCategory.Tests;

public class HoverTextTests : PluginTest
{
    [Fact]
    public void FilteredChestHoverTextGainsTheFilterLine()
    {
        Container chest = Chest();
        // With nothing stored, the chest's own hover text is returned unchanged.
        Assert.Equal("Chest", chest.GetHoverText());
        // "Gone" is refused by SetFilter as a non-item in PersistenceTests, and here it is listed
        // after "Missing:" instead of with the known ids.
        Store(chest, "Wood\nGone");
        Assert.Equal("Chest\nFilter: Wood, Missing: Gone", chest.GetHoverText());
        // The HUD label only picks up the line once a frame runs with the chest hovered.
        Player.m_hovering = chest.gameObject;
        Frame.Run();
        Assert.Equal("Chest\nFilter: Wood, Missing: Gone", Hud.instance.m_hoverName.text);
    }

    [Fact]
    public void TheLineIsRebuiltAfterTheFilterOrLanguageChanges()
    {
        Container chest = Chest();
        Filter(chest, "Wood");
        Assert.Equal("Chest\nFilter: Wood", chest.GetHoverText());
        Filter(chest, "Resin", "Stone");
        Assert.Equal("Chest\nFilter: Resin, Stone", chest.GetHoverText());
        // Changing language rebuilds the line with the localized label while the listed ids stay
        // as stored.
        Localization.instance.SetLanguage("Portuguese_Brazilian");
        Assert.Equal("Chest\nFiltro: Resin, Stone", chest.GetHoverText());
        StorageFilterCore.ClearFilter(chest);
        Assert.Equal("Chest", chest.GetHoverText());
        Store(chest, "Wood");
        // A stored filter no longer adds the line once the plugin is disabled.
        Plugin.Enabled.Value = false;
        Assert.Equal("Chest", chest.GetHoverText());
    }
}

public class HoverIconTests : PluginTest
{
    /// <summary>
    /// The icon is looked up by child name on every access, so this yields null once the icon
    /// object is gone.
    /// </summary>
    private static Image Icon => Hud.instance.m_hoverName.transform.Find("ChestItemFilter_HoverIcon")?.GetComponent<Image>();

    private Container HoverFilteredChest()
    {
        Container chest = Chest();
        Filter(chest, "Wood");
        Player.m_hovering = chest.gameObject;
        // Two frames are run here, and the hide test also runs two after re-hovering before the
        // icon is shown again.
        Frame.Run(2);
        return chest;
    }

    [Fact]
    public void TheFunnelSitsLeftOfTheFilterLineWhileAFilteredChestIsHovered()
    {
        HoverFilteredChest();
        Assert.True(Icon.gameObject.activeSelf);
        TMP_Text label = Hud.instance.m_hoverName;
        // The first visible glyph of "Filter" supplies origin, ascender, descender and point size,
        // and the icon layout is recomputed from them to compare against the placed icon.
        TMP_CharacterInfo first = label.textInfo.characterInfo.First(c => c.index == label.text.IndexOf("Filter") && c.isVisible);
        HoverIconLayout layout = HoverIconLayout.Calculate(first.origin, first.ascender, first.descender, first.pointSize);
        Assert.Equal(new Vector2(layout.Left, layout.Bottom), Icon.rectTransform.anchoredPosition);
        Assert.Equal(Vector2.one * layout.Size, Icon.rectTransform.sizeDelta);
        // The icon's right edge must fall before the glyph origin, so it never overlaps the text.
        Assert.True(layout.Left + layout.Size < first.origin);

        // The funnel texture is square at hoverIconResolution and drawn on a 24-unit grid. An
        // outline point (x, y) maps to pixel (x·size/24, (24−y)·size/24), with y flipped because
        // texture rows count upward. For size 48 and point (3, 4), that gives pixel (6, 40). The
        // corner pixels stay transparent.
        Texture2D texture = Icon.sprite.texture;
        int size = UiTheme.Current.hoverIconResolution;
        float pixel = size / 24f;
        Assert.Equal(size, texture.width);
        Vector2 corner = FilterIconGraphic.Outline[1];
        Assert.Equal(1f, texture.GetPixel((int)(corner.x * pixel), (int)((24f - corner.y) * pixel)).a);
        Assert.Equal(0f, texture.GetPixel(0, 0).a);
        Assert.Equal(0f, texture.GetPixel(size - 1, size - 1).a);
    }

    [Fact]
    public void TheFunnelHidesWhenThePlayerLooksAwayOrTheChestHasNoFilter()
    {
        Container chest = HoverFilteredChest();
        Player.m_hovering = null;
        Frame.Run();
        Assert.False(Icon.gameObject.activeSelf);
        Player.m_hovering = chest.gameObject;
        Frame.Run(2);
        Assert.True(Icon.gameObject.activeSelf);
        StorageFilterCore.ClearFilter(chest);
        Frame.Run();
        Assert.False(Icon.gameObject.activeSelf);
    }

    [Fact]
    public void UnloadingDestroysTheIconAndItsSprite()
    {
        HoverFilteredChest();
        Image icon = Icon;
        Sprite sprite = icon.sprite;
        // Destroying the plugin object takes the icon, sprite and texture with it, and Unity's
        // bool conversion turns false for destroyed objects.
        Object.Destroy(Plugin.gameObject);
        Assert.False(icon);
        Assert.False(sprite);
        Assert.False(sprite.texture);
    }
}

public class TooltipTests : DialogTest
{
    private static readonly Vector2 Cursor = new Vector2(500f, 600f);
    private static Transform Display => StandInWorld.Canvas.transform.Find("InventoryTooltip(Clone)");
    private static RectTransform TooltipPanel => (RectTransform)Display.GetChild(0);
    private static GameObject Topic => Utils.FindChild(Display, "Topic").gameObject;

    private static Vector3 TopLeft()
    {
        var corners = new Vector3[4];
        TooltipPanel.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 is the
        // top-left corner.
        return corners[1];
    }

    /// <summary>
    /// The object left is exited before the new one is entered, then one frame runs so the tooltip
    /// reacts.
    /// </summary>
    private static void Hover(GameObject from, GameObject to)
    {
        if (from) EventSystem.current.PointerExit(from);
        EventSystem.current.PointerEnter(to);
        Frame.Run();
    }

    [Fact]
    public void HeaderTooltipShowsItsTopicAndFollowsTheCursorThenIsRestored()
    {
        ZInput.pointerPosition = Cursor;
        Hover(null, Gui.m_takeAllButton.gameObject);
        // The stock "Take all" tooltip position is recorded so the test can later prove the filter
        // trigger restores it.
        Vector3 laidOut = TooltipPanel.localPosition;
        Hover(Gui.m_takeAllButton.gameObject, Trigger.gameObject);
        Assert.Equal("Item filter", Topic.GetComponent<TMP_Text>().text);
        Assert.True(Topic.activeSelf);
        // The panel's top-left sits right of and below the cursor by the theme offsets. With
        // offsets 10 and 20 it would be at (510, 580, 0).
        Assert.Equal(new Vector3(Cursor.x + UiTheme.Current.tooltipCursorOffsetX, Cursor.y - UiTheme.Current.tooltipCursorOffsetY, 0f), TopLeft());

        // While the mouse is inactive the panel keeps its laid-out position, and reactivating the
        // mouse moves it again.
        ZInput.SetMouseActive(false);
        Frame.Run();
        Assert.Equal(laidOut, TooltipPanel.localPosition);
        ZInput.SetMouseActive(true);
        Frame.Run();
        Assert.NotEqual(laidOut, TooltipPanel.localPosition);

        // Returning to a stock button restores its position, topic and text.
        Hover(Trigger.gameObject, Gui.m_takeAllButton.gameObject);
        Assert.Equal(laidOut, TooltipPanel.localPosition);
        Assert.True(Topic.activeSelf);
        Assert.Equal("Take all", Utils.FindChild(Display, "Text").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void TheCursorPositionIsClampedToTheScreenAndScaledByTheCanvas()
    {
        // At scale factor 2 the offsets double, so y is 300 − 2·offsetY. A cursor 10 px from the
        // right edge would push the panel off-screen, so its right edge is clamped to
        // Screen.width.
        StandInWorld.Canvas.scaleFactor = 2f;
        ZInput.pointerPosition = new Vector2(Screen.width - 10f, 300f);
        Hover(null, Trigger.gameObject);
        Vector3[] corners = new Vector3[4];
        TooltipPanel.GetWorldCorners(corners);
        Assert.Equal(Screen.width, corners[2].x);
        Assert.Equal(300f - 2f * UiTheme.Current.tooltipCursorOffsetY, corners[1].y);
    }

    [Fact]
    public void ItemTooltipsHideTheTopic()
    {
        OpenDialog();
        PickerRowButton row = Row("Available", "Resin");
        Hover(null, row.gameObject);
        // Item rows hide the topic and show the item id. Moving to a stock button shows the topic
        // again.
        Assert.False(Topic.activeSelf);
        Assert.Equal("Resin", Utils.FindChild(Display, "Text").GetComponent<TMP_Text>().text);
        Hover(row.gameObject, Gui.m_takeAllButton.gameObject);
        Assert.True(Topic.activeSelf);
    }
}
