using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core;

/// <summary>
/// The house economy as a pure function: advance a <see cref="GameState"/> by a
/// number of game hours with a seeded random stream.
/// </summary>
public static class HouseSim
{
    /// <summary>
    /// Quarter-hour steps keep the bills, litter and dirt granular however large the requested
    /// advance is.
    /// </summary>
    const double StepHours = 0.25;

    // Most dirt spots a module holds per cell.
    const int MaxSpotsPerCell = 12;

    public static bool Powered(GameState s) => s.servicesOn && !s.powerCut && s.attack == null;

    public static void Tick(RulesData r, GameState s, double hours, IRandom rng, List<string> events)
    {
        // Advanced in steps of at most a quarter hour.
        var left = hours;
        // The epsilon stops floating-point leftovers from running an extra, near-empty step.
        while (left > 1e-9)
        {
            var h = Math.Min(left, StepHours);
            Step(r, s, h, rng, events);
            left -= h;
        }
    }

    static void Step(RulesData r, GameState s, double h, IRandom rng, List<string> events)
    {
        // Time moves first, so a bill due at exactly this hour is charged in this step.
        s.gameHours += h;
        Bills(r, s, events);
        var cleanliness = Economy.Cleanliness(r, s);
        var morale = Economy.Morale(r, cleanliness);

        foreach (var m in s.modules)
        {
            var report = Needs.Room(r, s, m);
            // The room's own need multiplier (never below zero), then morale.
            double need = Math.Max(0, report.needMultiplier) * morale;
            // A crafter in the dark makes nothing.
            var dark = Breakdowns.Dark(s, m);
            if (Breakdowns.Flooded(s, m)) need *= r.economy.floodProduction;
            foreach (var item in m.items)
            {
                var def = r.Item(item.def);
                if (def is not { kind: ItemKind.Station }) continue;
                // The hyper boost drains by the step's length; the share of the
                // step it covered raises the station's output.
                var part = Math.Min(1, item.hyperSeconds / (h * 3600));
                // The boost drains even when the station ends up idle below.
                item.hyperSeconds = Math.Max(0, item.hyperSeconds - h * 3600);
                var cook = 1 + part * (r.economy.hyperMultiplier - 1);
                var owner = s.cats.FirstOrDefault(c => c.stationId == item.id);
                if (!(Crafting.Present(s, owner) && Powered(s) && !dark)) continue;
                var prof = def.profession ?? Profession.Worker;
                var pace = Economy.Speed(r, Economy.SkillForTool(r, owner.tools[(int)prof]))
                    * StationLevels.Speed(item.level)
                    * (1 + Buffs.Bonus(s, owner)) * Food.WorkFactor(r, owner);
                switch (prof)
                {
                    case Profession.Worker when Crafting.WorkerBusy(item):
                        break; // a prepared job is using the table, not the jar
                    case Profession.Worker:
                        item.jar = Math.Min(StationLevels.JarCapacity(r, s, item), item.jar + r.economy.workerCookiesPerHour * pace * need * cook * h);
                        break;
                    case Profession.Cleaner:
                        s.cookies += r.economy.cleanerCookiesPerHour * pace * need * cook * h;
                        // Cleaning progress, in spots, at the same pace and boost.
                        s.cleanerAccumulator += h * 60 / r.economy.cleanerMinutesPerSpot * pace * cook;
                        break;
                }
            }

            var stations = PlotLogic.StationsIn(r, m);

            // Cats in the room use its litter boxes; what they can't use turns into dirt.
            var deficit = UseLitter(r, m, report.cats, h, events);

            // Dirt from stations and litter overflow, eased by the room's lowest dirt factor.
            var litter = 1.0;
            // Starts at 1, so factors above 1 have no effect, and an item without a def counts as
            // 1.
            foreach (var item in m.items) litter = Math.Min(litter, r.Item(item.def)?.dirtFactor ?? 1);
            // For example, 2 stations, dirtHoursPerStation 4 and h 0.25 give 0.125 spot.
            var spawned = (h * stations / r.economy.dirtHoursPerStation + deficit) * litter;
            if (spawned <= 0) continue;
            s.dirtAccumulator.TryGetValue(m.id, out var acc);
            acc += spawned;
            // Fractions carry per module from step to step.
            while (acc >= 1)
            {
                acc -= 1;
                // A unit is spent even when SpawnDirt finds no room.
                SpawnDirt(r, s, m, rng);
            }
            s.dirtAccumulator[m.id] = acc;
        }

        Crafting.Step(r, s, h, morale, events);
        Crafting.Construction(r, s, h, morale, events);
        Food.Step(r, s, events);
        Wellbeing.Step(r, s, h);
        Breakdowns.Step(r, s, h, rng, events);
        Breeding.Step(r, s, events);
        Market.Step(r, s, h, rng, events);
        Friends.Step(r, s, h, rng, events);
        // Removes the oldest spots first, from any room.
        while (s.cleanerAccumulator >= 1 && s.dirt.Count > 0)
        {
            s.cleanerAccumulator -= 1;
            s.dirt.RemoveAt(0);
        }
        // Idle while nothing is dirty: don't stockpile cleaning for dirt that
        // shows up later.
        if (s.dirt.Count == 0) s.cleanerAccumulator = Math.Min(s.cleanerAccumulator, 1);
    }

