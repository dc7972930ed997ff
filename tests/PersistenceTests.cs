/*
 * Checks how a chest filter is stored on its ZDO and carried between peers. The owner writes
 * directly. A non-owner sends VCIC_SetFilterV2 with a snapshot, and the owner compares that
 * snapshot against its current state. The owner refuses stale, out-of-range, ward-blocked, in-use,
 * unsupported or invalid requests. Each outcome raises Completed, which is recorded together with
 * the peer id current when it fires, to show where the answer was heard.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace VanillaChestItemCategory.Tests;

public class PersistenceTests : PluginTest
{
    private readonly List<(Container chest, bool accepted, long peer)> completed = new List<(Container, bool, long)>();

    /// <summary>
    /// xUnit builds a new test class instance per test, so each test starts with an empty completed
    /// list.
    /// </summary>
    public PersistenceTests() => StorageFilterPersistence.Completed += OnCompleted;
    private void OnCompleted(Container chest, bool accepted) => completed.Add((chest, accepted, ZNet.GetUID()));

    private static ZDO Zdo(Container chest) => chest.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void OwnerWritesTheFilterToTheZdo()
    {
        Container chest = Chest();
        // Duplicate ids collapse while keeping first-seen order. The list is written
        // newline-joined into Items, with the first two ids also in ItemA/ItemB, Version 2 and
        // Enabled true.
        Assert.True(StorageFilterCore.SetFilter(chest, new[] { "Wood", "Stone", "Wood" }));
        ZDO zdo = Zdo(chest);
        Assert.Equal(("Wood\nStone", "Wood", "Stone", 2, true), (zdo.GetString("StorageFilter.Items"), zdo.GetString("StorageFilter.ItemA"), zdo.GetString("StorageFilter.ItemB"), zdo.GetInt("StorageFilter.Version"), zdo.GetBool("StorageFilter.Enabled")));
        Assert.Equal((chest, true, ZNet.GetUID()), Assert.Single(completed));
        Assert.True(StorageFilterCore.TryGetFilter(chest, out StorageFilter filter));
        Assert.Equal(new[] { "Wood", "Stone" }, filter.PrefabIds);
        // A snapshot is version, enabled flag and items joined by colons.
        Assert.Equal("2:True:Wood\nStone", StorageFilterPersistence.Snapshot(chest));
    }

    [Fact]
    public void NonOwnerSendsTheRequestAndHearsTheOwnersAnswer()
    {
        // With a remote owner connected, the write lands and Completed fires on the local peer.
        long owner = ZNet.Connect();
        Container chest = Chest();
        Zdo(chest).SetOwner(owner);
        Assert.True(StorageFilterCore.SetFilter(chest, new[] { "Wood" }));
        Assert.Equal("Wood", Zdo(chest).GetString("StorageFilter.Items"));
        Assert.Equal((chest, true, ZNet.GetUID()), Assert.Single(completed));

        // With the owner gone, SetFilter still returns true, but nothing is written and no
        // Completed event follows.
        ZNet.Disconnect(owner);
        Assert.True(StorageFilterCore.SetFilter(chest, new[] { "Stone" }));
        Assert.Equal("Wood", Zdo(chest).GetString("StorageFilter.Items"));
        Assert.Single(completed);
    }

    [Fact]
    public void ClearStoresTheFilterDisabledAndTheChestAcceptsEverything()
    {
        Container chest = Chest();
        Filter(chest, "Wood");
        // Clearing stores Enabled false and empty Items rather than dropping the keys, and the
        // chest then accepts any item.
        Assert.False(chest.GetInventory().CanAddItem(Item("Stone")));
        StorageFilterCore.ClearFilter(chest);
        Assert.False(Zdo(chest).GetBool("StorageFilter.Enabled"));
        Assert.Equal("", Zdo(chest).GetString("StorageFilter.Items"));
        Assert.False(StorageFilterCore.TryGetFilter(chest, out _));
        Assert.True(chest.GetInventory().AddItem(Item("Stone")));
    }

    [Fact]
    public void VersionOneZdoReadsItemAAndItemB()
    {
        // With no Version key the ZDO reads as version 1 from ItemA/ItemB and ignores Items.
        // Version 2 reads Items instead. A single bad id (" Bad", with its leading space) empties
        // the whole list.
        Container chest = Chest();
        Zdo(chest).Set("StorageFilter.Enabled", true);
        Zdo(chest).Set("StorageFilter.ItemA", "Wood");
        Zdo(chest).Set("StorageFilter.ItemB", "Stone");
        Zdo(chest).Set("StorageFilter.Items", "Resin");
        StorageFilter filter = StorageFilterPersistence.Read(Zdo(chest));
        Assert.Equal(1, filter.Version);
        Assert.Equal(new[] { "Wood", "Stone" }, filter.PrefabIds);
        Zdo(chest).Set("StorageFilter.Version", 2);
        Assert.Equal(new[] { "Resin" }, StorageFilterPersistence.Read(Zdo(chest)).PrefabIds);
        Zdo(chest).Set("StorageFilter.Items", "Wood\n Bad");
        Assert.Empty(StorageFilterPersistence.Read(Zdo(chest)).PrefabIds);
    }

    /// <summary>A request from another peer's player to this owner; true when the owner wrote it.</summary>
    private static bool Request(Container chest, Player from, string payload, string snapshot = null)
    {
        // The sender is the peer that owns the player's ZDO. Defaulting the snapshot to the
        // current one keeps the request from being stale, and comparing snapshots before and after
        // shows whether the owner wrote.
        long sender = from.GetComponent<ZNetView>().GetZDO().GetOwner();
        snapshot ??= StorageFilterPersistence.Snapshot(chest);
        string before = StorageFilterPersistence.Snapshot(chest);
        ZNet.Run(sender, () => chest.GetComponent<ZNetView>().InvokeRPC(Zdo(chest).GetOwner(), "VCIC_SetFilterV2", payload, snapshot, 1));
        return StorageFilterPersistence.Snapshot(chest) != before;
    }

    private static Player Peer(long id, Vector3 position)
    {
        Player player = null;
        // A new peer is connected and the player is spawned on it with the given id and position.
        ZNet.Run(ZNet.Connect(), () => player = StandInWorld.SpawnPlayer(id, position, false));
        return player;
    }

    [Fact]
    public void OwnerRefusesStaleOutOfRangeNoAccessAndInUseRequests()
    {
        Container chest = Chest();
        Player near = Peer(200, new Vector3(5f, 0f, 0f)), far = Peer(201, new Vector3(13f, 0f, 0f));
        // A snapshot that no longer matches the chest is refused. So is the peer 13 units away, an
        // id of "(Clone)", and any request while the chest is in use.
        Assert.False(Request(chest, near, "Wood", "2:True:Stone"));
        Assert.False(Request(chest, far, "Wood"));
        Assert.False(Request(chest, near, "Wood\n(Clone)"));
        chest.SetInUse(true);
        Assert.False(Request(chest, near, "Wood"));
        chest.SetInUse(false);
        Assert.True(Request(chest, near, "Wood"));

        // A private chest created by 100 refuses peer 200 but accepts the local Player.
        Container personal = Chest("piece_chest_private", creator: 100);
        Assert.False(Request(personal, near, "Wood"));
        Assert.True(Request(personal, Player, "Wood"));
    }

    [Fact]
    public void OwnerRefusesAPlayerAnEnclosingWardDoesNotPermit()
    {
        Container chest = Chest();
        Player visitor = Peer(200, new Vector3(4f, 0f, 0f));
        var ward = new GameObject("guard_stone", typeof(Piece), typeof(PrivateArea));
        ward.GetComponent<Piece>().SetCreator(100);
        // Peer 200 is refused until the ward created by 100 permits it. With m_checkGuardStone
        // off, even the unpermitted peer 202 is accepted while the ward is enabled.
        Assert.False(Request(chest, visitor, "Wood"));
        Assert.True(Request(chest, Player, "Wood"));
        ward.GetComponent<PrivateArea>().AddPermitted(200);
        Assert.True(Request(chest, visitor, "Stone"));
        ward.GetComponent<PrivateArea>().SetEnabled(false);
        chest.m_checkGuardStone = false;
        ward.GetComponent<PrivateArea>().SetEnabled(true);
        Assert.True(Request(chest, Peer(202, new Vector3(4f, 0f, 0f)), "Wood"));
    }

    [Fact]
    public void NewIdsMustBeInventoryItemsButStoredOnesMayStay()
    {
        Container chest = Chest();
        // New ids must be inventory items, so BeardNone and Gone are refused and Completed reports
        // false. A stored Gone may stay alongside Wood, but an id with a leading space is refused.
        Assert.False(StorageFilterCore.SetFilter(chest, new[] { "Wood", "BeardNone" }));
        Assert.False(StorageFilterCore.SetFilter(chest, new[] { "Gone" }));
        Assert.Equal((chest, false, ZNet.GetUID()), completed[^1]);
        Store(chest, "Gone");
        Assert.True(StorageFilterCore.SetFilter(chest, new[] { "Gone", "Wood" }));
        Assert.False(StorageFilterCore.SetFilter(chest, new[] { "Wood", " Stone" }));
    }

    [Fact]
    public void DisabledPluginOrUnsupportedChestRefusesRequests()
    {
        // The small chest is refused, and so is any chest while the plugin is disabled, and
        // neither case raises Completed.
        Assert.False(StorageFilterCore.SetFilter(Chest("piece_chest_small"), new[] { "Wood" }));
        Plugin.Enabled.Value = false;
        Assert.False(StorageFilterCore.SetFilter(Chest(), new[] { "Wood" }));
        Assert.Empty(completed);
    }
}
