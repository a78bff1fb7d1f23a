// Stand-in world for the game: the network singletons and the stock prefabs the plug-in looks up. Prefabs sit
// under an inactive holder so they never wake; "_GameMain" carries ObjectDB and ZNetScene until Wake().
using System.Collections.Generic;
using UnityEngine;

public static partial class StockWorld
{
	/// <summary>The inactive parent of every stock prefab.</summary>
	public static Transform Holder { get; private set; }
	/// <summary>The inactive "_GameMain" with ObjectDB and ZNetScene; Wake() activates it.</summary>
	public static GameObject Main { get; private set; }
	/// <summary>Terrain operations for ObjectDB.m_terrainOps.</summary>
	internal static readonly List<TerrainOp> s_terrainOps = new List<TerrainOp>();

	private static readonly (string name, string display, float weight, int stack)[] Materials =
	{
		("Wood", "Wood", 2f, 50), ("Flint", "Flint", 1f, 50), ("LeatherScraps", "Leather scraps", 0.5f, 50),
		("Bronze", "Bronze", 1f, 30), ("RoundLog", "Core wood", 2f, 50), ("Iron", "Iron", 1f, 30), ("Stone", "Stone", 2f, 50),
		("Coal", "$item_coal", 2f, 50), ("Silver", "Silver", 1f, 30), ("Crystal", "Crystal", 1f, 50), ("BlackMetal", "Black metal", 1f, 30),
		("LinenThread", "Linen thread", 0.2f, 50), ("FlametalNew", "Flametal", 1f, 30), ("Blackwood", "Blackwood", 2f, 50),
		("CharredBone", "Charred bone", 0.5f, 50), ("BlackMarble", "Black marble", 2f, 50), ("Mandible", "Mandible", 1f, 50),
		("Softtissue", "Soft tissue", 0.5f, 50), ("FineWood", "Fine wood", 2f, 50), ("Resin", "Resin", 0.3f, 50),
		("Feathers", "Feathers", 0.1f, 100), ("BronzeNails", "Bronze nails", 0.5f, 100), ("SurtlingCore", "Surtling core", 1f, 50)
	};

	static partial void AddCharacterPrefabs(Transform holder, List<GameObject> scenePrefabs, List<GameObject> items);
	static partial void AddNaturePrefabs(Transform holder, List<GameObject> scenePrefabs, List<GameObject> items);

	public static void Create()
	{
		new ZDOMan();
		new ZRoutedRpc(true);
		new GameObject("_ZNet").AddComponent<ZNet>();
		Holder = new GameObject("_StockPrefabs").transform;
		// The holder stays inactive, so components on the prefabs under it never run Awake or
		// Update while they sit in the scene.
		Holder.gameObject.SetActive(false);
		s_terrainOps.Clear();
		var scenePrefabs = new List<GameObject>();
		var items = new List<GameObject>();
		foreach (var (name, display, weight, stack) in Materials)
			Item(Holder, items, name, display, ItemDrop.ItemData.ItemType.Material, stack, weight);
		AddBuildPieces(Holder, scenePrefabs, items);
		AddCharacterPrefabs(Holder, scenePrefabs, items);
		AddNaturePrefabs(Holder, scenePrefabs, items);
		Singleton<ZoneSystem>(ZoneSystem.instance);
		Singleton<ClutterSystem>(ClutterSystem.instance);

		Main = new GameObject("_GameMain");
		Main.SetActive(false);
		ObjectDB db = Main.AddComponent<ObjectDB>();
		db.m_items = items;
		db.m_terrainOps = new List<TerrainOp>(s_terrainOps);
		ZNetScene scene = Main.AddComponent<ZNetScene>();
		scene.m_prefabs = new List<GameObject>(scenePrefabs);
		scene.m_prefabs.AddRange(items);
	}

	/// <summary>Activates "_GameMain": ObjectDB.Awake, then ZNetScene.Awake.</summary>
	public static void Wake() => Main.SetActive(true);

	/// <summary>An instance of a ZNetScene prefab in the world.</summary>
	public static GameObject Spawn(string prefab, Vector3 position) =>
		Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

	/// <summary>A networked prefab (with ZNetView) named name under the holder.</summary>
	internal static GameObject Prefab(string name, Transform holder)
	{
		GameObject prefab = Child(holder, name, Vector3.zero);
		prefab.AddComponent<ZNetView>();
		return prefab;
	}

