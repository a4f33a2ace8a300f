/*
 * Runs a cookie-priced item market and a neighbour layer of gifts, help, letters and sabotage, all
 * as static functions that read RulesData and mutate one GameState. Market keeps a per-item
 * factor, clamped to the rules band, that scales each item's base value into a price. Purchases
 * push the factor up, player listings push it down, and each time step drifts it back toward 1.
 * Friends either simulates bot neighbours offline or mirrors a server neighbour list, and applies
 * mailbox letters once each by letter id. An attack stored in GameState.attack blocks further
 * attacks until the repair steps report it fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core {
    /// <summary>
    /// Market data held inside GameState: item factors, current bot offers and the player's own
    /// listings.
    /// </summary>
    public sealed class MarketState {
        /// <summary>
        /// Game hour at or after which Market.Step replaces the bot offers; Refresh sets it to the
        /// current hour plus refreshHours.
        /// </summary>
        public double nextRefreshAt;
        /// <summary>
        /// Count of the player's listings that have sold, raised by both local sales and server
        /// sale letters.
        /// </summary>
        public int sold;

        // Factor de precio por ítem (deriva lentamente hacia 1).
        public Dictionary<string, double> factors = new Dictionary<string, double>();

        // Lo que hay puesto ahora mismo.
        public List<Listing> offers = new List<Listing>();   // de los bots (para comprar)
        public List<Listing> mine = new List<Listing>();     // tuyos (para que vendan)
    }

    /// <summary>
    /// Mercado: anuncios bot y anuncios propios en la misma lista. El factor de cada objeto,
    /// acotado entre bandMin y bandMax, multiplica su valor base; las compras lo suben y los
    /// anuncios lo bajan. Herramientas y planos también se compran y venden a su valor base.
    /// </summary>
    public static class Market {
        /// <summary>
        /// Tools and blueprints are priced by their parsed level, for example a level-3 tool is 300
        /// and a level-3 blueprint 180; any other key takes its value from Bag.Value.
        /// </summary>
        public static int BaseValue(RulesData r, string key) {
            int lv;
            Profession p;
            if (Bag.TryParseTool(key, out p, out lv)) {
                return 100 * lv;
            }
            if (Bag.TryParseBlueprint(key, out p, out lv)) {
                return 60 * lv;
            }
            return Bag.Value(r, key);
        }

        /// <summary>
        /// An item can be traded when its base value is positive; the voucher key is excluded by
        /// name even when it has a value.
        /// </summary>
        public static bool Tradeable(RulesData r, string key) {
            return BaseValue(r, key) > 0 && key != "skin_voucher";
        }

        /// <summary>
        /// Items without an entry yet have a neutral factor of 1.0, so an untouched item sells at
        /// its base value.
        /// </summary>
        public static double Factor(GameState s, string key) {
            double value;
            return s.market.factors.TryGetValue(key, out value) ? value : 1.0;
        }

        /// <summary>
        /// Lowest allowed unit price, rounded up and never below 1. With base 40 and a bandMin of
        /// 0.5 it is ceil(20) = 20; an item with base 1 still gets 1.
        /// </summary>
        public static int MinPrice(RulesData r, string key) {
            return Math.Max(1, (int)Math.Ceiling(BaseValue(r, key) * r.market.bandMin));
        }

        /// <summary>
        /// Highest allowed unit price, rounded down but never under MinPrice, so a very cheap item
        /// can have equal min and max.
        /// </summary>
        public static int MaxPrice(RulesData r, string key) {
            return Math.Max(
                MinPrice(r, key),
                (int)Math.Floor(BaseValue(r, key) * r.market.bandMax));
        }

        /// <summary>
        /// Current market price: base times factor, rounded and then clamped to [MinPrice,
        /// MaxPrice]. With base 40, factor 1.2 and example bands 0.5 and 3, round(48) = 48 stays
        /// inside [20, 120].
        /// </summary>
        public static int Price(RulesData r, GameState s, string key) {
            return Math.Max(
                MinPrice(r, key),
                Math.Min(
                    MaxPrice(r, key),
                    (int)Math.Round(BaseValue(r, key) * Factor(s, key))));
        }

        /// <summary>
        /// Applies the per-purchase demand rise; Receive uses this for server purchases, which
        /// never pass through Buy.
        /// </summary>
        public static void Bought(RulesData r, GameState s, string key) {
            Nudge(r, s, key, r.market.demandPerPurchase);
        }

        /// <summary>
        /// Adds delta to the item's factor and clamps the sum to [bandMin, bandMax]. The entry is
        /// written even when the item had none, so later calls see the stored factor instead of the
        /// 1.0 default.
        /// </summary>
        static void Nudge(RulesData r, GameState s, string key, double delta) {
            s.market.factors[key] = Math.Max(
                r.market.bandMin,
                Math.Min(r.market.bandMax, Factor(s, key) + delta));
        }

        /// <summary>Sustituye los anuncios bot y genera otros nuevos (1–8 unidades cada uno).</summary>
        public static void Refresh(RulesData r, GameState s, IRandom rng) {
            // Every existing bot offer is dropped, including ones partly bought, before new offers
            // are drawn.
            s.market.offers.Clear();
            // Bots sell what the inventory holds or the orders ask for; an empty pool falls back to the basics.
            var pool = s.inventory.Where(kv => kv.Value > 0 && Tradeable(r, kv.Key)).Select(kv => kv.Key).ToList();
            foreach (OrderInstance o in s.orders) {
                foreach (OrderLine l in o.lines) {
                    // Order line items join the pool even when the player owns none, so bots can
                    // supply what orders ask for.
                    if (Tradeable(r, l.item) && !pool.Contains(l.item)) {
                        pool.Add(l.item);
                    }
                }
            }
            if (pool.Count == 0) {
                pool = r.materials.Where(m => m.tier == 0).Select(m => m.id).ToList();
            }
            // Seller names come from the friend name list, with a single fallback name when that
            // list is empty.
            List<string> names = r.social.friendNames.Count > 0
                ? r.social.friendNames
                : new List<string> { "Bot" };
            // Picks each offer's item uniformly from the pool, so an item can appear in several
            // offers.
            for (int i = 0; i < r.market.botListings; i++) {
                string key = pool[rng.Next(pool.Count)];
                // Multiplies the market price by a jitter in [0.9, 1.2), for example 50 becomes 45
                // to 60, and then clamps again so the offer stays inside the allowed band.
                int price = (int)Math.Round(Price(r, s, key) * (0.9 + rng.NextDouble() * 0.3));
                price = Math.Max(MinPrice(r, key), Math.Min(MaxPrice(r, key), price));
                s.market.offers.Add(new Listing {
                    id = s.NewId("l"),
                    item = key,
                    qty = 1 + rng.Next(8),
                    unitPrice = price,
                    seller = "Bot " + names[rng.Next(names.Count)],
                    listedAt = s.gameHours
                });
            }
            // The next refresh is scheduled from the current hour, not from the previous due time.
            s.market.nextRefreshAt = s.gameHours + r.market.refreshHours;
        }

        /// <summary>
        /// Checks run in order and the first failure is returned, so a listing over quota is
        /// reported as such before quantity or price problems.
        /// </summary>
        public static Check CanList(RulesData r, GameState s, string key, int qty, int unitPrice) {
            // The cap on open listings is the smaller of 3 and maxPlayerListings; server-side
            // listings kept in mine count toward it too.
            if (s.market.mine.Count >= Math.Min(3, r.market.maxPlayerListings)) {
                return Check.Fail("Máximo 3 anuncios");
            }
            // The same min-of-constant-and-rule pattern caps units per listing.
            if (qty > Math.Min(10, r.market.maxListingUnits)) {
                return Check.Fail("Máximo 10 unidades por anuncio");
            }
            if (!Tradeable(r, key)) {
                return Check.Fail("Eso no se vende en el mercado (los gatos y las skins van a Steam)");
            }
            // Rejects zero or negative quantities as well as quantities the player does not hold.
            if (qty <= 0 || Bag.Count(s, key) < qty) {
                return Check.Fail("No tienes tantos");
            }
            // The price must lie within the same band that Price clamps to.
            if (unitPrice < MinPrice(r, key) || unitPrice > MaxPrice(r, key)) {
                return Check.Fail(string.Format(
                    "El precio debe estar entre {0} y {1} cookies (0,5× a 3× su valor)",
                    MinPrice(r, key), MaxPrice(r, key)));
            }
            return Check.Pass;
        }

        /// <summary>Retira los objetos, crea el anuncio y baja su factor (más oferta).</summary>
        public static Listing List(RulesData r, GameState s, string key, int qty, int unitPrice) {
            // List re-runs the checks and throws with the failure reason, so callers should call
            // CanList first to show the message instead.
            Check ok = CanList(r, s, key, qty, unitPrice);
            if (!ok.ok) {
                throw new InvalidOperationException(ok.reason);
            }
            // The items leave the inventory when listed; they do not come back from this code if
            // the listing is removed some other way.
            Bag.Add(s, key, -qty);
            var mine = new Listing {
                id = s.NewId("l"),
                item = key,
                qty = qty,
                unitPrice = unitPrice,
                listedAt = s.gameHours
            };
            s.market.mine.Add(mine);
            // Adds supply pressure in proportion to the quantity: with an example supplyPerUnit of
            // 0.02 and 5 units, the factor falls by 0.1, clamped to the band.
            Nudge(r, s, key, -r.market.supplyPerUnit * qty);
            return mine;
        }

        /// <summary>
        /// Only listings still present in the bot offers can be bought; listings in the player's
        /// own list fail the first check.
        /// </summary>
        public static Check CanBuy(GameState s, Listing l, int units) {
            if (l == null || !s.market.offers.Contains(l)) {
                return Check.Fail("Ese anuncio ya no está");
            }
            if (units < 1 || units > l.qty) {
                return Check.Fail("Cantidad no disponible");
            }
            // Cost is computed in long so a large units times price cannot overflow int before the
            // wallet comparison.
            long cost = (long)units * l.unitPrice;
            if (s.cookies < cost) {
                // The message reports the shortfall, for example cost 120 against 90 cookies gives
                // 30.
                return Check.Fail("Te faltan " + (cost - (long)s.cookies) + " cookies");
            }
            return Check.Pass;
        }

        /// <summary>
        /// Buys every remaining unit of the listing.
        /// </summary>
        public static void Buy(RulesData r, GameState s, Listing l) {
            Buy(r, s, l, l.qty);
        }

        /// <summary>Compra unidades de un anuncio, cobra las cookies y sube su factor (más demanda).</summary>
        public static void Buy(RulesData r, GameState s, Listing l, int units) {
            Check ok = CanBuy(s, l, units);
            if (!ok.ok) {
                throw new InvalidOperationException(ok.reason);
            }
            // The listing's price is charged, not the current market price, and the check has
            // already ensured the wallet covers it.
            s.cookies -= (long)units * l.unitPrice;
            Bag.Add(s, l.item, units);
            // A partial purchase leaves the listing in place with fewer units; it is removed only
            // when it reaches zero.
            l.qty -= units;
            if (l.qty == 0) {
                s.market.offers.Remove(l);
            }
            // One demand step is added per Buy call no matter how many units were bought.
            Nudge(r, s, l.item, r.market.demandPerPurchase);
        }

        /// <summary>Avance de tiempo: suaviza factores hacia 1, vende al azar mis anuncios locales y renueva los bots.</summary>
        public static void Step(RulesData r, GameState s, double h, IRandom rng, List<string> events) {
            // Keys are copied with ToList because the loop writes back into the same dictionary.
            foreach (string key in s.market.factors.Keys.ToList()) {
                double f = s.market.factors[key];
                // Moves each factor a fraction min(1, driftPerHour × h) of the way to 1. For f =
                // 1.4 and a fraction of 0.25 the result is 1.3; a long enough step sets it exactly
                // to 1. This runs before sales, so the sale chance uses the drifted price.
                s.market.factors[key] = f + (1.0 - f) * Math.Min(1.0, r.market.driftPerHour * h);
            }
            // Iterates over a copy because sold listings are removed inside the loop.
            foreach (Listing mine in s.market.mine.ToList()) {
                if (mine.serverId > 0 || mine.pending) {
                    continue; // Listed on the server; the sale arrives as a letter.
                }
                // Ratio of the asking price to the current market price, with the divisor floored
                // at 1.
                double relative = (double)mine.unitPrice / Math.Max(1, Price(r, s, mine.item));
                // Sale rate per hour is clamp(1.5 − ratio, 0.05, 0.95) × 0.5. Asking the market
                // price gives 0.25 per hour, so a 2-hour step sells with probability 0.5; asking
                // three times the market price gives the floor of 0.025.
                double chance = Math.Max(0.05, Math.Min(0.95, 1.5 - relative)) * 0.5;
                if (rng.NextDouble() < chance * h) {
                    s.market.mine.Remove(mine);
                    // A sale pays the whole listing at its asking price; there is no partial sale
                    // here.
                    s.cookies += mine.qty * mine.unitPrice;
                    s.market.sold++;
                    events?.Add(string.Format(
                        "Mercado: vendiste {0} {1} por {2} cookies",
                        mine.qty, Bag.Name(r, mine.item), mine.qty * mine.unitPrice));
                }
            }
            // The bot offers are replaced at most once per step, even when several refresh periods
            // have passed.
            if (s.gameHours >= s.market.nextRefreshAt) {
                Refresh(r, s, rng);
            }
        }
    }

    /// <summary>Amigos y ataques. Vistas y reglas puras; el multijugador real sustituye los bots.</summary>
    public static class Friends {
        /// <summary>
        /// Whole in-game days since the start, for example 49 hours is day 2; all the once-per-day
        /// limits compare against this value.
        /// </summary>
        public static int Day(GameState s) {
            return (int)(s.gameHours / 24.0);
        }

        /// <summary>
        /// Returns null when no friend has that id.
        /// </summary>
        public static FriendState Friend(GameState s, string id) {
            return s.friends.FirstOrDefault(f => f.id == id);
        }

        /// <summary>Plantilla offline de vecinos bot (online se reemplaza por SyncNeighbours).</summary>
        public static void EnsureFriends(RulesData r, GameState s, IRandom rng) {
            // Does nothing when any friend exists, bot or neighbour, so the bots are only created
            // into an empty list.
            if (s.friends.Count > 0) {
                return;
            }
            var names = r.social.friendNames;
            // Creates one bot per configured name, with ids f1, f2 and so on.
            for (int i = 0; i < names.Count; i++) {
                s.friends.Add(new FriendState {
                    id = "f" + (i + 1),
                    name = names[i],
                    level = 2 + rng.Next(14),
                    joinedDaysAgo = i == names.Count - 1 ? 1 : 5 + rng.Next(200),
                    pantryMeals = 20 + rng.Next(60),
                    jarCookies = 100 + rng.Next(800),
                    awaySince = (i == names.Count - 2) ? s.gameHours - 30 : -1
                });
            }
        }

        /// <summary>Sincroniza con la lista de vecinos del servidor (online): sustituye a los bots.</summary>
        public static void SyncNeighbours(GameState s, List<NeighbourInfo> list, long nowUnix) {
            // Removes every bot and every neighbour missing from the new list, so after syncing
            // only server neighbours remain.
            s.friends.RemoveAll(f => !f.neighbour || !list.Exists(n => "u" + n.id == f.id));
            foreach (NeighbourInfo n in list) {
                // Neighbour ids carry a "u" prefix so they never collide with the f-numbered bot
                // ids.
                string id = "u" + n.id;
                FriendState f = Friend(s, id);
                if (f == null) {
                    f = new FriendState { id = id, neighbour = true };
                    s.friends.Add(f);
                }
                f.account = n.id;
                f.name = string.IsNullOrEmpty(n.name) ? "Vecino " + n.id : n.name;
                f.level = Math.Max(1, n.rooms);
                f.cats = n.cats;
                // Server times are in Unix seconds; 86400 converts to days and 3600 to hours.
                f.joinedDaysAgo = Math.Max(0, (nowUnix - n.created) / 86400.0);
                double hoursOff = Math.Max(0, (nowUnix - n.seen) / 3600.0);
                // A neighbour counts as away only after an hour offline, placed that many hours
                // back on the game clock; 5400 seconds offline gives awaySince = gameHours − 1.5.
                // Otherwise −1 marks them present.
                f.awaySince = hoursOff >= 1 ? s.gameHours - hoursOff : -1;
                f.pantryMeals = Math.Max(0, n.meals);
                f.jarCookies = Math.Max(0, n.jar);
                f.helpRequest = n.helpRequest;
            }
        }

        /// <summary>Vuelta offline: los vecinos bot, como al principio de la partida.</summary>
        public static void RestoreSimulated(RulesData r, GameState s, IRandom rng) {
            // Drops the server neighbours, after which EnsureFriends refills the list with bots
            // only if nothing else is left.
            s.friends.RemoveAll(f => f.neighbour);
            EnsureFriends(r, s, rng);
        }

        /// <summary>
        /// Una carta del buzón: regalo, ayuda, venta, compra, visita o sabotaje. Efectos locales e
        /// idempotentes (ya consumida -> false).
        /// </summary>
        public static bool Receive(RulesData r, GameState s, int letterId, string kind, string from,
            int cookies, string item, int qty, string attack, IRandom rng, List<string> events, int listing = 0) {
            // A letter id already in the taken list is ignored and returns false, so a letter
            // delivered twice has effects only once.
            if (s.lettersTaken.Contains(letterId)) {
                return false;
            }
            s.lettersTaken.Add(letterId);
            const int maxTaken = 300;
            // Only the latest 300 ids are kept, oldest removed first; an id that has fallen out of
            // the list would be applied again.
            if (s.lettersTaken.Count > maxTaken) {
                s.lettersTaken.RemoveAt(0);
            }
            // Missing sender names are replaced so the log lines always read well.
            from = string.IsNullOrEmpty(from) ? "Un vecino" : from;
            switch (kind) {
                case "regalo":
                    // Gift amounts are clamped to [0, giftMaxCookies] regardless of what the
                    // letter says.
                    cookies = Math.Max(0, Math.Min(r.social.giftMaxCookies, cookies));
                    s.cookies += cookies;
                    s.mafiaDeliveries++;
                    Log(s, from + " te regaló " + cookies + " cookies (lo trajo la mafia)", events);
                    break;
                case "ayuda":
                    qty = Math.Max(0, Math.Min(r.social.helpMaxItems, qty));
                    // Help with no items, no item key or a worthless item adds nothing, though the
                    // letter is still marked as used.
                    if (qty == 0 || string.IsNullOrEmpty(item) || Market.BaseValue(r, item) <= 0) {
                        break;
                    }
                    Bag.Add(s, item, qty);
                    s.mafiaDeliveries++;
                    // Help for the item the player asked for clears the open request.
                    if (s.helpRequest == item) {
                        s.helpRequest = null;
                    }
                    Log(s, from + " te ayudó con " + qty + " " + Bag.Name(r, item) + " (lo trajo la mafia)", events);
                    break;
                case "venta":
                    // Matches a listing only by a positive server id; the lookup happens before
                    // the quantity check.
                    Listing mine = s.market.mine.FirstOrDefault(l => l.serverId == listing && listing > 0);
                    if (qty <= 0) {
                        break;
                    }
                    if (mine != null) {
                        // Reduces the matching listing by the units sold and removes it at zero.
                        // The cookies and the sale count are credited even when no listing
                        // matched.
                        mine.qty = Math.Max(0, mine.qty - qty);
                        if (mine.qty == 0) {
                            s.market.mine.Remove(mine);
                        }
                    }
                    s.cookies += Math.Max(0, cookies);
                    s.market.sold++;
                    Log(s, from + " compró tus " + qty + " " + Bag.Name(r, item) + ": +" + cookies + " cookies", events);
                    break;
                case "sabotaje":
                    // Only the three known attack kinds have an effect; any other value just uses
                    // up the letter.
                    if (attack == "dirt" || attack == "power" || attack == "theft") {
                        if (PlayerShielded(r, s)) {
                            Log(s, from + " intentó sabotearte, pero tu casa es nueva y la mafia la protege", events);
                        } else if (s.attack != null) {
                            Log(s, from + " intentó sabotearte, pero tu casa ya estaba paralizada", events);
                        } else {
                            AttackPlayer(r, s, attack, from, rng, events);
                        }
                    }
                    break;
                case "visita":
                    Log(s, from + " visitó tu casa", events);
                    break;
                case "compra":
                    // A purchase from another player: the price is charged and the items arrive.
                    if (qty <= 0 || string.IsNullOrEmpty(item)) {
                        break;
                    }
                    // Charges the price but never leaves the wallet below zero, then adds the
                    // items and one demand step.
                    s.cookies = Math.Max(0, s.cookies - Math.Max(0, cookies));
                    Bag.Add(s, item, qty);
                    Market.Bought(r, s, item);
                    Log(s, "Compraste " + qty + " " + Bag.Name(r, item) + " a " + from + " por " + cookies + " cookies", events);
                    break;
            }
            // True for every newly seen letter, including unknown kinds and cases that changed
            // nothing.
            return true;
        }

        public static void Log(GameState s, string text, List<string> events = null) {
            // Newest entry first; the log keeps 20 lines and drops the oldest.
            s.socialLog.Insert(0, text);
            if (s.socialLog.Count > 20) {
                s.socialLog.RemoveAt(s.socialLog.Count - 1);
            }
            events?.Add(text);
        }

        /// <summary>
        /// Checks in order: target exists, amount within 1..giftMaxCookies, at most one gift per
        /// friend per day, and enough cookies.
        /// </summary>
        public static Check CanGift(RulesData r, GameState s, FriendState f, int cookies) {
            if (f == null) {
                return Check.Fail("No encontrado");
            }
            if (cookies <= 0 || cookies > r.social.giftMaxCookies) {
                return Check.Fail("Un regalo es de 1 a " + r.social.giftMaxCookies + " cookies");
            }
            if (f.lastGiftDay == Day(s)) {
                return Check.Fail("Ya le regalaste hoy");
            }
            if (s.cookies < cookies) {
                return Check.Fail("No tienes tantas cookies");
            }
            return Check.Pass;
        }

        /// <summary>
        /// Same shape as CanGift, limiting help to helpMaxItems and one help a day per friend; the
        /// item is only checked for count, not tradeability.
        /// </summary>
        public static Check CanHelp(RulesData r, GameState s, FriendState f, string item, int qty) {
            if (f == null) {
                return Check.Fail("No encontrado");
            }
            if (qty <= 0 || qty > r.social.helpMaxItems) {
                return Check.Fail("Una ayuda es de 1 a " + r.social.helpMaxItems + " cosas");
            }
            if (f.lastHelpDay == Day(s)) {
                return Check.Fail("Ya le ayudaste hoy");
            }
            if (Bag.Count(s, item) < qty) {
                return Check.Fail("No tienes tantos");
            }
            return Check.Pass;
        }

        /// <summary>Protección de novato/ausente: razón o null si se le puede atacar.</summary>
        public static string Shield(RulesData r, GameState s, FriendState f) {
            // Returns the first shield that applies, new player, long absence or repair under way,
            // as text; null means the friend can be attacked.
            if (f.joinedDaysAgo < r.social.shieldNewDays) {
                return f.name + " es nuevo: protegido sus primeros " + r.social.shieldNewDays + " días";
            }
            // −1 in awaySince means present, so only friends with a recorded departure can
            // qualify.
            if (f.awaySince != -1 && s.gameHours - f.awaySince >= r.social.shieldAwayHours) {
                return f.name + " lleva más de 24 h fuera: protegido";
            }
            if (f.repairedAt > s.gameHours) {
                return "La casa de " + f.name + " todavía se está reparando";
            }
            return null;
        }

        /// <summary>
        /// The player must have no open attack, must not have attacked this friend today, and the
        /// target must not be shielded.
        /// </summary>
        public static Check CanSabotage(RulesData r, GameState s, FriendState f) {
            if (f == null) {
                return Check.Fail("No encontrado");
            }
            if (s.attack != null) {
                return Check.Fail("Primero repara tu casa");
            }
            if (f.lastAttackDay == Day(s)) {
                return Check.Fail("Ya atacaste a " + f.name + " hoy");
            }
            string shield = Shield(r, s, f);
            if (shield != null) {
                return Check.Fail(shield);
            }
            // Free-build mode skips the cookie fee.
            if (!s.freeBuild && s.cookies < r.social.sabotageCookies) {
                return Check.Fail("La mafia cobra " + r.social.sabotageCookies + " cookies");
            }
            return Check.Pass;
        }

        /// <summary>Reparto secreto: 5 cartas mezcladas.</summary>
        public static SabotageGame Deal(string friendId, IRandom rng) {
            // Always the same five cards; only their order varies.
            var cards = new List<SabotageCard> {
                SabotageCard.Dirt, SabotageCard.PowerCut, SabotageCard.Theft,
                SabotageCard.Loss, SabotageCard.Defence
            };
            // Fisher–Yates shuffle: each position swaps with a random index at or before it, so
            // every order of the five cards is possible.
            for (int i = cards.Count - 1; i > 0; i--) {
                int j = rng.Next(i + 1);
                (cards[i], cards[j]) = (cards[j], cards[i]);
            }
            return new SabotageGame { friendId = friendId, cards = cards };
        }

        /// <summary>Casa nueva: protegida durante sus primeros días (salvo en construcción libre).</summary>
        public static bool PlayerShielded(RulesData r, GameState s) {
            // A house is shielded for shieldNewDays × 24 game hours after bornAt, for example 3
            // days covers its first 72 hours, and never in free-build mode.
            return s.gameHours - s.bornAt < r.social.shieldNewDays * 24.0 && !s.freeBuild;
        }

        /// <summary>Un vecino/bot te golpea: suciedad, apagón o robo, y algunos gatos se esconden.</summary>
        public static string AttackPlayer(RulesData r, GameState s, string kind, string by,
            IRandom rng, List<string> events = null) {
            // Returns null with no effect when the house is already under attack.
            if (s.attack != null) {
                return null;
            }
            // Any number of guards blocks exactly one attack and is spent entirely, returning
            // "guarded" with no damage done.
            if (s.guards > 0) {
                s.guards = 0;
                Log(s, "Los guardias de la mafia pararon un ataque de " + by, events);
                return "guarded";
            }
            var a = new AttackState { kind = kind, by = by };
            switch (kind) {
                case "dirt":
                    // Only finished, non-connector modules can get dirt.
                    var spots = s.modules.Where(m => m.buildHoursLeft <= 0 && !Navigation.IsConnector(r, m)).ToList();
                    // Keeps trying until dirtSpots spawns succeed, capped at 400 tries so failing
                    // spawns cannot loop forever; fewer spots may result.
                    for (int t = 0, tries = 0; spots.Count > 0 && t < r.social.dirtSpots && tries < 400; tries++) {
                        if (HouseSim.SpawnDirt(r, s, spots[rng.Next(spots.Count)], rng)) {
                            // The newest dirt entry is flagged as attack dirt, which is what
                            // Repaired and the repair text count.
                            s.dirt[s.dirt.Count - 1].attack = true;
                            t++;
                        }
                    }
                    break;
                case "power":
                    s.powerCut = true;
                    // A fuse value of −1 means the repair has not started; Friends.Step only
                    // counts down values of zero or more.
                    s.fuseLeft = -1;
                    break;
                // Any kind other than dirt or power is handled as theft, so the returned kind and
                // log text may not match the effect.
                default: // theft
                    // Meals to steal are a floored fraction of the pantry: 37 meals at a fraction
                    // of 0.3 gives 11. This number also sets the repair target.
                    int toSteal = (int)Math.Floor(Pantry.Of(r, s, ConsumableKind.Meal) * r.social.theftPantryFraction);
                    a.stolenMeals = toSteal;
                    while (toSteal > 0) {
                        // Takes from the first meal item in the pantry until the amount is met or
                        // no meals remain.
                        string key = Pantry.Contents(s).Keys
                            .FirstOrDefault(k => r.Consumable(k)?.kind == ConsumableKind.Meal);
                        if (key == null) {
                            break;
                        }
                        int take = Math.Min(toSteal, Pantry.Count(s, key));
                        Pantry.Remove(s, key, take);
                        toSteal -= take;
                    }
                    // Cookies from the jars, then a cut of the wallet above the safe reserve.
                    double jarTotal = s.modules.SelectMany(m => m.items).Sum(i => i.jar);
                    // Takes a fraction of all jar cookies, capped at theftJarMax, spread
                    // proportionally: a 500 total, 0.2 fraction and 80 cap give ratio 0.16, so a
                    // jar of 200 loses 32.
                    double taken = Math.Min((double)r.social.theftJarMax, jarTotal * r.social.theftJarFraction);
                    double ratio = jarTotal > 0 ? taken / jarTotal : 0;
                    foreach (ItemInstance jar in s.modules.SelectMany(m => m.items)) {
                        jar.jar -= jar.jar * ratio;
                    }
                    // Only cookies above the SafeKeeps reserve can be taken; the amount is a
                    // floored fraction of that, capped at theftCookieMax.
                    double wallet = Math.Max(0, s.cookies - SafeKeeps(r, s));
                    a.stolenCookies = (int)Math.Min(
                        r.social.theftCookieMax,
                        Math.Floor(wallet * r.social.theftCookieFraction));
                    s.cookies -= a.stolenCookies;
                    break;
            }
            // Some indoor cats hide and have to be fed by hand.
            var indoorCats = s.cats.Where(c => c.moduleId != null && c.expedition == null)
                .Select(c => c.id).ToList();
            // Picks up to hiddenCatsToFeed different cats, removing each pick so none is chosen
            // twice.
            for (int k = 0; k < r.social.hiddenCatsToFeed && indoorCats.Count > 0; k++) {
                int pick = rng.Next(indoorCats.Count);
                a.hidden.Add(indoorCats[pick]);
                indoorCats.RemoveAt(pick);
            }
            // Setting the attack blocks further attacks and enables the repair flow until it is
            // cleared.
            s.attack = a;
            s.lastAttackedAt = s.gameHours;
            string what = kind == "dirt" ? "llenó la casa de suciedad"
                : kind == "power" ? "cortó la luz" : "robó comida y cookies";
            Log(s, "¡Sabotaje! La mafia de " + by + " " + what + ". La casa está paralizada", events);
            return kind;
        }

        /// <summary>Cookies que no se pueden robar (reserva de los objetos de los módulos).</summary>
        public static double SafeKeeps(RulesData r, GameState s) {
            // Sums the safeKeeps of every module item's definition; items whose definition is not
            // found add 0.
            return s.modules.SelectMany(m => m.items).Sum(i => r.Item(i.def)?.safeKeeps ?? 0);
        }

        /// <summary>
        /// True with no attack. Dirt is repaired when no attack dirt remains, power when the cut is
        /// off, and theft when meals reach max(10, stolen meals). The hidden cats are not part of
        /// this check.
        /// </summary>
        public static bool Repaired(RulesData r, GameState s) {
            AttackState a = s.attack;
            if (a == null) {
                return true;
            }
            switch (a.kind) {
                case "dirt":
                    return !s.dirt.Any(d => d.attack);
                case "power":
                    return !s.powerCut;
                default:
                    return Pantry.Of(r, s, ConsumableKind.Meal) >= Math.Max(10, a.stolenMeals);
            }
        }

        /// <summary>Estado legible de la reparación para el aviso de la casa.</summary>
        public static string RepairText(RulesData r, GameState s) {
            // Empty string when there is no attack.
            AttackState a = s.attack;
            if (a == null) {
                return "";
            }
            // Stage 1 lasts until Repaired holds; stage 2 then tracks hand-feeding of the hidden
            // cats.
            if (!Repaired(r, s)) {
                string fix;
                switch (a.kind) {
                    case "dirt":
                        fix = "1. Limpia la suciedad del ataque: quedan " + s.dirt.Count(d => d.attack) + " manchas (clic en cada una)";
                        break;
                    case "power":
                        // A non-negative fuse value means the countdown is running, shown as whole
                        // minutes rounded up.
                        fix = s.fuseLeft >= 0
                            ? "1. Reparando los fusibles: " + Math.Ceiling(s.fuseLeft) + " min (los clics aceleran)"
                            : "1. Haz clic en la caja de fusibles del lobby para repararla";
                        break;
                    default:
                        fix = "1. Rellena los comederos: " + Pantry.Of(r, s, ConsumableKind.Meal) + "/" + Math.Max(10, a.stolenMeals) + " comidas (arrastra comida de la barra al comedero)";
                        break;
                }
                return fix;
            }
            return "2. Alimenta a mano a los gatos escondidos: " + a.fed + "/" + a.hidden.Count;
        }

        /// <summary>Misma información que RepairText, estructurada para mostrarla como tareas reales.</summary>
        public static RepairStep RepairTask(RulesData r, GameState s) {
            AttackState a = s.attack;
            if (a == null) {
                return null;
            }
            if (!Repaired(r, s)) {
                switch (a.kind) {
                    case "dirt":
                        int dirtLeft = s.dirt.Count(d => d.attack);
                        return new RepairStep {
                            step = 1, kind = "dirt", task = "Limpia la suciedad del ataque",
                            count = "Quedan " + dirtLeft + (dirtLeft == 1 ? " mancha" : " manchas"),
                            hint = "Haz clic en cada mancha"
                        };
                    case "power":
                        if (s.fuseLeft >= 0) {
                            return new RepairStep {
                                step = 1, kind = "fusing", task = "Reparando los fusibles",
                                count = Math.Ceiling(s.fuseLeft) + " min",
                                hint = "Los clics en la caja aceleran la reparación"
                            };
                        }
                        return new RepairStep {
                            step = 1, kind = "fuse", task = "Repara la caja de fusibles del lobby",
                            hint = "Haz clic en la caja de fusibles del lobby"
                        };
                    default:
                        return new RepairStep {
                            step = 1, kind = "meals", task = "Rellena los comederos",
                            count = Pantry.Of(r, s, ConsumableKind.Meal) + "/" + Math.Max(10, a.stolenMeals) + " comidas",
                            hint = "Arrastra comida de la barra al comedero"
                        };
                }
            }
            return new RepairStep {
                step = 2, kind = "feed", task = "Alimenta a mano a los gatos escondidos",
                count = a.fed + "/" + a.hidden.Count,
                hint = "Haz clic en cada gato escondido"
            };
        }

        /// <summary>Reparación de fusibles en curso y actividad de los vecinos bot (regalos, visitas, ayuda, ataques).</summary>
        public static void Step(RulesData r, GameState s, double h, IRandom rng, List<string> events) {
            // The fuse countdown is in minutes and h is in hours: 12 minutes left and h = 0.25
            // removes 15, which turns the power back on and resets the value to −1.
            if (s.powerCut && s.fuseLeft >= 0) {
                s.fuseLeft -= h * 60;
                if (s.fuseLeft <= 0) {
                    s.powerCut = false;
                    s.fuseLeft = -1;
                    Log(s, "Fusibles reparados: vuelve la luz", events);
                }
            }
            // Each bot acts independently; per-day rates scale by h/24, so a gift rate of 0.5
            // gives about 0.0104 per 30-minute step.
            int today = Day(s);
            foreach (FriendState f in s.friends) {
                if (f.neighbour) {
                    continue; // Real neighbours never run in the offline simulation.
                }
                double chance = h / 24.0;
                // At most one gift per bot per day, sized 10 to giftMaxCookies, for example 10–50
                // with a maximum of 50.
                if (f.lastGiftToMeDay != today && rng.NextDouble() < r.social.friendGiftChancePerDay * chance) {
                    f.lastGiftToMeDay = today;
                    int gift = 10 + rng.Next(r.social.giftMaxCookies - 9);
                    s.cookies += gift;
                    s.mafiaDeliveries++;
                    Log(s, f.name + " te regaló " + gift + " cookies (lo trajo la mafia)", events);
                }
                if (rng.NextDouble() < r.social.friendVisitChancePerDay * chance) {
                    Log(s, f.name + " visitó tu casa" + (rng.NextDouble() < 0.5 ? " y le dio me gusta" : ""), events);
                }
                // Help uses a fixed 0.5-per-hour rate; the first bot that helps clears the
                // request, so the others skip it in the same step.
                if (s.helpRequest != null && f.lastHelpToMeDay != today && rng.NextDouble() < 0.5 * h) {
                    f.lastHelpToMeDay = today;
                    // Delivers 1 to helpMaxItems of the requested item.
                    int qty = 1 + rng.Next(r.social.helpMaxItems);
                    Bag.Add(s, s.helpRequest, qty);
                    s.mafiaDeliveries++;
                    Log(s, f.name + " te ayudó con " + qty + " " + Bag.Name(r, s.helpRequest) + " (lo trajo la mafia)", events);
                    s.helpRequest = null;
                }
                // Solo los bots atacan offline, y nunca a una casa nueva.
                if (s.attack == null && !PlayerShielded(r, s) && f.lastAttackOnMeDay != today
                    && f.joinedDaysAgo >= 1 && rng.NextDouble() < r.social.friendAttackChancePerDay * chance) {
                    f.lastAttackOnMeDay = today;
                    string[] kinds = { "dirt", "power", "theft" };
                    // The first successful attack sets s.attack, so later bots in the same step
                    // cannot attack.
                    AttackPlayer(r, s, kinds[rng.Next(3)], f.name, rng, events);
                }
            }
        }
    }
}
