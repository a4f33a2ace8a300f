using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    // ---------------- Despensa ----------------
    // La comida se guarda como raciones en los muebles con cupo: cada hueco guarda una sola
    // comida y tantas raciones como su capacidad.

    public static class Pantry
    {
        static IEnumerable<ItemInstance> Items(GameState s) => s.modules.SelectMany(m => m.items);

        // Huecos de la despensa: muebles con cupo en estancias ya terminadas.
        public static IEnumerable<ItemInstance> Feeders(RulesData r, GameState s) =>
            s.modules.Where(m => m.buildHoursLeft <= 0).SelectMany(m => m.items)
                .Where(i => (r.Item(i.def)?.capacity ?? 0) > 0);

        public static int CapacityOf(RulesData r, ItemInstance feeder) => r.Item(feeder?.def)?.capacity ?? 0;

        // Raciones que caben en toda la despensa.
        public static int Capacity(RulesData r, GameState s) => Feeders(r, s).Sum(i => CapacityOf(r, i));

        public static int Total(GameState s) => Items(s).Sum(i => i.servings);
        public static int Count(GameState s, string key) =>
            key == null ? 0 : Items(s).Where(i => i.food == key).Sum(i => i.servings);

        // Resumen { clave: raciones } de todo lo que hay puesto, comidas y bebidas.
        public static Dictionary<string, int> Contents(GameState s) =>
            Items(s).Where(i => i.food != null && i.servings > 0)
                    .GroupBy(i => i.food)
                    .ToDictionary(g => g.Key, g => g.Sum(i => i.servings));

        // Solo las comidas se guardan en los huecos.
        public static bool Holds(RulesData r, string key) => r.Consumable(key)?.kind == ConsumableKind.Meal;

        // Cuántas raciones puestas son de ese tipo.
        public static int Of(RulesData r, GameState s, ConsumableKind kind) =>
            Contents(s).Where(kv => r.Consumable(kv.Key)?.kind == kind).Sum(kv => kv.Value);

        // Pone raciones en un hueco y devuelve cuántas caben de verdad. No mezcla comidas
        // distintas en un mismo hueco.
        public static int Fill(RulesData r, ItemInstance feeder, string key, int qty)
        {
            int cap = CapacityOf(r, feeder);
            if (cap <= 0 || qty <= 0 || !Holds(r, key)) return 0;
            // A feeder that still has servings of another food is refused. An empty feeder whose
            // food name was left behind can still be filled, because only a count above zero
            // blocks it.
            if (feeder.servings > 0 && feeder.food != key) return 0;
            // If the feeder already holds more than its capacity, for example after the capacity
            // was lowered, cap minus servings is zero or negative and nothing is added.
            int add = Math.Min(qty, cap - feeder.servings);
            if (add <= 0) return 0;
            feeder.food = key;
            feeder.servings += add;
            return add;
        }

        // Guarda comidas en los huecos: llena primero los que ya tienen esa comida.
        // Lo que no entra va a la bolsa. Devuelve cuántas raciones cupieron en los huecos.
        public static int Store(RulesData r, GameState s, string key, int qty)
        {
            int left = qty;
            if (Holds(r, key))
                foreach (var f in Feeders(r, s).OrderByDescending(i => i.food == key ? 1 : 0).ToList())
                {
                    if (left <= 0) break;
                    left -= Fill(r, f, key, left);
                }
            // The return value counts only what went into feeders. Overflow sent to the bag is not
            // included, so callers cannot treat it as the whole quantity stored.
            if (left > 0) Bag.Add(s, key, left);
            return qty - left;
        }

        // Saca raciones: vacía primero los huecos con menos raciones, para no dejar migas sueltas.
        public static void Remove(GameState s, string key, int qty = 1)
        {
            // Smallest piles are emptied first, so a single feeder frees up sooner. If qty is more
            // than the total stored, the rest is dropped without any signal.
            foreach (var f in Items(s).Where(i => i.food == key && i.servings > 0).OrderBy(i => i.servings).ToList())
            {
                if (qty <= 0) break;
                int take = Math.Min(qty, f.servings);
                f.servings -= take;
                qty -= take;
                // Clearing the food name lets the emptied feeder take a different food later.
                if (f.servings == 0) f.food = null;
            }
        }

        public static void Clear(GameState s)
        {
            foreach (var i in Items(s)) { i.servings = 0; i.food = null; }
        }

        // ---------------- Lo que comen los gatos ----------------

        // La comida de ese tipo que más acelera y que hay puesta; a igualdad, por clave.
        public static string Best(RulesData r, GameState s, ConsumableKind kind) =>
            Contents(s).Where(kv => r.Consumable(kv.Key)?.kind == kind)
                       .OrderByDescending(kv => r.Consumable(kv.Key).speed)
                       .ThenBy(kv => kv.Key)
                       .Select(kv => kv.Key)
                       .FirstOrDefault();

        public static bool HasWater(RulesData r, GameState s) =>
            s.modules.Where(m => m.buildHoursLeft <= 0).SelectMany(m => m.items)
                .Any(i => r.Item(i.def)?.water == true);

        // ---------------- Muebles iniciales ----------------

        public static ItemInstance Place(RulesData r, GameState s, ModuleInstance m, string defId)
        {
            var def = r.Item(defId);
            if (m == null || def == null) return null;
            var grid = DecorLogic.Grid(r, m);
            // Rows are scanned from the back row forward and each row left to right, and the first
            // free spot wins. For example, with a grid depth of 6 and a piece depth of 2, the scan
            // starts at gy = 4.
            for (int gy = grid.D - def.d; gy >= 0; gy--)
                for (int gx = 0; gx + def.w <= grid.W; gx++)
                    if (DecorLogic.CanPlace(r, s, m, def, gx, gy, 0).ok)
                    {
                        var inst = new ItemInstance { id = s.NewId("i"), def = def.id, gx = gx, gy = gy, rot = 0 };
                        m.items.Add(inst);
                        return inst;
                    }
            return null;
        }

        // Si no hay mueble con cupo, pone la mesa en la estancia central; si no hay agua, la
        // fuente. Lo que quedaba en la despensa antigua se pasa a los huecos.
        public static void Ensure(RulesData r, GameState s)
        {
            var lobby = Navigation.Lobby(s);
            if (lobby != null)
            {
                // Unlike Feeders, this check also counts furniture in rooms still under
                // construction, so a table in an unfinished room stops a new one from being
                // placed.
                bool hasFeeder = s.modules.SelectMany(m => m.items).Any(i => (r.Item(i.def)?.capacity ?? 0) > 0);
                if (!hasFeeder)
                    Place(r, s, lobby, "table");
                bool hasWater = s.modules.SelectMany(m => m.items).Any(i => r.Item(i.def)?.water == true);
                if (!hasWater)
                    Place(r, s, lobby, "water_dispenser");
            }
            // Contents of the old pantry dictionary are moved into feeders, with overflow going to
            // the bag. Clearing it afterwards means the move runs only once.
            if (s.pantry.Count > 0)
            {
                foreach (var kv in s.pantry.ToList())
                    Store(r, s, kv.Key, kv.Value);
                s.pantry.Clear();
            }
        }
    }

    // ---------------- Comida: la comen de verdad, no es solo un sello ----------------
    public static class Food
    {
        // Cuánto trabaja por hora según el cansancio y la higiene.
        public static double WorkFactor(RulesData r, CatInstance cat)
        {
            double f = 1;
            if (cat.tired) f *= r.economy.tiredSpeed;
            // Low hygiene stacks with tiredness by multiplication. With tiredSpeed 0.5 and hygiene
            // 0.1, the factor is 0.5 × 0.9 = 0.45.
            if (cat.hygiene < 0.2) f *= 0.9;
            return f;
        }

        // ¿Está trabajando en la casa? Con puesto, sin expedición, sin heridas y ya crecido.
        public static bool AtWork(GameState s, CatInstance c) =>
            c.stationId != null && c.moduleId != null
            && c.expedition == null && c.injuredUntil <= s.gameHours && c.growingUntil <= s.gameHours;

        static void Apply(RulesData r, GameState s, CatInstance cat, string key)
        {
            var def = r.Consumable(key);
            // Plain water gives no speed bonus, but its end time still follows mealHours rather
            // than a per-drink duration.
            double end = s.gameHours + r.economy.mealHours;
            if (def == null)
            {
                cat.lastDrink = "water";
                cat.drinkBuff = 0; cat.drinkBuffUntil = end;
                return;
            }
            if (def.kind == ConsumableKind.Meal)
            {
                cat.lastMeal = key;
                cat.mealBuff = def.speed;
                cat.mealBuffUntil = s.gameHours + def.hours;
            }
            else
            {
                cat.lastDrink = key;
                cat.drinkBuff = def.speed;
                cat.drinkBuffUntil = s.gameHours + def.hours;
            }
        }

        // Turnos de comida y de bebida. Un gato que trabaja come y bebe cuando le toca, o en
        // cuanto haya algo si se quedó sin; si no hay nada, se le anota la falta. Sin bebida
        // puesta le vale el agua de la fuente si los servicios funcionan.
        public static void Step(RulesData r, GameState s, List<string> events)
        {
            double now = s.gameHours;
            double clean = Economy.Cleanliness(r, s);
            int working = 0;
            foreach (var c in s.cats)
            {
                if (c.moduleId == null) continue;
                if (AtWork(s, c))
                {
                    working++;
                    // A cat with misses eats as soon as food appears, ahead of its schedule. A
                    // miss is only counted once the scheduled time has passed, so repeated steps
                    // within one interval do not pile up misses.
                    if (now >= c.nextMealAt || c.missedMeals > 0)
                    {
                        string food = Pantry.Best(r, s, ConsumableKind.Meal);
                        if (food != null)
                        {
                            Pantry.Remove(s, food, 1);
                            Apply(r, s, c, food);
                            c.missedMeals = 0;
                            c.nextMealAt = now + r.economy.mealHours;
                        }
                        else if (now >= c.nextMealAt)
                        {
                            c.missedMeals++;
                            c.nextMealAt = now + r.economy.mealHours;
                        }
                    }

                    if (now >= c.nextDrinkAt || c.missedDrinks > 0)
                    {
                        string drink = Pantry.Best(r, s, ConsumableKind.Drink);
                        if (drink != null)
                        {
                            Pantry.Remove(s, drink, 1);
                            Apply(r, s, c, drink);
                            c.missedDrinks = 0;
                            c.nextDrinkAt = now + r.economy.mealHours;
                        }
                        else if (s.servicesOn && Pantry.HasWater(r, s))
                        {
                            Apply(r, s, c, null);
                            c.missedDrinks = 0;
                            c.nextDrinkAt = now + r.economy.mealHours;
                        }
                        else if (now >= c.nextDrinkAt)
                        {
                            c.missedDrinks++;
                            c.nextDrinkAt = now + r.economy.mealHours;
                        }
                    }
                }
                else
                {
                    // Cats that are not at work do not keep hunger or thirst debts, so a tired cat
                    // off duty can begin resting.
                    c.missedMeals = 0;
                    c.missedDrinks = 0;
                }

                string name = Collection.DisplayName(r, c);
                // Se cansa tras demasiadas faltas de comida o de bebida.
                if (!c.tired && (c.missedMeals >= r.economy.tiredAfterMisses || c.missedDrinks >= r.economy.tiredAfterMisses))
                {
                    c.tired = true;
                    // A restUntil of 0 means rest has not started yet. Rest begins on the first
                    // step after both miss counters reach zero.
                    c.restUntil = 0;
                    events?.Add(name + " está cansado: no tuvo comida o bebida");
                }

                // Ya atendido, descansa un rato (más corto en cama) antes de volver.
                if (c.tired && c.missedMeals == 0 && c.missedDrinks == 0)
                {
                    // The rest length is fixed when rest starts, so a bedRest value set later does
                    // not shorten a rest already running.
                    if (c.restUntil <= 0) c.restUntil = now + (c.bedRest ? r.economy.bedRestHours : r.economy.restHours);
                    else if (now >= c.restUntil)
                    {
                        c.tired = false;
                        c.restUntil = 0;
                        c.bedRest = false;
                        events?.Add(name + " descansó y vuelve a trabajar");
                    }
                }

                // Estresado por cansado en una casa sucia; se le quita cuando ya no está
                // cansado y la casa vuelve a estar limpia.
                if (c.tired && clean < r.economy.stressedCleanliness)
                    c.stressed = true;
                // Stress clears only when both conditions hold. A rested cat in a dirty house
                // stays stressed.
                if (c.stressed && !c.tired && clean >= r.economy.stressedCleanliness)
                    c.stressed = false;
            }

            AutoKibble(r, s, working, events);
        }

        // Compra croquetas sola cuando queda poca comida para los que trabajan; sin galletas
        // suficientes no compra nada.
        public static void AutoKibble(RulesData r, GameState s, int working, List<string> events)
        {
            int cap = Pantry.Capacity(r, s);
            if (!s.autoKibble || working == 0) return;
            // The buy threshold is the smaller of the number of working cats and half the
            // capacity, with a minimum of 1. With 4 working cats and a capacity of 6, the
            // threshold is min(4, 3) = 3, so 2 meals stocked triggers a purchase.
            if (Pantry.Of(r, s, ConsumableKind.Meal) >= Math.Min(working, Math.Max(1, cap / 2))) return;
            // Total counts every serving in every item, drinks included, so free space shrinks
            // with anything already stored.
            int free = cap - Pantry.Total(s);
            int add = Math.Min(r.economy.autoKibbleBatch, free);
            // The price per serving comes from the kibble entry, with the economy value used as a
            // fallback. The cost is that price times the servings bought.
            int cost = (r.Consumable("kibble")?.shopCookies ?? r.economy.kibbleCookies) * add;
            // Tiny top-ups are skipped. With a batch of 10 and only 3 free servings, the threshold
            // is min(5, 10) = 5, so nothing is bought. If the cookies fall short, nothing is
            // bought and no event is logged.
            if (add < Math.Min(5, r.economy.autoKibbleBatch) || s.cookies < cost) return;
            s.cookies -= cost;
            // Whatever cannot fit into feeders, for example because they hold another food, still
            // goes to the bag after being paid for.
            Pantry.Store(r, s, "kibble", add);
            events?.Add("Compra automática: " + add + " croquetas (" + cost + " cookies)");
        }

        // ¿Qué le pasa? No es un campo del gato: sale de su estado y de sus faltas.
        public static string Problem(GameState s, CatInstance c)
        {
            // The order sets priority: injury, pregnancy and growing hide tiredness, and tiredness
            // hides hunger and thirst. Hunger is shown before thirst.
            if (c.injuredUntil > s.gameHours) return "Herido";
            if (c.pregnancy != null) return "Embarazada";
            if (c.growingUntil > s.gameHours) return "Gatito";
            if (c.tired)
                return c.restUntil > s.gameHours ? "Descansa" : "Cansado";
            if (c.missedMeals > 0) return "Hambre";
            if (c.missedDrinks > 0) return "Sed";
            return null;
        }
    }

    // ---------------- Cuidados: caricias ----------------
    public static class Care
    {
        public static Check CanPet(RulesData r, GameState s, CatInstance c)
        {
            if (c == null || c.moduleId == null) return Check.Fail("Ese gato no está en la casa");
            double left = c.lastPetAt + r.economy.petHours - s.gameHours;
            // The time left is in game hours, converted to minutes and rounded up. For example,
            // 0.25 h is shown as 15 min.
            if (left > 0) return Check.Fail("Ya lo acariciaste: otra vez en " + Math.Ceiling(left * 60) + " min");
            return Check.Pass;
        }

        public static void Pet(RulesData r, GameState s, CatInstance c)
        {
            c.lastPetAt = s.gameHours;
            c.pettedUntil = s.gameHours + r.economy.petHours;
            Wellbeing.Play(r, c, r.economy.petFun);
        }
    }

    // ---------------- Habitaciones: se amplían gastando material ----------------
    public static class Rooms
    {
        public static RoomUpgrade Next(RulesData r, ModuleInstance m) =>
            r.economy.roomUpgrades.FirstOrDefault(u => u.level == m.roomLevel + 1);

        public static Dictionary<string, int> Cost(RulesData r, ModuleInstance m, RoomUpgrade up)
        {
            var cost = new Dictionary<string, int>();
            // Each material costs its per-cell amount times the room area. With 2 wood per cell
            // and a 3 × 2 room, that is 12 wood.
            foreach (var kv in up.perCell) cost[kv.Key] = kv.Value * m.width * m.height;
            return cost;
        }

        /// <summary>Horas de constructor de una mejora, con las mismas bandas que las obras nuevas.</summary>
        public static double UpgradeHours(RulesData r, GameState s, RoomUpgrade up) =>
            up.hours * PlotLogic.EarlyBuildFactor(r, s);

        public static Check CanUpgrade(RulesData r, GameState s, ModuleInstance m)
        {
            if (m == null) return Check.Fail("No encontrado");
            if (Navigation.IsConnector(r, m)) return Check.Fail("Las escaleras y los ascensores no tienen niveles");
            if (m.buildHoursLeft > 0) return Check.Fail("Primero tiene que terminarse la obra");
            if (m.upgradeHoursLeft > 0) return Check.Fail("Ya se está mejorando");
            var up = Next(r, m);
            if (up == null) return Check.Fail("Ya está en el nivel más alto");
            if (!s.freeBuild)
                foreach (var kv in Cost(r, m, up))
                    if (Bag.Count(s, kv.Key) < kv.Value)
                        return Check.Fail("Falta: " + (kv.Value - Bag.Count(s, kv.Key)) + " " + Bag.Name(r, kv.Key));
            return Check.Pass;
        }
    }

    // ---------------- Álbum ----------------
    public sealed class BookFilter
    {
        public bool ownedOnly;
        public int rarity = -1;            // -1 = todos
        public string search = "";
    }

    public sealed class AlbumSlot
    {
        public CatDef def;
        public int page;
        public int slot;                   // 0..8 hueco dentro de la página
        public int copies;                 // 0 = hueco vacío
        public bool isNew;
        public bool matches;               // pasa el filtro
    }

    public static class Album
    {
        public const int PerPage = 9;                 // 3x3
        public static readonly Rarity[] Sections = { Rarity.Common, Rarity.Uncommon, Rarity.Rare, Rarity.Legendary };

        /// <summary>
        /// Each section rounds up to whole pages, so 10 cats make 2 pages. A section with no cats
        /// takes 0 pages.
        /// </summary>
        static int PagesOf(RulesData r, Rarity k) =>
            (int)Math.Ceiling(r.cats.Count(c => c.rarity == k) / (double)PerPage);

        public static int PageCount(RulesData r) => Sections.Sum(k => PagesOf(r, k));

        // Primera página de una sección, los marcadores del índice.
        public static int FirstPage(RulesData r, Rarity rarity)
        {
            int p = 0;
            foreach (var k in Sections)
            {
                if (k == rarity) return p;
                p += PagesOf(r, k);
            }
            // A rarity outside Sections gets the total page count, which is one past the last
            // page.
            return p;
        }

        public static Rarity SectionOf(RulesData r, int page)
        {
            // Sections are checked from last to first, so an empty section, which shares its first
            // page with the next one, never wins over the section that actually fills that page.
            foreach (var k in Sections.Reverse())
                if (page >= FirstPage(r, k)) return k;
            return Rarity.Common;
        }

        // Busca por número, por nombre si ya lo tienes o por el apodo de un gato tuyo.
        public static bool Matches(RulesData r, GameState s, CatDef c, BookFilter f)
        {
            int copies = Collection.Copies(s, c.id);
            if (f.rarity >= 0 && (int)c.rarity != f.rarity) return false;
            if (f.ownedOnly && copies == 0) return false;
            string q = (f.search ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0) return true;
            // A name only matches once the cat is owned, so unowned cats are not revealed by name.
            // Numbers are padded to three digits, so 7 becomes "007" and a search for "07" finds
            // it.
            bool byName = copies > 0 && c.name.ToLowerInvariant().Contains(q);
            bool byNick = s.cats.Any(x => x.def == c.id && (x.nickname ?? "").ToLowerInvariant().Contains(q));
            return byName || byNick || c.number.ToString("000").Contains(q);
        }

        // Los huecos del libro, en orden y siempre los mismos 3x3 por página.
        public static List<AlbumSlot> Slots(RulesData r, GameState s, BookFilter f)
        {
            var list = new List<AlbumSlot>();
            foreach (var k in Sections)
            {
                int first = FirstPage(r, k), i = 0;
                foreach (var c in r.cats.Where(c => c.rarity == k).OrderBy(x => x.number))
                {
                    list.Add(new AlbumSlot
                    {
                        def = c,
                        page = first + i / PerPage,
                        slot = i % PerPage,
                        copies = Collection.Copies(s, c.id),
                        isNew = s.cats.Any(x => x.def == c.id && x.isNew),
                        matches = Matches(r, s, c, f)
                    });
                    i++;
                }
            }
            return list;
        }

        public static int PageOf(RulesData r, string defId)
        {
            var def = r.Cat(defId);
            if (def == null) return 0;
            var order = r.cats.Where(c => c.rarity == def.rarity).OrderBy(c => c.number).ToList();
            // The same ordering by number as Slots keeps this page in step with the slot layout.
            return FirstPage(r, def.rarity) + order.IndexOf(def) / PerPage;
        }

        // El libro se pasa de dos en dos: la primera página sola y después una doble
        // página por cada par de páginas.
        public static int SpreadCount(RulesData r) => (PageCount(r) + 2) / 2;
        /// <summary>
        /// Page 3 is in spread (3 + 1) / 2 = 2, and page 0 is in spread 0.
        /// </summary>
        public static int SpreadOf(int page) => (page + 1) / 2;

        // Qué página va en cada mitad de la doble página, negativo cuando va vacía.
        public static int LeftPage(int spread) => spread == 0 ? -1 : 2 * spread - 1;
        /// <summary>
        /// -2 marks a right half past the last page, kept apart from the -1 used for the blank left
        /// half of spread 0.
        /// </summary>
        public static int RightPage(RulesData r, int spread) => 2 * spread < PageCount(r) ? 2 * spread : -2;

        // Página donde está la primera ficha que casa con el filtro, -1 si no hay ninguna.
        public static int FirstMatchPage(RulesData r, GameState s, BookFilter f) =>
            Slots(r, s, f).Where(x => x.matches).Select(x => x.page).DefaultIfEmpty(-1).First();
    }
}
