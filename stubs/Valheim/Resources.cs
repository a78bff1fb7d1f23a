// Stand-in for Valheim's natural resources (TreeBase, TreeLog, MineRock, MineRock5, Destructible): a hit goes
// to the ZDO owner's RPC handler, health lives in the ZDO, and a broken one spawns its item drops and is destroyed.
// Trees and logs take chop damage, rocks pickaxe damage; a hit below m_minToolTier does nothing.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// No hit or destroy effects play in these stubs, and no damage modifiers apply: only the chop or
/// pickaxe part of a hit is taken off. The game's trees, logs, rocks and destructibles have both
/// effects and damage modifiers.
/// </summary>
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

internal static partial class Nature
{
	/// <summary>On the owner only: takes damage off the health kept in the ZDO under key; true once it reaches 0.</summary>
	internal static bool Wear(ZNetView view, string key, float health, int minToolTier, HitData hit, float damage)
	{
		if (view == null || !view.IsValid() || !view.IsOwner() || hit.m_toolTier < minToolTier || damage <= 0f)
			return false;
		ZDO zdo = view.GetZDO();
		float left = zdo.GetFloat(key, health);
		if (left <= 0f)
			return false;
		zdo.Set(key, left - damage);
		return left - damage <= 0f;
	}

	internal static void Drop(DropTable table, Vector3 position)
	{
		foreach (GameObject item in table.GetDropList())
			Object.Instantiate(item, position + new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(0.3f, 0.8f), Random.Range(-0.5f, 0.5f)), Quaternion.identity);
	}
}

public partial class TreeBase : MonoBehaviour, IDestructible
{
	public float m_health = 200f;
	public int m_minToolTier;
	public DropTable m_dropWhenDestroyed = new DropTable();
	/// <summary>Spawned lying in the hit's direction when the tree falls.</summary>
	public GameObject m_logPrefab;
	public GameObject m_stubPrefab;
	private ZNetView m_nview;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
	}

	public DestructibleType GetDestructibleType() => DestructibleType.Tree;

	public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RPC_Damage(long sender, HitData hit)
	{
		if (!Nature.Wear(m_nview, "health", m_health, m_minToolTier, hit, hit.m_damage.m_chop))
			return;
		Vector3 at = transform.position;
		Vector3 fall = Vector3.ProjectOnPlane(hit.m_dir, Vector3.up);
		fall = fall.sqrMagnitude < 0.01f ? transform.forward : fall.normalized;
		Nature.Drop(m_dropWhenDestroyed, at);
		m_nview.Destroy();
		if (m_stubPrefab != null)
			Instantiate(m_stubPrefab, at, transform.rotation);
		if (m_logPrefab != null)
			Instantiate(m_logPrefab, at + fall * 4f + Vector3.up * 0.5f, Quaternion.LookRotation(fall));
	}
}

public partial class TreeLog : MonoBehaviour, IDestructible
{
	public float m_health = 60f;
	public int m_minToolTier;
	public DropTable m_dropWhenDestroyed = new DropTable();
	private ZNetView m_nview;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
	}

	public DestructibleType GetDestructibleType() => DestructibleType.Tree;

	public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RPC_Damage(long sender, HitData hit)
	{
		if (!Nature.Wear(m_nview, "health", m_health, m_minToolTier, hit, hit.m_damage.m_chop))
			return;
		Nature.Drop(m_dropWhenDestroyed, transform.position);
		m_nview.Destroy();
	}
}

/// <summary>A rock of hit areas (its colliders): each area has its own health and drops; the rock goes when all are broken.</summary>
public partial class MineRock : MonoBehaviour, IDestructible
{
	public float m_health = 80f;
	public int m_minToolTier;
	public DropTable m_dropItems = new DropTable();
	private Collider[] m_hitAreas;
	private ZNetView m_nview;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_hitAreas = GetComponentsInChildren<Collider>();
		m_nview.Register<HitData, int>("Hit", RPC_Hit);
	}

	public DestructibleType GetDestructibleType() => DestructibleType.Default;

	public void Damage(HitData hit) => m_nview.InvokeRPC("Hit", hit, Array.IndexOf(m_hitAreas, hit.m_hitCollider));

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
	{
		if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length ||
			!Nature.Wear(m_nview, "Health" + hitAreaIndex, m_health, m_minToolTier, hit, hit.m_damage.m_pickaxe))
			return;
		Collider area = m_hitAreas[hitAreaIndex];
		Nature.Drop(m_dropItems, area.transform.position);
		for (int index = 0; index < m_hitAreas.Length; index++)
		{
			if (m_nview.GetZDO().GetFloat("Health" + index, m_health) > 0f)
			{
				area.gameObject.SetActive(false);
				return;
			}
		}
		m_nview.Destroy();
	}
}

public partial class MineRock5 : MonoBehaviour, IDestructible
{
	/// <summary>
	/// This stub keeps one health for the whole rock, where the game's MineRock5 keeps a health for
	/// each of its hit areas.
	/// </summary>
	public float m_health = 100f;
	public int m_minToolTier;
	public DropTable m_dropItems = new DropTable();
	private ZNetView m_nview;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
	}

	public DestructibleType GetDestructibleType() => DestructibleType.Default;

	public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RPC_Damage(long sender, HitData hit)
	{
		if (!Nature.Wear(m_nview, "health", m_health, m_minToolTier, hit, hit.m_damage.m_pickaxe))
			return;
		Nature.Drop(m_dropItems, transform.position);
		m_nview.Destroy();
	}
}

/// <summary>Of type Tree it takes chop damage, else pickaxe damage; when broken it drops and spawns m_spawnWhenDestroyed.</summary>
public partial class Destructible : MonoBehaviour, IDestructible
{
	public DestructibleType m_destructibleType = DestructibleType.Default;
	public float m_health = 50f;
	public int m_minToolTier;
	public DropTable m_dropWhenDestroyed = new DropTable();
	public GameObject m_spawnWhenDestroyed;
	private ZNetView m_nview;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
	}

	public DestructibleType GetDestructibleType() => m_destructibleType;

	public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RPC_Damage(long sender, HitData hit)
	{
		float damage = m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.m_pickaxe;
		if (!Nature.Wear(m_nview, "health", m_health, m_minToolTier, hit, damage))
			return;
		Vector3 at = transform.position;
		Nature.Drop(m_dropWhenDestroyed, at);
		m_nview.Destroy();
		if (m_spawnWhenDestroyed != null)
			Instantiate(m_spawnWhenDestroyed, at, transform.rotation);
	}
}
