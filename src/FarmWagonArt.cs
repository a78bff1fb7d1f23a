/*
 * Builds the visible farming implement for a cart prefab out of boxes, beams, bearings and
 * cylinders. An outer group is turned to face away from the hitch and carries a fixed frame. A
 * "Lowering frame" child carries the tool bar and the row parts chosen by implement kind, so
 * rotating that child later swings the whole tool. The sower adds a hopper to the outer group and
 * the combine adds a reel under the lowering frame. Each WagonModel gets all its parts before
 * Commit is called on it.
 */
using UnityEngine;

namespace Solrenia.FieldArtillery
{
	internal static class FarmWagonArt
	{
		private const float BeamDepth = 0.66f;
		/// <summary>
		/// Half the distance between the outer rows: (6 - 1) * 0.5 * 1.8 = 4.5, so the six rows sit
		/// at x = -4.5, -2.7, -0.9, 0.9, 2.7 and 4.5, centred on the wagon.
		/// </summary>
		private static float HalfSpan => (FarmWagons.Rows - 1) * 0.5f * FarmWagons.RowSpacing;

		/// <summary>
		/// Hands back the lowering frame and, for the combine only, the reel, so the caller can
		/// tilt and spin them; reel stays null for the plow and sower.
		/// </summary>
		internal static void Build(ObjectDB db, Vagon wagon, FarmImplement kind, out Transform fixture, out Transform reel)
		{
			Transform art = WagonModel.Child(wagon.transform, "Farming equipment", Vector3.zero);
			// Only the horizontal direction to the hitch counts. LookRotation(-forward) points the
			// art's +z away from the hitch, and a hitch within 0.1 of straight above the origin
			// leaves the art unrotated.
			Vector3 forward = Vector3.ProjectOnPlane(wagon.m_attachPoint.localPosition, Vector3.up);
			art.localRotation = forward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-forward) : Quaternion.identity;

			fixture = WagonModel.Child(art, "Lowering frame", new Vector3(0f, 0.69f, 0.89f));
			reel = null;
			WagonModel frame = new WagonModel(db, art);
			frame.Box("rawwood", 0f, 0.88f, 0.36f, 1.71f, 0.16f, 0.21f);
			frame.Box("wood", 0f, 0.81f, 0.81f, 1.91f, 0.17f, 0.15f);
			// side takes -1 then 1, mirroring each part across the centre line.
			for (int side = -1; side <= 1; side += 2)
			{
				frame.Beam("wood", new Vector3(side * 0.5f, 0.83f, -0.29f),
					new Vector3(side * 0.88f, 0.83f, 0.91f), 0.15f, 0.15f);
				frame.Box("bronze", side * 0.73f, 0.9f, 0.68f, 0.15f, 0.035f, 0.33f);
				frame.Bearing(side * 0.79f, 0.72f, 0.88f, 0.116f, 0.12f, "iron");
				frame.Bearing(side * 0.854f, 0.72f, 0.88f, 0.048f, 0.022f, "bronze");
			}
			frame.Commit();

