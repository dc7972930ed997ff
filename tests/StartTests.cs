/*
 * Tests plugin startup and teardown, and which chests get registered for filtering. Awake should
 * bind five config entries, load the theme, apply Harmony patches under the plugin's id and log a
 * load line; destroying the plugin object should remove those patches. Chests from listed prefabs
 * are registered in StorageFilterPersistence.Containers, keyed by their inventory, and get a
 * StorageFilterBinding. Chests parented under a Ship, Vagon or TombStone are excluded.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VanillaChestItemCategory.Tests;

public class StartTests : PluginTest
{
    [Fact]
    public void AwakeBindsConfigLoadsThemePatchesAndLogs_OnDestroyUnpatches()
    {
        // Only ShowUndiscoveredItems defaults to false; the other four entries default to true.
        var entries = new[] { Plugin.Enabled, Plugin.ShowFilterButton, Plugin.FilterRadiusIntegrationEnabled, Plugin.ShowUndiscoveredItems, Plugin.BlockManualInvalidItems };
        Assert.Equal(new[] { "General.Enabled", "Interface.ShowFilterButton", "Compatibility.FilterRadiusIntegrationEnabled", "Interface.ShowUndiscoveredItems", "Compatibility.BlockManualInvalidItems" },
            entries.Select(entry => entry.Section + "." + entry.Key));
        Assert.Equal(new[] { true, true, true, false, true }, entries.Select(entry => entry.Value));
        // Exactly five entries are bound, so adding a setting means updating this count.
        Assert.Equal(5, Plugin.Config.Count);
        Assert.Equal(900f, UiTheme.Current.panelWidth);
        Assert.Equal(400, UiTheme.Current.scrollHoldDelayMs);
        Assert.Contains("ChestItemFilter 1.0.0 loaded. Install on all participating peers and server.", Plugin.Log.Lines);

        var patchClasses = typeof(Plugin).Assembly.GetTypes().Where(type => type.IsDefined(typeof(HarmonyPatch), false)).ToList();
        var patched = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid)).ToList();
        // Seventeen patch classes give 23 patched methods, so some classes patch more than one
        // method.
        Assert.Equal(17, patchClasses.Count);
        Assert.Equal(23, patched.Count);
        // StackAll is changed by a transpiler, not just by a prefix or postfix.
        Assert.Contains(patched, method => method.Name == "StackAll" && Harmony.GetPatchInfo(method).Transpilers.Any());

        // Destroying the plugin's GameObject should run its teardown and remove every patch owned
        // by Plugin.Guid.
        Object.Destroy(Plugin.gameObject);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));
    }

    [Fact]
    public void ListedChestIsRegisteredOnAwake_OthersAreNot()
    {
        Container wood = Chest();
        // A chest made with no prefab argument is a wood chest, and its instance name keeps the
        // "(Clone)" suffix.
        Assert.Equal("piece_chest_wood(Clone)", wood.name);
        Assert.True(StorageFilterCore.IsSupported(wood));
        Assert.Same(wood, StorageFilterPersistence.Containers[wood.GetInventory()]);
        Assert.NotNull(wood.GetComponent<StorageFilterBinding>());

        // A listed prefab is still excluded when it sits under a Ship or Vagon, and an unlisted
        // prefab is never registered.
        var ship = new GameObject("Karve", typeof(Ship));
        Container onShip = StandInWorld.SpawnChest("piece_chest_wood", Vector3.zero, 100, ship.transform);
        var cart = new GameObject("Cart", typeof(Vagon));
        Container onCart = StandInWorld.SpawnChest("piece_chest", Vector3.zero, 100, cart.transform);
        Container crate = Chest("piece_chest_small");
        foreach (Container chest in new[] { onShip, onCart, crate })
        {
            Assert.False(StorageFilterPersistence.Containers.ContainsKey(chest.GetInventory()));
            Assert.Null(chest.GetComponent<StorageFilterBinding>());
        }
    }

    [Fact]
    public void TombstoneIsNotSupported_EvenFromAListedPrefab()
    {
        // A TombStone parent makes a chest unsupported even when its prefab is on the list.
        var grave = new GameObject("Grave", typeof(TombStone));
        Container chest = StandInWorld.SpawnChest("piece_chest_wood", Vector3.zero, 100, grave.transform);
        Assert.False(StorageFilterCore.IsSupported(chest));
    }

    [Fact]
    public void RegisterContainerPrefabAddsAnIdAndRefusesAnInvalidOne()
    {
        StorageFilterCore.RegisterContainerPrefab("piece_crate");
        Assert.True(StorageFilterCore.IsSupported(Chest("piece_crate")));
        // An empty id, a leading space, a "(Clone)" suffix or a 257-character id must throw
        // ArgumentException.
        foreach (string invalid in new[] { "", " crate", "piece_crate(Clone)", new string('x', 257) })
            Assert.Throws<ArgumentException>(() => StorageFilterCore.RegisterContainerPrefab(invalid));
    }

    [Fact]
    public void DestroyedChestIsUnregistered()
    {
        Container chest = Chest();
        Inventory inventory = chest.GetInventory();
        // Destroying the chest should drop its inventory key from Containers, so no stale entry is
        // left.
        Object.Destroy(chest.gameObject);
        Assert.False(StorageFilterPersistence.Containers.ContainsKey(inventory));
    }
}
