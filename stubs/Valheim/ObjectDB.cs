// Stand-in for Valheim's ObjectDB: the item prefabs, recipes and terrain operations, looked up by name hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<GameObject> m_items = new List<GameObject>();
	public List<Recipe> m_recipes = new List<Recipe>();
	public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
	private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		instance = this;
		UpdateRegisters();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void CopyOtherDB(ObjectDB other)
	{
		m_items = new List<GameObject>(other.m_items);
		m_recipes = new List<Recipe>(other.m_recipes);
		m_terrainOps = new List<TerrainOp>(other.m_terrainOps);
		UpdateRegisters();
	}

	private void UpdateRegisters()
	{
		m_itemByHash.Clear();
		foreach (GameObject item in m_items)
			if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
	}

	public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

	public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}
