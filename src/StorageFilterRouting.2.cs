/*
 * Orders candidate containers for an item by filter priority, then by distance, then by ZDO id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VanillaChestItemCategory;

public static class StorageFilterRouting
{
    public static int Priority(Container container, ItemDrop.ItemData item)
    {
        // With integration off or no filter, the priority is 2. Otherwise the filter ranks the
        // item's prefab id, and lower values sort first.
        if (!Plugin.Enabled.Value || !Plugin.FilterRadiusIntegrationEnabled.Value ||
            !StorageFilterCore.TryGetFilter(container, out var filter)) return 2;
        return filter.Priority(StorageFilterCore.PrefabId(item));
    }

    /// <summary>
    /// Squared distance avoids a square root. The ordinal uid string makes ties resolve the same
    /// way on every peer.
    /// </summary>
    public static IEnumerable<Container> OrderDestinations(IEnumerable<Container> containers, ItemDrop.ItemData item, Vector3 origin) =>
        containers.Where(c => c && StorageFilterCore.CanAcceptItem(c, item))
            .OrderBy(c => Priority(c, item))
            .ThenBy(c => (c.transform.position - origin).sqrMagnitude)
            .ThenBy(c => c.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), System.StringComparer.Ordinal);

    // A valid filtered chest is the player's deliberate choice, even outside the automatic filing scan range.
    public static bool IsExplicitDestination(Container container, ItemDrop.ItemData item) =>
        Plugin.Enabled.Value && Plugin.FilterRadiusIntegrationEnabled.Value &&
        StorageFilterCore.TryGetFilter(container, out _) && StorageFilterCore.CanAcceptItem(container, item);
}
