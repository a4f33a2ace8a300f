using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    // Averías: cortocircuitos (sala a oscuras) y tuberías rotas (suelo inundado).
    // Llegan al azar o por travesuras de los gatos, y las arregla el reciclador.
    public sealed class Breakdown
    {
        /// <summary>
        /// One entry per module and kind at most; Break refuses a second Cable or Pipe on the same
        /// module, so a room holds at most one of each.
        /// </summary>
        public string id;
        public string moduleId;
        public string kind;          // Cable  (sin luz) | Pipe (inundado)
        /// <summary>
        /// Game hour the fault appeared; repairs take the oldest first by this value.
        /// </summary>
        public double since;
        /// <summary>
        /// Hours of recycler work accumulated; the fault is removed once this reaches
        /// economy.repairHours.
        /// </summary>
        public double repairDone;
        // Qué gato lo hizo (null si fue al azar).
        public string cause;
    }

    public static class Breakdowns
    {
        public const string Cable = "cable";
        public const string Pipe = "pipe";

        public static bool Has(GameState s, string moduleId, string kind) =>
            s.breakdowns.Any(b => b.moduleId == moduleId && b.kind == kind);

        public static bool Dark(GameState s, ModuleInstance m) => m != null && Has(s, m.id, Cable);
        public static bool Flooded(GameState s, ModuleInstance m) => m != null && Has(s, m.id, Pipe);

        // El gato gordo tras comerse el comedero, hasta fatUntil.
        public static bool Fat(GameState s, CatInstance c) => c.fatUntil > s.gameHours;

        // Las habitaciones de paso no estropean: cortocircuito en un pasillo no lo hay.
        static bool Breakable(RulesData r, ModuleInstance m) =>
            m.buildHoursLeft <= 0 && !Navigation.IsConnector(r, m);

        /// <summary>
        /// Returns null when the module is null or already has this kind of fault, so callers must
        /// check before reporting an event.
        /// </summary>
        public static Breakdown Break(GameState s, ModuleInstance m, string kind, string cause = null)
        {
            if (m == null) return null;
            if (Has(s, m.id, kind)) return null;
            var b = new Breakdown { id = s.NewId("b"), moduleId = m.id, kind = kind, since = s.gameHours, cause = cause };
            s.breakdowns.Add(b);
            return b;
        }

        public static void Step(RulesData r, GameState s, double h, IRandom rng, List<string> events)
        {
            EconomyRules e = r.economy;
            // Chance scales linearly with the step length: with 0.01 per hour and h = 2 the roll
            // must fall below 0.02. Each hit picks Cable or Pipe with even odds.
            foreach (ModuleInstance m in s.modules)
                if (Breakable(r, m) && rng.NextDouble() < e.breakdownChancePerHour * h)
                    { Breakdown b = Break(s, m, rng.NextDouble() < 0.5 ? Cable : Pipe); if (b != null) events?.Add(Message(r, s, b)); }

            // Travesuras: gatos de mal humor causan líos.
            foreach (CatInstance c in s.cats)
            {
                if (!Wellbeing.InHouse(s, c)) continue;
                // Pregnant cats never cause mischief.
                if (c.pregnancy != null) continue;
                if (Wellbeing.Mood(r, s, c) >= e.mischiefMood) continue;
                // Only cats in a bad mood roll, and they roll once per step with probability
                // mischiefChancePerHour * h.
                if (rng.NextDouble() >= e.mischiefChancePerHour * h) continue;
                ModuleInstance m = PlotLogic.Module(s, c.moduleId);
                // Cats outside a module, in a connector or in a room still being built cause
                // nothing.
                if (m == null || !Breakable(r, m)) continue;
                string who = Collection.DisplayName(r, c);

                // Un sitio donde comer pierde toda su comida y el gato engorda.
                int roll = rng.Next(3);
                // Only the first item with pantry capacity and servings left is emptied; other
                // food in the room stays.
                ItemInstance food = m.items.FirstOrDefault(i => Pantry.CapacityOf(r, i) > 0 && i.servings > 0);
                // A roll of 2 with no food falls through to a Pipe, so when the room has no food,
                // Pipe is twice as likely as Cable.
                if (roll == 2 && food != null)
                {
                    food.servings = 0;
                    c.fatUntil = s.gameHours + e.fatHours;
                    c.lastMischief = "gorge"; c.lastMischiefAt = s.gameHours;
                    events?.Add(who + " se comió todo el comedero y engordó");
                    continue;
                }
                string kind = roll == 0 ? Cable : Pipe;
                // The cat's id is stored as the cause; if the room already has this fault nothing
                // changes and the cat's mischief record is left as it was.
                Breakdown br = Break(s, m, kind, c.id);
                if (br != null) { c.lastMischief = kind; c.lastMischiefAt = s.gameHours; events?.Add(who + (kind == Cable ? " mordió un cable: " : " rompió una tubería: ") + RoomEffect(kind)); }
            }

            // El reciclador las arregla con el tiempo: cada reciclador atendido
            // trabaja en una avería, las más antiguas primero.
            if (s.breakdowns.Count > 0 && HouseSim.Powered(s))
            {
                // Each Cleaner item whose assigned cat is present counts as one repair slot,
                // regardless of room.
                int capacity = s.modules.SelectMany(m => m.items).Count(i =>
                {
                    ItemDef d = r.Item(i.def);
                    return d != null && d.profession == Profession.Cleaner && Crafting.Present(s, Crafting.CatAt(s, i));
                });
                // ToList snapshots the chosen faults so removing finished ones inside the loop
                // does not disturb the enumeration. Faults beyond capacity make no progress this
                // step.
                foreach (Breakdown b in s.breakdowns.OrderBy(x => x.since).Take(capacity).ToList())
                {
                    b.repairDone += h;
                    if (b.repairDone >= e.repairHours)
                    { s.breakdowns.Remove(b); events?.Add("El reciclador arregló " + (b.kind == Cable ? "el cable" : "la tubería") + " de " + RoomName(r, s, b.moduleId)); }
                }
            }
        }

        public static string Message(RulesData r, GameState s, Breakdown b) =>
            (b.kind == Cable ? "Se rompió un cable en " : "Se rompió una tubería en ") + RoomName(r, s, b.moduleId) + ": " + RoomEffect(b.kind);
        static string RoomEffect(string kind) => kind == Cable ? "sala a oscuras y máquinas paradas" : "el suelo se inunda";
        static string RoomName(RulesData r, GameState s, string moduleId)
        {
            ModuleInstance m = PlotLogic.Module(s, moduleId);
            // Falls back to the module def id when the rules have no name for it.
            return m == null ? "la casa" : (r.Module(m.def)?.name ?? m.def).ToLowerInvariant();
        }
    }
}
