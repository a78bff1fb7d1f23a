// Stand-in for Valheim's ItemDrop: an item lying in the world, and the item data that inventories hold.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
	private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
	public ItemData m_itemData = new ItemData();
	private ZNetView m_nview;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		// As in the game, a world item shares its prefab's shared data.
		GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
		if (prefab != null)
		{
			m_itemData.m_dropPrefab = prefab;
			m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
		}
		if (m_nview != null && m_nview.IsValid())
		{
			m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
			Load();
		}
		s_instances.Add(this);
	}

	private void OnDestroy() => s_instances.Remove(this);

	public static void OnCreateNew(ItemDrop item) => item.Save();

	public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
	{
		ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
		drop.m_itemData = item.Clone();
		if (amount > 0) drop.m_itemData.m_stack = amount;
		drop.m_itemData.m_equipped = false;
		drop.Save();
		return drop;
	}

	public void SetStack(int stack)
	{
		if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
		m_itemData.m_stack = Mathf.Min(stack, m_itemData.m_shared.m_maxStackSize);
		Save();
	}

	public void Load()
	{
		if (m_nview == null || !m_nview.IsValid()) return;
		ZDO zdo = m_nview.GetZDO();
		m_itemData.m_stack = Mathf.Min(zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack), m_itemData.m_shared.m_maxStackSize);
		m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
		m_itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
	}

	private void Save()
	{
		if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
		ZDO zdo = m_nview.GetZDO();
		zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
		zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
		zdo.Set(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
	}

	/// <summary>Asks the owner to hand the drop over.</summary>
	public void RequestOwn()
	{
		if (m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("RPC_RequestOwn");
	}

	private void RPC_RequestOwn(long uid)
	{
		if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
	}

	[Serializable]
	public partial class ItemData
	{
		public enum ItemType
		{
			None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
			Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
			Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
		}

		[Serializable]
		public partial class SharedData
		{
			public string m_name = "";
			public string m_description = "";
			public ItemType m_itemType = ItemType.Misc;
			public Sprite[] m_icons = new Sprite[0];
			public float m_weight = 1f;
			public int m_maxStackSize = 1;
			public int m_maxQuality = 1;
			public bool m_questItem;
			public bool m_useDurability;
			public string m_ammoType = "";
			public HitData.DamageTypes m_damages;
			public HitData.DamageTypes m_damagesPerLevel;
			public float m_attackForce = 30f;
			public float m_equipDuration = 1f;
			public Skills.SkillType m_skillType;
			public Attack m_attack = new Attack();
			public Attack m_secondaryAttack = new Attack();
			public PieceTable m_buildPieces;
			public EffectList m_triggerEffect = new EffectList();
		}

		public int m_stack = 1;
		public int m_quality = 1;
		public int m_variant;
		public int m_worldLevel;
		public bool m_equipped;
		public Vector2i m_gridPos;
		public SharedData m_shared = new SharedData();
		[NonSerialized] public GameObject m_dropPrefab;
		public Dictionary<string, string> m_customData = new Dictionary<string, string>();

		/// <summary>Shares m_shared, copies the custom data.</summary>
		public ItemData Clone()
		{
			var copy = (ItemData)MemberwiseClone();
			copy.m_customData = new Dictionary<string, string>(m_customData);
			return copy;
		}

		public Sprite GetIcon() => m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

		public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

		/// <summary>
		/// Gives only description, quality and weight and ignores crafting, worldLevel and
		/// appending, unlike Valheim's localized tooltip, which also lists damage, durability and
		/// more.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false) =>
			item.m_shared.m_description + "\nQuality " + qualityLevel + "\nWeight " + item.GetWeight(stackOverride).ToString("0.0");
	}
}

// Stand-in for Valheim's Vector2i: an inventory grid position.
[Serializable]
public partial struct Vector2i
{
	public int x, y;
	public Vector2i(int x, int y) { this.x = x; this.y = y; }
}
