/*
 * Breeding pairs a male and a female cat and turns the pair into a kitten. CanBreed checks both
 * cats through Blocker, checks that they can reach each other, and checks the cookie and
 * cooked-meal costs unless freeBuild is set. Pay then deducts those costs. RollKitten picks a
 * rarity from odds chosen by the parents' combined rarity points, then picks a kitten type of that
 * rarity. A Pregnancy on the mother holds the already-chosen kitten until Step finds it due and
 * hands it to Birth.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    // Cría: cookies y comidas del cocinero; nace un gatito cuya rareza depende
    // de la de sus padres.
    public sealed class BreedingRules
    {
        public int cookies = 100;
        public int mealsPerParent = 1;
        public double gestationHours = 24;
        public double growHours = 24;
        public double cooldownHours = 168;
        public double failCooldownHours = 24;
        /// <summary>
        /// Percentages, divided by 100 in FailChance, and indexed by the parents' combined points;
        /// points past the end use the last entry.
        /// </summary>
        public double[] failChance = { 25, 28, 32, 35, 38, 42, 45 };
        /// <summary>
        /// Indexed by a cat's rarity cast to int, and the two parents' values are added. For
        /// example, rarities worth 1 and 3 give 4 points.
        /// </summary>
        public int[] points = { 0, 1, 2, 3 };                  // puntos por rareza: común…legendario
        // Probabilidades por puntuación de los padres: solo comunes, solo raros…
        public List<double[]> odds = new List<double[]>();
        /// <summary>
        /// Chance that RollKitten reuses a parent's own type when that parent's rarity matches the
        /// rolled one.
        /// </summary>
        public double sameTypeChance = 0.5;
        public double chancePerHour = 0.03;
        public double lockedChancePerHour = 0.6;
    }

    // Resultado de traérselos: el gato nuevo, o el fallo (nada que llevarse).
    public sealed class BreedResult
    {
        public CatInstance mother, father, kitten;
        public bool failed;
        public string message;
    }

    /// <summary>
    /// Stored on the mother. bornAt is in game hours and is compared against gameHours by Step.
    /// </summary>
    public sealed class Pregnancy
    {
        public string fatherId;
        public string kittenDef;          // ya decidido: nace seguro
        public Sex kittenSex;
        public double bornAt;
    }

    public static class Breeding
    {
        /// <summary>
        /// A newborn gets growingUntil = birth time + growHours, so it stays ungrown until then.
        /// </summary>
        public static bool Grown(GameState s, CatInstance c) => c.growingUntil <= s.gameHours;
        public static bool Pregnant(GameState s, CatInstance c) => c.pregnancy != null;
        // Lo que falta para poder volver a criar: el cooldown desde la última
        // cría o breedAgainAt, lo que termine más tarde.
        public static double CooldownLeft(RulesData r, GameState s, CatInstance c) =>
            Math.Max(0, Math.Max(c.lastBredAt + r.breeding.cooldownHours, c.breedAgainAt) - s.gameHours);
        /// <summary>
        /// A cat whose def is not found counts as rarity 0.
        /// </summary>
        public static int Points(RulesData r, CatInstance a, CatInstance b) => r.breeding.points[(int?)r.Cat(a.def)?.rarity ?? 0] + r.breeding.points[(int?)r.Cat(b.def)?.rarity ?? 0];
        /// <summary>
        /// Clamped to the last odds entry: with 4 arrays, 5 points selects index 3.
        /// </summary>
        public static double[] Odds(RulesData r, CatInstance a, CatInstance b) =>
            r.breeding.odds[Math.Min(r.breeding.odds.Count - 1, Points(r, a, b))];
        /// <summary>
        /// A null or empty table gives 0. Points 2 gives 32 / 100 = 0.32, and points 9 clamps to
        /// the last entry, 45, giving 0.45.
        /// </summary>
        public static double FailChance(RulesData r, CatInstance a, CatInstance b) =>
            r.breeding.failChance == null || r.breeding.failChance.Length == 0 ? 0 : r.breeding.failChance[Math.Min(r.breeding.failChance.Length - 1, Points(r, a, b))] / 100.0;

        /// <summary>
        /// Returns the first reason the cat cannot breed, or null when it can, so the order of the
        /// checks decides which message is shown.
        /// </summary>
        public static string Blocker(RulesData r, GameState s, CatInstance c)
        {
            string n = Collection.DisplayName(r, c);
            if (c.moduleId == null) return n + " está en el libro";
            if (!Grown(s, c)) return n + " todavía está creciendo";
            if (c.expedition != null) return n + " está de expedición";
            if (c.injuredUntil > s.gameHours) return n + " está herido";
            if (c.tired) return n + " está cansado";
            if (c.stressed) return n + " está estresado";
            if (Pregnant(s, c)) return n + " ya está embarazada";
            double cd = CooldownLeft(r, s, c);
            // Waits of a day or more are shown in days: 36 h prints "1.5 días", while 12 h prints
            // "12 h".
            if (cd > 0) return n + " puede volver a criar en " + (cd >= 24 ? (cd / 24).ToString("0.#") + " días" : cd.ToString("0.#") + " h");
            return null;
        }

        // Solo las comidas que produce el cocinero, no las croquetas.
        static int CookedMeals(RulesData r, GameState s) => Pantry.Contents(s).Where(kv => IsCookedMeal(r, kv.Key)).Sum(kv => kv.Value) +
            s.inventory.Where(kv => IsCookedMeal(r, kv.Key)).Sum(kv => kv.Value);
        /// <summary>
        /// Kibble is excluded by its key even if its kind is Meal.
        /// </summary>
        static bool IsCookedMeal(RulesData r, string key) => key != "kibble" && r.Consumable(key)?.kind == ConsumableKind.Meal;

        public static Check CanBreed(RulesData r, GameState s, CatInstance a, CatInstance b)
        {
            // a == b compares references, so the same cat picked twice fails here.
            if (a == null || b == null || a == b) return Check.Fail("Elige dos gatos");
            if (a.sex == b.sex) return Check.Fail("Hace falta un macho y una hembra");
            // Because of ??, a's blocker is reported before b's. Blocker has already rejected cats
            // in the book, so both moduleIds are set here.
            string why = Blocker(r, s, a) ?? Blocker(r, s, b);
            if (why != null) return Check.Fail(why);
            ModuleInstance ma = PlotLogic.Module(s, a.moduleId);
            if (!Navigation.Reachable(r, s, ma).Contains(b.moduleId)) return Check.Fail("No pueden encontrarse: conecta sus habitaciones");
            // With the default mealsPerParent of 1, two cooked meals are needed.
            int need = r.breeding.mealsPerParent * 2;
            if (!s.freeBuild)
            {
                if (s.cookies < r.breeding.cookies) return Check.Fail("Hacen falta " + r.breeding.cookies + " cookies");
                if (CookedMeals(r, s) < need) return Check.Fail("Hacen falta " + need + " comidas del cocinero (no croquetas)");
            }
            return Check.Pass;
        }

        // Paga cookies y comidas (las que sirvan).
        public static void Pay(RulesData r, GameState s)
        {
            // freeBuild skips payment, matching the cost checks CanBreed skips.
            if (s.freeBuild) return;
            // Pay does not check amounts itself and takes whatever the loops find.
            s.cookies -= r.breeding.cookies;
            int need = r.breeding.mealsPerParent * 2;
            // Pantry meals are spent first, lowest speed first. The key list is copied with ToList
            // before Remove changes the pantry. For example, with need 2 and only one meal of the
            // lowest speed, that one is taken, need drops to 1, and the next key is tried.
            foreach (string key in Pantry.Contents(s).Keys.Where(k => IsCookedMeal(r, k)).OrderBy(k => r.Consumable(k).speed).ToList())
            {
                int n = Math.Min(need, Pantry.Count(s, key));
                Pantry.Remove(s, key, n); need -= n;
                if (need == 0) return;
            }
            // Inventory meals are used only for what the pantry did not cover; Bag.Add with a
            // negative count takes them out.
            foreach (string key in s.inventory.Keys.Where(k => IsCookedMeal(r, k)).OrderBy(k => r.Consumable(k).speed).ToList())
            {
                int n = Math.Min(need, Bag.Count(s, key));
                Bag.Add(s, key, -n); need -= n;
                if (need == 0) return;
            }
        }

        public static Rarity RollRarity(double[] odds, IRandom rng)
        {
            // Weighted roll. With odds {60, 30, 10, 0} the sum is 100; a roll of 75 passes index
            // 0, leaving 75 − 60 = 15, which is below 30, so index 1 is returned. The Common
            // return is the fallback if no index is hit.
            double roll = rng.NextDouble() * odds.Sum();
            for (int i = 0; i < odds.Length; i++)
            {
                if (roll < odds[i]) return (Rarity)i;
                roll -= odds[i];
            }
            return Rarity.Common;
        }

        public static CatDef RollKitten(RulesData r, CatInstance mother, CatInstance father, IRandom rng)
        {
            Rarity rarity = RollRarity(Odds(r, mother, father), rng);
            // When both parents share a def of the rolled rarity, it appears twice in the list and
            // is twice as likely to be picked.
            List<CatDef> same = new CatInstance[] { mother, father }.Select(cat => r.Cat(cat.def))
                .Where(d => d != null && d.rarity == rarity).ToList();
            if (same.Count > 0 && rng.NextDouble() < r.breeding.sameTypeChance) return same[rng.Next(same.Count)];
            // Otherwise any cat def of that rarity can be picked with equal chance.
            List<CatDef> pool = r.cats.Where(c => c.rarity == rarity).ToList();
            return pool[rng.Next(pool.Count)];
        }

        // Nace el gatito: en la sala de la madre si cabe, si no en el libro.
        public static (CatInstance kitten, string message) Birth(RulesData r, GameState s,
            CatInstance mother, string fatherId, string kittenDef, Sex sex)
        {
            ModuleInstance room = PlotLogic.Module(s, mother.moduleId);
            // The kitten fits only if the mother's room exists and holds fewer cats than its
            // capacity; otherwise moduleId stays null, which Blocker reports as being in the book.
            bool fits = room != null && PlotLogic.CatsIn(s, room.id) < PlotLogic.CatCapacity(r, room);
            var kitten = new CatInstance
            {
                id = s.NewId("c"), def = kittenDef, sex = sex,
                moduleId = fits ? room.id : null, isNew = true,
                growingUntil = s.gameHours + r.breeding.growHours,
                mother = mother.id, father = fatherId,
            };
            s.cats.Add(kitten);
            s.kittensBorn++;
            CatDef cd = r.Cat(kittenDef);
            return (kitten, "¡Nació un gatito! " + cd?.name + " (" + Packs.RarityLabel((Rarity)(cd?.rarity ?? 0)) + ", " + (sex == Sex.Male ? "macho" : "hembra") + ")" + (fits ? "" : ": no había sitio, está en el libro"));
        }
        public static void Step(RulesData r, GameState s, List<string> events)
        {
            // The list is copied with ToList because Birth adds to s.cats during the loop.
            foreach (CatInstance mother in s.cats.Where(c => c.pregnancy != null && c.pregnancy.bornAt <= s.gameHours).ToList())
            {
                Pregnancy pg = mother.pregnancy;
                // The pregnancy is cleared before the birth so the mother is not picked again.
                mother.pregnancy = null;
                string msg = Birth(r, s, mother, pg.fatherId, pg.kittenDef, pg.kittenSex).message;
                events?.Add(msg);
            }
        }
    }
}
