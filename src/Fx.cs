using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LobCorpItems;

/// <summary>
/// The game's own particle materials, cloned, each drawing one of this mod's own bitmaps.
/// One copy is kept per bitmap, and effects are told apart by their tint.
/// </summary>
internal static class Fx
{
    /// <summary>
    /// One material per texture name; a destroyed entry fails the check on lookup and is rebuilt.
    /// </summary>
    private static readonly Dictionary<string, Material> mats = new();
    private static Material template;
    private static bool templateTried;

    /// <summary>How well a particle material suits drawing a sprite: unlit shaders and an
    /// additive blend score higher, surface-shaded ones lower.</summary>
    internal static int SpriteScore(Material m)
    {
        var score = 0;
        if (m.shader.name.Contains("Unlit")) score += 4;
        // A _DstBlend of 1 is BlendMode.One, an additive blend. An unlit additive material scores
        // 6; a surface-shaded one without additive blend scores -4.
        if (m.HasProperty("_DstBlend") && Mathf.Approximately(m.GetFloat("_DstBlend"), 1f)) score += 2;
        if (m.shader.name.Contains("Surface")) score -= 4;
        return score;
    }

    private static bool HasTex(Material m)
    {
        foreach (var p in TexProps) if (m.HasProperty(p)) return true;
        return false;
    }

    private static Material Template
    {
        get
        {
            // The search runs only once; a failed search keeps returning null.
            if (templateTried) return template;
            templateTried = true;

            // Gather every particle material on the game's weapons, in a fixed order so the
            // choice is the same from run to run, and take the one that suits best.
            var seen = new List<Material>();
            var names = new[] { "Item Gun Laser", "Item Gun Handgun", "Item Gun Shotgun", "Item Melee Stun Baton" };
            foreach (var n in names)
            {
                var prefab = Resources.Load<GameObject>("Items/" + n);
                if (!prefab) continue;
                var gun = prefab.GetComponent<ItemGun>();
                var roots = new List<GameObject> { prefab };
                if (gun && gun.muzzleFlashPrefab) roots.Add(gun.muzzleFlashPrefab);
                if (gun && gun.bulletPrefab) roots.Add(gun.bulletPrefab);

                foreach (var root in roots)
                    foreach (var r in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        var src = r.sharedMaterial;
                        // Materials whose shader cannot run on this device are passed over.
                        if (!src || !src.shader || !src.shader.isSupported) continue;
                        if (!HasTex(src)) continue;                 // needs a sprite + UV to be useful
                        if (seen.Contains(src)) continue;
                        seen.Add(src);
                    }
            }

            if (seen.Count == 0)
            {
                // The null result sends Mat to its fallback material.
                Plugin.Log.LogWarning("No REPO particle material found, building one.");
                return null;
            }

            // The one that draws most like a sprite comes first.
            seen.Sort((a, b) => SpriteScore(b).CompareTo(SpriteScore(a)));

            template = seen[0];
            Plugin.Log.LogDebug($"Effects draw with REPO's \"{template.name}\" (shader {template.shader.name}).");
            return template;
        }
    }

    /// <summary>A copy of the sprite material with one of this mod's own bitmaps mounted on it.</summary>
    internal static Material Mat(string tex)
    {
        if (mats.TryGetValue(tex, out var m) && m) return m;
        var texture = Assets.LoadTexture(tex);

        if (Template)
        {
            var src = Template;
            m = new Material(src) { name = "LobCorp FX " + tex };

            // Every texture slot the shader has gets the bitmap, at scale 1 and offset 0, so it
            // fills the sprite exactly once.
            foreach (var p in TexProps)
                if (m.HasProperty(p))
                {
                    m.SetTexture(p, texture);
                    m.SetTextureScale(p, Vector2.one);
                    m.SetTextureOffset(p, Vector2.zero);
                }
            // Every colour property is turned grey at its brightest channel, alpha kept,
            // so the game's own tint does not colour the bitmap.
            var shader = m.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
                if (shader.GetPropertyType(i) == ShaderPropertyType.Color)
                {
                    var name = shader.GetPropertyName(i);
                    if (name.Contains("Emission")) continue;    // off below, or it would wash out
                    var c = m.GetColor(name);
                    // The brightest channel wins: (1, 0.5, 0.2, 0.8) becomes (1, 1, 1, 0.8).
                    var y = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    m.SetColor(name, new Color(y, y, y, c.a));
                }
            if (m.HasProperty("_TilingX")) { m.SetFloat("_TilingX", 1f); m.SetFloat("_TilingY", 1f); }
            if (m.HasProperty("_OffsetX")) { m.SetFloat("_OffsetX", 0f); m.SetFloat("_OffsetY", 0f); }
            // Emission is turned off through its colour, its map and its keyword.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            m.DisableKeyword("_EMISSION");

            return mats[tex] = m;
        }

        // No REPO material to copy: a plain unlit particle material instead, blended additively.
        m = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default")) { name = "LobCorp FX " + tex };
        m.mainTexture = texture;
        if (m.HasProperty("_Mode"))
        {
            m.SetFloat("_Mode", 4);
            // Source alpha over an added destination: additive blending.
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)BlendMode.One);
            // No depth writes, so particles never hide one another.
            m.SetFloat("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.SetOverrideTag("RenderType", "Transparent");
        }
        // 3100 draws after Unity's default transparent queue of 3000.
        m.renderQueue = 3100;
        return mats[tex] = m;
    }

    /// <summary>Every texture slot the game's sprite shaders use, so the picked material can be
    /// mounted whatever its shader happens to call the property.</summary>
    private static readonly string[] TexProps = { "_MainTex", "_BaseMap", "_BaseTexture", "_AlbedoTexture" };
}
