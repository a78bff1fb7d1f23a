/*
 * Shares one game item object between Gunworks ammo entries and makes two specific gun prefabs
 * fire one shot per trigger press, by patching Gunworks methods through Harmony. Apply must run
 * first: it caches the reflected Ammo properties that every patch method below reads. Registered
 * specs start with no item; the first item produced by Ensure is stored and then handed back to
 * later Ensure calls for the same spec. Per-gun trigger state lives in a weak table, so it goes
 * away with the gun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Gunworks;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class GunworksIntegration
    {
        private static PropertyInfo itemProperty;
        private static PropertyInfo specProperty;

        private static readonly ConditionalWeakTable<Gun, TriggerState> TriggerStates =
            new ConditionalWeakTable<Gun, TriggerState>();

        private static readonly Dictionary<AmmoSpec, GameObject> SharedItems = new Dictionary<AmmoSpec, GameObject>();

        public static void Apply(string pluginId, IModHost host, AmmoSpec ammo)
        {
            var harmony = new Harmony(pluginId);
            var ammoType = typeof(Guns).Assembly.GetType("Gunworks.Ammo", true);
            itemProperty = AccessTools.Property(ammoType, "Item");
            specProperty = AccessTools.Property(ammoType, "Spec");

            Share(ammo);
            BallistaBolts.Apply(harmony, host, ammoType, ammo, itemProperty);
            Patch("Ensure", ammoType, nameof(BeforeEnsure), nameof(AfterEnsure));
            Patch("Register", ammoType, nameof(BeforeRecipe));
            Patch("SetTrigger", typeof(Gun), nameof(BeforeTrigger));
            Patch("Shot", typeof(Gun), nameof(BeforeShot));

            // Throws when a target method cannot be found, so Apply fails on its first missing
            // method instead of running with only some patches in place.
            void Patch(string name, Type owner, string prefix, string postfix = null)
            {
                var target = AccessTools.Method(owner, name) ?? throw new MissingMethodException(owner.FullName, name);
                harmony.Patch(target, new HarmonyMethod(typeof(GunworksIntegration), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(GunworksIntegration), postfix));
            }
        }

        internal static void PatchImpact(HarmonyMethod prefix)
        {
            var impactType = typeof(Guns).Assembly.GetType("Gunworks.Damage", true);
            new Harmony("solrenia.fieldartillery")
                .Patch(AccessTools.Method(impactType, "Strike"), prefix);
        }

        /// <summary>
        /// TryAdd marks the spec as shared with no item yet, and a repeated call keeps any item
        /// already stored.
        /// </summary>
        internal static void Share(AmmoSpec spec) => SharedItems.TryAdd(spec, null);

        private static bool AmmoItem(object ammo, out GameObject item) =>
            SharedItems.TryGetValue((AmmoSpec)specProperty.GetValue(ammo), out item);

        /// <summary>
        /// When a stored item exists, writes it into the ammo and returns it, and returning false
        /// skips the original Ensure.
        /// </summary>
        private static bool BeforeEnsure(object __instance, ref GameObject __result)
        {
            if (!AmmoItem(__instance, out var item) || item == null) return true;
            itemProperty.SetValue(__instance, item);
            __result = item;
            return false;
        }

        private static void AfterEnsure(object __instance, GameObject __result)
        {
            var spec = (AmmoSpec)specProperty.GetValue(__instance);
            // Stores the result only for specs registered through Share, and each non-null result
            // replaces the stored item.
            if (__result != null && SharedItems.ContainsKey(spec)) SharedItems[spec] = __result;
        }

        /// <summary>
        /// Returns false, which skips Register, only when the database already has a recipe whose
        /// item is the shared item.
        /// </summary>
        private static bool BeforeRecipe(object __instance, ObjectDB db) =>
            !AmmoItem(__instance, out var item) || item == null
            || !db.m_recipes.Any(recipe => recipe != null && recipe.m_item != null && recipe.m_item.gameObject == item);

        private static bool SemiAuto(Gun gun) =>
            gun.m_prefab == Plugin.Polybolos || gun.m_prefab == LateArsenal.Puckle;

        private static void BeforeTrigger(Gun __instance, ref bool down)
        {
            if (!SemiAuto(__instance)) return;
            var state = TriggerStates.GetOrCreateValue(__instance);
            // Releasing re-arms the gun, while holding after a shot reports the trigger as up.
            if (!down) state.ShotThisPress = false;
            else if (state.ShotThisPress) down = false;
        }

        private static bool BeforeShot(Gun __instance)
        {
            if (!SemiAuto(__instance)) return true;
            var state = TriggerStates.GetOrCreateValue(__instance);
            // A press that fell inside the cooldown is still used up, so the player must release
            // and press again.
            if (state.ShotThisPress) return false;
            state.ShotThisPress = true;
            if (Time.time < state.NextShot) return false;
            // For example, 120 rounds per minute gives 60 / 120 = 0.5 seconds between shots.
            state.NextShot = Time.time + 60f / __instance.Spec.Fire.RoundsPerMinute();
            return true;
        }

        private sealed class TriggerState
        {
            public bool ShotThisPress;
            public float NextShot;
        }
    }
}