			WagonModel tool = new WagonModel(db, fixture);
			// The tool bar spans both outer rows plus 0.47: 2 * 4.5 + 0.47 = 9.47 wide.
			tool.Box("rawwood", 0f, -0.03f, BeamDepth, 2f * HalfSpan + 0.47f, 0.154f, 0.19f);
			tool.Box("wood", 0f, 0.14f, 0.28f, 2.07f, 0.17f, 0.15f);
			for (int side = -1; side <= 1; side += 2)
			{
				tool.Beam("wood", new Vector3(side * 0.61f, 0.16f, 0.25f),
					new Vector3(side * HalfSpan, -0.028f, BeamDepth), 0.12f, 0.143f);
				tool.Beam("leather", new Vector3(side * 0.79f, 0.32f, 0.25f),
					new Vector3(side * HalfSpan, 0.032f, BeamDepth), 0.038f, 0.034f);
				tool.Box("bronze", side * (HalfSpan + 0.18f), -0.03f, BeamDepth, 0.14f, 0.165f, 0.21f);
			}
			for (int row = 0; row < FarmWagons.Rows; row++)
			{
				// This is the same row layout FarmWagon uses for its working points, so each row
				// part sits over the ground it works.
				float x = row * FarmWagons.RowSpacing - HalfSpan;
				tool.Box("iron", x, -0.03f, BeamDepth, 0.21f, 0.172f, 0.23f);
				tool.Cylinder("bronze", x, 0.062f, BeamDepth, 0.036f, 0.025f);
				switch (kind)
				{
					case FarmImplement.Plow: AddPlowshare(tool, x); break;
					case FarmImplement.Sower: AddSeedOutlet(tool, x); break;
					case FarmImplement.Combine: AddCutter(tool, x); break;
				}
			}
			tool.Commit();

			// The hopper goes on the outer group, not the lowering frame, so it stays still when
			// the tool is raised or lowered.
			if (kind == FarmImplement.Sower)
			{
				AddHopper(db, art);
			}
			if (kind == FarmImplement.Combine)
			{
				reel = AddReel(db, fixture);
			}
		}

		private static void AddPlowshare(WagonModel tool, float x)
		{
			tool.Beam("rawwood", new Vector3(x, -0.065f, 0.61f), new Vector3(x, -0.49f, 0.93f), 0.135f, 0.15f);
			tool.Box("iron", x, -0.48f, 0.9f, 0.16f, 0.25f, 0.21f, new Vector3(-23f, 0f, 0f));
			tool.Box("bronze", x - 0.067f, -0.558f, 0.98f, 0.26f, 0.08f, 0.43f, new Vector3(-15f, 0f, 14f));
			tool.Box("bronze", x + 0.118f, -0.479f, 1.015f, 0.078f, 0.215f, 0.36f, new Vector3(-22f, 19f, 11f));
			tool.Box("iron", x - 0.036f, -0.579f, 1.153f, 0.11f, 0.066f, 0.18f, new Vector3(-26f, 16f, 0f));
		}

		private static void AddSeedOutlet(WagonModel tool, float x)
		{
			// Scales the row position down so each feed tube starts near the middle under the
			// hopper: the outer row at x = 4.5 starts its tube at 0.585.
			float lineX = x * 0.13f;
			Vector3 from = new Vector3(lineX, 0.29f, 0.05f);
			Vector3 to = new Vector3(x, 0.085f, 0.62f);
			tool.Beam("finewood", from, to, 0.105f, 0.106f);
			tool.Beam("wood", to, new Vector3(x, -0.437f, 0.91f), 0.125f, 0.12f);
			tool.Box("bronze", x, -0.24f, 0.775f, 0.164f, 0.067f, 0.172f, new Vector3(23f, 0f, 0f));
			tool.Box("bronze", x, -0.48f, 0.91f, 0.16f, 0.15f, 0.18f, new Vector3(22f, 0f, 0f));
			tool.Bearing(x, -0.505f, 1.03f, 0.111f, 0.08f, "iron");
			tool.Bearing(x + 0.046f, -0.505f, 1.03f, 0.047f, 0.021f, "bronze");
		}

		private static void AddCutter(WagonModel tool, float x)
		{
			tool.Beam("rawwood", new Vector3(x, -0.035f, 0.56f), new Vector3(x, -0.43f, 1.03f), 0.14f, 0.135f);
			// The bar is 1.8 wide, equal to RowSpacing, so neighbouring cutter bars meet.
			tool.Box("wood", x, -0.459f, 1.04f, 1.8f, 0.12f, 0.31f);
			// Seven teeth, j = -3 to 3 at 0.25 apart, cover x - 0.75 to x + 0.75.
			for (int j = -3; j <= 3; j++)
			{
				float toothX = x + j * 0.25f;
				tool.Box("iron", toothX, -0.49f, 1.24f, 0.091f, 0.067f, 0.28f, new Vector3(-13f, 0f, 0f));
				tool.Box("bronze", toothX, -0.513f, 1.385f, 0.058f, 0.048f, 0.12f, new Vector3(-15f, 0f, 0f));
			}
		}

