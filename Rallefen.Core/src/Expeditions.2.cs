/*
 * Looks up expedition levels, areas, maps and gear from the rules, checks whether a cat may set
 * out, and rolls a trip's result. CanStart only reads state. Resolve reads the cat's expedition
 * and builds an Outcome of result, material counts and extra item keys without applying any of it.
 * Every random draw comes from the IRandom passed in, so the order of draws fixes what a given
 * seed produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    /// <summary>
    /// The expedition lab: the explorer, with a map and gear, goes out and
    /// comes back with materials and, on success, the odd tool, blueprint,
    /// recipe or skin voucher. Loot mixes the level's own area with the
    /// resources of the areas below it.
    /// </summary>
    public static class Expeditions
    {
        public sealed class Outcome
        {
            /// <summary>
            /// loot maps material ids to counts; extras holds tool keys, blueprint keys, recipe:id
            /// strings or skin_voucher.
            /// </summary>
            public string result;   // success | injured | empty
            public Dictionary<string, int> loot = new Dictionary<string, int>();
            public List<string> extras = new List<string>();
        }

        public static ExpeditionLevel Level(RulesData r, int level)
        {
            return r.expeditions.levels.FirstOrDefault(l => l.level == level);
        }

        public static AreaDef Area(RulesData r, string id)
        {
            return r.expeditions.areas.FirstOrDefault(a => a.id == id);
        }

        public static string MapFor(RulesData r, int level)
        {
            return r.expeditions.maps.FirstOrDefault(m => level >= m.minLevel && level <= m.maxLevel)?.item;
        }

        public static GearDef Gear(RulesData r, string item)
        {
            return r.expeditions.gear.FirstOrDefault(g => g.item == item);
        }

        public static double Risk(RulesData r, int level, int skill, double riskMultiplier)
        {
            double baseRisk = Level(r, level)?.risk ?? 0;
            // Base risk shrinks as skill rises past 1 and is then scaled by the expedition's own
            // multiplier; an unknown level gives zero risk.
            return baseRisk * (1 - (skill - 1) / r.expeditions.skillRiskDivisor) * riskMultiplier;
        }

        public static Check CanStart(RulesData r, GameState s, CatInstance cat, int level, IList<string> gear)
        {
            if (cat == null || cat.stationId == null)
                return Check.Fail("El explorador tiene que estar en su mesa");
            // If no item comes back, item?.def is null and the profession test below refuses the
            // cat.
            PlotLogic.FindItemModule(s, cat.stationId, out ItemInstance item);
            if (r.Item(item?.def)?.profession != Profession.Explorer)
                return Check.Fail("Ese gato no es explorador");
            if (cat.expedition != null)
                return Check.Fail("Ya está de expedición");
            if (cat.injuredUntil > s.gameHours)
                return Check.Fail("Está herido y descansa");
            if (Level(r, level) == null)
                return Check.Fail("Nivel inválido");

            string map = MapFor(r, level);
            // Only presence is checked, one map and one of each listed gear piece; nothing is
            // taken from the bag here.
            if (map != null && Bag.Count(s, map) < 1)
                return Check.Fail("Necesitas un " + Bag.Name(r, map).ToLowerInvariant() + " (lo hace la oficina)");
            foreach (string id in gear ?? new List<string>())
                if (Gear(r, id) == null || Bag.Count(s, id) < 1)
                    return Check.Fail("No tienes " + Bag.Name(r, id).ToLowerInvariant());
            return Check.Pass;
        }

        public static Outcome Resolve(RulesData r, GameState s, CatInstance cat, IRandom rng)
        {
            ExpeditionState e = cat.expedition;
            ExpeditionLevel lvl = Level(r, e.level);
            int skill = Economy.SkillForTool(r, cat.tools[(int)Profession.Explorer]);
            double risk = Risk(r, e.level, skill, e.riskMultiplier);

            double roll = rng.NextDouble();
            var o = new Outcome
            {
                result = roll < risk * 0.5 ? "empty" : roll < risk ? "injured" : "success"
            };
            if (o.result != "empty")
            {
                // An injured explorer brings half; 6 resources at loot multiplier 1 give 3 cards,
                // rounded to nearest.
                int cards = (int)Math.Round(lvl.resources * e.lootMultiplier * (o.result == "injured" ? 0.5 : 1));
                AreaDef own = Area(r, lvl.area);
                // Lower areas are those whose top level is under the own area's lowest level;
                // their lists are flattened, so an id listed in several areas is drawn more often.
                var below = r.expeditions.areas.Where(a => a.maxLevel < own.minLevel)
                    .SelectMany(a => a.resources).ToList();
                for (int i = 0; i < cards; i++)
                {
                    // A card comes from the own area when the draw is below ownAreaShare, and
                    // always when no lower area exists.
                    List<string> pool = below.Count > 0 && rng.NextDouble() >= r.expeditions.ownAreaShare ? below : own.resources;
                    string id = pool[rng.Next(pool.Count)];
                    o.loot.TryGetValue(id, out int c);
                    o.loot[id] = c + 1;
                }
            }
            if (o.result == "success")
            {
                ExtraBand band = r.expeditions.extras.FirstOrDefault(b => e.level >= b.minLevel && e.level <= b.maxLevel);
                if (band != null)
                {
                    // The tool's profession is drawn even when no tool drops, and the blueprint
                    // draws its own profession separately.
                    var prof = (Profession)rng.Next(5);
                    if (rng.NextDouble() < band.toolChance)
                        o.extras.Add(Bag.ToolKey(prof, rng.NextDouble() < band.highShare ? band.levels[1] : band.levels[0]));
                    if (rng.NextDouble() < band.blueprintChance)
                        o.extras.Add(Bag.BlueprintKey((Profession)rng.Next(5), rng.NextDouble() < band.blueprintHighShare ? band.levels[1] : band.levels[0]));
                    if (rng.NextDouble() < band.recipeChance)
                    {
                        // Tier 3 recipes open from level 7, and only recipes the house does not
                        // know yet are offered.
                        int maxTier = e.level >= 7 ? 3 : 2;
                        var candidates = r.recipes.Where(rc => !Crafting.Known(s, rc) && rc.tier <= maxTier).ToList();
                        if (candidates.Count > 0)
                            o.extras.Add("recipe:" + candidates[rng.Next(candidates.Count)].id);
                    }
                    if (rng.NextDouble() < band.skinChance)
                        o.extras.Add("skin_voucher");
                }
            }
            return o;
        }
    }
}
