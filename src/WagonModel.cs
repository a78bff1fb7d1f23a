using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
	/// <summary>
	/// Collects boxes and cylinders in the parent's local space and commits them as one mesh with
	/// a submesh per surface key, textured like the handheld models through HandheldArt.
	/// </summary>
	internal sealed class WagonModel
	{
		private const int Sides = 12;
		private readonly ObjectDB db;
		private readonly Transform parent;
		private readonly List<Vector3> vertices = new List<Vector3>();
		private readonly List<Vector2> uvs = new List<Vector2>();
		/// <summary>
		/// Keeps the order in which surfaces first appear, so submesh and material indices match.
		/// </summary>
		private readonly List<string> order = new List<string>();
		private readonly Dictionary<string, List<int>> triangles = new Dictionary<string, List<int>>();

		internal WagonModel(ObjectDB db, Transform parent)
		{
			this.db = db;
			this.parent = parent;
		}

		internal static Transform Child(Transform parent, string name, Vector3 localPosition)
		{
			Transform child = new GameObject(name) { layer = parent.gameObject.layer }.transform;
			child.SetParent(parent, false);
			child.localPosition = localPosition;
			return child;
		}

		internal void Box(string surface, float x, float y, float z, float width, float height, float depth, Vector3 euler = default) =>
			Block(surface, new Vector3(x, y, z), new Vector3(width, height, depth), Quaternion.Euler(euler));

		/// <summary>
		/// A box whose length runs from one point to the other; width is across, height is up.
		/// </summary>
		internal void Beam(string surface, Vector3 from, Vector3 to, float width, float height) =>
			Block(surface, (from + to) * 0.5f, new Vector3(width, height, Vector3.Distance(from, to)), Quaternion.LookRotation(to - from));

		/// <summary>
		/// A cylinder lying along x, as for axles and hubs.
		/// </summary>
		internal void Bearing(float x, float y, float z, float radius, float length, string surface) =>
			Tube(surface, new Vector3(x, y, z), radius, length, Quaternion.Euler(0f, 0f, 90f));

		/// <summary>
		/// An upright cylinder, turned by euler about its center.
		/// </summary>
		internal void Cylinder(string surface, float x, float y, float z, float radius, float height, Vector3 euler = default) =>
			Tube(surface, new Vector3(x, y, z), radius, height, Quaternion.Euler(euler));

		internal void Commit()
		{
			if (order.Count == 0) return;
			Mesh mesh = new Mesh { name = "Field Artillery " + parent.name };
			Material[] materials = new Material[order.Count];
			mesh.vertices = vertices.ToArray();
			mesh.subMeshCount = order.Count;
			for (int slot = 0; slot < order.Count; slot++)
			{
				List<int> list = triangles[order[slot]];
				(Material material, Rect rect) = HandheldArt.NativeSurface(db, order[slot]);
				materials[slot] = material;
				// Same remap as HandheldArt.BuildModel: each surface's 0..1 UVs land in its rect.
				foreach (int index in list.Distinct())
					uvs[index] = rect.min + Vector2.Scale(uvs[index], rect.size);
				mesh.SetTriangles(list.ToArray(), slot);
			}
			mesh.uv = uvs.ToArray();
			mesh.RecalculateNormals();
			mesh.RecalculateTangents();
			GameObject model = Child(parent, "Field Artillery model", Vector3.zero).gameObject;
			model.AddComponent<MeshFilter>().sharedMesh = mesh;
			model.AddComponent<MeshRenderer>().sharedMaterials = materials;
		}

		/// <summary>
		/// Six faces of four vertices each. For each face, u × v points along the face normal n,
		/// so the corners run clockwise seen from outside.
		/// </summary>
		private void Block(string surface, Vector3 center, Vector3 size, Quaternion rotation)
		{
			Vector3 half = size * 0.5f;
			for (int axis = 0; axis < 3; axis++)
				for (int sign = -1; sign <= 1; sign += 2)
				{
					Vector3 n = Vector3.zero, u = Vector3.zero, v = Vector3.zero;
					n[axis] = sign;
					u[(axis + 1) % 3] = 1f;
					v[(axis + 2) % 3] = sign;
					Vector3 Corner(float a, float b) => center + rotation * Vector3.Scale(n + u * a + v * b, half);
					Quad(surface, Corner(-1f, -1f), Corner(1f, -1f), Corner(1f, 1f), Corner(-1f, 1f));
				}
		}

		private void Tube(string surface, Vector3 center, float radius, float height, Quaternion rotation)
		{
			// Angles run clockwise seen from above, so side quads face out and the top fan faces up.
			Vector3 Ring(int i, float y) =>
				center + rotation * new Vector3(Mathf.Cos(-i * 2f * Mathf.PI / Sides) * radius, y, Mathf.Sin(-i * 2f * Mathf.PI / Sides) * radius);
			float top = height * 0.5f;
			for (int i = 0; i < Sides; i++)
				Quad(surface, Ring(i, -top), Ring(i + 1, -top), Ring(i + 1, top), Ring(i, top));
			for (int cap = -1; cap <= 1; cap += 2)
			{
				List<int> list = Surface(surface);
				int first = vertices.Count;
				vertices.Add(center + rotation * new Vector3(0f, cap * top, 0f));
				uvs.Add(new Vector2(0.5f, 0.5f));
				for (int i = 0; i < Sides; i++)
				{
					vertices.Add(Ring(i, cap * top));
					uvs.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(i * 2f * Mathf.PI / Sides), 0.5f + 0.5f * Mathf.Sin(i * 2f * Mathf.PI / Sides)));
					int next = first + 1 + (i + 1) % Sides;
					// The bottom fan is wound the other way so it faces down.
					list.AddRange(cap > 0 ? new[] { first, first + 1 + i, next } : new[] { first, next, first + 1 + i });
				}
			}
		}

		private void Quad(string surface, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
		{
			int first = vertices.Count;
			vertices.AddRange(new[] { a, b, c, d });
			uvs.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
			Surface(surface).AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
		}

		private List<int> Surface(string key)
		{
			if (!triangles.TryGetValue(key, out List<int> list))
			{
				triangles.Add(key, list = new List<int>());
				order.Add(key);
			}
			return list;
		}
	}
}
