// Stand-in for the game's inventory: a grid of item stacks. Adding tops up stacks of the same
// item to their max stack size, then takes the first free cell, and fails when it does not all
// fit; moving removes from the source what it adds here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Inventory
{
    private int m_width;
    private int m_height;
    private readonly List<ItemData> m_inventory = new List<ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The game's Inventory is also made with a name and a background sprite; this stub takes only
    /// the grid width and height.
    /// </summary>
    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemData> GetAllItems() => m_inventory;

    public float SlotsUsedPercentage() => (float)m_inventory.Count / (m_width * m_height) * 100f;

    private ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    private int FreeCells()
    {
        int free = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                free += GetItemAt(x, y) == null ? 1 : 0;
        return free;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemData item, int stack = -1)
    {
        if (stack <= 0)
            stack = item.m_stack;
        int room = FreeCells() * item.m_shared.m_maxStackSize + m_inventory
            .Where(other => other.m_shared.m_name == item.m_shared.m_name)
            .Sum(other => Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack));
        return room >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>
    /// The item itself takes the first free cell with what the top-ups leave of it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemData item)
    {
        if (!CanAddItem(item))
            return false;
        foreach (ItemData other in m_inventory.Where(other => other.m_shared.m_name == item.m_shared.m_name).ToList())
        {
            int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            if (moved > 0)
            {
                other.m_stack += moved;
                item.m_stack -= moved;
            }
        }
        while (item.m_stack > 0)
        {
            ItemData placed = item.m_stack > item.m_shared.m_maxStackSize ? item.Clone() : item;
            placed.m_stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
            if (placed != item)
                item.m_stack -= placed.m_stack;
            placed.m_gridPos = FirstFreeCell();
            m_inventory.Add(placed);
            if (placed == item)
                break;
        }
        Changed();
        return true;
    }

    private Vector2i FirstFreeCell()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                    return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Puts amount of the item into cell (x, y): a copy in an empty cell, or onto the same item
    /// there when mergeStacks allows and it has room.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemData item, int amount, int x, int y, bool mergeStacks)
    {
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
            return false;
        ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else if (mergeStacks && there != item && there.m_shared.m_name == item.m_shared.m_name &&
            there.m_stack + amount <= there.m_shared.m_maxStackSize)
        {
            there.m_stack += amount;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemData item)
    {
        if (!fromInventory.m_inventory.Remove(item))
            return false;
        if (!AddItem(item))
        {
            fromInventory.m_inventory.Add(item);
            return false;
        }
        fromInventory.Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (!fromInventory.m_inventory.Contains(item) || !AddItem(item, amount, x, y, true))
            return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        return true;
    }

    private void Changed() => m_onChanged?.Invoke();
}
