/*
 * Ranks containers as destinations for an item using their storage filters. Priority uses the
 * filter's ranking for the item's prefab id when the plugin and the radius integration are both
 * on, and otherwise 2. OrderDestinations drops null containers and containers that cannot take the
 * item, then sorts by priority ascending, then squared distance, then the ZDO id compared by
 * ordinal order as a final tie-breaker. IsExplicitDestination is true only when the integration is
 * on, the container has a filter and it accepts the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VanillaChestItemCategory
{
    public static class StorageFilterRouting
    {
        public static int Priority(Container container, ItemDrop.ItemData item) => Plugin.Enabled.Value && Plugin.FilterRadiusIntegrationEnabled.Value && StorageFilterCore.TryGetFilter(container, out var filter) ? filter.Priority(StorageFilterCore.PrefabId(item)) : 2;
        public static IEnumerable<Container> OrderDestinations(IEnumerable<Container> containers, ItemDrop.ItemData item, Vector3 origin) =>
            containers.Where(c => c && StorageFilterCore.CanAcceptItem(c, item)).OrderBy(c => Priority(c, item)).ThenBy(c => Vector3.SqrMagnitude(c.transform.position - origin)).ThenBy(c => c.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), StringComparer.Ordinal);
        public static bool IsExplicitDestination(Container container, ItemDrop.ItemData item) => Plugin.Enabled.Value && Plugin.FilterRadiusIntegrationEnabled.Value && StorageFilterCore.TryGetFilter(container, out _) && StorageFilterCore.CanAcceptItem(container, item);
    }
}
