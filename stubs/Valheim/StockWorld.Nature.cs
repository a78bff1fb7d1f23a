// Stand-in for the game's stock nature: terrain patches, the Cultivator with its turnip crop and the cultivate
// terrain op, trees, a log, a stub, a rock and a copper deposit with their drops.
using System.Collections.Generic;
using UnityEngine;

public static partial class StockWorld
{
	/// <summary>A flat square patch of ground size × size metres, its top at center.y, on the "terrain" layer.</summary>
	public static Heightmap SpawnTerrain(Vector3 center, float size, Heightmap.Biome biome)
	{
		// The patch is one flat box collider with no heightmap mesh, so the ground has the same
		// height everywhere on it.
		GameObject ground = new GameObject("Terrain");
		ground.layer = LayerMask.NameToLayer("terrain");
		ground.transform.position = center;
		BoxCollider box = ground.AddComponent<BoxCollider>();
		box.size = new Vector3(size, 1f, size);
		box.center = new Vector3(0f, -0.5f, 0f);
		Heightmap map = ground.AddComponent<Heightmap>();
		map.m_width = Mathf.CeilToInt(size / map.m_scale);
		map.m_biome = biome;
		return map;
	}

	static partial void AddNaturePrefabs(Transform holder, List<GameObject> scenePrefabs, List<GameObject> items)
	{
		GameObject Stock(string name) => items.Find(item => item.name == name);
		GameObject Networked(string name, string layer, Vector3 size)
		{
			GameObject prefab = Prefab(name, holder);
			prefab.layer = LayerMask.NameToLayer(layer);
			BoxCollider box = prefab.AddComponent<BoxCollider>();
			box.size = size;
			box.center = new Vector3(0f, size.y * 0.5f, 0f);
			scenePrefabs.Add(prefab);
			return prefab;
		}
		DropTable Drops(string item, int min, int max, string extra = null)
		{
			DropTable table = new DropTable();
			table.m_drops.Add(new DropTable.DropData { m_item = Stock(item), m_stackMin = min, m_stackMax = max, m_weight = 1f });
			if (extra != null)
			{
				table.m_drops.Add(new DropTable.DropData { m_item = Stock(extra), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
				table.m_dropMin = table.m_dropMax = 2;
				table.m_oneOfEach = true;
			}
			return table;
		}

		GameObject compiler = Prefab("_TerrainCompiler", holder);
		compiler.AddComponent<TerrainComp>();
		scenePrefabs.Add(compiler);

		Item(holder, items, "CopperOre", "Copper ore", ItemDrop.ItemData.ItemType.Material, 30, 1f);
		GameObject turnip = Item(holder, items, "Turnip", "Turnip", ItemDrop.ItemData.ItemType.Material, 50, 0.3f);
		GameObject seeds = Item(holder, items, "TurnipSeeds", "Turnip seeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f);
		GameObject cultivator = Item(holder, items, "Cultivator", "Cultivator", ItemDrop.ItemData.ItemType.Tool, 1, 2f);

		GameObject grown = Networked("Pickable_Turnip", "piece_nonsolid", new Vector3(0.5f, 0.6f, 0.5f));
		Pickable pickable = grown.AddComponent<Pickable>();
		pickable.m_itemPrefab = turnip;
		pickable.m_amount = 1;

		GameObject sapling = Networked("sapling_turnip", "piece_nonsolid", new Vector3(0.4f, 0.3f, 0.4f));
		Piece piece = sapling.AddComponent<Piece>();
		piece.m_name = "Turnip";
		piece.m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
		Plant plant = sapling.AddComponent<Plant>();
		plant.m_name = "Turnip";
		plant.m_needCultivatedGround = true;
		plant.m_growRadius = 0.5f;
		plant.m_attachDistance = 0f;
		plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
		plant.m_grownPrefabs = new[] { grown };

		GameObject cultivate = Child(holder, "cultivate_v2", Vector3.zero);
		cultivate.AddComponent<Piece>().m_name = "Cultivate";
		TerrainOp op = cultivate.AddComponent<TerrainOp>();
		op.m_settings.m_paintType = TerrainModifier.PaintType.Cultivate;
		op.m_settings.m_level = false;
		s_terrainOps.Add(op);

		PieceTable table = Child(holder, "_CultivatorPieceTable", Vector3.zero).AddComponent<PieceTable>();
		table.m_pieces.Add(cultivate);
		table.m_pieces.Add(sapling);
		cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

		// The stub, log, tree and rocks are bare box colliders without models. The log's box is
		// centred on its origin rather than resting on it.
		GameObject stub = Networked("Beech_Stub", "static_solid", new Vector3(0.8f, 0.6f, 0.8f));
		Destructible destructible = stub.AddComponent<Destructible>();
		destructible.m_destructibleType = DestructibleType.Tree;
		destructible.m_health = 80f;
		destructible.m_dropWhenDestroyed = Drops("Wood", 1, 2);

		GameObject log = Networked("Beech_log", "Default", new Vector3(0.6f, 0.6f, 6f));
		log.GetComponent<BoxCollider>().center = Vector3.zero;
		TreeLog treeLog = log.AddComponent<TreeLog>();
		treeLog.m_health = 60f;
		treeLog.m_dropWhenDestroyed = Drops("Wood", 4, 6);

		TreeBase tree = Networked("Beech1", "static_solid", new Vector3(0.8f, 8f, 0.8f)).AddComponent<TreeBase>();
		tree.m_health = 200f;
		tree.m_dropWhenDestroyed = Drops("Wood", 2, 4, "Resin");
		tree.m_logPrefab = log;
		tree.m_stubPrefab = stub;

		MineRock5 rock = Networked("rock4", "static_solid", new Vector3(3f, 2f, 3f)).AddComponent<MineRock5>();
		rock.m_health = 100f;
		rock.m_dropItems = Drops("Stone", 4, 6);

		MineRock copper = Networked("MineRock_Copper", "static_solid", new Vector3(2f, 1.5f, 2f)).AddComponent<MineRock>();
		copper.m_health = 150f;
		copper.m_minToolTier = 2;
		copper.m_dropItems = Drops("CopperOre", 2, 4);
	}
}
