/*
 * Advances the house clock and everything that runs on it, in steps of at most 0.25 hours. Each
 * step moves gameHours forward and settles daily bills. It then runs the stations and dirt of
 * every room and calls the other subsystems in a fixed order. Last, it lets the cleaning credit
 * remove dirt. Bill payment is what switches servicesOn, which Powered uses to gate station work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    /// <summary>
    /// The house clock. Hours run in short steps.
    /// </summary>
    public static class HouseSim
    {
        private const double StepHours = 0.25;
        private const int MaxSpotsPerCell = 12;

        /// <summary>The house is awake: the bills are paid and nothing is cut off.</summary>
        public static bool Powered(GameState s)
        {
            return s.servicesOn && !s.powerCut && s.attack == null;
        }

        public static void Tick(RulesData r, GameState s, double hours, IRandom rng, List<string> events)
        {
            double left = hours;
            // The small epsilon keeps floating-point leftovers from running a near-zero extra
            // step; 1.1 hours run as four 0.25 steps and one 0.1 step.
            while (left > 1e-9)
            {
                double step = Math.Min(left, StepHours);
                Step(r, s, step, rng, events);
                left -= step;
            }
        }

        private static void Step(RulesData r, GameState s, double h, IRandom rng, List<string> events)
        {
            s.gameHours += h;
            Bills(r, s, events);
            double morale = Economy.Morale(r, Economy.Cleanliness(r, s));

            foreach (ModuleInstance m in s.modules)
            {
                RoomReport report = Needs.Room(r, s, m);
                // A negative need multiplier is clamped to zero; morale is computed once per step
                // from cleanliness and shared by every room.
                double rate = Math.Max(0, report.needMultiplier) * morale;
                bool dark = Breakdowns.Dark(s, m);
                if (Breakdowns.Flooded(s, m)) rate *= r.economy.floodProduction;

                foreach (ItemInstance item in m.items)
                {
                    ItemDef def = r.Item(item.def);
                    if (def == null || def.kind != ItemKind.Station) continue;
                    // Hyper time is kept in seconds: 450 left in a 0.25-hour step (900 s) covers
                    // half the step, so the boost is 1 plus half of hyperMultiplier minus 1.
                    double worked = Math.Min(1, item.hyperSeconds / (h * 3600));
                    // The hyper time drains before the presence, power and darkness checks, so it
                    // is used up even in steps where the station does not work.
                    item.hyperSeconds = Math.Max(0, item.hyperSeconds - h * 3600);
                    double boost = 1 + worked * (r.economy.hyperMultiplier - 1);
                    CatInstance cat = s.cats.FirstOrDefault(c => c.stationId == item.id);
                    if (!Crafting.Present(s, cat) || !Powered(s) || dark) continue;
                    var prof = def.profession ?? Profession.Worker;
                    double speed = Economy.Speed(r, Economy.SkillForTool(r, cat.tools[(int)prof]))
                                   * (1 + Buffs.Bonus(s, cat)) * Food.WorkFactor(r, cat);
                    if (prof == Profession.Worker)
                    {
                        if (Crafting.WorkerBusy(item)) continue;
                        // A worker fills the station's jar only while it is not busy, capped by a
                        // capacity that grows with speed; these cookies are not added to s.cookies
                        // here.
                        item.jar = Math.Min(Economy.JarCapacity(r, speed), item.jar + r.economy.workerCookiesPerHour * speed * rate * boost * h);
                    }
                    else if (prof == Profession.Cleaner)
                    {
                        s.cookies += r.economy.cleanerCookiesPerHour * speed * rate * boost * h;
                        // A cleaner pays cookies directly and also builds cleanerAccumulator, one
                        // unit per spot it may clear at the end of the step.
                        s.cleanerAccumulator += h * 60 / r.economy.cleanerMinutesPerSpot * speed * boost;
                    }
                }

                // Dirt: stations make it, a happy toilet prevents accidents.
                int stations = PlotLogic.StationsIn(r, m);
                int accidents = report.needs.FirstOrDefault(n => n.need == NeedKind.Toilet)?.uncovered ?? 0;
                double factor = 1;
                foreach (ItemInstance item in m.items) factor = Math.Min(factor, r.Item(item.def)?.dirtFactor ?? 1);
                double rate2 = (stations / r.economy.dirtHoursPerStation + accidents / r.economy.toiletAccidentHours) * factor;
                if (rate2 > 0)
                {
                    s.dirtAccumulator.TryGetValue(m.id, out double acc);
                    acc += h * rate2;
                    // The leftover fraction is kept per room, so at 0.3 spots per hour a spot
                    // appears about every 3.3 hours.
                    while (acc >= 1)
                    {
                        acc -= 1;
                        SpawnDirt(r, s, m, rng);
                    }
                    s.dirtAccumulator[m.id] = acc;
                }
            }

            Crafting.Step(r, s, h, morale, events);
            Crafting.Construction(r, s, h, morale, events);
            Food.Step(r, s, events);
            Wellbeing.Step(r, s, h);
            Breakdowns.Step(r, s, h, rng, events);
            Breeding.Step(r, s, events);
            Market.Step(r, s, h, rng, events);
            Friends.Step(r, s, h, rng, events);

            while (s.cleanerAccumulator >= 1 && s.dirt.Count > 0)
            {
                s.cleanerAccumulator -= 1;
                // Spots are cleared from the front of the house-wide list, whatever their room.
                s.dirt.RemoveAt(0);
            }
            // With no dirt left the credit is capped at 1, so idle cleaning cannot bank up.
            if (s.dirt.Count == 0) s.cleanerAccumulator = Math.Min(s.cleanerAccumulator, 1);
        }

        private static void Bills(RulesData r, GameState s, List<string> events)
        {
            // The loop charges one bill per elapsed day, even after a long jump; each bill carries
            // water uses since the last one plus any unpaid amount.
            while (s.gameHours >= s.nextBillAt)
            {
                s.nextBillAt += 24;
                long bill = Economy.DailyBill(r, PlotLogic.StationCount(r, s)) + (long)s.waterUses * r.economy.bathCookies + s.unpaidBill;
                s.unpaidBill = 0;
                s.waterUses = 0;
                if (bill <= 0) continue;
                if (s.cookies >= bill)
                {
                    s.cookies -= bill;
                    s.servicesOn = true;
                    events?.Add("Factura del día pagada: " + bill + " cookies");
                }
                else
                {
                    // On failure nothing is paid: the whole bill is stored and services are cut.
                    s.unpaidBill = bill;
                    s.servicesOn = false;
                    events?.Add("No alcanza para la factura (" + bill + "): luz y agua cortadas");
                }
            }
            // Between daily bills, services return as soon as the cookies cover the stored debt.
            if (!s.servicesOn && s.unpaidBill > 0 && s.cookies >= s.unpaidBill)
            {
                s.cookies -= s.unpaidBill;
                events?.Add("Factura pagada (" + s.unpaidBill + "): vuelven la luz y el agua");
                s.unpaidBill = 0;
                s.servicesOn = true;
            }
        }

        /// <summary>A spot in an empty, random square of the room. False if there is no room.</summary>
        public static bool SpawnDirt(RulesData r, GameState s, ModuleInstance m, IRandom rng)
        {
            if (s.dirt.Count(d => d.moduleId == m.id) >= MaxSpotsPerCell * m.width * m.height) return false;
            DecorLogic.GridSize g = DecorLogic.Grid(r, m);
            bool[,] blocked = DecorLogic.FloorBlocked(r, m);
            // Twenty random tries; if all land on blocked or already dirty squares the call
            // returns false even when a free square exists.
            for (int i = 0; i < 20; i++)
            {
                int gx = rng.Next(g.W), gy = rng.Next(g.D);
                if (blocked[gx, gy]) continue;
                if (s.dirt.Any(d => d.moduleId == m.id && d.gx == gx && d.gy == gy)) continue;
                s.dirt.Add(new DirtSpot { id = s.NewId("d"), moduleId = m.id, gx = gx, gy = gy });
                return true;
            }
            return false;
        }
    }
}
