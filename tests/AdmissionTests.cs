/*
 * Checks that a filtered chest's inventory refuses items its filter does not name on every add
 * path, while still taking named ones. It also checks that loading saved contents bypasses the
 * filter, and how manual drops, swaps, ownership and the plugin settings change the outcome. The
 * second class sends open and stack requests, with claimed player ids, to a chest owned by another
 * peer, and checks what the local player then sees. Every test starts from its constructor's
 * state: a chest filtered to Wood.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VanillaChestItemCategory.Tests;

public class AdmissionTests : PluginTest
{
    /// <summary>
    /// The text MessageHud must show after a manual drop or move of an item the filter refuses.
    /// </summary>
    private const string Rejected = "This chest does not take that item";
    private readonly Container chest;
    private readonly Inventory inventory;
    private readonly InventoryGui gui;

    public AdmissionTests()
    {
        gui = InventoryGui.instance;
        chest = Chest();
        inventory = chest.GetInventory();
        // Only Wood is named, so Stone and Resin serve as the refused items throughout.
        Filter(chest, "Wood");
    }

    [Fact]
    public void FilteredChestRefusesUnnamedItemsOnEveryAddAndTakesNamedOnes()
    {
        // Each overload is tried in turn: the bool ones must return false and the item-returning
        // ones null for Stone, leaving the chest empty.
        GameObject stone = ObjectDB.instance.GetItemPrefab("Stone"), wood = ObjectDB.instance.GetItemPrefab("Wood");
        Assert.False(inventory.CanAddItem(Item("Stone")));
        Assert.False(inventory.CanAddItem(stone));
        Assert.False(inventory.AddItem(Item("Stone")));
        Assert.False(inventory.AddItem(Item("Stone"), 1, 0, 0));
        Assert.Null(inventory.AddItem(stone, 1));
        Assert.Null(inventory.AddItem("Stone", 1));
        Assert.Null(inventory.AddItem("Stone".GetStableHashCode(), 1));
        Assert.Empty(inventory.GetAllItems());

        Assert.True(inventory.CanAddItem(Item("Wood")));
        Assert.True(inventory.CanAddItem(wood));
        Assert.True(inventory.AddItem(Item("Wood")));
        Assert.True(inventory.AddItem(Item("Wood"), 1, 4, 1));
        Assert.NotNull(inventory.AddItem(wood, 1));
        Assert.NotNull(inventory.AddItem("Wood", 1));
        Assert.NotNull(inventory.AddItem("Wood".GetStableHashCode(), 1));
        // Five successful adds of one wood each must total 5.
        Assert.Equal(5, inventory.CountItems("$item_wood"));
        // None of these programmatic adds may post a message; the refusal text is expected only
        // after manual moves.
        Assert.Empty(MessageHud.instance.m_messages);
    }

    [Fact]
    public void LoadRestoresSavedContentsTheFilterWouldRefuse()
    {
        // One line per saved item; Stone must come back with its 5 despite the filter.
        inventory.Load("Stone,5,0,0\nWood,3,1,0");
        Assert.Equal((5, 3), (inventory.CountItems("$item_stone"), inventory.CountItems("$item_wood")));
        Assert.False(inventory.AddItem(Item("Stone")));
        // Admission.Loading must be back to 0 once Load returns, which is why the Stone add just
        // above is refused again.
        Assert.Equal(0, Admission.Loading);
    }

    [Fact]
    public void ManualDropAndMoveOfARefusedItemFailWithTheRejectedMessage()
    {
        Inventory own = Player.GetInventory();
        ItemDrop.ItemData stone = own.AddItem("Stone", 5), wood = own.AddItem("Wood", 5);
        gui.Show(chest);
        // The failed drop shows Rejected, and the messages are cleared so the next assertion sees
        // only the move's own message.
        Assert.False(gui.m_containerGrid.DropItem(own, stone, 5, new Vector2i(0, 0)));
        Assert.Equal(Rejected, LastMessage);
        MessageHud.instance.m_messages.Clear();
        gui.OnSelectedItem(gui.m_playerGrid, stone, stone.m_gridPos);
        Assert.Equal(Rejected, LastMessage);
        Assert.Equal(5, own.CountItems("$item_stone"));

        // Two wood dropped plus the remaining three moved by selecting the stack put all 5 in the
        // chest.
        Assert.True(gui.m_containerGrid.DropItem(own, wood, 2, new Vector2i(0, 0)));
        gui.OnSelectedItem(gui.m_playerGrid, wood, wood.m_gridPos);
        Assert.Equal(5, inventory.CountItems("$item_wood"));
        // Both Admission counters must be back to 0, so no manual or loading state outlives the
        // operation.
        Assert.Equal((0, 0), (Admission.Manual, Admission.Loading));
    }

    [Fact]
    public void ItemsAlreadyInsideMoveFreelyInsideTheChest()
    {
        inventory.Load("Stone,5,0,0");
        gui.Show(chest);
        ItemDrop.ItemData stone = inventory.GetItemAt(0, 0);
        // Stone loaded in spite of the filter may still be split inside the chest: 2 of the 5 go
        // to slot (3,1).
        Assert.True(gui.m_containerGrid.DropItem(inventory, stone, 2, new Vector2i(3, 1)));
        Assert.Equal(2, inventory.GetItemAt(3, 1).m_stack);
    }

    [Fact]
    public void SwapMustFitBothWays()
    {
        // Dropping wood onto the chest's Stone slot swaps the Stone into the other chest, so each
        // side's filter must accept what it receives. The drop fails until the other chest also
        // names Stone.
        Container other = StandInWorld.SpawnChest("piece_chest", new Vector3(0f, 0f, 3f), 100);
        Filter(other, "Wood");
        ItemDrop.ItemData wood = other.GetInventory().AddItem("Wood", 4);
        inventory.Load("Stone,5,0,0");
        Filter(chest, "Wood", "Stone");
        gui.Show(chest);
        Assert.False(gui.m_containerGrid.DropItem(other.GetInventory(), wood, 4, new Vector2i(0, 0)));
        Assert.Equal(Rejected, LastMessage);
        Assert.Equal("$item_stone", inventory.GetItemAt(0, 0).m_shared.m_name);

        Filter(other, "Wood", "Stone");
        Assert.True(gui.m_containerGrid.DropItem(other.GetInventory(), wood, 4, new Vector2i(0, 0)));
        Assert.Equal("$item_wood", inventory.GetItemAt(0, 0).m_shared.m_name);
        Assert.Equal(5, other.GetInventory().CountItems("$item_stone"));
    }

    [Fact]
    public void ManualDropPassesWithBlockManualInvalidItemsOff()
    {
        // With this setting off, a manual drop of Stone succeeds, while the programmatic add below
        // is still refused.
        Plugin.BlockManualInvalidItems.Value = false;
        ItemDrop.ItemData stone = Player.GetInventory().AddItem("Stone", 5);
        gui.Show(chest);
        Assert.True(gui.m_containerGrid.DropItem(Player.GetInventory(), stone, 5, new Vector2i(0, 0)));
        Assert.False(inventory.AddItem(Item("Stone")));
    }

    [Fact]
    public void MovesNeedMutateRightsOnEachFilteredSide()
    {
        inventory.AddItem("Wood", 5);
        ItemDrop.ItemData wood = inventory.GetItemAt(0, 0);
        // Another connected peer now owns the chest, so the moves must leave all 5 wood inside.
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.Connect());
        Player.GetInventory().MoveItemToThis(inventory, wood);
        Assert.False(Player.GetInventory().MoveItemToThis(inventory, wood, 1, 0, 0));
        Assert.Equal(5, inventory.CountItems("$item_wood"));

        // Owning the chest and marking it in use is still not enough. Only once the inventory
        // window shows this chest do all 5 wood reach the player.
        chest.GetComponent<ZNetView>().ClaimOwnership();
        chest.SetInUse(true);
        Player.GetInventory().MoveItemToThis(inventory, wood);
        Assert.Equal(5, inventory.CountItems("$item_wood"));
        gui.Show(chest);
        Player.GetInventory().MoveItemToThis(inventory, wood);
        Assert.Equal(5, Player.GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void NothingIsCheckedWithThePluginDisabled()
    {
        // With Enabled off, Stone is taken, and so is Resin even after another peer takes
        // ownership.
        Plugin.Enabled.Value = false;
        Assert.True(inventory.AddItem(Item("Stone")));
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.Connect());
        Assert.True(inventory.AddItem(Item("Resin")));
    }

    [Fact]
    public void AnAddOnANonOwnerIsRefusedEvenForANamedItem_ButAProbeSaysYes()
    {
        // With another peer owning the chest, the probe answers true for Wood while the add itself
        // is refused.
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.Connect());
        Assert.True(inventory.CanAddItem(Item("Wood")));
        Assert.False(inventory.AddItem(Item("Wood")));
    }
}

public class TransferRequestTests : PluginTest
{
    private readonly long owner;
    private readonly Container chest;

    public TransferRequestTests()
    {
        // A second peer takes ownership of the chest, and Ask addresses each request to it with a
        // claimed player id.
        owner = ZNet.Connect();
        chest = Chest();
        Filter(chest, "Wood");
        chest.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
    }

    private void Ask(string rpc, long claimedPlayerID) => chest.GetComponent<ZNetView>().InvokeRPC(owner, rpc, claimedPlayerID);

    [Fact]
    public void OpenRequestClaimingAnotherPlayersIdIsAnsweredFalse()
    {
        // The id 999 is not the local player's, so the request is answered false: the window stays
        // shut and the busy message shows. A normal Interact then opens the chest and makes it the
        // dialog's current container.
        Ask("RPC_RequestOpen", 999);
        Assert.False(InventoryGui.IsVisible());
        Assert.False(chest.IsInUse());
        Assert.Equal("Someone else is using this", LastMessage);

        chest.Interact(Player);
        Assert.True(InventoryGui.IsVisible());
        Assert.True(chest.IsInUse());
        Assert.True(StorageFilterUi.CurrentContainer == chest);
    }

    [Fact]
    public void RequestsFromAPlayerWithoutAccessAreAnsweredFalse()
    {
        // A private chest created by 300 with Wood stored; the request claiming 100 gets the same
        // refusal as a wrong id.
        Container personal = Chest("piece_chest_private", creator: 300);
        Store(personal, "Wood");
        personal.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
        personal.GetComponent<ZNetView>().InvokeRPC(owner, "RPC_RequestOpen", 100L);
        Assert.False(InventoryGui.IsVisible());
        Assert.Equal("Someone else is using this", LastMessage);
    }

    [Fact]
    public void StackRequestIsAnsweredFalseOrStacksAsTheGameWould()
    {
        Inventory own = Player.GetInventory();
        own.AddItem("Wood", 10);
        own.AddItem("Stone", 10);
        // The stack request claiming 999 moves nothing. StackAll by the real player then moves the
        // 10 wood the filter names and leaves the 10 stone.
        Ask("RPC_RequestStack", 999);
        Assert.Equal(10, own.CountItems("$item_wood"));

        chest.StackAll(Player);
        Assert.Equal((0, 10), (own.CountItems("$item_wood"), own.CountItems("$item_stone")));
        Assert.Equal(10, chest.GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void UnfilteredChestAnswersAsTheGameDoes()
    {
        // With the filter cleared, the same wrong-id request opens the window as the game would.
        StorageFilterCore.ClearFilter(chest);
        Ask("RPC_RequestOpen", 999);
        Assert.True(InventoryGui.IsVisible());
    }
}