    /// <summary>
    /// Shares the room's cats among its usable litter boxes over the hours and
    /// returns the overflow that becomes dirt. Boxes with a use limit fill up
    /// and announce it when full.
    /// </summary>
    static double UseLitter(RulesData r, ModuleInstance m, int cats, double hours, List<string> events)
    {
        // A room with no cats neither fills its boxes nor makes dirt.
        if (cats <= 0)
            return 0;
        var deficit = 0.0;
        while (hours > 1e-9)
        {
            var boxes = m.items
                .Where(i => Litter.IsBox(r, i) && !Litter.IsFull(r, i) && r.Item(i.def).serves > 0)
                .ToList();
            // Capacity never exceeds the cat count, so spare boxes absorb no extra overflow.
            var capacity = Math.Min(cats, boxes.Sum(i => r.Item(i.def).serves));
            if (capacity == 0)
                return deficit + hours * cats / r.economy.toiletAccidentHours;
            // Uses per box per hour; the step is cut short when the first box fills.
            var minute = (double)capacity / boxes.Count / r.economy.toiletAccidentHours;
            var dt = hours;
            foreach (var i in boxes)
            {
                var def = r.Item(i.def);
                if (def.litterUses > 0)
                    dt = Math.Min(dt, (def.litterUses - i.litterUsed) / minute);
            }
            // Only cats beyond capacity make dirt.
            deficit += dt * (cats - capacity) / r.economy.toiletAccidentHours;
            foreach (var i in boxes)
            {
                var def = r.Item(i.def);
                if (def.litterUses <= 0)
                    continue;
                i.litterUsed = Math.Min(def.litterUses, i.litterUsed + dt * minute);
                // Snaps to exactly full. The next pass excludes a full box, so the message is sent
                // once.
                if (def.litterUses - i.litterUsed < 1e-9)
                {
                    i.litterUsed = def.litterUses;
                    var room = r.Module(m.def)?.name ?? m.def;
                    events?.Add("El arenero de " + room.ToLowerInvariant()
                        + " está lleno: tócalo para limpiarlo");
                }
            }
            // The loop reruns with the remaining boxes for the time left.
            hours -= dt;
        }
        return deficit;
    }

    static void Bills(RulesData r, GameState s, List<string> events)
    {
        // Catches up on every missed day in one step.
        while (s.gameHours >= s.nextBillAt)
        {
            s.nextBillAt += 24;
            // Each day's bill: the stations, the baths taken, and anything left unpaid.
            var charge = Economy.DailyBill(r, PlotLogic.StationCount(r, s))
                + (long) s.waterUses * r.economy.bathCookies + s.unpaidBill;
            s.unpaidBill = 0;
            s.waterUses = 0;
            // The day's baths and old debt are reset even when nothing is charged.
            if (charge <= 0) continue;
            if (s.cookies >= charge)
            {
                s.cookies -= charge;
                s.servicesOn = true;
                events?.Add("Factura del día pagada: " + charge + " cookies");
            }
            else
            {
                // Replaces the old debt, which is already inside this charge.
                s.unpaidBill = charge;
                s.servicesOn = false;
                events?.Add("No alcanza para la factura (" + charge + "): luz y agua cortadas");
            }
        }
        // A late payment switches the house back on immediately.
        if (!s.servicesOn && s.unpaidBill > 0 && s.cookies >= s.unpaidBill)
        {
            s.cookies -= s.unpaidBill;
            events?.Add("Factura pagada (" + s.unpaidBill + "): vuelven la luz y el agua");
            s.unpaidBill = 0;
            s.servicesOn = true;
        }
    }

    public static bool SpawnDirt(RulesData r, GameState s, ModuleInstance m, IRandom rng)
    {
        // At most 12 spots per cell; a 2×1 module holds 24.
        if (s.dirt.Count(d => d.moduleId == m.id) >= MaxSpotsPerCell * m.width * m.height) return false;
        var grid = DecorLogic.Grid(r, m);
        var blocked = DecorLogic.FloorBlocked(r, m);
        // Gives up after 20 random cells, so a crowded floor can refuse dirt while free cells
        // remain.
        for (var tries = 0; tries < 20; tries++)
        {
            var gx = rng.Next(grid.W);
            var gy = rng.Next(grid.D);
            if (blocked[gx, gy]) continue;
            if (s.dirt.Any(d => d.moduleId == m.id && d.gx == gx && d.gy == gy)) continue;
            s.dirt.Add(new DirtSpot { id = s.NewId("d"), moduleId = m.id, gx = gx, gy = gy });
            return true;
        }
        return false;
    }
}

/// <summary>
/// Litter boxes: an item that serves the toilet need. A box whose def gives no use limit
/// cleans itself and is never full.
/// </summary>
public static class Litter
{
    public static bool IsBox(RulesData r, ItemInstance i) =>
        i != null && r.Item(i.def)?.need == NeedKind.Toilet;

    public static bool IsFull(RulesData r, ItemInstance i) =>
        IsBox(r, i) && r.Item(i.def).litterUses > 0 && i.litterUsed >= r.Item(i.def).litterUses;
}
