using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Lo que se puede tocar se ve, en medio de tanto color. Cada frame cada pieza pide lo que quiere resaltar
    /// y con qué color, y aquí solo se retocan los que han cambiado (los que entran o los que se van).
    /// </summary>
    public static class Highlight
    {
        public static readonly Color Furniture = new Color(1f, 0.82f, 0.15f);
        public static readonly Color Cat = new Color(0.35f, 0.95f, 0.35f);

        private static readonly int OutlineColor = Shader.PropertyToID("_OutlineColor");
        private static readonly int OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private static readonly Dictionary<GameObject, (Color colour, float glow)> shown = new Dictionary<GameObject, (Color colour, float glow)>();
        private static readonly Dictionary<GameObject, (Color colour, float glow)> wanted = new Dictionary<GameObject, (Color colour, float glow)>();
        private static readonly List<GameObject> scratch = new List<GameObject>();

        /// <summary>
        /// Must be called every frame for an object to stay lit, because Apply forgets every wish
        /// once it is done. Null is ignored.
        /// </summary>
        public static void Want(GameObject go, Color colour, float glow = 0f)
        {
            if (go != null) wanted[go] = (colour, glow);
        }

        public static void Apply()
        {
            // Removals are gathered first because shown can't change while it is being walked.
            // Destroyed objects compare equal to null in Unity, so they are dropped without
            // painting.
            scratch.Clear();
            foreach (var kv in shown)
                if (kv.Key == null || !wanted.ContainsKey(kv.Key)) scratch.Add(kv.Key);
            foreach (var go in scratch)
            {
                if (go != null) Paint(go, null, 0f);
                shown.Remove(go);
            }
            // Only objects that are new, or whose colour or glow changed, are repainted. The same
            // colour and glow is skipped.
            foreach (var kv in wanted)
                if (!shown.TryGetValue(kv.Key, out var now) || now.colour != kv.Value.colour || !Mathf.Approximately(now.glow, kv.Value.glow))
                {
                    Paint(kv.Key, kv.Value.colour, kv.Value.glow);
                    shown[kv.Key] = kv.Value;
                }
            wanted.Clear();
        }

        private static void Paint(GameObject go, Color? colour, float glow)
        {
            // Inactive children are included, so parts hidden now still carry the outline once
            // shown.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (!r.name.StartsWith("Background") && !r.name.StartsWith("Vortex") && !r.name.StartsWith("Holo") && !r.name.StartsWith("Flash"))
                    for (int i = 0; i < r.sharedMaterials.Length; i++)
                    {
                        var m = r.sharedMaterials[i];
                        if (m == null || !m.HasProperty(OutlineColor)) continue;
                        // Null clears the override, and the material's own look comes back.
                        if (colour == null) { r.SetPropertyBlock(null, i); continue; }

                        // el grosor propio del material (cada mueble tiene el suyo) se agranda;
                        // si el material trae brillo, se le suma el color del resaltado
                        block.Clear();
                        block.SetColor(OutlineColor, colour.Value);
                        // The width is read from the shared material, so repeated paints never
                        // compound: 0.02 becomes 0.05, while 0.01 would give 0.025 and is raised
                        // to 0.028.
                        block.SetFloat(OutlineWidth, Mathf.Max(0.028f, m.GetFloat(OutlineWidth) * 2.5f));
                        if (m.HasProperty(Emission)) block.SetColor(Emission, m.GetColor(Emission) + colour.Value * glow);
                        r.SetPropertyBlock(block, i);
                    }
        }
    }
}
