using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VanillaChestItemCategory.Tests;

/// <summary>
/// Each test starts the stand-in world and loads the plug-in as the loader does; disposing unloads
/// it. The local player (id 100) stands at the origin.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected readonly Plugin Plugin;
    protected readonly Player Player;

    protected PluginTest()
    {
        StandInWorld.Start();
        Plugin = (Plugin)Chainloader.LoadPlugins(typeof(Plugin).Assembly).Single();
        Player = StandInWorld.SpawnPlayer(100, Vector3.zero);
    }

    public void Dispose()
    {
        if (Plugin) Object.Destroy(Plugin.gameObject);
    }

    protected static Container Chest(string prefab = "piece_chest_wood", long creator = 100) => StandInWorld.SpawnChest(prefab, new Vector3(2f, 0f, 0f), creator);

    /// <summary>Sets the chest's filter as its owner.</summary>
    protected static void Filter(Container chest, params string[] ids)
    {
        long owner = chest.GetComponent<ZNetView>().GetZDO().GetOwner();
        ZNet.Run(owner, () => Assert.True(StorageFilterCore.SetFilter(chest, ids)));
    }

    /// <summary>Writes a filter straight into the chest's ZDO, as another peer stored it.</summary>
    protected static void Store(Container chest, string items)
    {
        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        zdo.Set("StorageFilter.Version", 2);
        zdo.Set("StorageFilter.Items", items);
        zdo.Set("StorageFilter.Enabled", true);
    }

    protected static void KnowAll(Player player)
    {
        foreach (GameObject prefab in ObjectDB.instance.m_items) player.m_knownMaterial.Add(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }

    protected static ItemDrop.ItemData Item(string id, int stack = 1)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        return item;
    }

    protected static string LastMessage => MessageHud.instance.m_messages.LastOrDefault().text;
    protected static void Click(GameObject target, int count = 1) => EventSystem.current.Click(target, count);
}
