/*
 * Adds a bronze bolt beside an existing flint ammunition object of a type reached only by
 * reflection, by making a second instance of that type and hooking Harmony postfixes onto its
 * Ensure and Register methods. Apply must run first, because the postfixes read the host, the
 * flint spec, the reflected members and the bronze instance that it stores in static fields. When
 * the flint instance builds its item, the bronze item is built once from the same arguments. When
 * the flint instance registers, its recipe is set to yield 10, and the bronze bolt is then
 * registered at the forge, given the same yield and added to the scene's prefabs if it is missing.
 */
using Gunworks;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class BallistaBolts
    {
        private static readonly AmmoSpec BronzeSpec = new AmmoSpec
        {
            Prefab = "solrenia_bronze_bolt",
            Name = "Bronze Bolt",
            Description = "A bronze-tipped bolt for the Ballista and Polybolos.",
            Look = "BoltIron",
            Model = "bronze-ammo",
            Icon = "bronze-ammo",
            Weight = 0.1f,
            MaxStack = 100,
            Station = "forge",
            Cost = () => "Wood:10,Bronze:10"
        };

        private static AmmoSpec flintSpec;
        private static IModHost host;
        private static object bronzeAmmo;
        private static PropertyInfo ammoItem;
        private static PropertyInfo ammoSpec;
        private static MethodInfo ensureAmmo;
        private static MethodInfo registerAmmo;

        public static void Apply(Harmony harmony, IModHost modHost, Type ammoType, AmmoSpec flint, PropertyInfo itemProperty)
        {
            host = modHost;
            flintSpec = flint;
            ammoItem = itemProperty;
            ammoSpec = AccessTools.Property(ammoType, "Spec");
            ensureAmmo = AccessTools.Method(ammoType, "Ensure");
            registerAmmo = AccessTools.Method(ammoType, "Register");
            bronzeAmmo = Activator.CreateInstance(ammoType, new object[] { modHost, BronzeSpec, 1f });
            // Harmony matches postfix parameters to the patched method's parameters by name, so
            // vanilla, holder, materials and db must keep the names used by Ensure and Register.
            harmony.Patch(ensureAmmo, postfix: PatchMethod(nameof(CreateBronzeBolt)));
            harmony.Patch(registerAmmo, postfix: PatchMethod(nameof(RegisterBoltRecipes)));
        }

        private static void CreateBronzeBolt(object __instance, GameObject __result, IEnumerable<GameObject> vanilla, Transform holder, Dictionary<string, Material> materials)
        {
            // The reference check on the spec limits this to the flint instance, so the bronze
            // instance's own Ensure call also passes through here but does nothing. The null item
            // check means the bronze bolt is built only once.
            if (__result != null && ammoSpec.GetValue(__instance) == flintSpec && (GameObject)ammoItem.GetValue(bronzeAmmo) == null)
                ensureAmmo.Invoke(bronzeAmmo, new object[] { vanilla, holder, materials });
        }

        private static void RegisterBoltRecipes(object __instance, ObjectDB db)
        {
            if (ammoSpec.GetValue(__instance) != flintSpec)
                return;
            var bronze = (GameObject)ammoItem.GetValue(bronzeAmmo);
            var flint = (GameObject)ammoItem.GetValue(__instance);
            if (flint != null)
                SetBatchSize(db, flint);
            if (bronze == null)
                return;
            // Finds the forge by searching the Hammer's build pieces for a crafting station whose
            // name matches the bronze spec's station name.
            var forge = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(piece => piece.GetComponent<CraftingStation>()).FirstOrDefault(station => station != null && station.name == BronzeSpec.Station);
            if (forge == null)
                return;
            registerAmmo.Invoke(bronzeAmmo, new object[] { db, forge });
            SetBatchSize(db, bronze);
            var scene = ZNetScene.instance;
            // The scene may still be null. The check also keeps the same prefab from being added
            // twice.
            if (scene != null && scene.GetPrefab(BronzeSpec.Prefab) != bronze)
                host.AddPrefabs(scene, new GameObject[] { bronze });
        }

        private static void SetBatchSize(ObjectDB db, GameObject item)
        {
            // Every recipe that makes this item gives 10 per craft.
            foreach (var recipe in db.m_recipes)
                if (recipe != null && recipe.m_item != null && recipe.m_item.gameObject == item)
                    recipe.m_amount = 10;
        }

        internal static HarmonyMethod PatchMethod(string name)
        {
            // Looks up the named method on this class, which lets the private postfixes be used.
            return new HarmonyMethod(typeof(BallistaBolts), name);
        }
    }
}
