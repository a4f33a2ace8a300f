/*
 * Resolves inventory keys to a category, display name and unit value, builds and parses the tool
 * and blueprint keys, and reads or changes counts in the game state's inventory dictionary. Name
 * and Value try the rules' consumable, material and item tables in that order, so the first table
 * that knows a key decides.
 */
using System.Collections.Generic;

namespace Rallefen.Core;

/// <summary>
/// The inventory bag, kept on the game state.
///
/// Key scheme — <c>tool_&lt;profession&gt;_&lt;level&gt;</c>,
/// e.g. <c>tool_worker_3</c>, and <c>blueprint_&lt;profession&gt;_&lt;level&gt;</c>.
/// </summary>
public static class Bag
{
    /// <summary>
    /// ToolName indexes this array by the profession's integer value, so entries must follow the
    /// enum's value order; a value of 5 or more throws.
    /// </summary>
    static readonly string[] ToolNames = { "Guantes", "Martillo", "Cuchillo", "Escoba", "Mochila" };

    /// <summary>
    /// Example: Worker at level 3 gives "tool_worker_3", which TryParseTool reads back as Worker
    /// and 3.
    /// </summary>
    public static string ToolKey(Profession p, int level) => "tool_" + p.ToString().ToLowerInvariant() + "_" + level;

    /// <summary>The key of a blueprint for a profession and level.</summary>
    public static string BlueprintKey(Profession p, int level) => "blueprint_" + p.ToString().ToLowerInvariant() + "_" + level;

    public static bool TryParseTool(string key, out Profession p, out int level) => TryParse(key, "tool_", out p, out level);

    public static bool TryParseBlueprint(string key, out Profession p, out int level) => TryParse(key, "blueprint_", out p, out level);

    static bool TryParse(string key, string prefix, out Profession p, out int level)
    {
        p = Profession.Worker;
        level = 0;
        if (key == null || !key.StartsWith(prefix)) return false;
        // After the prefix, exactly two underscore-separated parts are required, so "tool_worker"
        // or "tool_a_b_c" fail; the profession part is matched ignoring case.
        var parts = key.Substring(prefix.Length).Split('_');
        return parts.Length == 2 && System.Enum.TryParse(parts[0], true, out p) && int.TryParse(parts[1], out level);
    }

    public static string ToolName(Profession p) => ToolNames[(int)p];

    /// <summary>
    /// The consumable check runs first, so a consumable key is never a Tool even with the prefix;
    /// blueprints and unknown keys fall through to Utility.
    /// </summary>
    public static BagCategory Category(RulesData r, string key)
    {
        if (r.Consumable(key) != null) return BagCategory.Consumable;
        if (key.StartsWith("tool_")) return BagCategory.Tool;
        return BagCategory.Utility;
    }

    public static string Name(RulesData r, string key)
    {
        if (r.Consumable(key) is { } cons) return cons.name;
        if (r.Material(key) is { } mat) return mat.name;
        if (r.Item(key) is { } item) return item.name;
        // Tool names combine the profession's tool name, level and profession label; unknown keys
        // are shown as the raw key.
        if (TryParseTool(key, out var p, out var l)) return ToolName(p) + " nivel " + l + " (" + LocalBackend.ProfessionLabel(p) + ")";
        if (TryParseBlueprint(key, out var pb, out var lb)) return "Plano: " + ToolName(pb).ToLowerInvariant() + " nivel " + lb;
        if (key == "skin_voucher") return "Vale de skin";
        return key;
    }

    /// <summary>Value per unit.</summary>
    public static int Value(RulesData r, string key)
    {
        // Tools, blueprints and unknown keys are worth 0.
        if (r.Consumable(key) is { } cons) return cons.value;
        if (r.Material(key) is { } mat) return mat.value;
        if (r.Item(key) is { } item) return item.cookies;
        return 0;
    }

    /// <summary>
    /// A null key or one not in the inventory counts as 0.
    /// </summary>
    public static int Count(GameState s, string key) => key != null && s.inventory.TryGetValue(key, out var n) ? n : 0;

    /// <summary>
    /// A negative amount takes items away; a missing key starts from 0, and any count reaching 0 or
    /// below drops the entry, e.g. 2 plus -3 removes the key rather than storing -1.
    /// </summary>
    public static void Add(GameState s, string key, int amount = 1)
    {
        s.inventory.TryGetValue(key, out var n);
        s.inventory[key] = n + amount;
        if (s.inventory[key] <= 0) s.inventory.Remove(key);
    }
}
