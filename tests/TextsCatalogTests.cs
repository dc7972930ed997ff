/*
 * Tests player-facing text lookup and the item catalog. Texts.Get reads the current Localization
 * language, accepts alias names for that language, falls back to English, and returns the key
 * itself when no text exists. ItemCatalog.Build, Contents, DisplayName and Resolve turn ObjectDB
 * prefabs and inventories into CatalogItem records. CatalogRules decides which items are
 * player-facing, what category they get, and whether they match a category or search filter. The
 * Plugin.ShowUndiscoveredItems config value switches Build between known items and all items.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VanillaChestItemCategory.Tests;

public class TextsCatalogTests : PluginTest
{
    [Fact]
    public void TextsReadTheSelectedLanguageWithAliasesAndFallBackToEnglish()
    {
        Assert.Equal("Filter: {0}", Texts.Get("hoverfilter"));
        // "Portuguese (Brazil)" and "Portuguese_Brazilian" are two names for the same translation
        // table.
        Localization.instance.SetLanguage("Portuguese (Brazil)");
        Assert.Equal("Filtro: {0}", Texts.Get("hoverfilter"));
        Localization.instance.SetLanguage("Portuguese_Brazilian");
        Assert.Equal("Filtro salvo", Texts.Get("saved"));
        // Swedish has no table here, so lookups fall back to English.
        Localization.instance.SetLanguage("Swedish");
        Assert.Equal("Filter saved", Texts.Get("saved"));
        // An unknown key comes back unchanged, so callers get the raw key, not null.
        Assert.Equal("no_such_key", Texts.Get("no_such_key"));
    }

    [Fact]
    public void EveryKeyTheCodeAsksForHasEnglishText()
    {
        string[] keys = { "filter", "title", "search", "all", "materials", "food", "equipment", "tools", "other", "available", "active", "empty", "emptyfilter", "add", "remove", "scrollup", "scrolldown", "confirm", "clear", "close", "loading", "already", "pickerhint", "failed", "saved", "rejected", "hoverfilter", "missing" };
        // Because a missing key is returned as itself, text that differs from its key proves an
        // English entry exists.
        foreach (string key in keys) Assert.NotEqual(key, Texts.Get(key));
        // The "available" and "active" texts carry a {0} placeholder for string.Format.
        Assert.Equal("Available (3)", string.Format(Texts.Get("available"), 3));
        Assert.Equal("Filter (2)", string.Format(Texts.Get("active"), 2));
    }

    [Fact]
    public void BuildShowsKnownPlayerFacingItemsSortedByName()
    {
        // ShowUndiscoveredItems is off by default, so a player with no known materials gets an
        // empty catalog.
        Assert.Empty(ItemCatalog.Build(Player));
        // Known names include a test cube and a customization entry, which are dropped. The two
        // real items come back sorted by display name.
        Player.m_knownMaterial.UnionWith(new[] { "$item_wood", "$item_stone", "$item_testcube", "$customization_beard_none" });
        Assert.Equal(new[] { "Stone", "Wood" }, ItemCatalog.Build(Player).Select(item => item.Id));

        // When undiscovered items are shown, every player-facing prefab is listed. The list is
        // sorted by display name, not by id, which is why the order looks out of step with the
        // ids.
        Plugin.ShowUndiscoveredItems.Value = true;
        var catalog = ItemCatalog.Build(Player);
        Assert.Equal(new[] { "TrophyBoar", "Coins", "Hammer", "ArmorLeatherChest", "Raspberry", "Resin", "Stone", "AxeStone", "Torch", "Wood" }, catalog.Select(item => item.Id));
        Assert.Equal(new[] { "other", "other", "tools", "equipment", "food", "materials", "materials", "equipment", "tools", "materials" }, catalog.Select(item => item.Category));
        Assert.All(catalog, item => Assert.NotNull(item.Icon));
    }

    [Fact]
    public void BuildDropsInvalidIdsIconlessItemsAndNamesThatDidNotLocalize()
    {
        Plugin.ShowUndiscoveredItems.Value = true;
        GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
        GameObject clone = Object.Instantiate(wood);
        GameObject plain = Object.Instantiate(wood);
        plain.name = "PlainName";
        plain.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.SharedData { m_name = "PlainName", m_itemType = ItemDrop.ItemData.ItemType.Material, m_maxStackSize = 10, m_icons = wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons };
        GameObject iconless = Object.Instantiate(wood);
        iconless.name = "Iconless";
        iconless.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.SharedData { m_name = "$item_stone", m_maxStackSize = 10 };
        // The additions are a clone whose name has a "(Clone)" suffix, an item whose name is not a
        // $ token, an item with no icons, and a null entry. Build must skip the null entry without
        // throwing.
        ObjectDB.instance.m_items.AddRange(new[] { clone, plain, iconless, null });

        var ids = ItemCatalog.Build(Player).Select(item => item.Id).ToList();
        Assert.DoesNotContain("Wood(Clone)", ids);
        Assert.DoesNotContain("PlainName", ids);
        Assert.DoesNotContain("Iconless", ids);
        Assert.Contains("Wood", ids);
        // PlayerFacing rejects localized text that is blank or still contains the raw token,
        // because that text did not translate.
        Assert.False(CatalogRules.PlayerFacing("X", "$item_x", " "));
        Assert.False(CatalogRules.PlayerFacing("X", "$item_x", "Big $item_x"));
        Assert.True(CatalogRules.PlayerFacing("Wood", "$item_wood", "Wood"));
    }

    [Fact]
    public void ContentsListEachStoredPrefabOnce_DisplayNameAndResolveHandleUnknownIds()
    {
        Container chest = Chest();
        Inventory inventory = chest.GetInventory();
        // Wood is added in two stacks but listed once. TestCube is not player-facing, so it is
        // left out.
        inventory.AddItem("Wood", 50);
        inventory.AddItem("Wood", 20);
        inventory.AddItem("TestCube", 1);
        inventory.AddItem("Hammer", 1);
        Assert.Equal(new[] { "Hammer", "Wood" }, ItemCatalog.Contents(inventory).Select(item => item.Id));
        // A null inventory yields an empty list rather than an exception.
        Assert.Empty(ItemCatalog.Contents(null));

        Assert.Equal("Wood", ItemCatalog.DisplayName("Wood"));
        // An id with no prefab gets a "Missing: " prefix. Resolve also gives it the "other"
        // category and a null icon.
        Assert.Equal("Missing: Gone", ItemCatalog.DisplayName("Gone"));
        CatalogItem unknown = ItemCatalog.Resolve("Gone");
        Assert.Equal(("Gone", "Missing: Gone", "other"), (unknown.Id, unknown.Name, unknown.Category));
        Assert.Null(unknown.Icon);
        Assert.True(ItemCatalog.IsInventoryItem("Wood"));
        Assert.False(ItemCatalog.IsInventoryItem("BeardNone"));
    }

    [Fact]
    public void CategoriesAndSearchMatchIdOrName()
    {
        // Item types map to categories: Fish counts as food, Torch as tools, Trophy and Misc as
        // other, and Helmet as equipment.
        Assert.Equal(new[] { "materials", "food", "food", "tools", "tools", "other", "other", "equipment" },
            new[] { "Material", "Consumable", "Fish", "Tool", "Torch", "Misc", "Trophy", "Helmet" }.Select(CatalogRules.Category));
        // The search text is trimmed and matched case-insensitively against the name, so " axe "
        // finds "Stone axe".
        Assert.True(CatalogRules.Matches("AxeStone", "Stone axe", "equipment", "all", " axe "));
        // "axest" matches the id AxeStone without regard to case.
        Assert.True(CatalogRules.Matches("AxeStone", "Stone axe", "equipment", "equipment", "axest"));
        // A category mismatch fails even when the search text is empty.
        Assert.False(CatalogRules.Matches("AxeStone", "Stone axe", "equipment", "tools", ""));
        Assert.False(CatalogRules.Matches("Wood", "Wood", "materials", "all", "stone"));
    }
}
