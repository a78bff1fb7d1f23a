using System;
using System.Linq;
using Gunworks;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>
    /// Gives the parts of this plug-in's towable guns their wood and grit surfaces once Gunworks has
    /// built them. Guns of other plug-ins are left as they are.
    /// </summary>
    internal static class TowableArt
    {
        internal static void Apply(string id)
        {
            var prefab = typeof(Gunworks.Gun).Assembly.GetType("Gunworks.Prefab", true);
            new Harmony(id).Patch(AccessTools.Method(prefab, "Build"),
                postfix: new HarmonyMethod(typeof(TowableArt), nameof(Paint)));
        }

        private static void Paint(IModHost host, GameObject __result)
        {
            if (!__result) return;
            var gun = __result.GetComponent<Gunworks.Gun>();
            if (!gun || !gun.m_prefab.StartsWith("solrenia_", StringComparison.Ordinal)) return;
            // Inactive parts such as the hidden projectile model are included. Applying twice is
            // harmless, since the textures are cached and the materials only take them again.
            var parts = __result.GetComponentsInChildren<MeshRenderer>(true).Select(renderer => renderer.transform).ToArray();
            ArtMaterials.Apply(host, parts);
        }
    }
}
