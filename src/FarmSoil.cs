/*
 * Plows furrows under a wagon by painting cultivated terrain through terrain compilers. Cultivate
 * groups the wagon's row points by each compiler whose heightmap lies within the furrow radius,
 * and sends each compiler one packet. The compiler's owner checks each point, paints it, then
 * saves and refreshes the heightmap and grass. TryGround finds the terrain point under a target,
 * and sowing uses it too. Apply must run first, because it binds the private paint and save
 * methods and registers the handler.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class FarmSoil
    {
        private const string CultivateRpc = "FA_CultivateRows";
        private const float FurrowRadius = 1.08f;
        /// <summary>
        /// Delegates bound by reflection to TerrainComp's private operation and save methods.
        /// </summary>
        private static System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> paint;
        private static System.Action<TerrainComp, bool> save;
        private static int terrainMask;
        private static EffectList effects;
        /// <summary>
        /// A cultivate paint with radius FurrowRadius and no height check, applied to every
        /// accepted point.
        /// </summary>
        private static readonly TerrainOp.Settings Furrow = new TerrainOp.Settings
        {
            m_paintType = TerrainModifier.PaintType.Cultivate,
            m_paintCleared = true,
            m_paintRadius = FurrowRadius,
            m_paintHeightCheck = false,
            m_halfOffset = false
        };
        /// <summary>
        /// Scratch state, cleared and reused on every call.
        /// </summary>
        private static readonly List<Heightmap> AffectedMaps = new();
        private static readonly Dictionary<TerrainComp, List<Vector3>> Batches = new();
        // Pooled so repeated flushes stop allocating six-slot
        // lists after warm-up; the ZPackage itself is sent, not pooled.
        private static readonly Stack<List<Vector3>> BatchPool = new();

        internal static void Apply(Harmony harmony)
        {
            terrainMask = LayerMask.GetMask("terrain");
            paint = AccessTools.MethodDelegate<System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(
                AccessTools.Method(typeof(TerrainComp), "InternalDoOperation"));
            save = AccessTools.MethodDelegate<System.Action<TerrainComp, bool>>(
                AccessTools.Method(typeof(TerrainComp), "Save"));
            harmony.Patch(AccessTools.Method(typeof(TerrainComp), "Awake"),
                postfix: new HarmonyMethod(typeof(FarmSoil), nameof(RegisterCompiler)));
        }

        internal static void ReadCultivator(ObjectDB db)
        {
            // Takes the placement effect of the first cultivate operation that doesn't level. If
            // there is none, effects stays null and Cultivate plays nothing.
            foreach (var operation in db.m_terrainOps)
            {
                if (operation.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate &&
                    !operation.m_settings.m_level)
                {
                    effects = operation.m_onPlacedEffect;
                    return;
                }
            }
        }

        internal static bool TryGround(Vector3 target, out Vector3 ground, out Heightmap map)
        {
            ground = default;
            map = null;
            // Casts from 2.4 m above the target down 4.6 m, so terrain from 2.4 m above to 2.2 m
            // below counts. Slopes with a normal y under 0.68, ground less than 0.15 m above the
            // water level, and lava are rejected.
            if (!Physics.Raycast(target + Vector3.up * 2.4f, Vector3.down, out var hit, 4.6f, terrainMask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < 0.68f ||
                hit.point.y < ZoneSystem.instance.m_waterLevel + 0.15f)
            {
                return false;
            }

            ground = hit.point;
            map = hit.collider.GetComponent<Heightmap>() ?? Heightmap.FindHeightmap(ground);
            return map != null && !map.IsLava(ground);
        }

        internal static void Cultivate(ZDOID wagon, List<Vector3> points)
        {
            if (points.Count == 0)
            {
                return;
            }

            // Points are batched per terrain compiler so each compiler
            // receives a single packet.
            foreach (var point in points)
            {
                AffectedMaps.Clear();
                // Plow every map within the furrow radius so neither side
                // of a sector boundary is left out.
                Heightmap.FindHeightmap(point, FurrowRadius, AffectedMaps);
                foreach (var map in AffectedMaps)
                {
                    var compiler = map.GetAndCreateTerrainCompiler();
                    if (compiler == null)
                    {
                        continue;
                    }

                    if (!Batches.TryGetValue(compiler, out var batch))
                    {
                        Batches.Add(compiler,
                            batch = BatchPool.Count > 0 ? BatchPool.Pop() : new List<Vector3>(FarmWagons.Rows));
                    }
                    batch.Add(point);
                }
            }

            foreach (var entry in Batches)
            {
                var packet = new ZPackage();
                packet.Write(wagon);
                packet.Write(entry.Value.Count);
                foreach (var point in entry.Value)
                {
                    packet.Write(point);
                }

                entry.Key.GetComponent<ZNetView>().InvokeRPC(CultivateRpc, packet);
                entry.Value.Clear();
                BatchPool.Push(entry.Value);
            }
            Batches.Clear();
            // The effect plays once, at the middle point: for five points, at index 2.
            effects?.Create(points[points.Count / 2], Quaternion.identity);
        }

        private static void RegisterCompiler(TerrainComp __instance, ZNetView ___m_nview, Heightmap ___m_hmap)
        {
            if (___m_nview == null || !___m_nview.IsValid() || ___m_hmap == null)
            {
                return;
            }

            ___m_nview.Register<ZPackage>(CultivateRpc, (sender, packet) =>
                ApplyRows(__instance, ___m_hmap, sender, packet));
        }

        private static void ApplyRows(TerrainComp compiler, Heightmap map, long sender, ZPackage packet)
        {
            // Only the compiler's owner writes and saves the terrain.
            if (!compiler.IsOwner())
            {
                return;
            }

            // Fields are read in the order Cultivate writes them: wagon id, count, then points.
            var wagon = packet.ReadZDOID();
            int count = packet.ReadInt();
            // The count is bounded by the row count before any point is read, so one packet paints
            // at most one point per row.
            if (count < 1 || count > FarmWagons.Rows)
            {
                return;
            }

            var applied = Vector3.zero;
            int accepted = 0;
            for (int index = 0; index < count; index++)
            {
                var point = packet.ReadVector3();
                // Each point is checked on its own. A point that fails VerifyWorkingWagon for the
                // plow, or lies in a no-build location, is skipped without affecting the others.
                if (FarmWagons.VerifyWorkingWagon(sender, wagon, FarmImplement.Plow, point) && !Location.IsInsideNoBuildLocation(point))
                {
                    paint(compiler, point, Vector3.zero, Furrow);
                    applied += point;
                    accepted++;
                }
            }

            // If nothing was painted, nothing is saved or refreshed.
            if (accepted == 0)
            {
                return;
            }

            save(compiler, true);
            map.Poke(1, true);
            // Grass resets around the mean of the accepted points, across the width of all rows.
            // Accepted points (0,0,0) and (2,0,0) give a centre of (1,0,0).
            ClutterSystem.instance?.ResetGrass(applied / accepted, FarmWagons.Rows * FarmWagons.RowSpacing);
        }
    }
}
