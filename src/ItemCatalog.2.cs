/*
 * Looks up Valheim item prefabs in ObjectDB and turns their shared item data into catalog entries
 * with a localized name, a category and an icon. Build walks the whole database for the item list
 * shown to a player. IsInventoryItem, DisplayName and Resolve handle a single id. Visibility and
 * categories come from CatalogRules.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VanillaChestItemCategory
{
    /// <summary>Rule-backed Valheim item catalog queries.</summary>
    internal static class ItemCatalog
    {
        internal static bool IsInventoryItem(string id)
        {
            // Both the database and the prefab are checked with Unity's bool conversion, so a
            // missing or destroyed object gives null rather than an exception.
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;var shared = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // The fixed flags are used here in place of the player's discovery state, so the
            // answer is the same for every player.
            return shared != null && CatalogRules.Visible(true, false, true, shared.m_itemType.ToString(), shared.m_maxStackSize, shared.m_name);
        }
        internal static List<CatalogItem> Build(Player player)
        {
            var result = new List<CatalogItem>(); var seen = new HashSet<string>();
            // With no database or no player, the result is an empty list, not null.
            if (!ObjectDB.instance || !player) return result;
            // Null prefabs sort under the empty name and are skipped in the loop. The seen set
            // keeps only the first prefab for each name.
            foreach (var item in ObjectDB.instance.m_items.OrderBy(p=>p?p.name:"",System.StringComparer.Ordinal))
            {
                // The icon is the first sprite that exists. It is null when none do, and it is
                // passed to the visibility check as is.
                if (!item || !seen.Add(item.name) || !StorageFilter.ValidId(item.name)) continue; var shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;if (shared==null) continue;var icon=shared.m_icons?.FirstOrDefault(sprite=>(bool)sprite);
                if (!CatalogRules.Visible(player.IsKnownMaterial(shared.m_name),Plugin.ShowUndiscoveredItems.Value,icon,shared.m_itemType.ToString(),shared.m_maxStackSize,shared.m_name)) continue;
                result.Add(new CatalogItem{Id=item.name,Name=Localization.instance.Localize(shared.m_name),Category=CatalogRules.Category(shared.m_itemType.ToString()),Icon=icon});
            }
            // Localized names can repeat, so the id breaks ties and keeps the order stable.
            return result.OrderBy(item=>item.Name,System.StringComparer.Ordinal).ThenBy(item=>item.Id,System.StringComparer.Ordinal).ToList();
        }
        internal static string DisplayName(string id)
        {
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
            var shared = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // An unknown id still gets a visible label: the localized "missing" text followed by
            // the raw id.
            return shared == null ? Texts.Get("missing") + ": " + id : Localization.instance.Localize(shared.m_name);
        }
        internal static CatalogItem Resolve(string id)
        {
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
            var shared = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // An unknown id still resolves to an entry, with category "other" and no icon, so
            // saved ids are never dropped.
            return new CatalogItem{Id=id,Name=DisplayName(id),Category=shared==null?"other":CatalogRules.Category(shared.m_itemType.ToString()),Icon=shared?.m_icons?.FirstOrDefault(sprite=>(bool)sprite)};
        }
    }
}