	/// <summary>An item prefab: ItemDrop with its shared data, one icon, and a "model" child whose material is named after
	/// the item (main texture "name_d" lowercased).</summary>
	internal static GameObject Item(string prefabName, string displayName, ItemDrop.ItemData.ItemType type, float weight, int maxStack, Transform holder)
	{
		GameObject prefab = Prefab(prefabName, holder);
		prefab.layer = LayerMask.NameToLayer("item");
		prefab.AddComponent<Rigidbody>();
		ItemDrop drop = prefab.AddComponent<ItemDrop>();
		drop.m_itemData.m_dropPrefab = prefab;
		ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
		shared.m_name = displayName;
		shared.m_itemType = type;
		shared.m_weight = weight;
		shared.m_maxStackSize = maxStack;
		// Icons and model textures are one blank 1×1 texture that carries only a name, not the
		// game's item art.
		var texture = new Texture2D(1, 1) { name = prefabName.ToLowerInvariant() + "_d" };
		shared.m_icons = new[] { Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
		Child(prefab.transform, "model", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial =
			new Material(Shader.Find("Standard")) { name = prefabName, mainTexture = texture };
		return prefab;
	}

	/// <summary>Item(...) that also adds the item to items.</summary>
	internal static GameObject Item(Transform holder, List<GameObject> items, string prefabName, string displayName,
		ItemDrop.ItemData.ItemType type, int maxStack, float weight)
	{
		GameObject item = Item(prefabName, displayName, type, weight, maxStack, holder);
		items.Add(item);
		return item;
	}

	internal static GameObject Child(Transform parent, string name, Vector3 localPosition)
	{
		var child = new GameObject(name);
		child.transform.SetParent(parent, false);
		child.transform.localPosition = localPosition;
		if (parent != Holder) child.layer = parent.gameObject.layer;
		return child;
	}

	internal static Piece.Requirement[] Cost(List<GameObject> items, params (string item, int amount)[] cost) =>
		System.Array.ConvertAll(cost, entry => new Piece.Requirement {
			m_resItem = items.Find(item => item.name == entry.item).GetComponent<ItemDrop>(), m_amount = entry.amount });

	private static void Singleton<T>(T instance) where T : MonoBehaviour
	{
		if (instance == null) new GameObject("_" + typeof(T).Name).AddComponent<T>();
	}

	/// <summary>The Hammer and its pieces: workbench, forge, black forge and the Cart.</summary>
	private static void AddBuildPieces(Transform holder, List<GameObject> scenePrefabs, List<GameObject> items)
	{
		GameObject hammer = Item(holder, items, "Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
		PieceTable table = Child(holder, "_HammerPieceTable", Vector3.zero).AddComponent<PieceTable>();
		hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

		GameObject Piece(string name, string token, CraftingStation station, Vector3 size, params (string, int)[] cost)
		{
			GameObject prefab = Prefab(name, holder);
			prefab.layer = LayerMask.NameToLayer("piece");
			Piece piece = prefab.AddComponent<Piece>();
			piece.m_name = token;
			piece.m_category = global::Piece.PieceCategory.Crafting;
			piece.m_craftingStation = station;
			piece.m_resources = Cost(items, cost);
			BoxCollider box = prefab.AddComponent<BoxCollider>();
			box.size = size;
			box.center = new Vector3(0f, size.y * 0.5f, 0f);
			prefab.AddComponent<WearNTear>().m_health = 1000f;
			table.m_pieces.Add(prefab);
			scenePrefabs.Add(prefab);
			return prefab;
		}
		CraftingStation Station(string name, CraftingStation requires, params (string, int)[] cost)
		{
			CraftingStation station = Piece(name, "$" + name, requires, new Vector3(2f, 1.2f, 1f), cost).AddComponent<CraftingStation>();
			station.m_name = "$" + name;
			return station;
		}

		CraftingStation workbench = Station("piece_workbench", null, ("Wood", 10));
		CraftingStation forge = Station("forge", workbench, ("Stone", 4), ("Coal", 4), ("Wood", 10));
		Station("blackforge", workbench, ("BlackMarble", 10), ("BlackMetal", 10), ("Coal", 5));
		// The forge's chimney smoke, whose material other smoke borrows.
		Child(forge.transform, "smoke", new Vector3(0f, 2f, 0f)).AddComponent<ParticleSystem>()
			.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = "smoke" };

		GameObject cart = Piece("Cart", "$tool_cart", workbench, new Vector3(1.6f, 0.8f, 2.6f), ("Wood", 20), ("BronzeNails", 10));
		cart.layer = LayerMask.NameToLayer("vehicle");
		cart.GetComponent<WearNTear>().m_health = 500f;
		Rigidbody body = cart.AddComponent<Rigidbody>();
		body.mass = 20f;
		Container container = cart.AddComponent<Container>();
		container.m_name = "Cart";
		container.m_width = 6;
		container.m_height = 3;
		Vagon vagon = cart.AddComponent<Vagon>();
		vagon.m_name = "$tool_cart";
		vagon.m_container = container;
		vagon.m_attachPoint = Child(cart.transform, "AttachPoint", new Vector3(0f, 0.7f, 1.9f)).transform;
		vagon.m_wheels = new Rigidbody[2];
		for (int side = 0; side < 2; side++)
		{
			GameObject wheel = Child(cart.transform, "Wheel" + (side + 1), new Vector3(side == 0 ? -0.8f : 0.8f, 0.5f, 0f));
			vagon.m_wheels[side] = wheel.AddComponent<Rigidbody>();
			HingeJoint hinge = wheel.AddComponent<HingeJoint>();
			hinge.connectedBody = body;
			hinge.axis = Vector3.right;
		}
		foreach (float percentage in new[] { 10f, 60f })
			vagon.m_loadVis.Add(new Vagon.LoadData { m_gameobject = Child(cart.transform, "load_" + percentage, new Vector3(0f, 0.8f, 0f)), m_minPercentage = percentage });
	}
}
