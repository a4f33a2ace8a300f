using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    public sealed class MarketState
    {
        public double nextRefreshAt;
        public int sold;

        // Factor de precio por ítem (deriva lentamente hacia 1).
        public Dictionary<string, double> factors = new Dictionary<string, double>();

        // Lo que hay puesto ahora mismo.
        public List<Listing> offers = new List<Listing>();   // de los bots (para comprar)
        public List<Listing> mine = new List<Listing>();     // tuyos (para que vendan)
    }

    // ---------------------------------------------------------------------------
    // Mercado: compra y venta de materiales entre el bot y los demás jugadores.
    //
    // Precios a partir del valor base del catálogo, entre bandMin y bandMax veces lo base.
    // Los factores se modulan por oferta y demanda — vender mucho de un ítem lo deprime,
    // comprar lo encarece — y derivan lentamente hacia 1. Las ofertas de los bots salen
    // del RNG que se pase.
    // ---------------------------------------------------------------------------
    public static class Market
    {
        /// <summary>
        /// Valor base de una key: herramienta N → 100·N, plano N → 60·N,
        /// recurso el de su catálogo; 0 si no se puede vender.
        /// </summary>
        public static int BaseValue(RulesData r, string key)
        {
            // Tools and blueprints are valued by level: a level 3 tool is 300, a level 3 blueprint
            // 180.
            if (Bag.TryParseTool(key, out Profession tp, out int tl))
            {
                return 100 * tl;
            }
            if (Bag.TryParseBlueprint(key, out tp, out int bl))
            {
                return 60 * bl;
            }
            return Bag.Value(r, key);
        }

        public static bool Tradeable(RulesData r, string key)
        {
            // A sellable value is required, and the voucher is excluded even if it has one.
            return BaseValue(r, key) > 0 && key != "skin_voucher";
        }

        public static double Factor(GameState s, string key)
        {
            return s.market.factors.TryGetValue(key, out double f) ? f : 1.0;
        }

        public static int MinPrice(RulesData r, string key)
        {
            // At least 1 cookie, even for items with a tiny base value.
            return Math.Max(1, (int)Math.Ceiling(BaseValue(r, key) * r.market.bandMin));
        }

        public static int MaxPrice(RulesData r, string key)
        {
            // Never below MinPrice, so the band is non-empty even when the base is tiny.
            return Math.Max(MinPrice(r, key), (int)Math.Floor(BaseValue(r, key) * r.market.bandMax));
        }

        /// <summary>Precio actual de una key: base·factor, en la banda. Determinista.</summary>
        public static int Price(RulesData r, GameState s, string key)
        {
            // With base 40 and factor 1.2 the price is 48, then clamped into the band.
            return Math.Max(MinPrice(r, key), Math.Min(MaxPrice(r, key),
                (int)Math.Round(BaseValue(r, key) * Factor(s, key))));
        }

        private static void Nudge(RulesData r, GameState s, string key, double delta)
        {
            // The factor is clamped to the same multiples as prices, bandMin..bandMax.
            s.market.factors[key] = Math.Max(r.market.bandMin, Math.Min(r.market.bandMax, Factor(s, key) + delta));
        }

        /// <summary>
        /// Rota las ofertas de los bots.
        /// </summary>
        public static void Refresh(RulesData r, GameState s, IRandom rng)
        {
            s.market.offers.Clear();

            // Qué venden: lo que tienes y lo que piden tus pedidos.
            List<string> tradeable = s.inventory.Where(kv => kv.Value > 0 && Tradeable(r, kv.Key))
                .Select(kv => kv.Key).ToList();
            foreach (OrderInstance o in s.orders)
            {
                foreach (OrderLine l in o.lines)
                {
                    if (Tradeable(r, l.item) && !tradeable.Contains(l.item))
                    {
                        tradeable.Add(l.item);
                    }
                }
            }
            if (tradeable.Count == 0)
            {
                // With nothing to sell and no orders, falls back to tier-0 materials; if that is
                // empty too, rng.Next(0) below has nothing to pick.
                tradeable = r.materials.Where(m => m.tier == 0).Select(m => m.id).ToList();
            }

            // nombres de vecinos, o "Bot" si no hay ninguno
            List<string> names = r.social.friendNames.Count > 0 ? r.social.friendNames : new List<string> { "Bot" };

            for (int i = 0; i < r.market.botListings; i++)
            {
                string item = tradeable[rng.Next(tradeable.Count)];
                // Bots price between 0.9 and 1.2 times the current price, then clamp back into the
                // band.
                int price = (int)Math.Round(Price(r, s, item) * (0.9 + rng.NextDouble() * 0.3));
                price = Math.Max(MinPrice(r, item), Math.Min(MaxPrice(r, item), price));
                s.market.offers.Add(new Listing
                {
                    id = s.NewId("l"),
                    item = item,
                    qty = 1 + rng.Next(8),
                    unitPrice = price,
                    seller = "Bot " + names[rng.Next(names.Count)],
                    listedAt = s.gameHours,
                });
            }

            // The next rotation is timed from now, not from the previous due time.
            s.market.nextRefreshAt = s.gameHours + r.market.refreshHours;
        }

        public static Check CanList(RulesData r, GameState s, string key, int qty, int unitPrice)
        {
            if (!Tradeable(r, key))
            {
                return Check.Fail("Eso no se vende en el mercado (los gatos y las skins van a Steam)");
            }
            if (qty <= 0 || Bag.Count(s, key) < qty)
            {
                return Check.Fail("No tienes tantos");
            }
            if (unitPrice < MinPrice(r, key) || unitPrice > MaxPrice(r, key))
            {
                return Check.Fail(string.Format("El precio debe estar entre {0} y {1} cookies (0,5× a 3× su valor)",
                    MinPrice(r, key), MaxPrice(r, key)));
            }
            if (s.market.mine.Count >= r.market.maxPlayerListings)
            {
                return Check.Fail("Máximo " + r.market.maxPlayerListings + " anuncios a la vez");
            }
            return Check.Pass;
        }

        public static Listing List(RulesData r, GameState s, string key, int qty, int unitPrice)
        {
            // Items leave the inventory as soon as they are listed.
            Bag.Add(s, key, -qty);
            Listing l = new Listing { id = s.NewId("l"), item = key, qty = qty, unitPrice = unitPrice, listedAt = s.gameHours };
            s.market.mine.Add(l);
            // Listing depresses the price at once, before any sale.
            Nudge(r, s, key, -r.market.supplyPerUnit * qty);
            return l;
        }

        /// <summary>
        /// No affordability check here; cookies can go negative if the caller skips one.
        /// </summary>
        public static void Buy(RulesData r, GameState s, Listing l)
        {
            s.cookies -= l.qty * l.unitPrice;
            Bag.Add(s, l.item, l.qty);
            s.market.offers.Remove(l);
            Nudge(r, s, l.item, r.market.demandPerPurchase);
        }

        /// <summary>Deriva de precios y ventas silenciosas de tus ofertas.</summary>
        public static void Step(RulesData r, GameState s, double h, IRandom rng, List<string> events)
        {
            // 1. Los factores se disuelven hacia 1.
            foreach (string key in s.market.factors.Keys.ToList())
            {
                double f = s.market.factors[key];
                // Moves toward 1 by driftPerHour·h of the gap, capped at the full gap: at 2%/h, 10
                // h closes 20%, and 50 h or more resets to 1.
                s.market.factors[key] = f + (1 - f) * Math.Min(1.0, r.market.driftPerHour * h);
            }

            // 2. Tus ofertas se venden solas si el precio es bueno respecto al actual.
            foreach (Listing l in s.market.mine.ToList())
            {
                // precio pedido respecto al precio actual
                double band = (double)l.unitPrice / Math.Max(1, Price(r, s, l.item));
                // Asking the current price (band 1) gives 25%/h; at 1.5× or more, 2.5%/h; at 0.55×
                // or less, 47.5%/h.
                double p = Math.Max(0.05, Math.Min(0.95, 1.5 - band)) * 0.5;   // 2,5%..47,5%/h
                // Chance scales linearly with h, so steps over about 2 h can make a sale certain.
                if (rng.NextDouble() < p * h)
                {
                    s.market.mine.Remove(l);
                    s.cookies += l.qty * l.unitPrice;
                    s.market.sold++;
                    events?.Add(string.Format("Mercado: vendiste {0} {1} por {2} cookies",
                        l.qty, Bag.Name(r, l.item), l.qty * l.unitPrice));
                }
            }

            // Refresh runs after the sales so new bot offers use the drifted factors.
            if (s.gameHours >= s.market.nextRefreshAt)
            {
                Refresh(r, s, rng);
            }
        }
    }
}
