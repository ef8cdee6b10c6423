/*
 * Builds recoloured or retextured copies of materials and swaps an amulet's medallion mesh,
 * materials, collider and glow colour. FindMedallion locates the medallion filter, and both Apply
 * and CopyLook edit that filter. Apply uses TintedCrystal for the second material slot, while
 * Tinted and Retextured stand on their own. Every helper works on a new copy, so the source
 * material is left as it was, and each copy gets a name suffix and is passed to DontDestroyOnLoad.
 * Colour changes keep the original's brightness and alpha and take the hue from the target colour.
 */
using System.Text;
using UnityEngine;

namespace SevenAmulets;

/// <summary>
/// Puts our medallion shape and crystal colour onto an amulet prefab, whatever it looks like.
/// </summary>
internal static class Looks
{
    // colours Unity shaders commonly use for overall tint
    private static readonly string[] ColorProps =
    {
        "_BaseColor", "_Tint", "_Color1", "_Color", "_TintColor", "_MainColor",
        "_CrystalColor", "_GlowColor", "_EmissionColor", "_Emission_Color", "_CrackColor",
    };

    // main texture slots we know about; PEAK's shaders name them different things
    private static readonly string[] TexProps =
    {
        "_BaseTexture", "_Texture1", "_BaseMap", "_MainTex", "_BaseColorMap",
        "_Albedo", "_AlbedoMap", "_MainTexture", "_Texture", "_Tex",
    };

    /// <summary>
    /// Searches inactive children too. The first pass matches a shared mesh whose name starts with
    /// "Medallion". Only when none does, the fallback takes the first renderer with a material
    /// whose name contains it and returns that renderer's MeshFilter, which can itself be null.
    /// </summary>
    internal static MeshFilter FindMedallion(GameObject root)
    {
        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            if (mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("Medallion"))
                return mf;
        // fall back: the filter using a material that contains "Medallion"
        foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            foreach (Material m in mr.sharedMaterials)
                if (m != null && m.name.Contains("Medallion")) return mr.GetComponent<MeshFilter>();
        return null;
    }

    /// <summary>
    /// Crystal material tinted to the gem: brightness kept, colour swapped, alpha untouched.
    /// </summary>
    internal static Material TintedCrystal(Material original, Color gem)
    {
        // Each call creates a new Material; nothing here reuses an earlier copy.
        Material m = new Material(original) { name = original.name + "_SA" };
        int tinted = 0;
        foreach (string p in ColorProps)
        {
            // Properties the shader lacks are skipped, so a shader with none of the listed names
            // gives an untinted copy and tinted stays 0.
            if (!m.HasProperty(p)) continue;
            Color c = m.GetColor(p);
            Color.RGBToHSV(c, out float _, out float _, out float v);
            Color.RGBToHSV(gem, out float h, out float s, out float _);
            // Hue comes from the gem, saturation is at least 0.6, and brightness is the
            // original's, floored at 0.05 so black still shows the hue. Example: an original value
            // of 0.8 with a pure red gem gives (0.8, 0, 0). The hdr flag keeps an emission value
            // above 1 unclamped.
            Color tintedColor = Color.HSVToRGB(h, Mathf.Max(s, 0.6f), Mathf.Max(v, 0.05f), true);
            tintedColor.a = c.a;
            m.SetColor(p, tintedColor);
            tinted++;
        }
        if (Plugin.DebugLogging.Value)
        {
            Shader s = m.shader;
            var sb = new StringBuilder();
            // Lists every shader property name, so the log shows which colour names an unfamiliar
            // shader uses.
            for (int i = 0; i < s.GetPropertyCount(); i++) sb.Append(s.GetPropertyName(i)).Append(' ');
            Plugin.Debug($"Crystal shader '{s.name}' props: {sb} (tinted {tinted})");
        }
        Object.DontDestroyOnLoad(m);
        return m;
    }
    /// <summary>Copy of a material with its colours brought toward a tint, keeping its brightness and texture.</summary>
    internal static Material Tinted(Material original, Color tint, string suffix)
    {
        if (original == null) return null;
        Material m = new Material(original) { name = original.name + suffix };
        foreach (string p in ColorProps)
        {
            if (!m.HasProperty(p)) continue;
            Color c = m.GetColor(p);
            Color.RGBToHSV(c, out float _, out float _, out float v);
            Color.RGBToHSV(tint, out float h, out float s, out float _);
            // Same hue swap as TintedCrystal, but with a saturation floor of 0.35 instead of 0.6.
            Color t = Color.HSVToRGB(h, Mathf.Max(s, 0.35f), Mathf.Max(v, 0.05f), true);
            t.a = c.a;
            m.SetColor(p, t);
        }
        Object.DontDestroyOnLoad(m);
        return m;
    }

