// Stand-in for Valheim's Plant, Pickable and DropTable: a plant piece's settings, a pickable whose picked
// state lives in its ZDO, and weighted random drop tables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class Plant : MonoBehaviour
{
	/// <summary>
	/// Fields only: nothing here grows the plant into m_grownPrefabs over time, as Valheim's Plant
	/// does.
	/// </summary>
	public string m_name = "Plant";
	public bool m_needCultivatedGround;
	public float m_attachDistance;
	public float m_growRadius = 1f;
	public GameObject[] m_grownPrefabs = new GameObject[0];
	public Heightmap.Biome m_biome;
	public bool m_tolerateHeat;
	public bool m_tolerateCold;
}

public partial class Pickable : MonoBehaviour
{
	public GameObject m_itemPrefab;
	public int m_amount = 1;
	public int m_minAmountScaled = 1;
	public bool m_dontScale;
	public DropTable m_extraDrops = new DropTable();
	public float m_spawnOffset = 0.5f;
	public bool m_spawnOffsetLocalTransform;
	public EffectList m_pickEffector = new EffectList();
	public bool m_pickEffectAtSpawnPoint;
	public bool m_defaultPicked;
	public bool m_defaultEnabled = true;
	private ZNetView m_nview;
	private bool m_picked;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		if (m_nview == null || m_nview.GetZDO() == null)
			return;
		m_picked = m_nview.GetZDO().GetBool("picked", m_defaultPicked);
		m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
	}

	/// <summary>1 while the crop is enabled (ZDO "enabled"), else 0.</summary>
	public int GetEnabled => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("enabled", m_defaultEnabled ? 1 : 0) : 0;

	public bool GetPicked() => m_picked;

	public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !m_picked;

	public void RPC_SetPicked(long sender, bool picked)
	{
		m_picked = picked;
		if (m_nview.IsOwner())
			m_nview.GetZDO().Set("picked", picked);
	}
}

[Serializable]
public partial class DropTable
{
	[Serializable]
	public partial struct DropData
	{
		public GameObject m_item;
		public int m_stackMin;
		public int m_stackMax;
		public float m_weight;
		public bool m_dontScale;
	}

	public List<DropData> m_drops = new List<DropData>();
	public int m_dropMin = 1;
	public int m_dropMax = 1;
	public float m_dropChance = 1f;
	public bool m_oneOfEach;

	public bool IsEmpty() => m_drops.Count == 0;

	/// <summary>One entry per item unit, as in the game.</summary>
	public List<GameObject> GetDropList()
	{
		List<GameObject> list = new List<GameObject>();
		foreach ((GameObject item, int stack) in Roll())
			for (int i = 0; i < stack; i++)
				list.Add(item);
		return list;
	}

	public List<ItemDrop.ItemData> GetDropListItems()
	{
		List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
		foreach ((GameObject item, int stack) in Roll())
		{
			ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData.Clone();
			data.m_dropPrefab = item;
			data.m_stack = stack;
			list.Add(data);
		}
		return list;
	}

	/// <summary>Between m_dropMin and m_dropMax picks by weight (each entry once when m_oneOfEach), each with a stack in its range.</summary>
	private List<(GameObject item, int stack)> Roll()
	{
		List<(GameObject, int)> result = new List<(GameObject, int)>();
		if (m_drops.Count == 0 || Random.value > m_dropChance)
			return result;
		List<DropData> pool = new List<DropData>(m_drops);
		for (int count = Random.Range(m_dropMin, m_dropMax + 1); count > 0 && pool.Count > 0; count--)
		{
			float total = 0f;
			foreach (DropData drop in pool)
				total += drop.m_weight;
			float pick = Random.Range(0f, total);
			int index = 0;
			while (index < pool.Count - 1 && (pick -= pool[index].m_weight) > 0f)
				index++;
			DropData chosen = pool[index];
			if (chosen.m_item != null)
				result.Add((chosen.m_item, Mathf.Max(1, Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1))));
			if (m_oneOfEach)
				pool.RemoveAt(index);
		}
		return result;
	}
}
