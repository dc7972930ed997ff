/*
 * Turns ObjectDB item prefabs, or the items in one inventory, into CatalogItem entries with an id,
 * a localized name, a category and an icon. Both builders skip ids that StorageFilter rejects,
 * drop repeats, apply the CatalogRules visibility and player-facing checks, and sort by name and
 * then id. Single ids can also be looked up, with a readable fallback when the prefab is unknown.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VanillaChestItemCategory;

internal sealed class CatalogItem {
  internal string Id, Name, Category;
  internal Sprite Icon;
}

internal static class ItemCatalog {
  internal static bool IsInventoryItem(string id) {
    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
    var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
    // Passes true where Build passes the player's discovery state and the icon, and false where
    // Build passes the undiscovered-items setting, so the result does not depend on any player.
    return shared != null && CatalogRules.Visible(true, false, true, shared.m_itemType.ToString(), shared.m_maxStackSize, shared.m_name);
  }

  internal static List<CatalogItem> Build(Player player) {
    var result = new List<CatalogItem>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    if (!ObjectDB.instance || !player) return result;
    // Null prefabs sort under an empty name and are skipped in the loop; seen keeps only the first
    // prefab of each name.
    foreach (var prefab in ObjectDB.instance.m_items.OrderBy(p => p ? p.name : "", StringComparer.Ordinal)) {
      if (!prefab || !seen.Add(prefab.name) || !StorageFilter.ValidId(prefab.name)) continue;
      var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
      if (shared == null) continue;
      // This takes the first icon that is neither null nor destroyed; without one, a null Sprite
      // reaches Visible.
      var icon = shared.m_icons?.FirstOrDefault(sprite => sprite);
      if (!CatalogRules.Visible(player.IsKnownMaterial(shared.m_name), Plugin.ShowUndiscoveredItems.Value, icon, shared.m_itemType.ToString(), shared.m_maxStackSize, shared.m_name)) continue;
      var name = Localization.instance.Localize(shared.m_name);
      if (!CatalogRules.PlayerFacing(prefab.name, shared.m_name, name)) continue;
      result.Add(new CatalogItem { Id = prefab.name, Name = name, Category = CatalogRules.Category(shared.m_itemType.ToString()), Icon = icon });
    }
    // Id breaks ties between items whose localized names match, so the order is stable.
    return result.OrderBy(item => item.Name, StringComparer.Ordinal).ThenBy(item => item.Id, StringComparer.Ordinal).ToList();
  }

  internal static List<CatalogItem> Contents(Inventory inventory) {
    var result = new List<CatalogItem>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    if (inventory == null) return result;
    foreach (var item in inventory.GetAllItems()) {
      var id = StorageFilterCore.PrefabId(item);
      if (!StorageFilter.ValidId(id) || !seen.Add(id) || item.m_shared == null) continue;
      var shared = item.m_shared;
      var icon = shared.m_icons?.FirstOrDefault(sprite => sprite);
      var name = Localization.instance.Localize(shared.m_name);
      // Items already in the inventory are checked with discovery and undiscovered display both
      // true, so they are listed whether or not the player knows them.
      if (!CatalogRules.Visible(true, true, icon, shared.m_itemType.ToString(), shared.m_maxStackSize, shared.m_name) || !CatalogRules.PlayerFacing(id, shared.m_name, name)) continue;
      result.Add(new CatalogItem { Id = id, Name = name, Icon = icon, Category = CatalogRules.Category(shared.m_itemType.ToString()) });
    }
    return result.OrderBy(item => item.Name, StringComparer.Ordinal).ThenBy(item => item.Id, StringComparer.Ordinal).ToList();
  }

  internal static string DisplayName(string id) {
    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
    var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
    // An id with no prefab reads as the missing text followed by ": " and the raw id.
    return shared == null ? Texts.Get("missing") + ": " + id : Localization.instance.Localize(shared.m_name);
  }

  internal static CatalogItem Resolve(string id) {
    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
    var shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
    // This never returns null: an unknown id gets the fallback name, the category other and a null
    // icon.
    return new CatalogItem { Id = id, Name = DisplayName(id), Category = shared == null ? "other" : CatalogRules.Category(shared.m_itemType.ToString()), Icon = shared?.m_icons?.FirstOrDefault(sprite => sprite) };
  }
}
