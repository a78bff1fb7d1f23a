/*
 * Replaces a handheld item's stock visuals with imported meshes that borrow textures from existing
 * game materials. Build hides the item's attach children and places a frame model through
 * BuildModel. For bolt weapons it then rewires the WeaponLoadState to a copy of the stock bolt
 * mesh; for other weapons it adds a muzzle transform. BuildModel copies a mesh, squeezes each
 * submesh's UVs into a region of a donor texture chosen by NativeSurface, and can fit a box
 * collider. NativeSurface builds one material per key and caches it, so later models reuse that
 * instance.
 */
using System.Collections.Generic;
using System.Linq;
using Gunworks;
using UnityEngine;

namespace Solrenia.FieldArtillery;

internal static class HandheldArt
{
    /// <summary>
    /// Shared by all calls and only ever added to, so every model built with the same key shares
    /// one material instance.
    /// </summary>
    private static readonly Dictionary<string, Material> Surfaces = new();

    public static void Build(ObjectDB db, IModHost host, GameObject item, string art, bool boltWeapon)
    {
        var attach = item.transform.Find("attach");
        var loader = attach.GetComponent<WeaponLoadState>();
        // The stock loaded model is searched, including inactive parts, for the renderer textured
        // bolts_d; this has to happen before m_loaded is reassigned below.
        var boltMesh = loader.m_loaded.GetComponentsInChildren<MeshRenderer>(true)
            .FirstOrDefault(renderer => renderer.sharedMaterial?.mainTexture?.name == "bolts_d");
        // Every stock child is hidden, so the frame built next is the only visible model under
        // attach.
        foreach (Transform child in attach) child.gameObject.SetActive(false);

        var frame = BuildModel(db, host, attach, art + "-frame");
        if (art == "bronze-handcannon" || art == "silver-revolver")
            frame.transform.localPosition = new Vector3(0f, 0.07f, 0.105f);
        // A bolt weapon whose stock model had no bolts_d renderer ends with the loader disabled
        // and gets neither a bolt channel nor a muzzle.
        loader.enabled = boltWeapon && boltMesh != null;
        if (loader.enabled)
        {
            // The new bolt reuses the stock bolt's mesh and material at an offset chosen per art.
            // It starts inactive, and it replaces the loader's references to the stock objects
            // hidden above.
            var boltChannel = new GameObject("Loaded bolt") { layer = frame.layer };
            boltChannel.transform.SetParent(frame.transform, false);
            boltChannel.transform.localPosition = art switch
            {
                "flint-light-repeater" => new Vector3(0f, 0.067f, 0.323f),
                "bronze-repeating-crossbow" => new Vector3(0f, 0.070f, 0.338f),
                _ => new Vector3(0f, 0.062f, 0.281f)
            };
            boltChannel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            boltChannel.transform.localScale = new Vector3(0.46f, 0.56f, 0.46f);
            boltChannel.AddComponent<MeshFilter>().sharedMesh = boltMesh.GetComponent<MeshFilter>().sharedMesh;
            boltChannel.AddComponent<MeshRenderer>().sharedMaterial = boltMesh.sharedMaterial;
            boltChannel.SetActive(false);
            loader.m_unloaded = new GameObject("Unloaded bolt channel");
            loader.m_unloaded.transform.SetParent(frame.transform, false);
            loader.m_loaded = boltChannel;
        }
        else if (!boltWeapon)
        {
            // Non-bolt weapons get an empty transform positioned per art; any art not listed uses
            // the default offset.
            var muzzle = new GameObject("Field Artillery muzzle").transform;
            muzzle.SetParent(frame.transform, false);
            muzzle.localPosition = art switch
            {
                "bronze-handcannon" => new Vector3(0f, 0.024f, 0.248f),
                "iron-flintlock" => new Vector3(0f, 0.039f, 0.709f),
                "iron-blunderbuss" => new Vector3(0f, 0.036f, 0.483f),
                "silver-breechloading-rifle" => new Vector3(0f, 0.049f, 0.674f),
                _ => new Vector3(0f, 0.044f, 0.210f)
            };
        }
    }

    internal static void BuildMagazine(ObjectDB db, IModHost host, GameObject item)
    {
        // Renderers and colliders are disabled rather than deactivated, so the item object and its
        // components stay active.
        foreach (var stockRenderer in item.GetComponentsInChildren<Renderer>(true)) stockRenderer.enabled = false;
        foreach (var stockCollider in item.GetComponentsInChildren<Collider>(true)) stockCollider.enabled = false;
        var magazine = BuildModel(db, host, item.transform, "flint-bolt-magazine-frame");
        magazine.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        magazine.transform.localPosition = Vector3.up * 0.075f;
    }

