// Stand-in for the game's items (ItemDrop, ObjectDB, Inventory): not the game. An inventory is a
// grid of slots with stacking; every add funnels into one placement routine. The methods the
// plug-in patches are not inlined, or a patch would be skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        // This stub hashes with FNV-1a, while the game's own GetStableHashCode uses a different
        // string hash. So hashes from this stub do not equal those the game computes or saves.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        /// <summary>
        /// This enum has fewer members than the game's ItemType and numbers them straight through.
        /// The integer values therefore differ from the game's (there Bow comes before Shield);
        /// only the names carry over.
        /// </summary>
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Shield, Helmet, Chest, Legs, Customization, Trophy, Torch, Misc, Tool, Fish }

        public int m_stack = 1;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        /// <summary>The prefab an item in an inventory was made from; not set on the prefab's own data.</summary>
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy sharing the same shared data.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name;
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public ItemData.ItemType m_itemType = ItemData.ItemType.Misc;
        public int m_maxStackSize = 1;
        public Sprite[] m_icons = Array.Empty<Sprite>();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(prefab => prefab && prefab.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(prefab => prefab && prefab.name.GetStableHashCode() == hash);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ContainsItemByName(string name) => m_inventory.Exists(item => item.m_shared.m_name == name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop.ItemData item = Create(prefab, 1);
        return item != null && Room(item) >= (stack < 0 ? 1 : stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item) => AddCreated(item) != null;

    /// <summary>A copy into one slot: an empty one, or a stack of the same kind with room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        if (target == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (target.IsSameType(item) && target.m_stack + amount <= target.m_shared.m_maxStackSize) target.m_stack += amount;
        else return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount) => AddCreated(Create(prefab, amount));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack) => AddCreated(Create(ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null, stack));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(int prefabHash, int amount) => AddCreated(Create(ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabHash) : null, amount));

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory.ContainsItem(item) && AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (!fromInventory.ContainsItem(item) || !AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Moves every stackable item of the other inventory whose kind this one already holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_shared.m_maxStackSize <= 1 || !ContainsItemByName(item.m_shared.m_name)) continue;
            int stack = item.m_stack;
            MoveItemToThis(fromInventory, item);
            if (!fromInventory.ContainsItem(item)) moved += stack;
        }
        return moved;
    }

    /// <summary>Replaces the contents with saved ones (a line per item: prefab, stack, x, y), each added through AddItem.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(string data)
    {
        m_inventory.Clear();
        foreach (string[] fields in data.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(',')))
        {
            int stack = int.Parse(fields[1], CultureInfo.InvariantCulture);
            ItemDrop.ItemData item = Create(ObjectDB.instance.GetItemPrefab(fields[0]), stack);
            if (item != null) AddItem(item, stack, int.Parse(fields[2], CultureInfo.InvariantCulture), int.Parse(fields[3], CultureInfo.InvariantCulture));
        }
        Changed();
    }

    internal void Restore(ItemDrop.ItemData item, Vector2i position)
    {
        item.m_gridPos = position;
        m_inventory.Add(item);
        Changed();
    }

    private static ItemDrop.ItemData Create(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return item;
    }

    private ItemDrop.ItemData AddCreated(ItemDrop.ItemData item)
    {
        if (item == null || Room(item) < item.m_stack) return null;
        Place(item);
        return item;
    }

    /// <summary>Free room for the kind: the rest of its stacks, and every empty slot.</summary>
    private int Room(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        return m_inventory.Where(held => held.IsSameType(item)).Sum(held => Math.Max(0, max - held.m_stack)) + (m_width * m_height - m_inventory.Count) * max;
    }

    /// <summary>Tops up stacks of the same kind, then puts the rest in the first empty slot.</summary>
    private void Place(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData held in m_inventory.Where(held => held.IsSameType(item)).ToArray())
        {
            int moved = Math.Min(item.m_stack, Math.Max(0, held.m_shared.m_maxStackSize - held.m_stack));
            held.m_stack += moved;
            item.m_stack -= moved;
        }
        for (int slot = 0; item.m_stack > 0; slot++)
        {
            if (GetItemAt(slot % m_width, slot / m_width) != null) continue;
            item.m_gridPos = new Vector2i(slot % m_width, slot / m_width);
            m_inventory.Add(item);
            break;
        }
        Changed();
    }

    private void Changed() => m_onChanged?.Invoke();
}
