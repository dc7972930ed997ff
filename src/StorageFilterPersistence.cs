/*
 * Stores each container's item filter in its network ZDO and changes it only on the owning peer.
 * Read decodes either the version-1 pair of item keys or the newer item-list key and caches the
 * result per ZDO until any raw value changes. Request applies the change directly when the local
 * peer owns the container. Otherwise it sends the normalized ids and a snapshot of the current
 * filter to the owner, whose Apply checks plugin state, access, range, use, the snapshot and the
 * ids before writing. The result RPC is matched to the latest pending request id before Completed
 * is raised. CanAccess combines container access, distance and ward checks, and AuthorizeTransfer
 * and CanMutate both use it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VanillaChestItemCategory
{
    public static class StorageFilterPersistence
    {
        public const string EnabledKey = "StorageFilter.Enabled", ItemAKey = "StorageFilter.ItemA", ItemBKey = "StorageFilter.ItemB", VersionKey = "StorageFilter.Version", ItemsKey = "StorageFilter.Items";
        private const string RequestRpc = "VCIC_SetFilterV2", ResultRpc = "VCIC_FilterResultV2";
        /// <summary>
        /// Largest allowed distance between player and container for editing, in world units.
        /// </summary>
        private const float EditRange = 10f;
        /// <summary>
        /// These delegates and the field are bound through reflection to non-public game members.
        /// AllWards is read as a static list of every ward.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
        private static readonly Func<PrivateArea, bool> WardEnabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
        private static readonly Func<PrivateArea, Vector3, float, bool> WardInside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
        private static readonly Func<PrivateArea, long, bool> WardPermitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
        private static readonly System.Reflection.FieldInfo AllWards = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        internal static readonly Dictionary<Inventory, Container> Containers = new Dictionary<Inventory, Container>();
        /// <summary>
        /// Only the latest request id per container is kept, so a newer request makes the reply to
        /// an older one be ignored.
        /// </summary>
        private static readonly Dictionary<Container, int> Pending = new Dictionary<Container, int>();
        private sealed class CachedFilter { internal string A, B, Items; internal int Version; internal bool Enabled; internal StorageFilter Value; }
        /// <summary>
        /// The cache is keyed weakly by ZDO, so entries go away together with their ZDO.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZDO, CachedFilter> Cache = new System.Runtime.CompilerServices.ConditionalWeakTable<ZDO, CachedFilter>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZDO, CachedFilter>.CreateValueCallback CreateCache = _ => new CachedFilter();
        private static int nextRequest;

        public static event Action<Container, bool> Completed;

        public static StorageFilter Read(ZDO zdo)
        {
            // A missing version key is read as version 1, the format with two separate item keys.
            var version = zdo.GetInt(VersionKey, 1);
            var enabled = zdo.GetBool(EnabledKey, false);
            var a = version == 1 ? zdo.GetString(ItemAKey, "") : "";
            var b = version == 1 ? zdo.GetString(ItemBKey, "") : "";
            var items = version == 1 ? "" : zdo.GetString(ItemsKey, "");
            var cached = Cache.GetValue(zdo, CreateCache);
            // The cached filter is returned only when every raw value matches the one it was built
            // from. Any difference rebuilds it.
            if (cached.Value != null && cached.Version == version && cached.Enabled == enabled && cached.A == a && cached.B == b && cached.Items == items) return cached.Value;
            // Version 1 uses A and B as stored, even when empty. Other versions decode the list,
            // and a list that fails to decode gives no ids.
            string[] ids = version == 1 ? new[] { a, b } : StorageFilter.TryDecode(items, out var current) ? current : Array.Empty<string>();
            cached.Value = new StorageFilter(enabled, ids, version);
            cached.Version = version;
            cached.Enabled = enabled;
            cached.A = a;
            cached.B = b;
            cached.Items = items;
            return cached.Value;
        }

        internal static void Register(Container container)
        {
            if (!StorageFilterCore.IsSupported(container)) return;
            Containers[container.GetInventory()] = container;
            var view = container.GetComponent<ZNetView>();
            view.Register<string, string, int>(RequestRpc, (sender, payload, expected, requestId) =>
            {
                var accepted = Apply(container, sender, payload, expected);
                // Only the owning peer replies, sending the result and the request id back to the
                // sender.
                if (view.IsValid() && view.IsOwner()) view.InvokeRPC(sender, ResultRpc, requestId, accepted);
            });
            view.Register<int, bool>(ResultRpc, (sender, requestId, accepted) =>
            {
                // A result counts only if it comes from the current owner and carries the latest
                // id sent for this container.
                if (view.IsValid() && sender == view.GetZDO().GetOwner() && Pending.TryGetValue(container, out var id) && id == requestId)
                {
                    Pending.Remove(container);
                    Completed?.Invoke(container, accepted);
                }
            });
        }

        internal static void Unregister(Container container)
        {
            // Collects the keys into an array first, because removing entries while enumerating
            // the dictionary would throw.
            foreach (var pair in Containers.Where(pair => pair.Value == container).ToArray()) Containers.Remove(pair.Key);
            if (container != null) Pending.Remove(container);
            var view = container ? container.GetComponent<ZNetView>() : null;
            if (view && view.IsValid())
            {
                view.Unregister(RequestRpc);
                view.Unregister(ResultRpc);
            }
        }

        /// <summary>
        /// Describes the stored filter as text for optimistic concurrency. For example, version 2,
        /// enabled, and ids Wood and Stone give "2:True:Wood\nStone".
        /// </summary>
        internal static string Snapshot(Container container)
        {
            var filter = Read(container.GetComponent<ZNetView>().GetZDO());
            return filter.Version.ToString(CultureInfo.InvariantCulture) + ":" + filter.Enabled + ":" + string.Join("\n", filter.PrefabIds);
        }

        public static bool Request(Container container, IEnumerable<string> values)
        {
            if (!Plugin.Enabled.Value || !StorageFilterCore.IsSupported(container) || !StorageFilter.TryNormalize(values, out var normalized) || !CanAccess(container, Player.m_localPlayer, EditRange)) return false;
            var view = container.GetComponent<ZNetView>();
            var payload = string.Join("\n", normalized);
            var snapshot = Snapshot(container);
            var sender = ZNet.GetUID();
            // The owner applies the change at once and raises Completed before returning the
            // outcome.
            if (view.IsOwner())
            {
                var changed = Apply(container, sender, payload, snapshot);
                Completed?.Invoke(container, changed);
                return changed;
            }
            // A remote request returns true only to mean it was sent. The real outcome arrives
            // later through Completed.
            var id = ++nextRequest;
            Pending[container] = id;
            view.InvokeRPC(view.GetZDO().GetOwner(), RequestRpc, payload, snapshot, id);
            return true;
        }

        /// <summary>
        /// Finds the player whose network view is owned by the given peer, or null if none is.
        /// </summary>
        private static Player SenderPlayer(long sender) => Player.GetAllPlayers().FirstOrDefault(player =>
        {
            var view = player ? player.GetComponent<ZNetView>() : null;
            return view && view.IsValid() && view.GetZDO().GetOwner() == sender;
        });
        internal static bool AuthorizeTransfer(Container container, long sender, long claimedPlayerId)
        {
            var player = SenderPlayer(sender);
            // The claimed player id must belong to the sending peer, and no distance limit is
            // applied.
            return player && player.GetPlayerID() == claimedPlayerId && CanAccess(container, player, float.PositiveInfinity);
        }

        private static bool Apply(Container container, long sender, string payload, string expected)
        {
            if (!Plugin.Enabled.Value || !StorageFilterCore.IsSupported(container)) return false;
            var view = container.GetComponent<ZNetView>();
            var player = SenderPlayer(sender);
            // While the container is in use, only its owner can edit it. A snapshot mismatch means
            // the filter changed after the request was made, and the request is rejected.
            if (!view.IsOwner() || !CanAccess(container, player, EditRange) || container.IsInUse() && sender != view.GetZDO().GetOwner() || Snapshot(container) != expected || !StorageFilter.TryDecode(payload, out var ids)) return false;
            var current = Read(view.GetZDO());
            // Ids already in the filter may stay even if they are not inventory items, but new
            // ones must be. A single bad id rejects the whole change.
            foreach (var id in ids)
                if (!current.PrefabIds.Contains(id) && !ItemCatalog.IsInventoryItem(id)) return false;
            var zdo = view.GetZDO();
            // Writes the list and also the first two ids to the legacy keys. Enabled follows
            // whether any id is present, so an empty payload turns the filter off.
            zdo.Set(ItemsKey, string.Join("\n", ids));
            zdo.Set(ItemAKey, ids.ElementAtOrDefault(0) ?? "");
            zdo.Set(ItemBKey, ids.ElementAtOrDefault(1) ?? "");
            zdo.Set(VersionKey, StorageFilter.CurrentVersion);
            zdo.Set(EnabledKey, ids.Length > 0);
            return true;
        }

        internal static bool CanAccess(Container container, Player player, float range = float.PositiveInfinity)
        {
            if (!container || !player || !CheckAccess(container, player.GetPlayerID()) || Vector3.Distance(container.transform.position, player.transform.position) > range) return false;
            // Containers that do not check guard stones skip the ward test.
            if (!container.m_checkGuardStone) return true;
            var protectedArea = false;
            // Access is granted if any enabled ward covering the container was built by the player
            // or permits them. Coverage only by other wards denies it, and no coverage allows it.
            foreach (var area in (List<PrivateArea>)AllWards.GetValue(null))
            {
                if (!area || !WardEnabled(area) || !WardInside(area, container.transform.position, 0)) continue;
                protectedArea = true;
                var piece = area.GetComponent<Piece>();
                if (piece && piece.GetCreator() == player.GetPlayerID() || WardPermitted(area, player.GetPlayerID())) return true;
            }
            return !protectedArea;
        }

        internal static bool CanMutate(Container container)
        {
            var view = container ? container.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !view.IsOwner() || !CanAccess(container, Player.m_localPlayer)) return false;
            // An in-use container can still be edited when it is the one the local filter UI has
            // open.
            return !container.IsInUse() || StorageFilterUi.CurrentContainer == container;
        }

        internal static void Dispose()
        {
            foreach (var container in Containers.Values.ToArray()) if (container) Unregister(container);
            Containers.Clear();
            Pending.Clear();
        }
    }
}
