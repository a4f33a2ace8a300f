/*
 * Builds and parses the string keys used for inventory entries. It also resolves a key to a
 * category, display name and value by asking the rules' consumable, material and item tables in
 * turn. Tool and blueprint keys are a prefix, the lower-case profession, an underscore and the
 * level, so ToolKey and TryParseTool round-trip. Counts live in the game state's inventory
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace Rallefen.Core
{
    /// <summary>
    /// Inventory keys: tools and blueprints, their names and values, and
    /// the counts in the house's bag.
    /// </summary>
    public static class Bag
    {
        public static string ToolKey(Profession p, int level)
        {
            // Lower-casing here is why TryParse matches the profession with ignoreCase; Worker at
            // level 2 gives tool_worker_2.
            return "tool_" + p.ToString().ToLowerInvariant() + "_" + level;
        }

        public static string BlueprintKey(Profession p, int level)
        {
            return "blueprint_" + p.ToString().ToLowerInvariant() + "_" + level;
        }

        public static bool TryParseTool(string key, out Profession p, out int level)
        {
            return TryParse(key, "tool_", out p, out level);
        }

        public static bool TryParseBlueprint(string key, out Profession p, out int level)
        {
            return TryParse(key, "blueprint_", out p, out level);
        }

        private static bool TryParse(string key, string prefix, out Profession p, out int level)
        {
            // The out values are set before any early return, so a failed parse always hands back
            // Worker and 0.
            p = Profession.Worker;
            level = 0;
            if (key == null || !key.StartsWith(prefix)) return false;
            // For tool_worker_2 the remainder worker_2 splits into exactly two parts; any extra
            // underscore gives more parts and the parse fails.
            string[] part = key.Substring(prefix.Length).Split('_');
            return part.Length == 2 && Enum.TryParse(part[0], true, out p) && int.TryParse(part[1], out level);
        }

        private static readonly string[] ToolNames = { "Guantes", "Martillo", "Cuchillo", "Escoba", "Mochila" };

        /// <summary>
        /// Indexes the five names by the enum's numeric value, so the order of ToolNames must
        /// follow the Profession declaration.
        /// </summary>
        public static string ToolName(Profession p) => ToolNames[(int)p];

        public static BagCategory Category(RulesData r, string key)
        {
            if (r.Consumable(key) != null) return BagCategory.Consumable;
            // Only tool keys are singled out; blueprints and every other non-consumable key fall
            // through to Utility.
            if (key.StartsWith("tool_")) return BagCategory.Tool;
            return BagCategory.Utility;
        }

        public static string Name(RulesData r, string key)
        {
            ConsumableDef cd = r.Consumable(key);
            if (cd != null) return cd.name;
            MaterialDef md = r.Material(key);
            if (md != null) return md.name;
            ItemDef it = r.Item(key);
            if (it != null) return it.name;
            if (TryParseTool(key, out Profession p, out int level))
                return ToolName(p) + " nivel " + level + " (" + LocalBackend.ProfessionLabel(p) + ")";
            if (TryParseBlueprint(key, out p, out level))
                return "Plano: " + ToolName(p).ToLowerInvariant() + " nivel " + level;
            if (key == "skin_voucher") return "Vale de skin";
            return key;
        }

        public static int Value(RulesData r, string key)
        {
            ConsumableDef cd = r.Consumable(key);
            if (cd != null) return cd.value;
            MaterialDef md = r.Material(key);
            if (md != null) return md.value;
            ItemDef it = r.Item(key);
            if (it != null) return it.cookies;
            return 0;
        }

        public static int Count(GameState s, string key)
        {
            return key != null && s.inventory.TryGetValue(key, out int c) ? c : 0;
        }

        public static void Add(GameState s, string key, int amount)
        {
            s.inventory.TryGetValue(key, out int c);
            // A missing key reads as 0, so a negative amount on an absent key creates the entry
            // and removes it again; no entry at zero or below stays in the dictionary.
            s.inventory[key] = c + amount;
            if (s.inventory[key] <= 0) s.inventory.Remove(key);
        }
    }
}
