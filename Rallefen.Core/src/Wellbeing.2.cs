namespace Rallefen.Core;

using System.Linq;
using System;

/// <summary>
/// Needs: hygiene, fun, and simple self-care. Cats in the house bathe or play
/// on their own when a need is low and their module has the item for it.
/// </summary>
public static class Wellbeing {

    /// <summary>
    /// 0.4 in the 0..1 needs range.
    /// </summary>
    public const double SeeksCare = 0.4;

    /// <summary>
    /// Counts a cat as in the house only once it has a module, is not on an expedition and has
    /// finished growing.
    /// </summary>
    public static bool InHouse(GameState s, CatInstance c) =>
        c.moduleId != null && c.expedition == null && c.growingUntil <= s.gameHours;

    public static void Step(RulesData r, GameState s, double hours) {
        EconomyRules m = r.economy;
        foreach (CatInstance c in s.cats) {
            if (!InHouse(s, c)) continue;
            ModuleInstance? home = PlotLogic.Module(s, c.moduleId);
            // A flooded module overrides the water service check; with services on and no flood
            // the loss rate is unchanged.
            double soil = Breakdowns.Flooded(s, home) ? m.floodHygiene
                        : !s.servicesOn ? m.noWaterHygiene : 1;
            // Cats at work lose hygiene 1.5 times as fast. With a loss of 0.05/h, soil 2 and 4
            // hours at work, hygiene drops by 0.6, and never below 0.
            c.hygiene = Math.Max(0, c.hygiene - hours * m.hygieneLossPerHour
                                                * (Food.AtWork(s, c) ? 1.5 : 1) * soil);
            c.fun = Math.Max(0, c.fun - hours * m.funLossPerHour);
            if (home != null) {
                if (c.hygiene < m.selfCareBelow) {
                    ItemInstance? tub = HygieneItem(r, home);
                    // Without water, a low-hygiene cat keeps falling and cannot bathe on its own.
                    if (tub != null && CanBathe(s)) Bathe(r, s, c, tub);
                }
                // Playing sets fun to the full 1. Only the module's own items count.
                if (c.fun < m.selfCareBelow && FunItem(r, home) != null) Play(r, c, 1);
            }
        }
    }

    public static ItemInstance? HygieneItem(RulesData r, ModuleInstance m) =>
        m.items.FirstOrDefault(i => r.Item(i.def) is { need: NeedKind.Hygiene });

    public static ItemInstance? FunItem(RulesData r, ModuleInstance m) =>
        m.items.FirstOrDefault(i => r.Item(i.def) is { need: NeedKind.Fun });

    /// <summary>Baths cost water: they need the water service to be on.</summary>
    public static bool CanBathe(GameState s) =>
        s.servicesOn;

    public static void Bathe(RulesData r, GameState s, CatInstance c, ItemInstance item) {
        // A bath always restores hygiene to full.
        c.hygiene = 1;
        s.waterUses++;
    }

    public static void Play(RulesData r, CatInstance c, double amount = 1) =>
        c.fun = Math.Min(1, c.fun + amount);

    /// <summary>Hunger as a 0..1 satisfaction value: at work it follows the time
    /// left until the next meal, and every missed meal takes a share off.</summary>
    public static double Hunger(RulesData r, GameState s, CatInstance c) {
        double level = 1;
        if (Food.AtWork(s, c))
            level = 0.3 + 0.7 * Clamp01((c.nextMealAt - s.gameHours)
                                        / Math.Max(0.01, r.economy.mealHours));
        return Clamp01(level - 0.35 * c.missedMeals);
    }

    /// <summary>Thirst as a 0..1 satisfaction value: at work it follows the time
    /// left until the next drink, and every missed drink takes a share off.</summary>
    public static double Thirst(RulesData r, GameState s, CatInstance c) {
        double level = 1;
        if (Food.AtWork(s, c))
            level = 0.3 + 0.7 * Clamp01((c.nextDrinkAt - s.gameHours)
                                        / Math.Max(0.01, r.economy.mealHours));
        return Clamp01(level - 0.35 * c.missedDrinks);
    }

    /// <summary>Energy as a 0..1 value: low while injured, worn down by missed
    /// meals and drinks, and for a tired cat climbing back as its rest runs.</summary>
    public static double Energy(RulesData r, GameState s, CatInstance c) {
        // An injury overrides everything else, tired or not.
        if (c.injuredUntil > s.gameHours) return 0.2;
        if (!c.tired) return Clamp01(1 - 0.2 * (c.missedMeals + c.missedDrinks));
        // A tired cat whose rest has run out or not begun sits at 0.12; during rest the value
        // rises toward 0.72.
        if (c.restUntil <= s.gameHours) return 0.12;
        double rest = c.bedRest ? r.economy.bedRestHours : r.economy.restHours;
        return 0.12 + 0.6 * Clamp01(1 - (c.restUntil - s.gameHours) / Math.Max(0.01, rest));
    }

    /// <summary>One 0..1 mood from the five needs. Stressed or standing in water
    /// pushes it down, a pet lifts it a little.</summary>
    public static double Mood(RulesData r, GameState s, CatInstance c) {
        double mood = (Hunger(r, s, c) + Thirst(r, s, c) + Energy(r, s, c)
                       + c.hygiene + c.fun) / 5;
        if (c.stressed) mood -= 0.25;
        if (Breakdowns.Flooded(s, PlotLogic.Module(s, c.moduleId)))
            mood -= r.economy.floodMood;
        if (c.pettedUntil > s.gameHours) mood += 0.1;
        return Clamp01(mood);
    }

    static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
