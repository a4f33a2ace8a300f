using System;
using System.Linq;
using Newtonsoft.Json;

namespace Rallefen.Core
{
    /// <summary>
    /// Product stations level independently of rooms.
    /// </summary>
    public static class StationLevels
    {
        public const int Max = 10;
        private const double Step = 0.08;

        /// <summary>Valid levels are 1..Max.</summary>
        public static int Clamp(int level) => Math.Max(1, Math.Min(Max, level));

        /// <summary>Starting level of a station, taken from its room's level.</summary>
        public static int FromRoom(int roomLevel) => roomLevel >= 3 ? 7 : roomLevel == 2 ? 4 : 1;

        /// <summary>
        /// Each level above 1 adds 8% speed, so level 1 runs at 1.0 and level 10 at 1.72.
        /// </summary>
        public static double Speed(int level) => 1.0 + Step * (Clamp(level) - 1);

        /// <summary>Orders a station will hold at once: base three, one more at 4, one more at 8.</summary>
        public static int QueueSize(int level, int craftQueueSize = 3) =>
            craftQueueSize + (Clamp(level) >= 4 ? 1 : 0) + (Clamp(level) >= 8 ? 1 : 0);

        /// <param name="r">Rules, so the base queue size comes from data.</param>
        public static int QueueSize(RulesData r, int level) =>
            QueueSize(level, r.economy.craftQueueSize);

        /// <summary>Visual tier: 0 below 4, 1 below 7, 2 from 7.</summary>
        public static int Look(int level) => Clamp(level) < 4 ? 0 : Clamp(level) < 7 ? 1 : 2;

        /// <summary>
        /// Jar capacity at a level: base for the speed, +10% per level.
        /// </summary>
        public static double JarCapacity(RulesData r, double speed, int level) =>
            Economy.JarCapacity(r, speed) * (1 + 0.10 * (Clamp(level) - 1));

        /// <summary>A station's capacity from the cat working it and the station's level.</summary>
        public static double JarCapacity(RulesData r, GameState s, ItemInstance station)
        {
            var cat = Crafting.CatAt(s, station);
            // A station with no cat works at a base speed of 1.0.
            double speed = cat == null ? 1.0
                : Economy.Speed(r, Economy.SkillForTool(r, cat.tools[0]))
                  * (1 + Buffs.Bonus(s, cat)) * Food.WorkFactor(r, cat);
            return JarCapacity(r, speed, station.level);
        }

        /// <summary>
        /// The first cost entry is the price of reaching level 2. Null means there is no next
        /// level, either past Max or past the end of the rules list, and callers treat that as the
        /// maximum level.
        /// </summary>
        public static StationLevelCost Cost(RulesData r, int targetLevel) =>
            targetLevel >= 2 && targetLevel <= Max && r.economy.stationLevels.Count > targetLevel - 2
                ? r.economy.stationLevels[targetLevel - 2] : null;

        /// <summary>Give pre-levels stations their level (once) and discard any overpayment.</summary>
        public static void Migrate(RulesData r, GameState s)
        {
            foreach (var m in s.modules)
                foreach (var it in m.items)
                {
                    if (r.Item(it.def)?.kind != ItemKind.Station) continue;
                    // A level of 0 or below marks a station that was never levelled, so it is
                    // seeded from its room. Any other level is only clamped, which keeps this safe
                    // to run again.
                    it.level = it.level <= 0 ? FromRoom(m.roomLevel) : Clamp(it.level);
                    var c = Cost(r, it.level + 1);
                    // Cookies already paid are capped at the next level's cookie price. NaN, or
                    // having no next level, resets them to 0.
                    it.invested = c == null || double.IsNaN(it.invested)
                        ? 0 : Math.Max(0, Math.Min(c.cookies, it.invested));
                }
        }

        /// <summary>Why the materials cannot be paid right now, for the UI label.</summary>
        public static string Missing(RulesData r, GameState s, StationLevelCost cost) =>
            string.Join(", ", cost.materials.Where(kv => Bag.Count(s, kv.Key) < kv.Value)
                .Select(kv => $"{kv.Value - Bag.Count(s, kv.Key)} {Bag.Name(r, kv.Key)}"));

        /// <summary>
        /// Put cookies toward a station's next level. Accepting 0 would make the bar silently
        /// unfillable, so an empty amount is refused like any other unpayable action.
        /// </summary>
        public static Check CanInvest(RulesData r, GameState s, ItemInstance item, double amount)
        {
            if (r.Item(item?.def)?.kind != ItemKind.Station) return Check.Fail("Mesa no encontrada");
            var c = Cost(r, item.level + 1);
            if (c == null) return Check.Fail("¡Nivel máximo!");
            if (double.IsNaN(amount) || double.IsInfinity(amount) || amount <= 0)
                return Check.Fail("Elige cuántas galletas invertir");
            // Only what is left on the bar is charged. For example, with a price of 500, 450
            // already invested and 100 offered, 50 is paid.
            double pay = System.Math.Min(amount, System.Math.Max(0, c.cookies - item.invested));
            if (pay <= 0) return Check.Fail("La barra ya está llena");
            if (s.cookies < pay) return Check.Fail("No tienes suficientes galletas");
            return Check.Pass;
        }

        public static Check CanUpgrade(RulesData r, GameState s, ItemInstance item)
        {
            if (r.Item(item?.def)?.kind != ItemKind.Station) return Check.Fail("Mesa no encontrada");
            var cost = Cost(r, item.level + 1);
            if (cost == null) return Check.Fail("¡Nivel máximo!");
            // The cookie bar must be full before materials are checked.
            if (item.invested < cost.cookies) return Check.Fail("Llena la barra de galletas primero");
            string missing = Missing(r, s, cost);
            return missing.Length == 0 ? Check.Pass : Check.Fail("Falta: " + missing);
        }
    }
}
