/*
 * Exercises the helpers other code can call: setting, reading, testing and clearing a chest's
 * filter, ranking chests for an item and ordering destination chests. It also covers StackAll on
 * empty filtered chests and the rules StorageFilter applies to ids, payloads and the enabled flag.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VanillaChestItemCategory.Tests;

public class CompatibilityTests : PluginTest
{
    /// <summary>
    /// Wood chests placed along the x axis, so a chest's distance from the origin is just x.
    /// </summary>
    private static Container ChestAt(float x) => StandInWorld.SpawnChest("piece_chest_wood", new Vector3(x, 0f, 0f), 100);

    [Fact]
    public void ACallerSetsReadsChecksAndClearsAFilter()
    {
        var outcomes = new List<bool>();
        // Completed reports each save's outcome. SetFilter and ClearFilter give true, true, and
        // the unknown id Gone gives the final false.
        StorageFilterPersistence.Completed += (_, accepted) => outcomes.Add(accepted);
        Container chest = Chest();
        Assert.True(StorageFilterCompatibility.SetFilter(chest, new[] { "Wood", "Resin" }));
        Assert.True(StorageFilterCompatibility.TryGetFilter(chest, out StorageFilter filter));
        Assert.Equal(new[] { "Wood", "Resin" }, filter.PrefabIds);
        Assert.True(StorageFilterCompatibility.CanAcceptItem(chest, Item("Resin")));
        Assert.False(StorageFilterCompatibility.CanAcceptItem(chest, Item("Stone")));
        StorageFilterCompatibility.ClearFilter(chest);
        Assert.False(StorageFilterCompatibility.TryGetFilter(chest, out _));
        Assert.True(StorageFilterCompatibility.CanAcceptItem(chest, Item("Stone")));
        Assert.False(StorageFilterCompatibility.SetFilter(chest, new[] { "Gone" }));
        Assert.Equal(new[] { true, true, false }, outcomes);
    }

    [Fact]
    public void PriorityRanksTheFirstIdThenOtherIdsThenUnfilteredChests()
    {
        Container filtered = Chest(), plain = Chest();
        Filter(filtered, "Wood", "Resin");
        // Priority is the id's index in the filter (Wood 0, Resin 1), int.MaxValue for an id the
        // filter refuses, and 2 for an unfiltered chest. With the radius integration off, the
        // filtered chest also ranks 2 and stops being an explicit destination.
        Assert.Equal(new[] { 0, 1, int.MaxValue, 2 }, new[] {
            StorageFilterRouting.Priority(filtered, Item("Wood")), StorageFilterRouting.Priority(filtered, Item("Resin")),
            StorageFilterRouting.Priority(filtered, Item("Stone")), StorageFilterRouting.Priority(plain, Item("Wood")) });
        Assert.True(StorageFilterRouting.IsExplicitDestination(filtered, Item("Resin")));
        Assert.False(StorageFilterRouting.IsExplicitDestination(filtered, Item("Stone")));
        Assert.False(StorageFilterRouting.IsExplicitDestination(plain, Item("Wood")));
        Plugin.FilterRadiusIntegrationEnabled.Value = false;
        Assert.Equal(2, StorageFilterRouting.Priority(filtered, Item("Wood")));
        Assert.False(StorageFilterRouting.IsExplicitDestination(filtered, Item("Wood")));
    }

    [Fact]
    public void OrderDestinationsDropsRefusingChestsThenSortsByPriorityDistanceAndId()
    {
        Container near = ChestAt(1f), far = ChestAt(9f), first = ChestAt(8f), second = ChestAt(2f), stoneOnly = ChestAt(0f), twinA = ChestAt(5f), twinB = ChestAt(5f);
        Filter(first, "Wood");
        Filter(second, "Resin", "Wood");
        Filter(stoneOnly, "Stone");
        // stoneOnly refuses Wood and the null entry is skipped. first (Wood at index 0) leads,
        // then second (Wood at index 1), then the unfiltered chests by distance 1, 5, 5 and 9. The
        // two chests at 5 are ordered by their ZDO ids compared ordinally.
        var order = StorageFilterRouting.OrderDestinations(new[] { twinB, far, stoneOnly, near, null, second, twinA, first }, Item("Wood"), Vector3.zero).ToList();
        Container[] twins = new[] { twinA, twinB }.OrderBy(c => c.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), System.StringComparer.Ordinal).ToArray();
        Assert.Equal(new[] { first, second, near, twins[0], twins[1], far }, order);
    }

    [Fact]
    public void StackAllCountsAnEmptyChestWhoseFilterNamesTheItem()
    {
        Inventory own = Player.GetInventory();
        own.AddItem("Wood", 30);
        own.AddItem("Stone", 20);
        Container filtered = Chest(), plain = Chest();
        Filter(filtered, "Wood");
        // The empty chest filtered to Wood takes all 30 wood although it holds none yet. An empty
        // unfiltered chest takes nothing until it holds one stone, then takes all 20.
        Assert.Equal(30, filtered.GetInventory().StackAll(own));
        Assert.Equal((30, 0), (filtered.GetInventory().CountItems("$item_wood"), filtered.GetInventory().CountItems("$item_stone")));

        Assert.Equal(0, plain.GetInventory().StackAll(own));
        plain.GetInventory().AddItem("Stone", 1);
        Assert.Equal(20, plain.GetInventory().StackAll(own));

        own.AddItem("Wood", 5);
        Container other = Chest();
        Filter(other, "Wood");
        // With the integration off, an empty chest filtered to Wood no longer draws the 5 new
        // wood.
        Plugin.FilterRadiusIntegrationEnabled.Value = false;
        Assert.Equal(0, other.GetInventory().StackAll(own));
    }

    [Fact]
    public void AcceptsFollowsEnabledVersionAndId()
    {
        // Empty and repeated ids are dropped and first-seen order is kept; matching is
        // case-sensitive and null is refused.
        var filter = new StorageFilter(true, new[] { "Wood", "", "Wood", "Stone" });
        Assert.Equal(new[] { "Wood", "Stone" }, filter.PrefabIds);
        Assert.True(filter.Accepts("Wood"));
        Assert.False(filter.Accepts("wood"));
        Assert.False(filter.Accepts(null));
        // A disabled filter accepts anything. A construction ending in 3 refuses even a named id,
        // and an empty id list ranks every item at int.MaxValue.
        Assert.True(new StorageFilter(false, new[] { "Wood" }).Accepts("Stone"));
        Assert.True(new StorageFilter(true, "Wood", "Stone", 1).Accepts("Stone"));
        Assert.False(new StorageFilter(true, new[] { "Wood" }, 3).Accepts("Wood"));
        Assert.Equal(int.MaxValue, new StorageFilter(true, new string[0]).Priority("Wood"));
    }

    [Fact]
    public void IdsAndPayloadsAreCheckedAtTheirLimits()
    {
        // Ids pass up to 256 characters; a trailing space, a tab, the (Clone) suffix and null all
        // fail.
        Assert.True(StorageFilter.ValidId(new string('a', 256)));
        Assert.False(StorageFilter.ValidId(new string('a', 257)));
        Assert.False(StorageFilter.ValidId("Wood "));
        Assert.False(StorageFilter.ValidId("Wo\tod"));
        Assert.False(StorageFilter.ValidId("Wood(Clone)"));
        Assert.False(StorageFilter.ValidId(null));

        Assert.True(StorageFilter.TryNormalize(new[] { "a", "bc", "a" }, out string[] ids));
        Assert.Equal(new[] { "a", "bc" }, ids);
        Assert.False(StorageFilter.TryNormalize(new[] { "a", " b" }, out ids));
        Assert.Empty(ids);
        Assert.False(StorageFilter.TryNormalize(null, out _));
        // 256 distinct ids of 255 characters each (three digits plus 252 x) still pass, and one
        // more id, even of a single character, makes normalizing fail.
        string[] full = Enumerable.Range(0, 256).Select(i => i.ToString("D3") + new string('x', 252)).ToArray();
        Assert.True(StorageFilter.TryNormalize(full, out _));
        Assert.False(StorageFilter.TryNormalize(full.Append("y").ToArray(), out _));

        // An empty payload decodes to no ids and duplicates are dropped. An empty line fails, as
        // does anything longer than 64 * 1024 = 65536 characters, or null.
        Assert.True(StorageFilter.TryDecode("", out ids));
        Assert.Empty(ids);
        Assert.True(StorageFilter.TryDecode("Wood\nStone\nWood", out ids));
        Assert.Equal(new[] { "Wood", "Stone" }, ids);
        Assert.False(StorageFilter.TryDecode("Wood\n\nStone", out _));
        Assert.False(StorageFilter.TryDecode(new string('a', 64 * 1024 + 1), out _));
        Assert.False(StorageFilter.TryDecode(null, out _));
    }
}
