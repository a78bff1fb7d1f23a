// Stand-in for Valheim's ZNetScene: the networked prefabs by name hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	public List<GameObject> m_prefabs = new List<GameObject>();
	public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
	/// <summary>Name hash to prefab; hosts that add prefabs after Awake put them here too.</summary>
	public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		instance = this;
		foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
		foreach (GameObject prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
	}

	public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

	public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}
