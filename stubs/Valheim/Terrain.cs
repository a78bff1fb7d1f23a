// Stand-in for Valheim's terrain (Heightmap, TerrainComp, TerrainOp, TerrainModifier, ZoneSystem, ClutterSystem):
// flat square patches with a box collider on the "terrain" layer; paint marks (cultivation) kept per vertex
// by the patch's terrain compiler. No heights, meshes or grass.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
	[Flags]
	public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

	private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
	public int m_width = 64;
	public float m_scale = 1f;
	public Biome m_biome = Biome.Meadows;
	public bool m_isLava;
	public int m_pokes;
	internal TerrainComp m_terrainComp;

	private void Awake() => s_heightmaps.Add(this);

	private void OnDestroy() => s_heightmaps.Remove(this);

	private bool Covers(Vector3 point, float radius)
	{
		float half = m_width * m_scale * 0.5f + radius;
		Vector3 local = point - transform.position;
		return Mathf.Abs(local.x) <= half && Mathf.Abs(local.z) <= half;
	}

	public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(map => map.Covers(point, 0f));

	public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
	{
		foreach (Heightmap map in s_heightmaps)
			if (map.Covers(point, radius))
				heightmaps.Add(map);
	}

	/// <summary>Vertex (x, y) of the (m_width + 1)² grid nearest to a world point, as y * (m_width + 1) + x.</summary>
	internal int VertexIndex(Vector3 point)
	{
		Vector3 local = (point - transform.position) / m_scale;
		int x = Mathf.Clamp(Mathf.RoundToInt(local.x + m_width * 0.5f), 0, m_width);
		int y = Mathf.Clamp(Mathf.RoundToInt(local.z + m_width * 0.5f), 0, m_width);
		return y * (m_width + 1) + x;
	}

	internal Vector3 VertexPosition(int index) => transform.position +
		new Vector3(index % (m_width + 1) - m_width * 0.5f, 0f, index / (m_width + 1) - m_width * 0.5f) * m_scale;

	/// <summary>
	/// The game returns the compiler it creates. This stub gives null when no "_TerrainCompiler"
	/// prefab is registered, or when the new one's Awake found no ZDO or matched a different patch.
	/// </summary>
	public TerrainComp GetAndCreateTerrainCompiler()
	{
		if (m_terrainComp != null)
			return m_terrainComp;
		GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("_TerrainCompiler");
		if (prefab != null)
			Instantiate(prefab, transform.position, Quaternion.identity);
		return m_terrainComp;
	}

	public bool IsCultivated(Vector3 worldPos) =>
		m_terrainComp != null && m_terrainComp.GetPaint(VertexIndex(worldPos)) == TerrainModifier.PaintType.Cultivate;

	public bool IsLava(Vector3 worldPos) => m_isLava && Covers(worldPos, 0f);

	/// <summary>
	/// The point is ignored and the whole patch has one biome, while the game's heightmaps can span
	/// several.
	/// </summary>
	public Biome GetBiome(Vector3 point) => m_biome;

	/// <summary>
	/// Only counts calls and rebuilds nothing, unlike the game's Poke.
	/// </summary>
	public void Poke(int level, bool delayed) => m_pokes++;
}

public partial class TerrainComp : MonoBehaviour
{
	private const string DataKey = "TCData";
	private ZNetView m_nview;
	private Heightmap m_hmap;
	private readonly Dictionary<int, TerrainModifier.PaintType> m_paint = new Dictionary<int, TerrainModifier.PaintType>();
	public int m_operations;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_hmap = Heightmap.FindHeightmap(transform.position);
		if (m_hmap == null || m_nview == null || m_nview.GetZDO() == null)
			return;
		m_hmap.m_terrainComp = this;
		foreach (string mark in m_nview.GetZDO().GetString(DataKey).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string[] parts = mark.Split(':');
			m_paint[int.Parse(parts[0])] = (TerrainModifier.PaintType)int.Parse(parts[1]);
		}
	}

	public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

	internal TerrainModifier.PaintType? GetPaint(int index) =>
		m_paint.TryGetValue(index, out TerrainModifier.PaintType type) ? type : (TerrainModifier.PaintType?)null;

	/// <summary>
	/// Only painting happens here: level, raise and smooth settings and the offset are ignored,
	/// while the game's compiler also reshapes heights.
	/// </summary>
	private void InternalDoOperation(Vector3 pos, Vector3 offset, TerrainOp.Settings modifier)
	{
		if (!modifier.m_paintCleared || m_hmap == null)
			return;
		if (modifier.m_halfOffset)
			pos += new Vector3(0.5f, 0f, 0.5f) * m_hmap.m_scale;
		int size = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
		float radius = modifier.m_paintRadius;
		for (int index = 0; index < size; index++)
		{
			Vector3 vertex = m_hmap.VertexPosition(index);
			if (new Vector2(vertex.x - pos.x, vertex.z - pos.z).sqrMagnitude > radius * radius ||
				(modifier.m_paintHeightCheck && vertex.y > pos.y))
				continue;
			if (modifier.m_paintType == TerrainModifier.PaintType.Reset)
				m_paint.Remove(index);
			else
				m_paint[index] = modifier.m_paintType;
		}
		m_operations++;
	}

	/// <summary>Keeps the paint marks in the ZDO as "vertex:type;…", read back by Awake.</summary>
	private void Save(bool force) =>
		m_nview.GetZDO().Set(DataKey, string.Join(";", m_paint.Select(mark => mark.Key + ":" + (int)mark.Value)));
}

public partial class TerrainOp : MonoBehaviour
{
	[Serializable]
	public partial class Settings
	{
		public bool m_level;
		public TerrainModifier.PaintType m_paintType;
		public bool m_paintCleared = true;
		public float m_paintRadius = 2f;
		public bool m_paintHeightCheck;
		public bool m_halfOffset;
	}

	public Settings m_settings = new Settings();
	public EffectList m_onPlacedEffect = new EffectList();
}

public partial class TerrainModifier : MonoBehaviour
{
	public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

public partial class ZoneSystem : MonoBehaviour
{
	public static ZoneSystem instance;
	/// <summary>As in the game: ground under 30 m is sea.</summary>
	public float m_waterLevel = 30f;

	private void Awake() => instance = this;
}

public partial class ClutterSystem : MonoBehaviour
{
	public static ClutterSystem instance;
	public readonly List<(Vector3 center, float radius)> m_grassResets = new List<(Vector3 center, float radius)>();

	private void Awake() => instance = this;

	/// <summary>
	/// Only records the request. No grass is removed, unlike in the game.
	/// </summary>
	public void ResetGrass(Vector3 center, float radius) => m_grassResets.Add((center, radius));
}
