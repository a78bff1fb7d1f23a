// Stand-in for Valheim's Inventory: a width x height grid of item stacks with weights.
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
	private readonly string m_name;
	private readonly int m_width, m_height;
	private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

	/// <summary>
	/// bkg is dropped here, whereas Valheim's Inventory keeps it as its background sprite.
	/// </summary>
	public Inventory(string name, Sprite bkg, int w, int h)
	{
		m_name = name;
		m_width = w;
		m_height = h;
	}

	public int GetWidth() => m_width;
	public int GetHeight() => m_height;
	public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
	public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
	public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

	public float GetTotalWeight()
	{
		float total = 0f;
		foreach (ItemDrop.ItemData item in m_inventory) total += item.GetWeight();
		return total;
	}

	/// <summary>Stacks onto matching stacks first, then fills empty slots in row order. False when not all of it fits;
	/// what fit stays added.</summary>
	public bool AddItem(ItemDrop.ItemData item)
	{
		int left = item.m_stack;
		if (item.m_shared.m_maxStackSize > 1)
			foreach (ItemDrop.ItemData stack in m_inventory)
			{
				if (left == 0) break;
				if (!SameStack(stack, item.m_shared.m_name, item.m_worldLevel) || stack.m_quality != item.m_quality) continue;
				int moved = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
				stack.m_stack += moved;
				left -= moved;
			}
		while (left > 0)
		{
			Vector2i slot = FindEmptySlot();
			if (slot.x < 0) return false;
			int amount = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
			// An item that goes whole into one slot is added itself; parts of a split stack are copies.
			ItemDrop.ItemData added = amount == item.m_stack ? item : item.Clone();
			added.m_stack = amount;
			added.m_gridPos = slot;
			// Nothing signals the change here, while Valheim's Inventory notifies its change
			// handler after adding.
			m_inventory.Add(added);
			left -= added.m_stack;
		}
		return true;
	}

	public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
	{
		ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
		item.m_dropPrefab = prefab;
		item.m_stack = amount;
		item.m_worldLevel = Game.m_worldLevel;
		return AddItem(item) ? item : null;
	}

	public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

	public bool RemoveItem(ItemDrop.ItemData item, int amount)
	{
		if (!m_inventory.Contains(item)) return false;
		item.m_stack -= Mathf.Min(item.m_stack, amount);
		if (item.m_stack <= 0) m_inventory.Remove(item);
		return true;
	}

	public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
		m_inventory.Find(item => (isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name)
			&& (quality < 0 || item.m_quality == quality));

	public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
	{
		int count = 0;
		foreach (ItemDrop.ItemData item in m_inventory)
			if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
				count += item.m_stack;
		return count;
	}

	public int FindFreeStackSpace(string name, float worldLevel)
	{
		int space = 0;
		foreach (ItemDrop.ItemData item in m_inventory)
			if (SameStack(item, name, worldLevel)) space += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
		return space;
	}

	public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
	{
		if (stack <= 0) stack = item.m_stack;
		return GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize) + FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= stack;
	}

	private static bool SameStack(ItemDrop.ItemData item, string name, float worldLevel) =>
		item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel;

	private Vector2i FindEmptySlot()
	{
		for (int y = 0; y < m_height; y++)
			for (int x = 0; x < m_width; x++)
				if (!m_inventory.Exists(item => item.m_gridPos.x == x && item.m_gridPos.y == y)) return new Vector2i(x, y);
		return new Vector2i(-1, -1);
	}
}
