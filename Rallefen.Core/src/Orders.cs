/*
 * Keeps the house's delivery orders: the slot count, filling and renewing slots, building an
 * order's lines and reward from random draws, and checking whether the bag can cover one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    public static class Orders
    {
        public static int Slots(RulesData r, GameState s)
        {
            // Connectors do not count and the first room adds nothing; start 2, one per room and
            // four rooms give 2 + 3 = 5, capped at maxSlots.
            int rooms = Math.Max(0, s.modules.Count(m => !Navigation.IsConnector(r, m)) - 1);
            return Math.Min(r.orders.maxSlots, r.orders.startSlots + r.orders.slotsPerRoom * rooms);
        }

        /// <summary>Fill empty slots and regenerate freed ones when their time passed. True if anything changed.</summary>
        public static bool Refresh(RulesData r, GameState s, IRandom rng)
        {
            bool changed = false;
            int slots = Slots(r, s);
            // Orders are only added here; if the slot count falls, existing orders stay.
            while (s.orders.Count < slots)
            {
                var o = new OrderInstance { id = s.NewId("o") };
                Generate(r, s, o, rng);
                s.orders.Add(o);
                changed = true;
            }
            foreach (OrderInstance o in s.orders)
                if (o.lines.Count == 0 && o.availableAt <= s.gameHours)
                {
                    Generate(r, s, o, rng);
                    changed = true;
                }
            return changed;
        }

        public static void Generate(RulesData r, GameState s, OrderInstance o, IRandom rng)
        {
            OrderRules rules = r.orders;
            o.lines.Clear();
            var pool = rules.pool.Where(id => Bag.Value(r, id) > 0).ToList();
            int kinds = Math.Min(pool.Count, rules.minKinds + rng.Next(rules.maxKinds - rules.minKinds + 1));
            int baseReward = 0;
            for (int i = 0; i < kinds; i++)
            {
                string id = pool[rng.Next(pool.Count)];
                // Removing each drawn id keeps an order's lines distinct; an empty pool gives zero
                // kinds and no lines.
                pool.Remove(id);
                int qty = rules.minQty + rng.Next(rules.maxQty - rules.minQty + 1);
                o.lines.Add(new OrderLine { item = id, qty = qty });
                baseReward += Bag.Value(r, id) * qty;
            }
            o.gold = rng.NextDouble() < rules.goldChance;
            // Rounded up to a multiple of 5: base 47 at factor 1 gives 50; the gold multiplier
            // then truncates.
            int reward = (int)(Math.Ceiling(baseReward * rules.rewardFactor / 5) * 5);
            o.reward = o.gold ? (int)(reward * rules.goldMultiplier) : reward;
            o.bonus = null;
            if (o.gold)
            {
                double u = rng.NextDouble();
                var prof = (Profession)rng.Next(5);
                // 60% a blueprint of level 1 or 2, 30% a level-1 tool, 10% a skin voucher.
                o.bonus = u < 0.6 ? Bag.BlueprintKey(prof, 1 + rng.Next(2)) : u < 0.9 ? Bag.ToolKey(prof, 1) : "skin_voucher";
            }
            o.availableAt = 0;
        }

        public static bool CanDeliver(GameState s, OrderInstance o)
        {
            // An order without lines is never deliverable.
            return o.lines.Count > 0 && o.lines.All(l => Bag.Count(s, l.item) >= l.qty);
        }
    }
}
