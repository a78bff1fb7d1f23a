/*
 * Lets farm wagons sow and harvest field crops. ReadCultivator picks eligible crops from the
 * cultivator's build table, keyed by seed prefab name and by the stable hash of each pickable
 * grown prefab. FirstSeed and Sow use the first table to plant from a hopper. Harvest scans a box
 * at the wagon and asks each ripe crop's owner by RPC to pick it; the owner spawns the yield as
 * drops tagged with the wagon's ZDOID. Collect then moves tagged drops near the wagon into its
 * cargo. Apply must run first, because it sets the layer masks, the drop list and the pick
 * handler.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class FarmCrops
    {
        private const string PickRpc = "FA_CombineCrop";
        private const string CargoKey = "solrenia.fieldartillery.farm.cargo";
        private const float CollectRange = 24f;
        /// <summary>
        /// Maps each seed drop prefab name to the plant it grows. ReadCultivator rebuilds it from
        /// scratch.
        /// </summary>
        private static readonly Dictionary<string, Plant> PlantBySeed = new();
        /// <summary>
        /// Stable hashes of grown pickable prefab names, compared with a crop ZDO's prefab hash in
        /// CanHarvest.
        /// </summary>
        private static readonly HashSet<int> FieldCrops = new();
        /// <summary>
        /// Fixed buffer for the harvest overlap, so one scan sees at most 128 colliders.
        /// </summary>
        private static readonly Collider[] HitColliders = new Collider[128];
        /// <summary>
        /// Keeps a crop with several colliders from being handled twice in one scan.
        /// </summary>
        private static readonly HashSet<Pickable> Seen = new();
        /// <summary>
        /// Maps a crop's ZDOID to the time before which no new pick request is sent for it.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Pending = new();
        private static int plantingMask;
        private static int roofMask;
        private static float nextSweep;
        /// <summary>
        /// The live item-drop list, read by reflection from ItemDrop's static field and scanned by
        /// Collect.
        /// </summary>
        private static List<ItemDrop> drops;

        internal static void Apply(Harmony harmony)
        {
            plantingMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid" );
            roofMask = LayerMask.GetMask("Default", "static_solid", "piece" );
            drops = (List<ItemDrop>)AccessTools.Field(typeof(ItemDrop), "s_instances").GetValue(null);
            harmony.Patch(AccessTools.Method(typeof(Pickable), "Awake"),
                postfix: new HarmonyMethod(typeof(FarmCrops), nameof(RegisterHarvest)));
        }

        /// <summary>
        /// Only single-seed crops that need cultivated ground, stand free, have a grow radius under
        /// 0.9 of RowSpacing (1.62) and ripen into something pickable are handled by wagons.
        /// </summary>
        internal static void ReadCultivator(ObjectDB db)
        {
            PlantBySeed.Clear();
            FieldCrops.Clear();
            // With no cultivator item or build table, both lookups stay empty. FirstSeed then
            // finds no seed and CanHarvest matches no crop.
            var table = db.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (table == null)
            {
                return;
            }

            foreach (var entry in table.m_pieces)
            {
                var piece = entry.GetComponent<Piece>();
                var plant = entry.GetComponent<Plant>();
                if (plant == null || piece == null || !plant.m_needCultivatedGround || plant.m_attachDistance > 0.0f ||
                    plant.m_growRadius >= FarmWagons.RowSpacing * 0.9f || piece.m_resources.Length != 1 || piece.m_resources[0].m_amount != 1 ||
                    piece.m_resources[0].m_resItem == null ||
                    !plant.m_grownPrefabs.Any(grown => grown != null && grown.GetComponent<Pickable>() != null))
                {
                    continue;
                }

                PlantBySeed[piece.m_resources[0].m_resItem.gameObject.name] = plant;
                foreach (var grown in plant.m_grownPrefabs)
                {
                    if (grown != null && grown.GetComponent<Pickable>() != null)
                    {
                        // Every pickable grown variant is recorded, so any of them counts as a
                        // field crop.
                        FieldCrops.Add(grown.name.GetStableHashCode());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the known seed that comes first in reading order, where order = y × width + x.
        /// In a hopper 8 wide, a seed at (7,0) has order 7 and beats one at (2,1) with order 10.
        /// Returns null, with plant null, when no stack holds a known seed.
        /// </summary>
        internal static ItemDrop.ItemData FirstSeed(Inventory hopper, out Plant plant)
        {
            plant = null;
            int first = int.MaxValue;
            ItemDrop.ItemData result = null;
            foreach (var item in hopper.GetAllItems())
            {
                int order = item.m_gridPos.y * hopper.GetWidth() + item.m_gridPos.x;
                if (order >= first || item.m_stack < 1 || item.m_dropPrefab == null ||
                    !PlantBySeed.TryGetValue(item.m_dropPrefab.name, out var candidate))
                {
                    continue;
                }

                first = order;
                result = item;
                plant = candidate;
            }

            return result;
        }

        internal static bool Sow(Vector3 target, Player driver, ItemDrop.ItemData seed, Plant plant)
        {
            // The target needs ground found by TryGround that is already cultivated and that
            // passes FarmWagons.Access for the plant's grow radius.
            if (!FarmSoil.TryGround(target, out var point, out var map) || !map.IsCultivated(point) ||
                !FarmWagons.Access(point, plant.m_growRadius))
            {
                return false;
            }

            var biome = map.GetBiome(point);
            // Rejects a wrong biome, heat or cold the plant can't tolerate, anything overhead
            // within 100 m, and any collider or trigger within the grow radius plus 0.1 m.
            if ((biome & plant.m_biome) == 0 || (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands &&
                                                 !ShieldGenerator.IsInsideShield(point)) ||
                (!plant.m_tolerateCold && biome is Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth) ||
                Physics.Raycast(point + Vector3.up * 0.02f, Vector3.up, 100f, roofMask, QueryTriggerInteraction.Ignore) ||
                Physics.CheckSphere(point, plant.m_growRadius + 0.1f, plantingMask, QueryTriggerInteraction.Collide))
            {
                return false;
            }

            // The plant prefab spawns with a random yaw and is credited to the driver. No seed is
            // taken here.
            var crop = Object.Instantiate(plant.gameObject, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            if (crop.TryGetComponent<Piece>(out var piece))
            {
                piece.SetCreator(driver.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                piece.m_placeEffect.Create(point, Quaternion.identity);
            }

            return true;
        }

        internal static void Harvest(ZDOID wagon, Vector3 center, Vector3 heading, Inventory cargo)
        {
            // The box sits just above the wagon point and turns with its heading. Its half extents
            // span all rows across, 2.15 m up and 0.95 m along the heading.
            int count = Physics.OverlapBoxNonAlloc(center + Vector3.up * 0.12f, new Vector3(FarmWagons.Rows * FarmWagons.RowSpacing * 0.5f, 2.15f, 0.95f),
                HitColliders, Quaternion.LookRotation(heading), plantingMask, QueryTriggerInteraction.Collide);
            Seen.Clear();
            // Every 3 seconds, entries whose time has passed are removed so the map doesn't keep
            // growing.
            if (Time.time >= nextSweep)
            {
                nextSweep = Time.time + 3f;
                foreach (var key in Pending.Where(entry => entry.Value <= Time.time).Select(entry => entry.Key).ToArray())
                {
                    Pending.Remove(key);
                }
            }

            for (int index = 0; index < count; index++)
            {
                var crop = HitColliders[index].GetComponentInParent<Pickable>();
                if (crop == null || !Seen.Add(crop) || !FarmWagons.Access(crop.transform.position, 0f))
                {
                    continue;
                }

                var view = crop.GetComponent<ZNetView>();
                if (!CanHarvest(crop, view))
                {
                    continue;
                }

                var preview = crop.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                preview.m_worldLevel = (byte)Game.m_worldLevel;
                // A crop whose primary yield wouldn't fit in the cargo is left standing.
                if (!cargo.CanAddItem(preview, PrimaryYield(crop)))
                {
                    continue;
                }

                var id = view.GetZDO().m_uid; // Yield scaling consumes server randomness; scale once.
                if (Pending.TryGetValue(id, out float nextAttempt) && nextAttempt > Time.time)
                {
                    continue;
                }

                // While a pick is in flight, the same crop is asked again at most every 1.4
                // seconds. Collect runs each time to gather whatever the owner has spawned so far.
                Pending[id] = Time.time + 1.4f;
                view.InvokeRPC(PickRpc, wagon);
                Collect(wagon, center, cargo);
            }
        }

        private static bool CanHarvest(Pickable crop, ZNetView view) =>
            view != null && view.IsValid() && FieldCrops.Contains(view.GetZDO().GetPrefab()) && !crop.GetPicked() &&
            crop.CanBePicked() && crop.GetEnabled == 1 && crop.m_itemPrefab != null &&
            crop.m_itemPrefab.GetComponent<ItemDrop>() != null;

        /// <summary>
        /// Unscaled crops give m_amount. Otherwise the drop-scaled amount is used, never below
        /// m_minAmountScaled.
        /// </summary>
        private static int PrimaryYield(Pickable crop) =>
            crop.m_dontScale ? crop.m_amount : Mathf.Max(crop.m_minAmountScaled, Game.instance.ScaleDrops(crop.m_itemPrefab, crop.m_amount));

        private static void RegisterHarvest(Pickable __instance, ZNetView ___m_nview)
        {
            if (___m_nview == null || !___m_nview.IsValid())
            {
                return;
            }

            // The handler is registered on every valid pickable after Awake, but only the crop's
            // owner acts on it.
            ___m_nview.Register<ZDOID>(PickRpc, (sender, wagon) =>
            {
                // The owner repeats the harvest checks and runs VerifyWorkingWagon with the
                // Combine implement, because the request comes from another peer.
                if (!___m_nview.IsOwner() || !CanHarvest(__instance, ___m_nview) ||
                    !FarmWagons.VerifyWorkingWagon(sender, wagon, FarmImplement.Combine,
                        __instance.transform.position))
                {
                    return;
                }

                var crop = __instance;
                var position = crop.transform.position;
                var offset = (crop.m_spawnOffsetLocalTransform ? crop.transform.up : Vector3.up) * crop.m_spawnOffset;
                crop.m_pickEffector.Create(crop.m_pickEffectAtSpawnPoint ? position + offset : position, Quaternion.identity);
                // The yield and any extra drops are tagged so that only this wagon's Collect takes
                // them. The crop is then marked picked for everyone.
                SpawnTagged(crop.m_itemPrefab, PrimaryYield(crop), position + offset, wagon);
                if (!crop.m_extraDrops.IsEmpty())
                {
                    foreach (var extra in crop.m_extraDrops.GetDropListItems())
                    {
                        SpawnTagged(extra.m_dropPrefab, extra.m_stack, position + offset, wagon);
                    }
                }

                ___m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
            });
        }

        private static void SpawnTagged(GameObject item, int amount, Vector3 position, ZDOID wagon)
        {
            var prefab = item == null ? null : item.GetComponent<ItemDrop>();
            if (prefab == null)
            {
                return;
            }

            // Amounts are split into full stacks: 70 with a stack size of 50 spawns 50, then 20.
            // The floor of 1 keeps the loop finite when the stack size is zero.
            int limit = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int stack = Mathf.Min(amount, limit);
                var drop = Object.Instantiate(item, position, Quaternion.identity).GetComponent<ItemDrop>();
                drop.SetStack(stack);
                ItemDrop.OnCreateNew(drop);
                drop.GetComponent<ZNetView>().GetZDO().Set(CargoKey, wagon);
                amount -= stack;
            }
        }

        internal static void Collect(ZDOID wagon, Vector3 position, Inventory cargo)
        {
            for (int index = drops.Count - 1; index >= 0; index--)
            {
                var drop = drops[index];
                if (drop == null || (drop.transform.position - position).sqrMagnitude > CollectRange * CollectRange)
                {
                    continue;
                }

                var view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO().GetZDOID(CargoKey) != wagon)
                {
                    continue;
                }

                // A drop owned elsewhere is asked for ownership and handled on a later call.
                if (!view.IsOwner())
                {
                    drop.RequestOwn();
                    continue;
                }

                drop.Load();
                var item = drop.m_itemData;
                int stored = SurtlingHarvest.Store(cargo, item, item.m_stack);
                // A fully stored drop is destroyed. A partly stored one loses its tag and keeps
                // the remainder, so later calls leave it on the ground.
                if (stored == item.m_stack)
                {
                    view.Destroy();
                }
                else
                {
                    view.GetZDO().Set(CargoKey, ZDOID.None);
                    if (stored > 0)
                    {
                        drop.SetStack(item.m_stack - stored);
                    }
                }
            }
        }
    }
}