		private static void AddHopper(ObjectDB db, Transform art)
		{
			WagonModel model = new WagonModel(db, art);
			model.Box("rawwood", 0f, 1.002f, 0.47f, 1.16f, 0.17f, 0.57f);
			for (int side = -1; side <= 1; side += 2)
			{
				model.Box("finewood", side * 0.66f, 1.2f, 0.47f, 0.115f, 0.43f, 0.85f, new Vector3(0f, 0f, -side * 16f));
				model.Box("wood", 0f, 1.21f, 0.47f + side * 0.389f, 1.37f, 0.44f, 0.108f, new Vector3(side * 14f, 0f, 0f));
				model.Box("wood", side * 0.74f, 1.424f, 0.47f, 0.1f, 0.092f, 0.96f);
			}
			for (int i = -3; i <= 3; i++)
			{
				// A C# remainder keeps the sign, so -3 % 2 is -1; the slats still alternate
				// rawwood, wood, rawwood from i = -3 to 3.
				model.Box(i % 2 == 0 ? "wood" : "rawwood", i * 0.198f, 1.47f, 0.47f, 0.196f, 0.07f, 0.94f);
			}
			for (int side = -1; side <= 1; side += 2)
			{
				model.Box("bronze", side * 0.48f, 1.513f, 0.47f, 0.078f, 0.028f, 0.94f);
				model.Box("bronze", side * 0.48f, 1.34f, 0.89f, 0.078f, 0.29f, 0.025f);
				model.Cylinder("iron", side * 0.48f, 1.533f, 0.77f, 0.028f, 0.019f);
			}
			model.Box("bronze", 0f, 1.54f, 0.75f, 0.205f, 0.05f, 0.087f);
			model.Commit();
		}

		private static Transform AddReel(ObjectDB db, Transform fixture)
		{
			// The reel hangs off the lowering frame, so it tilts with the tool, and FarmWagon
			// spins it about its local x axis.
			Transform reel = WagonModel.Child(fixture, "Harvest reel", new Vector3(0f, -0.087f, 0.96f));
			WagonModel model = new WagonModel(db, reel);
			float length = HalfSpan * 2f + 1.57f;
			model.Bearing(0f, 0f, 0f, 0.073f, length + 0.11f, "iron");
			for (int i = 0; i <= FarmWagons.Rows; i++)
			{
				// Seven hubs, one more than the rows, spread over length - 0.11 = 10.46: x = (i -
				// 3) * 10.46 / 6, about 1.74 apart and ±5.23 at the ends.
				float x = (i - FarmWagons.Rows * 0.5f) * (length - 0.11f) / FarmWagons.Rows;
				model.Bearing(x, 0f, 0f, 0.133f, 0.127f, "bronze");
				for (int rib = 0; rib < 4; rib++)
				{
					Vector3 offset = Quaternion.Euler(rib * 90f, 0f, 0f) * Vector3.up;
					model.Beam("wood", new Vector3(x, 0f, 0f), new Vector3(x, 0f, 0f) + offset * 0.27f, 0.093f, 0.116f);
				}
			}
			for (int side = 0; side < 4; side++)
			{
				// Slats run the full length at radius 0.269, in line with the rib tips, at up,
				// forward, down and back in turn.
				Vector3 offset = Quaternion.Euler(side * 90f, 0f, 0f) * Vector3.up * 0.269f;
				model.Box(side % 2 == 0 ? "rawwood" : "wood", 0f, offset.y, offset.z, length, 0.069f, 0.092f, new Vector3(side * 90f, 0f, 0f));
			}
			model.Commit();
			return reel;
		}
	}
}
