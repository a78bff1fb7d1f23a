/*
 * Gives every material on the given parts' mesh renderers a shared texture: a wood-grain image for
 * materials whose names end in _pine, _oak or _ash, and a grit image for all others. Each image is
 * read from the host's assets the first time it is needed and then cached by name in a static
 * dictionary. Wood, hemp and flint materials are also made non-metallic with low gloss.
 */
using Gunworks;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class ArtMaterials
    {
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        public static void Apply(IModHost host, params Transform[] parts)
        {
            foreach (var part in parts)
                foreach (var material in part.GetComponent<MeshRenderer>().sharedMaterials)
                {
                    var name = material.name;
                    var wood = name.EndsWith("_pine", StringComparison.Ordinal) || name.EndsWith("_oak", StringComparison.Ordinal) || name.EndsWith("_ash", StringComparison.Ordinal);
                    var textureName = wood ? "wood-grain" : "surface-grit";
                    if (!Textures.TryGetValue(textureName, out var texture))
                    {
                        // The 2x2 size is only a starting size, because LoadImage resizes the
                        // texture to the image; the true argument creates mipmaps for trilinear
                        // filtering.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (!ImageConversion.LoadImage(texture, host.ReadAsset("textures/" + textureName + ".png"), true))
                            throw new FormatException("Cannot load " + textureName + " texture.");
                        texture.name = textureName;
                        texture.wrapMode = TextureWrapMode.Repeat;
                        texture.filterMode = FilterMode.Trilinear;
                        Textures.Add(textureName, texture);
                    }
                    material.mainTexture = texture;
                    // Other materials keep the new texture but leave their metal and gloss
                    // settings as they are.
                    if (!wood && !name.EndsWith("_hemp", StringComparison.Ordinal) && !name.EndsWith("_flint", StringComparison.Ordinal))
                        continue;
                    // Shaders name these properties differently, so each one is set only when the
                    // shader has it.
                    if (material.HasProperty("_Metallic"))
                        material.SetFloat("_Metallic", 0f);
                    if (material.HasProperty("_Glossiness"))
                        material.SetFloat("_Glossiness", 0.14f);
                    if (material.HasProperty("_Smoothness"))
                        material.SetFloat("_Smoothness", 0.14f);
                    if (material.HasProperty("_MetallicGlossMap"))
                        material.SetTexture("_MetallicGlossMap", null);
                    // Turning off the keyword stops the shader sampling the gloss map that was
                    // just cleared.
                    material.DisableKeyword("_METALLICGLOSSMAP");
                }
        }
    }
}