    /// <summary>Copy of a material with a different texture in its main map slot, or in the shader's first texture slot when none of the known slots exist.</summary>
    internal static Material Retextured(Material original, Texture2D tex, string suffix)
    {
        // When either input is missing, the original itself comes back, not a copy.
        if (original == null || tex == null) return original;
        Material m = new Material(original) { name = original.name + suffix };
        bool set = false;
        foreach (string p in TexProps)
            if (m.HasProperty(p)) { m.SetTexture(p, tex); m.SetTextureScale(p, Vector2.one); m.SetTextureOffset(p, Vector2.zero); set = true; }
        // otherwise the first texture slot the shader actually has
        if (!set)
        {
            Shader s = m.shader;
            // Falls back to the first texture-type property in shader order. If there is none, set
            // stays false and the copy keeps its old texture.
            for (int i = 0; i < s.GetPropertyCount(); i++)
                if (s.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture)
                { m.SetTexture(s.GetPropertyName(i), tex); set = true; break; }
        }
        // some shaders multiply texture by a colour; a sticker should show as itself
        foreach (string p in new[] { "_BaseColor", "_Color" })
            if (m.HasProperty(p)) m.SetColor(p, Color.white);
        if (Plugin.DebugLogging.Value)
        {
            Shader s = m.shader;
            var sb = new StringBuilder();
            for (int i = 0; i < s.GetPropertyCount(); i++) sb.Append(s.GetPropertyName(i)).Append(' ');
            Plugin.Debug($"Retextured '{original.name}' (shader {s.name}, set={set}): {sb}");
        }
        Object.DontDestroyOnLoad(m);
        return m;
    }

    /// <summary>Change an amulet's medallion mesh, crystal colour and glow.</summary>
    internal static void Apply(GameObject go, string key, Color gem)
    {
        Mesh mesh = Assets.Medallion(key);
        MeshFilter mf = FindMedallion(go);
        // If either the new mesh or the medallion is missing, the object is left unchanged and the
        // warning says which one.
        if (mesh == null || mf == null)
        {
            Plugin.Log.LogWarning($"Could not apply model for {key} (mesh {mesh != null}, medallion {mf != null})");
            return;
        }

        MeshRenderer mr = mf.GetComponent<MeshRenderer>();
        Material[] mats = mr.sharedMaterials;
        // Slot 0 is the frame and slot 1 is the crystal. With one material, the crystal slot
        // reuses the frame; with none, both slots are null.
        Material frame = mats.Length > 0 ? mats[0] : null;
        Material crystal = mats.Length > 1 ? TintedCrystal(mats[1], gem) : null;

        mf.sharedMesh = mesh;
        mr.sharedMaterials = crystal != null ? new[] { frame, crystal } : new[] { frame, frame };
        mf.gameObject.name = "Medallion_" + key;

        MeshCollider col = mf.GetComponent<MeshCollider>();
        // The collider gets the same mesh so collisions match the new shape.
        if (col != null) col.sharedMesh = mesh;

        // the glowing sprite uses the gem colour too
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (!ps.gameObject.name.StartsWith("AmuletGlow")) continue;
            // main is a module handle, so setting startColor through it changes the particle
            // system itself; each system keeps its own start alpha.
            var main = ps.main;
            Color c = gem;
            c.a = main.startColor.color.a;
            main.startColor = c;
        }
    }

    /// <summary>Make a custom amulet item look exactly like an existing one.</summary>
    internal static bool CopyLook(GameObject target, Item from)
    {
        // Returns false with nothing changed when an object or a medallion is missing. The
        // source's mesh and material objects are shared, not copied.
        if (target == null || from == null) return false;
        MeshFilter src = FindMedallion(from.gameObject);
        MeshFilter dst = FindMedallion(target);
        if (src == null || dst == null) return false;
        dst.sharedMesh = src.sharedMesh;
        MeshRenderer sr = src.GetComponent<MeshRenderer>(), dr = dst.GetComponent<MeshRenderer>();
        if (sr != null && dr != null) dr.sharedMaterials = sr.sharedMaterials;
        MeshCollider col = dst.GetComponent<MeshCollider>();
        if (col != null) col.sharedMesh = src.sharedMesh;
        return true;
    }
}
