/*
 * Stores each supported container's item filter on its ZDO and routes edits through the ZDO owner.
 * Read decodes either version 1 (two item keys) or version 2 (a newline payload) and caches the
 * result per ZDO until a stored field changes. Request sends the normalized selection together
 * with a snapshot of the current filter. The owner applies it directly. Otherwise an RPC carries
 * it to the owner, whose Apply rechecks access, range, in-use state and the snapshot, then writes
 * both formats and replies. The requester matches the reply to its pending id and raises
 * Completed. CanAccess combines the container's access check, distance and ward rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace VanillaChestItemCategory;

public static class StorageFilterPersistence
{
    public const string EnabledKey = "StorageFilter.Enabled";
    public const string ItemAKey = "StorageFilter.ItemA";
    public const string ItemBKey = "StorageFilter.ItemB";
    public const string VersionKey = "StorageFilter.Version";
    public const string ItemsKey = "StorageFilter.Items";

    /// <summary>
    /// Delegates over non-public game methods, created once through reflection when the type
    /// initializes.
    /// </summary>
    private static readonly Func<Container, long, bool> CheckAccess =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"), null, true);
    private static readonly Func<PrivateArea, bool> WardEnabled =
        AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"), null, true);
    private static readonly Func<PrivateArea, Vector3, float, bool> WardInside =
        AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"), null, true);
    private static readonly Func<PrivateArea, long, bool> WardPermitted =
        AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"), null, true);
    private static readonly FieldInfo AllWards = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    /// <summary>
    /// Maps an inventory to its container. Register fills it and Unregister empties it.
    /// </summary>
    internal static readonly Dictionary<Inventory, Container> Containers = new();
    /// <summary>
    /// Latest outstanding request id per container. A reply that carries a different id is ignored.
    /// </summary>
    private static readonly Dictionary<Container, int> Pending = new();

    private sealed class CachedFilter
    {
        internal string A, B, Items;
        internal int Version;
        internal bool Enabled;
        internal StorageFilter Value;
    }

    /// <summary>
    /// Keyed weakly, so an entry disappears together with its ZDO.
    /// </summary>
    private static readonly ConditionalWeakTable<ZDO, CachedFilter> Cache = new();
    private static readonly ConditionalWeakTable<ZDO, CachedFilter>.CreateValueCallback CreateCache = _ => new CachedFilter();

    public static StorageFilter Read(ZDO zdo)
    {
        // A ZDO that was never written reads as version 1, disabled, with empty item keys.
        var version = zdo.GetInt(VersionKey, 1);
        var enabled = zdo.GetBool(EnabledKey, false);
        // Only the fields of the active version are read. The others stay blank, so the cache
        // comparison ignores them.
        var a = version == 1 ? zdo.GetString(ItemAKey, "") : "";
        var b = version == 1 ? zdo.GetString(ItemBKey, "") : "";
        var items = version == 1 ? "" : zdo.GetString(ItemsKey, "");
        var cached = Cache.GetValue(zdo, CreateCache);
        // The cache is reused only while every raw stored value matches, so a write from any peer
        // invalidates it.
        if (cached.Value != null && cached.Version == version && cached.Enabled == enabled &&
            cached.A == a && cached.B == b && cached.Items == items)
            return cached.Value;

        var values = version == 1 ? new[] { a, b }
            : StorageFilter.TryDecode(items, out var decoded) ? decoded
            : Array.Empty<string>();
        cached.Value = new StorageFilter(enabled, values, version);
        cached.Version = version;
        cached.Enabled = enabled;
        cached.A = a;
        cached.B = b;
        cached.Items = items;
        return cached.Value;
    }

    internal static string Snapshot(Container container)
    {
        var filter = Read(container.GetComponent<ZNetView>().GetZDO());
        // Example: version 2, enabled, ids Wood and Stone give "2:True:Wood\nStone".
        return filter.Version.ToString(CultureInfo.InvariantCulture) + ":" + filter.Enabled + ":" +
            string.Join("\n", filter.PrefabIds);
    }

    // Completion belongs to the request, not to whichever container was later focused.
    public static event Action<Container, bool> Completed;
    /// <summary>
    /// Installs both RPC handlers for this container. The request handler replies only when this
    /// peer owns the view. The result handler accepts only replies from the current ZDO owner whose
    /// id matches the pending request.
    /// </summary>
    internal static void Register(Container container)
    {
        if (!StorageFilterCore.IsSupported(container)) return;
        // A later registration for the same inventory replaces the earlier one.
        Containers[container.GetInventory()] = container;
        var view = container.GetComponent<ZNetView>();
        view.Register<string, string, int>(RequestRpc, (sender, payload, expected, requestId) =>
        {
            var accepted = Apply(container, sender, payload, expected);
            if (view.IsValid() && view.IsOwner())
                view.InvokeRPC(sender, ResultRpc, requestId, accepted);
        });
        view.Register<int, bool>(ResultRpc, (sender, requestId, accepted) =>
        {
            if (!view.IsValid() || sender != view.GetZDO().GetOwner() ||
                !Pending.TryGetValue(container, out var pending) || pending != requestId) return;
            Pending.Remove(container);
            Completed?.Invoke(container, accepted);
        });
    }

    internal static void Unregister(Container container)
    {
        // Entries are found by value and copied to an array first, so the dictionary is not
        // modified during enumeration.
        foreach (var pair in Containers.Where(pair => pair.Value == container).ToArray()) Containers.Remove(pair.Key);
        if (container != null) Pending.Remove(container);
        var view = container ? container.GetComponent<ZNetView>() : null;
        if (view && view.IsValid()) { view.Unregister(RequestRpc); view.Unregister(ResultRpc); }
    }
    private const string RequestRpc = "VCIC_SetFilterV2";
    private const string ResultRpc = "VCIC_FilterResultV2";
    private const float EditRange = 10f;
    private static int nextRequest;

    public static bool Request(Container container, IEnumerable<string> values)
    {
        if (!Plugin.Enabled.Value || !StorageFilterCore.IsSupported(container) ||
            !StorageFilter.TryNormalize(values, out var selected) ||
            !CanAccess(container, Player.m_localPlayer, EditRange)) return false;
        var view = container.GetComponent<ZNetView>();
        var payload = string.Join("\n", selected);
        // The snapshot describes the filter as this peer sees it. The owner rejects the edit if
        // its own snapshot differs, so a change made in the meantime is never overwritten.
        var snapshot = Snapshot(container); var sender = ZNet.GetUID();
        // The owner writes directly and raises Completed synchronously.
        if (view.IsOwner())
        {
            var accepted = Apply(container, sender, payload, snapshot);
            Completed?.Invoke(container, accepted);
            return accepted;
        }

        // For a remote owner, true means only that the request was sent, and the outcome arrives
        // through Completed. A newer request to the same container replaces the pending id, so the
        // earlier reply is dropped.
        var requestId = ++nextRequest;
        Pending[container] = requestId;
        view.InvokeRPC(view.GetZDO().GetOwner(), RequestRpc, payload, snapshot, requestId);
        return true;
    }
    /// <summary>
    /// Finds the player whose view is owned by the sending peer. If none is found the result is
    /// null, and CanAccess then fails.
    /// </summary>
    private static Player SenderPlayer(long sender) => Player.GetAllPlayers().FirstOrDefault(player =>
    {
        var view = player ? player.GetComponent<ZNetView>() : null;
        return view && view.IsValid() && view.GetZDO().GetOwner() == sender;
    });

    internal static bool AuthorizeTransfer(Container container, long sender, long claimedPlayerId)
    {
        var player = SenderPlayer(sender);
        // The claimed player id must be the sender's own player. No range limit applies here.
        return player && player.GetPlayerID() == claimedPlayerId && CanAccess(container, player);
    }
    private static bool Apply(Container container, long sender, string payload, string expected)
    {
        if (!Plugin.Enabled.Value || !StorageFilterCore.IsSupported(container)) return false;
        var view = container.GetComponent<ZNetView>();
        var player = SenderPlayer(sender);
        // While the container is in use, only edits from this peer, the ZDO owner, pass.
        if (!view.IsOwner() || !CanAccess(container, player, EditRange) || (container.IsInUse() && sender != view.GetZDO().GetOwner()) ||
            Snapshot(container) != expected || !StorageFilter.TryDecode(payload, out var selected)) return false;

        var old = Read(view.GetZDO());
        // Each id must already be in the filter or be a known inventory item, so previously stored
        // ids are kept even if the catalog no longer lists them.
        foreach (var value in selected) if (!old.PrefabIds.Contains(value) && !ItemCatalog.IsInventoryItem(value)) return false;
        var zdo = view.GetZDO();
        // Writes the full list and its first two entries in the version 1 keys. Setting version 2
        // makes Read use the full list. The filter is enabled exactly when the selection is not
        // empty.
        zdo.Set(ItemsKey, string.Join("\n", selected));
        zdo.Set(ItemAKey, selected.ElementAtOrDefault(0) ?? "");
        zdo.Set(ItemBKey, selected.ElementAtOrDefault(1) ?? "");
        zdo.Set(VersionKey, 2);
        zdo.Set(EnabledKey, selected.Length > 0);
        return true;
    }
    internal static bool CanAccess(Container container, Player player, float range = float.PositiveInfinity)
    {
        // With the default infinite range there is no distance limit.
        if (!container || !player || !CheckAccess(container, player.GetPlayerID()) ||
            Vector3.Distance(container.transform.position, player.transform.position) > range) return false;

        if (!container.m_checkGuardStone) return true;

        var foundArea = false;
        // Access is granted by the first enabled ward covering the container where the player is
        // the creator or is permitted. If covering wards exist but none of them grants access,
        // access is denied. If no ward covers the container, access is allowed.
        foreach (var area in (List<PrivateArea>)AllWards.GetValue(null))
        {
            if (!area) continue;
            if (!WardEnabled(area) || !WardInside(area, container.transform.position, 0f))
                continue;
            foundArea = true;
            var piece = area.GetComponent<Piece>();
            // && binds tighter than ||, so this reads as (creator matches) or permitted.
            if (piece && piece.GetCreator() == player.GetPlayerID() || WardPermitted(area, player.GetPlayerID()))
                return true;
        }
        return !foundArea;
    }

    internal static bool CanMutate(Container container)
    {
        var view = container ? container.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !view.IsOwner() || !CanAccess(container, Player.m_localPlayer)) return false;
        // A container in use may still be changed when it is the one open in the filter UI.
        return !container.IsInUse() || StorageFilterUi.CurrentContainer == container;
    }

    internal static void Dispose()
    {
        // Unregister also removes entries from Containers. The final Clear drops entries for
        // destroyed containers that this loop skips.
        foreach (var container in Containers.Values.ToArray()) if (container) Unregister(container);
        Containers.Clear();
        Pending.Clear();
    }
}