    internal static GameObject BuildModel(ObjectDB db, IModHost host, Transform parent, string meshName, bool dropCollider = true)
    {
        // The loaded mesh is instantiated as a copy, so the UV edits below do not change the
        // shared source asset.
        var model = Gunworks.Files.Mesh(host, meshName);
        var mesh = Object.Instantiate(model.mesh);
        var go = new GameObject("Field Artillery " + meshName) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Each slot's UVs are mapped into its donor rect as min + uv × size. For example, bronze's
        // rect has min (.2, .52) and size (.19, .17), so uv (0.5, 1) becomes (.295, .69).
        var uv = mesh.uv;
        var materials = new Material[model.slots.Length];
        for (var slot = 0; slot < model.slots.Length; slot++)
        {
            var (material, rect) = NativeSurface(db, model.slots[slot]);
            materials[slot] = material;
            // Distinct stops a vertex shared by several triangles of one slot from being scaled
            // more than once.
            foreach (var index in mesh.GetTriangles(slot).Distinct())
                uv[index] = rect.min + Vector2.Scale(uv[index], rect.size);
        }
        mesh.uv = uv;
        // Tangents are rebuilt from the changed UVs so normal maps line up.
        mesh.RecalculateTangents();
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        if (dropCollider)
        {
            var col = go.AddComponent<BoxCollider>();
            col.center = mesh.bounds.center;
            // Each axis is at least 0.05, so flat meshes still get a collider with volume.
            col.size = Vector3.Max(mesh.bounds.size, Vector3.one * 0.05f);
        }
        return go;
    }

    internal static (Material, Rect) NativeSurface(ObjectDB db, string key)
    {
        (string prefab, string texture, Rect rect, Color fallback) source = key switch
        {
            "wood" => ("SpearFlint", "Planks1c", Rect.MinMaxRect(.035f, .18f, .965f, .79f), new Color(.82f, .77f, .69f)),
            "rawwood" => ("SpearFlint", "Planks1c", Rect.MinMaxRect(.06f, .21f, .95f, .76f), new Color(.67f, .59f, .48f)),
            "finewood" => ("SpearFlint", "Planks1c", Rect.MinMaxRect(.041f, .24f, .951f, .73f), new Color(.58f, .43f, .36f)),
            "leather" => ("LeatherScraps", "leatherscraps_d", Rect.MinMaxRect(.3f, .47f, .5f, .61f), new Color(.84f, .76f, .67f)),
            "flint" => ("SpearFlint", "flint", Rect.MinMaxRect(.08f, .08f, .92f, .92f), Color.white),
            "bronze" => ("SpearBronze", "BronzeSpear_d", Rect.MinMaxRect(.2f, .52f, .39f, .69f), new Color(1.08f, .99f, .83f)),
            "ember" => ("SpearBronze", "BronzeSpear_d", Rect.MinMaxRect(.2f, .52f, .39f, .69f), new Color(.94f, .41f, .13f)),
            "silver" => ("KnifeSilver", "silverknife_d", Rect.MinMaxRect(.51f, .55f, .87f, .86f), new Color(.9f, .94f, .97f)),
            "dark" => ("CrossbowArbalest", "Arbalest_d", Rect.MinMaxRect(.53f, .09f, .92f, .49f), new Color(.1f, .11f, .12f)),
            _ => ("CrossbowArbalest", "Arbalest_d", Rect.MinMaxRect(.53f, .09f, .92f, .49f), new Color(.57f, .61f, .65f))
        };
        if (!Surfaces.TryGetValue(key, out var material))
        {
            // The first material on the donor prefab with a matching texture name is used. If the
            // prefab or texture is not found, the material from the arbalest's attach/Unloaded
            // renderer is used instead.
            var donor = db.GetItemPrefab(source.prefab)?.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .FirstOrDefault(m => m != null && m.mainTexture?.name == source.texture)
                ?? db.GetItemPrefab("CrossbowArbalest").transform.Find("attach/Unloaded").GetComponent<MeshRenderer>().sharedMaterial;
            // Metal keys start from the Iron prefab's material and take the donor's texture and
            // normal map. The normal-map keyword follows whether a normal map exists, dark gets no
            // metallic value, and silver gets extra gloss.
            if (key is "iron" or "dark" or "bronze" or "silver" or "ember")
            {
                var reference = db.GetItemPrefab("Iron").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
                material = new Material(reference) { mainTexture = donor.mainTexture };
                var normal = donor.GetTexture("_BumpMap");
                material.SetTexture("_BumpMap", normal);
                if (normal == null)
                    material.DisableKeyword("_NORMALMAP");
                else
                    material.EnableKeyword("_NORMALMAP");
                material.SetFloat("_BumpScale", .35f);
                material.SetFloat("_Metallic", key == "dark" ? 0f : .35f);
                material.SetFloat("_Glossiness", key == "silver" ? .38f : .22f);
            }
            else
            {
                material = new Material(donor);
            }
            material.name = "Field Artillery " + key;
            // The tint multiplies the texture; bronze's red channel above 1 brightens it.
            material.color = source.fallback;
            if (key == "ember")
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", new Color(.48f, .075f, .012f));
            }
            Surfaces.Add(key, material);
        }
        // The rect comes from the switch rather than the cache, so it is returned on cache hits as
        // well.
        return (material, source.rect);
    }
}
