using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game;

/// <summary>
/// Outlined highlighting through the materials' own outline properties, without touching
/// shared assets: clearing a highlight removes the property block again.
///
/// Colour goes in through per-renderer <see cref="MaterialPropertyBlock"/>s, so each source
/// keeps its own colour. Emission is added only while a source is actually shown.
///
/// Renderers named as backgrounds or effects are left alone; every other renderer below the
/// source is outlined through <see cref="Want"/>.
/// </summary>
public static class Highlight
{
    public static readonly Color Furniture = new Color(1f, 0.82f, 0.15f);
    public static readonly Color Cat = new Color(0.35f, 0.95f, 0.35f);

    private static readonly int OutlineColor = Shader.PropertyToID("_OutlineColor");
    private static readonly int OutlineWidth = Shader.PropertyToID("_OutlineWidth");
    private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// One shared block is reused for every slot; SetPropertyBlock copies its values, so clearing
    /// it afterwards is harmless.
    /// </summary>
    private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private static readonly Dictionary<GameObject, (Color Col, float Glow)> shown = new Dictionary<GameObject, (Color, float)>();
    private static readonly Dictionary<GameObject, (Color Col, float Glow)> wanted = new Dictionary<GameObject, (Color, float)>();
    private static readonly List<GameObject> scratch = new List<GameObject>();

    /// <summary>A source to outline this frame. Materials without an outline simply aren't.</summary>
    public static void Want(GameObject go, Color colour, float glow = 0f)
    {
        if (go != null)
            wanted[go] = (colour, glow);
    }

    /// <summary>End of frame: repaint what changed, lift what is no longer wanted.</summary>
    public static void Apply()
    {
        // Collected first and removed afterwards, because removing from shown while enumerating it
        // would throw.
        scratch.Clear();
        foreach (var pair in shown)
            if (pair.Key == null || !wanted.ContainsKey(pair.Key))
                scratch.Add(pair.Key);
        foreach (var go in scratch)
        {
            // A destroyed source compares equal to null; its renderers are gone, so only its entry
            // is dropped.
            if (go != null)
                Paint(go, null, 0f);
            shown.Remove(go);
        }

        foreach (var pair in wanted)
        {
            // Unchanged colour and glow skip the repaint, so a source held steady costs one lookup
            // per frame.
            if (shown.TryGetValue(pair.Key, out var cur) && cur.Col == pair.Value.Col
                && Mathf.Approximately(cur.Glow, pair.Value.Glow))
                continue;
            Paint(pair.Key, pair.Value.Col, pair.Value.Glow);
            shown[pair.Key] = pair.Value;
        }

        // Requests last one frame: a source not asked for again by the next Apply is lifted then.
        wanted.Clear();
    }

    private static void Paint(GameObject go, Color? colour, float glow)
    {
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r.name.StartsWith("Background") || r.name.StartsWith("Vortex")
                || r.name.StartsWith("Holo") || r.name.StartsWith("Flash"))
                continue;                   // background and effect renderers are never outlined
            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            {
                var mat = mats[i];
                if (mat == null || !mat.HasProperty(OutlineColor))
                    continue;
                if (colour == null)
                {
                    // Clearing drops the whole block for that slot, so any other per-renderer
                    // properties on it go too.
                    r.SetPropertyBlock(null, i);
                    continue;
                }

                block.Clear();
                block.SetColor(OutlineColor, colour.Value);
                // The width is widened from the material's own value, with a floor: 0.004 * 2.5 =
                // 0.01 becomes 0.028.
                block.SetFloat(OutlineWidth, Mathf.Max(0.028f, mat.GetFloat(OutlineWidth) * 2.5f));
                if (mat.HasProperty(Emission))
                    block.SetColor(Emission, mat.GetColor(Emission) + colour.Value * glow);
                r.SetPropertyBlock(block, i);
            }
        }
    }
}
