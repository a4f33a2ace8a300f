/*
 * Drives work at stations and on construction. CanQueue validates a recipe for a station, and Step
 * advances each station's queue using the cat assigned to it (CatAt). That speed is scaled by tool
 * skill, buffs, food, the room's need multiplier, morale and hyper mode, and finished jobs put
 * their output in the bag. Construction pools every idle builder's speed into one build or
 * upgrade. CanCookByHand and FinishFirst complete a kitchen's first job at once. Present is the
 * shared test for a cat being able to work.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    public static class Crafting
    {
        /// <summary>
        /// Listed by tier, then by name within a tier.
        /// </summary>
        public static IEnumerable<RecipeDef> ForStation(RulesData r, Profession station) =>
            r.recipes.Where(rc => rc.station == station).OrderBy(rc => rc.tier).ThenBy(rc => rc.name);

        public static bool Known(GameState s, RecipeDef rc) => rc.startKnown || s.knownRecipes.Contains(rc.id);

        // Con más herramienta, los gatos trabajan varios trabajos a la vez.
        public static int Parallel(CatInstance cat, Profession p)
        {
            if (cat == null) return 1;
            int tool = cat.tools[(int)p];
            return tool >= 5 ? 3 : tool >= 3 ? 2 : 1;
        }

        // El gato asignado a la estación.
        public static CatInstance CatAt(GameState s, ItemInstance station) => s.cats.FirstOrDefault(c => c.stationId == station.id);
        /// <summary>
        /// Null fails. So does a cat in the book, on an expedition, or still injured, resting,
        /// pregnant or growing; every time is compared with gameHours.
        /// </summary>
        public static bool Present(GameState s, CatInstance cat) =>
            cat != null && cat.moduleId != null && cat.expedition == null && cat.injuredUntil <= s.gameHours && cat.restUntil <= s.gameHours && cat.pregnancy == null && cat.growingUntil <= s.gameHours;

        public static Check CanQueue(RulesData r, GameState s, ItemInstance station, RecipeDef rc)
        {
            ItemDef d = r.Item(station.def);
            if (d == null || d.kind != ModuleItemKind.Station || d.profession != rc.station)
                return Check.Fail("Esta estación no hace eso");
            if (!Known(s, rc)) return Check.Fail("Receta por descubrir en expediciones");
            // Inputs are checked against the bag but nothing is taken from it here.
            if (station.queue.Count >= r.economy.craftQueueSize) return Check.Fail("La cola está llena");
            foreach (KeyValuePair<string, int> kv in rc.inputs)
                if (Bag.Count(s, kv.Key) < kv.Value) return Check.Fail("Falta " + Bag.Name(r, kv.Key));
            return Check.Pass;
        }

        public static string Ingredients(RulesData r, RecipeDef rc) =>
            string.Join(" + ", rc.inputs.Select(kv => kv.Value + " " + Bag.Name(r, kv.Key)));

        public static void Step(RulesData r, GameState s, double h, double morale, List<string> events)
        {
            foreach (ModuleInstance room in s.modules)
            {
                if (room.buildHoursLeft > 0) continue;
                // A negative need multiplier is clamped to 0, which stops work in that room; the
                // result is then scaled by morale.
                double mul = System.Math.Max(0, Needs.Room(r, s, room).needMultiplier) * morale;
                foreach (ItemInstance desk in room.items)
                {
                    if (desk.queue.Count == 0) continue;
                    ItemDef d = r.Item(desk.def);
                    if (d == null || d.profession == null) continue;
                    CatInstance cat = CatAt(s, desk);
                    if (!Present(s, cat)) continue;
                    // Power is checked house-wide, so without power no desk progresses.
                    if (!HouseSim.Powered(s)) continue;
                    Profession worker = d.profession.Value;
                    double speed = Economy.Speed(r, Economy.SkillForTool(r, cat.tools[(int)worker])) * (1 + Buffs.Bonus(s, cat));
                    speed *= Food.WorkFactor(r, cat);
                    speed *= mul;
                    double hyper = desk.hyperSeconds > 0 ? r.economy.hyperMultiplier : 1;
                    int parallel = Parallel(cat, worker);
                    // Only the first `parallel` jobs advance. With parallel 2 and three queued,
                    // jobs 0 and 1 each gain h × speed × hyper.
                    for (int i = 0; i < desk.queue.Count && i < parallel; i++)
                        desk.queue[i].progress += h * speed * hyper;
                    // Walks backwards so RemoveAt does not skip entries. Jobs whose recipe no
                    // longer exists are dropped without output.
                    for (int i = desk.queue.Count - 1; i >= 0; i--)
                    {
                        CraftJob job = desk.queue[i];
                        RecipeDef rc = r.Recipe(job.recipe);
                        if (rc == null) { desk.queue.RemoveAt(i); continue; }
                        if (job.progress < rc.hours) continue;
                        // Finished jobs add qty units of the recipe output to the bag.
                        Bag.Add(s, rc.output, rc.qty);
                        desk.queue.RemoveAt(i);
                        events?.Add("Listo en " + d.name + ": " + Bag.Name(r, rc.output));
                    }
                }
            }
        }

        // Los constructores suman su velocidad a una obra cada vez, y si terminan
        // la siguiente pasa a ser la suya.
        public static void Construction(RulesData r, GameState s, double h, double morale, List<string> events)
        {
            // Any unfinished build is worked before any upgrade, in module-list order, and only
            // one job per call.
            ModuleInstance job = s.modules.FirstOrDefault(m => m.buildHoursLeft > 0) ?? s.modules.FirstOrDefault(m => m.upgradeHoursLeft > 0);
            if (job == null) return;
            double total = 0;
            foreach (ModuleInstance room in s.modules)
            {
                // Builders in rooms that are still being built do not contribute.
                if (room.buildHoursLeft > 0) continue;
                double mul = System.Math.Max(0, Needs.Room(r, s, room).needMultiplier) * morale;
                foreach (ItemInstance desk in room.items)
                {
                    ItemDef d = r.Item(desk.def);
                    if (d == null || d.profession != Profession.Builder) continue;
                    // A builder desk with queued jobs is skipped for construction.
                    if (desk.queue.Count > 0) continue;
                    CatInstance cat = CatAt(s, desk);
                    if (!Present(s, cat)) continue;
                    if (!HouseSim.Powered(s)) continue;
                    double hyper = desk.hyperSeconds > 0 ? r.economy.hyperMultiplier : 1;
                    total += Economy.Speed(r, Economy.SkillForTool(r, cat.tools[(int)Profession.Builder])) * (1 + Buffs.Bonus(s, cat)) * Food.WorkFactor(r, cat) * mul * hyper;
                }
            }
            // With no working builder, nothing advances.
            if (total <= 0) return;
            // A job with no build hours left was chosen for its upgrade.
            if (job.buildHoursLeft <= 0)
            {
                job.upgradeHoursLeft -= h * total;
                // Overshoot is discarded and the level rises by exactly one per completion.
                if (job.upgradeHoursLeft <= 0)
                {
                    job.upgradeHoursLeft = 0;
                    job.roomLevel++;
                    events?.Add((r.Module(job.def)?.name ?? "Módulo") + " sube a nivel " + job.roomLevel);
                }
                return;
            }
            // Once buildHoursLeft reaches zero, the module counts as built in the checks above.
            job.buildHoursLeft -= h * total;
            if (job.buildHoursLeft <= 0)
            {
                job.buildHoursLeft = 0;
                events?.Add((r.Module(job.def)?.name ?? "Módulo") + " terminado");
            }
        }

        // Una estación con trabajos en cola está ocupada.
        public static bool WorkerBusy(ItemInstance desk) => desk.queue.Count > 0;

        // Forzar: escoger un cocinero y ejecutar lo primero de su cola ahora, sin
        // esperar nada. La velocidad del cocinero no entra aquí: es instantáneo.
        public static Check CanCookByHand(RulesData r, GameState s, ItemInstance station)
        {
            ItemDef d = r.Item(station?.def);
            if (d == null || d.profession != Profession.Cook) return Check.Fail("Solo en la cocina");
            if (station.queue.Count == 0) return Check.Fail("No hay nada en la cola");
            if (!Present(s, CatAt(s, station))) return Check.Fail("Hace falta un cocinero en la cocina");
            return Check.Pass;
        }
        /// <summary>
        /// Expects a non-empty queue, as CanCookByHand ensures. The first job is removed even if
        /// its recipe is unknown, in which case "Nada" is returned and nothing is added.
        /// </summary>
        public static string FinishFirst(RulesData r, GameState s, ItemInstance station)
        {
            CraftJob job = station.queue[0];
            RecipeDef rc = r.Recipe(job.recipe);
            station.queue.RemoveAt(0);
            if (rc == null) return "Nada";
            Bag.Add(s, rc.output, rc.qty);
            return Bag.Name(r, rc.output);
        }
    }
}
