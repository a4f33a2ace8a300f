using System;
using System.Linq;
using Newtonsoft.Json;

namespace Rallefen.Core
{
    /// <summary>
    /// Hygiene and fun decay by the hours that passed; every level is 0..1.
    /// </summary>
    public static class Wellbeing
    {
        public const double SeeksCare = 0.4;
        private const double Injury = 0.2, RestingEnergy = 0.12;

        /// <summary>Every need decays while the cat is resident and out of any expedition.</summary>
        public static bool InHouse(GameState s, CatInstance c) =>
            c.moduleId != null && c.expedition == null && c.growingUntil <= s.gameHours;

        public static void Step(RulesData r, GameState s, double hours)
        {
            var g = r.economy;
            foreach (var c in s.cats)
            {
                if (!InHouse(s, c)) continue;
                var m = PlotLogic.Module(s, c.moduleId);
                // A flood overrides the no-water factor. Neither applies when services are on and
                // there is no flood.
                double leak = Breakdowns.Flooded(s, m) ? g.floodHygiene
                    : !s.servicesOn ? g.noWaterHygiene : 1.0;
                // A cat at work loses hygiene 1.5 times as fast.
                c.hygiene = Math.Max(0, c.hygiene - hours * g.hygieneLossPerHour * (Food.AtWork(s, c) ? 1.5 : 1) * leak);
                c.fun = Math.Max(0, c.fun - hours * g.funLossPerHour);
                if (m != null)
                {
                    // Self-bathing needs services on and counts a water use. The fun reset only
                    // needs a toy in the module.
                    if (c.hygiene < g.selfCareBelow && HygieneItem(r, m) is { } myH && CanBathe(s))
                        Bathe(r, s, c, myH);
                    if (c.fun < g.selfCareBelow && FunItem(r, m) != null)
                        c.fun = 1;
                }
            }
        }

        /// <summary>The care item for a need (hygiene basin, toy), independent of placement.</summary>
        public static ItemInstance HygieneItem(RulesData r, ModuleInstance m) =>
            m.items.FirstOrDefault(i => r.Item(i.def)?.need == NeedKind.Hygiene);

        public static ItemInstance FunItem(RulesData r, ModuleInstance m) =>
            m.items.FirstOrDefault(i => r.Item(i.def)?.need == NeedKind.Fun);

        /// <summary>Baths need the services to be on.</summary>
        public static bool CanBathe(GameState s) => s.servicesOn;

        /// <summary>Reset hygiene and count the water use.</summary>
        public static void Bathe(RulesData r, GameState s, CatInstance c, ItemInstance item)
        {
            c.hygiene = 1;
            s.waterUses++;
        }

        public static void Play(RulesData r, CatInstance c, double amount = 1) =>
            c.fun = Math.Min(1, c.fun + amount);

        /// <summary>
        /// 1 when fed; while working it falls toward 0.3 as the next meal nears,
        /// and each missed meal takes 0.35 off.
        /// </summary>
        public static double Hunger(RulesData r, GameState s, CatInstance c)
        {
            double level = 1;
            if (Food.AtWork(s, c))
                level = 0.3 + 0.7 * Clamp01((c.nextMealAt - s.gameHours) / Math.Max(0.01, r.economy.mealHours));
            // Three missed meals take off 1.05, so even a fed cat drops to 0.
            return Clamp01(level - 0.35 * c.missedMeals);
        }

        /// <summary>Thirst works like hunger, by the next drink and the missed drinks.</summary>
        public static double Thirst(RulesData r, GameState s, CatInstance c)
        {
            double level = 1;
            if (Food.AtWork(s, c))
                level = 0.3 + 0.7 * Clamp01((c.nextDrinkAt - s.gameHours) / Math.Max(0.01, r.economy.mealHours));
            return Clamp01(level - 0.35 * c.missedDrinks);
        }

        /// <summary>
        /// Low while injured; otherwise lowered by missed meals and drinks, and for a
        /// tired cat recovering over its rest.
        /// </summary>
        public static double Energy(RulesData r, GameState s, CatInstance c)
        {
            if (c.injuredUntil > s.gameHours) return Injury;
            // Each missed meal or drink takes off 0.2.
            if (!c.tired) return Clamp01(1 - 0.2 * (c.missedMeals + c.missedDrinks));

            // A tired cat whose rest has run out stays at the resting floor until it is no longer
            // tired.
            if (c.restUntil <= s.gameHours) return RestingEnergy;
            double span = c.bedRest ? r.economy.bedRestHours : r.economy.restHours;
            // Energy rises from 0.12 to 0.72 as the rest nears its end. Bed rest uses its own
            // span.
            return RestingEnergy + 0.6 * Clamp01(1 - (c.restUntil - s.gameHours) / Math.Max(0.01, span));
        }

        public static double Mood(RulesData r, GameState s, CatInstance c)
        {
            // Every strain weighs the same.
            double m = (Hunger(r, s, c) + Thirst(r, s, c) + Energy(r, s, c) + c.hygiene + c.fun) / 5;
            // Penalties and the petting bonus apply after averaging, and the result is clamped
            // only at the end.
            if (c.stressed) m -= 0.25;
            if (Breakdowns.Flooded(s, PlotLogic.Module(s, c.moduleId))) m -= r.economy.floodMood;
            if (c.pettedUntil > s.gameHours) m += 0.1;
            return Clamp01(m);
        }

        static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
