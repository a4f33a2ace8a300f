/*
 * Sends an explorer cat out and rolls the result of the trip. The lookups scan the rules'
 * expedition lists and return the first match or null. CanStart gives the first reason a trip
 * can't begin; Resolve reads the trip stored on the cat, works out the skill-adjusted risk and
 * makes every random choice through the given IRandom, so the same stream in the same order gives
 * the same outcome. Resolve adds nothing to the bag itself: loot and extras come back in an
 * Outcome.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Rallefen.Core;

/// Sending an explorer out to gather. Pure: start-up checks, skill-adjusted risk and the
/// loot/injury/extra roll, all drawn from the given seeded stream.
public static class Expeditions
{
    public sealed class Outcome
    {
        /// <summary>
        /// One of "empty", "injured" or "success".
        /// </summary>
        public string result;
        public Dictionary<string, int> loot = new();
        public List<string> extras = new();
    }

    public static ExpeditionLevel Level(RulesData r, int level) =>
        r.expeditions.levels.FirstOrDefault(l => l.level == level);

    public static AreaDef Area(RulesData r, string id) => r.expeditions.areas.FirstOrDefault(a => a.id == id);

    public static string MapFor(RulesData r, int level)
    {
        // The first band whose level range contains the level wins; null means no map is needed.
        var band = r.expeditions.maps.FirstOrDefault(m => level >= m.minLevel && level <= m.maxLevel);
        return band?.item;
    }

    public static GearDef Gear(RulesData r, string item) => r.expeditions.gear.FirstOrDefault(g => g.item == item);

    /// The level's own risk, eased by skill and scaled by the trip's risk multiplier.
    public static double Risk(RulesData r, int level, int skill, double riskMultiplier) =>
        (Level(r, level)?.risk ?? 0) * (1 - (skill - 1) / r.expeditions.skillRiskDivisor) * riskMultiplier;

    /// Why an explorer can't be sent out right now, or Pass.
    public static Check CanStart(RulesData r, GameState s, CatInstance cat, int level, IList<string> gear)
    {
        if (cat == null || cat.stationId == null) return Check.Fail("El explorador tiene que estar en su mesa");
        PlotLogic.FindItemModule(s, cat.stationId, out var st);
        if (r.Item(st?.def) is not { profession: Profession.Explorer }) return Check.Fail("Ese gato no es explorador");
        if (cat.expedition != null) return Check.Fail("Ya está de expedición");
        if (cat.injuredUntil > s.gameHours) return Check.Fail("Está herido y descansa");
        if (Level(r, level) == null) return Check.Fail("Nivel inválido");
        var map = MapFor(r, level);
        // A map is required only when a band covers the level, and one in the bag is enough.
        if (map != null && Bag.Count(s, map) < 1)
            return Check.Fail("Necesitas un " + Bag.Name(r, map).ToLowerInvariant() + " (lo hace la oficina)");
        // A null gear list counts as none; each listed key must be known gear with at least one in
        // the bag.
        foreach (var g in gear ?? new List<string>())
            if (Gear(r, g) == null || Bag.Count(s, g) < 1)
                return Check.Fail("No tienes " + Bag.Name(r, g).ToLowerInvariant());
        return Check.Pass;
    }

    /// One roll for a finished trip. Injury takes half the loot; empty takes none; loot
    /// may include pickups from lower areas, and a success may bring the rare extras.
    /// Draws only from rng so replaying a seed replays the haul.
    public static Outcome Resolve(RulesData r, GameState s, CatInstance cat, IRandom rng)
    {
        var e = cat.expedition;
        // Assumes an expedition is set and its level exists, since both are dereferenced.
        var lvl = Level(r, e.level);
        int skill = Economy.SkillForTool(r, cat.tools[(int)Profession.Explorer]);
        double risk = Risk(r, e.level, skill, e.riskMultiplier);

        var roll = rng.NextDouble();
        // A single roll picks the result: with risk 0.3, a roll of 0.1 is empty, 0.2 injured, 0.5
        // success; risk of 1 or more never succeeds.
        var o = new Outcome { result = roll < risk * 0.5 ? "empty" : roll < risk ? "injured" : "success" };
        if (o.result != "empty")
        {
            // Math.Round rounds halves to even, e.g. 6 resources × 1.5 × 0.5 = 4.5 gives 4.
            int count = (int)System.Math.Round(lvl.resources * e.lootMultiplier * (o.result == "injured" ? 0.5 : 1));
            var own = Area(r, lvl.area);
            // Pooled resources of every area lying wholly below this one; repeats across areas
            // stay in the list.
            var below = r.expeditions.areas.Where(a => a.maxLevel < own.minLevel).SelectMany(a => a.resources).ToList();
            for (int i = 0; i < count; i++)
            {
                // The area draw happens only when lower areas exist; a draw at or above
                // ownAreaShare picks from below, so ownAreaShare is the chance of the own area.
                var pool = below.Count > 0 && rng.NextDouble() >= r.expeditions.ownAreaShare ? below : own.resources;
                var pick = pool[rng.Next(pool.Count)];
                o.loot[pick] = (o.loot.TryGetValue(pick, out var q) ? q : 0) + 1;
            }
        }
        if (o.result == "success")
        {
            var band = r.expeditions.extras.FirstOrDefault(b => e.level >= b.minLevel && e.level <= b.maxLevel);
            if (band != null)
            {
                // The profession is drawn before the tool chance is tested, so this draw happens
                // on every success with a band.
                var toolProfession = (Profession)rng.Next(5);
                if (rng.NextDouble() < band.toolChance)
                    o.extras.Add(Bag.ToolKey(toolProfession,
                        rng.NextDouble() < band.highShare ? band.levels[1] : band.levels[0]));
                if (rng.NextDouble() < band.blueprintChance)
                    o.extras.Add(Bag.BlueprintKey((Profession)rng.Next(5),
                        rng.NextDouble() < band.blueprintHighShare ? band.levels[1] : band.levels[0]));
                if (rng.NextDouble() < band.recipeChance)
                {
                    // Only recipes not yet known qualify, up to tier 3 from level 7 and tier 2
                    // below.
                    var unknown = r.recipes.Where(rc => !Crafting.Known(s, rc) && rc.tier <= (e.level >= 7 ? 3 : 2)).ToList();
                    if (unknown.Count > 0) o.extras.Add("recipe:" + unknown[rng.Next(unknown.Count)].id);
                }
                if (rng.NextDouble() < band.skinChance) o.extras.Add("skin_voucher");
            }
        }
        return o;
    }
}
