// Stand-in for the game's build pieces (Container, Piece, PrivateArea wards, ships, carts,
// tombstones): not the game. A chest keeps its inventory, answers open and stack requests on its
// owner through RPCs, and its in-use flag lives in its ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

/// <summary>Marks a ship; a plain stand-in.</summary>
public class Ship : MonoBehaviour { }

/// <summary>Marks a cart; a plain stand-in.</summary>
public class Vagon : MonoBehaviour { }

/// <summary>Marks a tombstone; a plain stand-in.</summary>
public class TombStone : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    private long m_creator;
    public long GetCreator() => m_creator;
    public void SetCreator(long playerID) => m_creator = playerID;
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private readonly List<long> m_permitted = new List<long>();
    private bool m_enabled = true;
    public float m_radius = 32f;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public void SetEnabled(bool enabled) => m_enabled = enabled;
    public void AddPermitted(long playerID) => m_permitted.Add(playerID);
    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
}

public class Container : MonoBehaviour, Hoverable
{
    public enum PrivacySetting { Private, Public }
    public string m_name = "Container";
    public int m_width = 8, m_height = 4;
    public bool m_checkGuardStone = true;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private ZNetView m_nview;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
    }

    private void OnDestroy() => OnDestroyed();

    /// <summary>The chest is gone: it leaves the GUI if the GUI shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (InventoryGui.instance && InventoryGui.instance.IsContainerOpen(this)) InventoryGui.instance.Hide();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>A private chest opens only for the player who built it.</summary>
    public bool CheckAccess(long playerID)
    {
        Piece piece = GetComponent<Piece>();
        return m_privacy != PrivacySetting.Private || piece && piece.GetCreator() == playerID;
    }

    public bool IsInUse() => m_nview.GetZDO().GetBool("InUse");
    public void SetInUse(bool inUse) => m_nview.GetZDO().Set("InUse", inUse);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    /// <summary>The local player asks the owner to open the chest.</summary>
    public void Interact(Player player) => m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_RequestOpen", player.GetPlayerID());

    /// <summary>The local player asks the owner to stack their items into the chest.</summary>
    public void StackAll(Player player) => m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_RequestStack", player.GetPlayerID());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted) SetInUse(true);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", granted);
    }

    /// <summary>The requester takes ownership of the chest it now writes, and shows it.</summary>
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (!granted)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        m_nview.ClaimOwnership();
        InventoryGui.instance.Show(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "RPC_StackResponse", !IsInUse() && CheckAccess(playerID));
    }

    private void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        m_nview.ClaimOwnership();
        m_inventory.StackAll(Player.m_localPlayer.GetInventory());
    }
}
