/*
 * Holds the kit props and scenery textures as serialized lists and looks them up by name or id;
 * SceneryNames supplies display names separately and is not used by either lookup.
 */
namespace Rallefen.Game;

using System;
using System.Collections.Generic;
using UnityEngine;

/// Props and scenery from the buyable kits.
public sealed class KitArt : ScriptableObject
{
    [Serializable] public sealed class Piece { public string name; public GameObject model; public RuntimeAnimatorController controller; }
    [Serializable] public sealed class Scenery { public string id; public Texture2D texture; }

    public List<Piece> pieces = new();
    public List<Scenery> sceneries = new();

    // Display names, in shop order.
    public static readonly Dictionary<string, string> SceneryNames = new()
    {
        { "bg_garden", "Jardín" }, { "bg_city_day", "Ciudad" },
        { "bg_night_city", "Ciudad de noche" }, { "bg_beach", "Playa" },
        { "bg_snow", "Nieve" }, { "bg_space", "Espacio" },
    };

    /// <summary>
    /// Returns the first piece with this name that has a model, so entries with no model assigned
    /// are skipped; null when none match.
    /// </summary>
    public Piece Find(string name) =>
        pieces.Find(p => p.name == name && p.model != null);

    public Texture2D SceneryTexture(string id)
    {
        // An unknown id falls back to the first scenery, so null comes back only when the list is
        // empty or the chosen entry has no texture.
        Scenery s = sceneries.Find(x => x.id == id) ?? (sceneries.Count > 0 ? sceneries[0] : null);
        return s != null ? s.texture : null;
    }
}
