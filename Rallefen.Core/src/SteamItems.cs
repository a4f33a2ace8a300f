/*
 * Builds the Steam inventory item schema for the cat cards from RulesData and a generation number,
 * and keeps no state. Weights turns each rarity's pack odds into integer weights per card. Schema
 * writes three kinds of entries: a hidden generator whose bundle lists each card's DefId with its
 * weight, a pack item linked to that generator, and one card item per cat. The generator bundle
 * and the card entries both use DefId, so their ids match. TagWords yields display names for the
 * same kind, rarity and generation tags that Schema writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rallefen.Core
{
    /// <summary>
    /// Steam inventory items: one card def per cat in the current generation plus a pack,
    /// and the generator that hands packs out. Definition ids encode generation and cat
    /// number, so a future batch coexists instead of overwriting.
    /// </summary>
    public static class SteamItems
    {
        /// <summary>
        /// The pack and generator use fixed ids. WeightScale turns fractional odds into integers,
        /// because bundle weights are whole numbers. For example, odds of 0.6 spread over 12 cats
        /// give 0.05 × 100000 = 5000 each.
        /// </summary>
        public const int PackGeneratorId = 1, PackId = 2, WeightScale = 100000;

        /// <summary>generation * 10000 + Rallefen cat number.</summary>
        public static int DefId(int generation, CatDef cat) => generation * 10000 + cat.number;

        /// <summary>
        /// The lowercase enum name used inside tags, for example "rarity:legendary".
        /// </summary>
        static string Token(Rarity r) => r.ToString().ToLowerInvariant();

        /// <summary>
        /// English label for a rarity, used in card descriptions, display types and TagWords.
        /// </summary>
        static string English(Rarity r) => r == Rarity.Uncommon ? "Uncommon" : r.ToString();
        /// <summary>
        /// Hex RGB without a leading '#'. Legendary, and any value not listed, falls to the same
        /// gold used for the pack's name colour.
        /// </summary>
        public static string NameColor(Rarity r) => r switch
        {
            Rarity.Common => "D9D2C3",
            Rarity.Uncommon => "8DC77B",
            Rarity.Rare => "6FA8DC",
            _ => "F2C14E",
        };

        /// <summary>Per-card weights from the pack rarity odds.</summary>
        public static Dictionary<CatDef, int> Weights(RulesData r)
        {
            // Each cat in a rarity gets an equal share of that rarity's odds, so a group's weights
            // add up to about odds × WeightScale.
            var weights = new Dictionary<CatDef, int>();
            foreach (var group in r.cats.GroupBy(c => c.rarity))
            {
                // Odds are looked up by the rarity's enum name. A rarity missing from the table
                // counts as 0.
                double odds = r.packs.rarityOdds.TryGetValue(group.Key.ToString(), out var o) ? o : 0;
                // The floor of 1 keeps every card rollable even with zero or tiny odds. For
                // example, odds 0.1 over 4 rare cats give round(0.025 × 100000) = 2500.
                int each = Math.Max(1, (int)Math.Round(odds / group.Count() * WeightScale));
                // Keyed by the CatDef object, so Qb below must look up the same instances taken
                // from r.cats.
                foreach (var c in group) weights[c] = each;
            }
            return weights;
        }

        /// <summary>
        /// The Steam item schema as indented JSON. Icons sit under the 200 and 2048 folders
        /// of the image base.
        /// </summary>
        public static string Schema(RulesData r, int generation, int appId, string imageBase)
        {
            // Weights are computed once and reused for every bundle entry.
            var weights = Weights(r);
            // One bundle entry in the form "defid" + "x" + weight. Entries are joined with ';' in
            // number order.
            string Qb(CatDef c) => $"{DefId(generation, c)}x{weights[c]}";
            // Trimming the trailing '/' means a base with or without one gives a single separator,
            // for example base + "/200/pack.png".
            string Img(string size, string file) => imageBase.TrimEnd('/') + $"/{size}/{file}.png";
            var items = new JArray();

            // The generator entry is hidden from the store. Its bundle covers every cat in the
            // rules, so each card can come out of a pack.
            items.Add(new JObject
            {
                ["appid"] = appId, ["itemdefid"] = PackGeneratorId, ["type"] = "generator",
                ["name"] = "Cat pack roll", ["name_spanish"] = "Tirada de sobre de gatos",
                ["bundle"] = string.Join(";", r.cats.OrderBy(c => c.number).Select(Qb)),
                ["exchange"] = "2",
                ["store_hidden"] = true,
            });
            // container_contents_generator points this pack at the generator above, so the two
            // fixed ids must stay in step.
            items.Add(new JObject
            {
                ["appid"] = appId, ["itemdefid"] = PackId, ["type"] = "item",
                ["name"] = "Rallefen cat pack", ["name_spanish"] = "Sobre de gatos de Rallefen",
                ["name_latam"] = "Sobre de gatos de Rallefen",
                ["description"] = "One cat card inside. Who will it be?",
                ["description_spanish"] = "Dentro hay una carta de gato. ¿Quién será?",
                ["description_latam"] = "Dentro hay una carta de gato. ¿Quién será?",
                ["display_type"] = "Card pack", ["display_type_spanish"] = "Sobre de cartas",
                ["display_type_latam"] = "Sobre de cartas",
                ["icon_url"] = Img("200", "pack"), ["icon_url_large"] = Img("2048", "pack"),
                ["background_color"] = "2A2230", ["name_color"] = "F2C14E",
                ["tradable"] = true, ["marketable"] = true, ["store_hidden"] = true,
                ["container_contents_generator"] = PackGeneratorId,
                ["tags"] = $"kind:pack;generation:{generation}",
            });
            // Cards are emitted in number order. Each def id comes from DefId, so it matches the
            // id inside the generator bundle.
            foreach (var c in r.cats.OrderBy(c => c.number))
            {
                // The number is padded to three digits, so cat 7 uses card_007.png in both icon
                // sizes.
                string file = $"card_{c.number:000}";
                string name = c.name;
                // These tags must use the same strings TagWords yields, or their display names
                // won't match.
                string tags = $"kind:cat;rarity:{Token(c.rarity)};generation:{generation}";
                // The card name is the same in every language. Descriptions put the joke first,
                // then the card number, generation and rarity label.
                items.Add(new JObject
                {
                    ["appid"] = appId, ["itemdefid"] = DefId(generation, c), ["type"] = "item",
                    ["name"] = name, ["name_spanish"] = name, ["name_latam"] = name,
                    ["description"] = $"{c.joke}\n\nCard No. {c.number} · Generation {generation} · {English(c.rarity)}",
                    ["description_spanish"] = $"{c.joke}\n\nCarta n.º {c.number} · Generación {generation} · {Packs.RarityLabel(c.rarity)}",
                    ["description_latam"] = $"{c.joke}\n\nCarta n.º {c.number} · Generación {generation} · {Packs.RarityLabel(c.rarity)}",
                    ["display_type"] = "Cat card · " + English(c.rarity),
                    ["display_type_spanish"] = "Carta de gato · " + Packs.RarityLabel(c.rarity),
                    ["display_type_latam"] = "Carta de gato · " + Packs.RarityLabel(c.rarity),
                    ["icon_url"] = Img("200", file), ["icon_url_large"] = Img("2048", file),
                    ["background_color"] = "2A2230", ["name_color"] = NameColor(c.rarity),
                    ["tradable"] = true, ["marketable"] = true, ["store_hidden"] = true,
                    ["tags"] = tags,
                });
            }

            // The whole schema is wrapped with the app id and returned as indented JSON text.
            return new JObject { ["appid"] = appId, ["items"] = items }
                .ToString(Formatting.Indented);
        }

        /// <summary>
        /// Display name for every tag the schema programs, in English and Spanish.
        /// </summary>
        public static IEnumerable<(string Tag, string English, string Spanish)> TagWords(int generation)
        {
            // The kind tags here match the "kind:cat" and "kind:pack" tags written by Schema.
            yield return ("kind:cat", "Cat card", "Carta de gato");
            yield return ("kind:pack", "Card pack", "Sobre de cartas");
            // Iterates every Rarity value, so a rarity tag is named even when no cat has that
            // rarity.
            foreach (Rarity rarity in Enum.GetValues(typeof(Rarity)))
                yield return ("rarity:" + Token(rarity), English(rarity), Packs.RarityLabel(rarity));
            // Only the requested generation is named, so each generation's tag words come from a
            // separate call.
            yield return ("generation:" + generation, "Generation " + generation, "Generación " + generation);
        }
    }
}
