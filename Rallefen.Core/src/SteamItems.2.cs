/*
 * Builds the Steam item-definition JSON for one card generation. It holds a hidden generator whose
 * bundle lists every card's definition id with a weight, a pack item that opens through that
 * generator, and one item per cat. Weights turns rarity odds into integer per-card weights, and
 * DefId spreads ids by generation. Art builds the image URLs. TagWords supplies display names for
 * the same tag strings the items carry.
 */
namespace Rallefen.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Cat cards as Steam items: each card a separate item definition, plus a
/// pack and a generator that rolls the weighted drop. Each rarity's odds are
/// shared between the cards of that rarity.
/// </summary>
public static class SteamItems {

    /// <summary>
    /// Fixed ids for the generator and the pack; card ids from DefId start at generation * 10000,
    /// so they sit above these.
    /// </summary>
    public const int PackGeneratorId = 1;
    public const int PackId = 2;
    /// <summary>
    /// Multiplies fractional odds so the bundle can list whole-number weights.
    /// </summary>
    public const int WeightScale = 100000;

    /// <summary>Definition ids never collide across generations.</summary>
    public static int DefId(int generation, CatDef cat) => generation * 10000 + cat.number;

    /// <summary>
    /// Lower-case enum name, e.g. Rare becomes "rare", as used in the tags.
    /// </summary>
    private static string Token(Rarity r) => r.ToString().ToLowerInvariant();

    /// <summary>The English name of a rarity.</summary>
    private static string English(Rarity r) => r == Rarity.Uncommon
        ? "Uncommon" : r.ToString();

    /// <summary>As an item, cards show in the rarity's own colour.</summary>
    public static string NameColor(Rarity r) => r switch {
        Rarity.Common => "D9D2C3",
        Rarity.Uncommon => "8DC77B",
        Rarity.Rare => "6FA8DC",
        _ => "F2C14E"
    };

    /// <summary>Each card's share of the bundled picks: its rarity's odds split
    /// evenly between the cards of that rarity, scaled by WeightScale and never
    /// below 1.</summary>
    public static Dictionary<CatDef, int> Weights(RulesData r) {
        // Odds are looked up by the rarity's enum name, and a missing entry counts as 0.
        var w = new Dictionary<CatDef, int>();
        foreach (var group in r.cats.GroupBy(c => c.rarity)) {
            double odds = r.packs.rarityOdds.TryGetValue(group.Key.ToString(), out double o) ? o : 0;
            // Example: odds 0.1 shared by 4 Rare cards is 0.025 × 100000 = 2500 each. Odds of 0
            // still give weight 1, so every card stays in the bundle.
            int each = Math.Max(1, (int)Math.Round(odds / group.Count() * WeightScale));
            foreach (var c in group) w[c] = each;
        }
        return w;
    }

    /// <summary>The generation's itemdefs as the JSON Steam's Item Definition
    /// Editor imports.</summary>
    public static string Schema(RulesData r, int generation, int appId, string imageBase) {
        var items = new JArray();
        var weights = Weights(r);
        // The bundle reads like "10001x2500;10002x2500", sorted by card number; exchange names the
        // pack id.
        items.Add(new JObject {
            ["appid"] = appId,
            ["itemdefid"] = PackGeneratorId,
            ["type"] = "generator",
            ["name"] = "Cat pack roll",
            ["name_spanish"] = "Tirada de sobre de gatos",
            ["bundle"] = string.Join(";", r.cats.OrderBy(c => c.number)
                                                 .Select(c => DefId(generation, c)
                                                              + "x" + weights[c])),
            ["exchange"] = PackId.ToString(),
            ["store_hidden"] = true,
        });
        // container_contents_generator links this pack to the generator above, so opening it rolls
        // the weighted bundle.
        items.Add(new JObject {
            ["appid"] = appId,
            ["itemdefid"] = PackId,
            ["type"] = "item",
            ["name"] = "Rallefen cat pack",
            ["name_spanish"] = "Sobre de gatos de Rallefen",
            ["name_latam"] = "Sobre de gatos de Rallefen",
            ["description"] = "One cat card inside. Who will it be?",
            ["description_spanish"] = "Dentro hay una carta de gato. ¿Quién será?",
            ["description_latam"] = "Dentro hay una carta de gato. ¿Quién será?",
            ["display_type"] = "Card pack",
            ["display_type_spanish"] = "Sobre de cartas",
            ["display_type_latam"] = "Sobre de cartas",
            ["icon_url"] = Art(imageBase, "200", "pack"),
            ["icon_url_large"] = Art(imageBase, "2048", "pack"),
            ["background_color"] = "2A2230",
            ["name_color"] = "F2C14E",
            ["tradable"] = true,
            ["marketable"] = true,
            ["store_hidden"] = true,
            ["container_contents_generator"] = PackGeneratorId,
            ["tags"] = "kind:pack;generation:" + generation,
        });
        foreach (var c in r.cats.OrderBy(x => x.number)) {
            // Pads to three digits, so card 7 uses the image file card_007.
            string number = c.number.ToString("000");
            string info = $"{c.joke}\n\nCarta n.º {c.number}"
                          + $" · Generación {generation} · {Packs.RarityLabel(c.rarity)}";
            items.Add(new JObject {
                ["appid"] = appId,
                ["itemdefid"] = DefId(generation, c),
                ["type"] = "item",
                ["name"] = c.name,
                ["name_spanish"] = c.name,
                ["name_latam"] = c.name,
                ["description"] = $"{c.joke}\n\nCard No. {c.number}"
                                  + $" · Generation {generation} · {English(c.rarity)}",
                ["description_spanish"] = info,
                ["description_latam"] = info,
                ["display_type"] = "Cat card · " + English(c.rarity),
                ["display_type_spanish"] = "Carta de gato · " + Packs.RarityLabel(c.rarity),
                ["display_type_latam"] = "Carta de gato · " + Packs.RarityLabel(c.rarity),
                ["icon_url"] = Art(imageBase, "200", "card_" + number),
                ["icon_url_large"] = Art(imageBase, "2048", "card_" + number),
                ["background_color"] = "2A2230",
                ["name_color"] = NameColor(c.rarity),
                ["tradable"] = true,
                ["marketable"] = true,
                ["store_hidden"] = true,
                ["tags"] = "kind:cat;rarity:" + Token(c.rarity) + ";generation:" + generation,
            });
        }
        // Wraps the items in one object with the app id and writes it indented.
        return new JObject { ["appid"] = appId, ["items"] = items }
            .ToString(Formatting.Indented);
    }

    /// <summary>Filter-tag display names in English and Spanish.</summary>
    public static IEnumerable<(string tag, string en, string es)> TagWords(int generation) {
        // The tag strings match those the schema writes into each item's tags, so every filter tag
        // has names in both languages.
        yield return ("kind:cat", "Cat card", "Carta de gato");
        yield return ("kind:pack", "Card pack", "Sobre de cartas");
        foreach (Rarity v in Enum.GetValues(typeof(Rarity)))
            yield return ("rarity:" + Token(v), English(v), Packs.RarityLabel(v));
        yield return ("generation:" + generation,
                      "Generation " + generation, "Generación " + generation);
    }

    /// <summary>The image URL for a size folder and file name.</summary>
    private static string Art(string imageBase, string size, string file)
        => imageBase.TrimEnd('/') + "/" + size + "/" + file + ".png";
}
