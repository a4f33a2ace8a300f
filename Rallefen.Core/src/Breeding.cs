using System;
using System.Linq;

namespace Rallefen.Core;

/// <summary>Breeding rules data: price, times and odds.</summary>
public sealed class BreedingRules
{
  public int cookies = 100;        // precio en cookies
  public int mealsPerParent = 1;   // the cook's meals per parent — 2 in all
  public double gestationHours = 24;
  public double growHours = 24;    // hasta poder criar
  public double cooldownHours = 168;   // a week between one of hers and the next
  public double failCooldownHours = 24;
  /// <summary>
  /// Percentages indexed by the parents' summed points. Sums past the end use the last entry.
  /// </summary>
  public double[] failChance = new[] { 25.0, 28, 32, 35, 38, 42, 45 };  // % de fallo por suma de puntos
  /// <summary>
  /// Indexed by rarity as an int, so it needs one entry per rarity tier.
  /// </summary>
  public int[] points = new[] { 0, 1, 2, 3 };      // por rareza de cada uno
  /// <summary>
  /// Each row holds one weight per rarity tier. RollRarity treats them as weights, so a row need
  /// not add up to 100.
  /// </summary>
  public System.Collections.Generic.List<double[]> odds = new();        // por suma de puntos
  public double sameTypeChance = 0.5;
  public double chancePerHour = 0.03;
  public double lockedChancePerHour = 0.6;
}

public sealed class BreedResult
{
  public CatInstance? mother, father, kitten;
  public bool failed;
  public string? message;
}

/// <summary>A pregnancy carried by the mother until the kitten is born.</summary>
public sealed class Pregnancy
{
  public string? fatherId;
  public string kittenDef;
  public Sex kittenSex;
  public double bornAt;
}

/// <summary>A male and a female make one kitten.</summary>
public static class Breeding
{
  /// <summary>A cat that has finished growing.</summary>
  public static bool Grown(GameState s, CatInstance c) => c.growingUntil <= s.gameHours;
  public static bool Pregnant(GameState s, CatInstance c) => c.pregnancy != null;
  /// <summary>Hours until she may breed again.</summary>
  public static double CooldownLeft(RulesData r, GameState s, CatInstance c) =>
    Math.Max(0, Math.Max(c.lastBredAt + r.breeding.cooldownHours, c.breedAgainAt) - s.gameHours);
  /// <summary>Odds are read by the sum of both parents' rarity points.</summary>
  public static int Points(RulesData r, CatInstance a, CatInstance b)
  {
    var p = r.breeding.points;
    // A cat with an unknown def counts as rarity 0.
    int at(CatInstance c) => p[(int)(r.Cat(c.def)?.rarity ?? 0)];
    return at(a) + at(b);
  }
  public static double[] Odds(RulesData r, CatInstance a, CatInstance b) =>
    r.breeding.odds[Math.Min(r.breeding.odds.Count - 1, Points(r, a, b))];

  /// <summary>Chance (0–1) that the breeding fails, by the sum of points;
  /// none when there is no table.</summary>
  public static double FailChance(RulesData r, CatInstance a, CatInstance b) =>
    r.breeding.failChance is { Length: > 0 } chance
      ? chance[Math.Min(chance.Length - 1, Points(r, a, b))] / 100
      : 0;

  /// <summary>Why a cat can't breed right now; null when it can.</summary>
  public static string? Blocker(RulesData r, GameState s, CatInstance c)
  {
    var who = Collection.DisplayName(r, c);
    // Checks run in this order and the first one that applies is the message shown. A null module
    // means the cat is in the book.
    if (c.moduleId == null) return who + " está en el libro";
    if (!Grown(s, c)) return who + " todavía está creciendo";
    if (c.expedition != null) return who + " está de expedición";
    if (c.injuredUntil > s.gameHours) return who + " está herido";
    if (c.tired) return who + " está cansado";
    if (c.stressed) return who + " está estresado";
    if (Pregnant(s, c)) return who + " ya está embarazada";
    var wait = CooldownLeft(r, s, c);
    // Waits of a day or more are shown in days: 36 h shows as "1.5 días".
    if (wait > 0) return who + " puede volver a criar en " + (wait >= 24 ? (wait / 24).ToString("0.#") + " días" : wait.ToString("0.#") + " h");
    return null;
  }

  static int CookedMeals(RulesData r, GameState s)
  {
    int cooked(System.Collections.Generic.Dictionary<string, int> k) =>
      k.Where(kv => IsCookedMeal(r, kv.Key)).Sum(kv => kv.Value);
    // Meals are counted across the pantry and the bag together, because Pay draws from both.
    return cooked(Pantry.Contents(s)) + cooked(s.inventory);
  }

  /// <summary>A cook's meal, not kibble.</summary>
  static bool IsCookedMeal(RulesData r, string key)
  {
    var c = r.Consumable(key);
    // Kibble is excluded by its key even if its consumable kind is Meal.
    return key != "kibble" && c is { kind: ConsumableKind.Meal };
  }

  public static Check CanBreed(RulesData r, GameState s, CatInstance a, CatInstance b)
  {
    // a == b rejects picking the same cat twice.
    if (a == null || b == null || a == b) return Check.Fail("Elige dos gatos");
    if (a.sex == b.sex) return Check.Fail("Hace falta un macho y una hembra");
    // A blocker on a is reported before one on b.
    var why = Blocker(r, s, a) ?? Blocker(r, s, b);
    if (why != null) return Check.Fail(why);
    // They must be able to reach each other.
    if (!Navigation.Reachable(r, s, PlotLogic.Module(s, a.moduleId)).Contains(b.moduleId))
      return Check.Fail("No pueden encontrarse: conecta sus habitaciones");
    // Free build skips both the cookie and meal checks, matching Pay's early return.
    if (!s.freeBuild && s.cookies < r.breeding.cookies) return Check.Fail("Hacen falta " + r.breeding.cookies + " cookies");
    var needMeals = r.breeding.mealsPerParent * 2;
    if (!s.freeBuild && CookedMeals(r, s) < needMeals) return Check.Fail("Hacen falta " + needMeals + " comidas del cocinero (no croquetas)");
    return Check.Pass;
  }

  /// <summary>Spend the price: the cookies, then cooked meals from the pantry
  /// and then from the bag, lowest speed first.</summary>
  public static void Pay(RulesData r, GameState s)
  {
    if (s.freeBuild) return;    // sandbox: breeding is free
    s.cookies -= r.breeding.cookies;
    var need = r.breeding.mealsPerParent * 2;
    bool cooked(string k) => IsCookedMeal(r, k);
    // The key list is snapshotted because removing items can change the pantry contents while
    // looping. Slower meals are spent first, leaving the faster ones.
    foreach (var key in Pantry.Contents(s).Keys.Where(cooked).OrderBy(k => r.Consumable(k).speed).ToList())
    {
      var take = Math.Min(need, Pantry.Count(s, key));
      Pantry.Remove(s, key, take); need -= take;
      if (need == 0) return;
    }
    foreach (var key in s.inventory.Keys.Where(cooked).OrderBy(k => r.Consumable(k).speed).ToList())
    {
      var take = Math.Min(need, Bag.Count(s, key));
      // A negative count takes items out of the bag.
      Bag.Add(s, key, -take); need -= take;
      if (need == 0) return;
    }
  }

  public static Rarity RollRarity(double[] odds, IRandom rng)
  {
    // The roll falls in [0, sum) and walks the cumulative weights. With {60, 30, 10}, a roll of 75
    // passes 60 and lands at 15 < 30, giving tier 1. All-zero weights end at Common.
    var roll = rng.NextDouble() * odds.Sum();
    for (var i = 0; i < odds.Length; i++)
    {
      if (roll < odds[i]) return (Rarity)i;
      roll -= odds[i];
    }
    return Rarity.Common;
  }

  /// <summary>Types can repeat: when a parent is in the rolled tier, with sameTypeChance it's that type.</summary>
  public static CatDef RollKitten(RulesData r, CatInstance mother, CatInstance father, IRandom rng)
  {
    var tier = RollRarity(Odds(r, mother, father), rng);
    // A parent only counts if its type is in the rolled tier. If both parents share the same def,
    // that def is still the one picked.
    var parents = new[] { mother, father }.Select(c => r.Cat(c.def)).Where(d => d != null && d.rarity == tier).ToList();
    if (parents.Count > 0 && rng.NextDouble() < r.breeding.sameTypeChance) return parents[rng.Next(parents.Count)];
    var pool = r.cats.Where(c => c.rarity == tier).ToList();
    return pool[rng.Next(pool.Count)];
  }

  /// <summary>The newborn: a growing kitten in the mother's room when there is
  /// space there; otherwise it is born into the book.</summary>
  public static (CatInstance? cat, string message) Birth(RulesData r, GameState s,
    CatInstance mother, string? fatherId, string kittenDef, Sex sex)
  {
    var mod = PlotLogic.Module(s, mother.moduleId);
    // If the mother's room is at cat capacity, the kitten's module is null, which places it in the
    // book.
    var room = mod != null && PlotLogic.CatsIn(s, mod.id) < PlotLogic.CatCapacity(r, mod)
      ? mod
      : null;
    var kitten = new CatInstance
    {
      id = s.NewId("c"), def = kittenDef, sex = sex,
      moduleId = room?.id, isNew = true,
      growingUntil = s.gameHours + r.breeding.growHours, mother = mother.id, father = fatherId,
    };
    s.cats.Add(kitten); s.kittensBorn++;
    var def = r.Cat(kittenDef);
    var rarity = Packs.RarityLabel((Rarity)(int)(def?.rarity ?? 0));
    var kindWord = sex == Sex.Male ? "macho" : "hembra";
    var msg = "¡Nació un gatito! " + def?.name + " (" + rarity + ", " + kindWord + ")" + (room != null ? "" : ": no había sitio, está en el libro");
    return (kitten, msg);
  }

  /// <summary>Due pregnancies give birth.</summary>
  public static void Step(RulesData r, GameState s, System.Collections.Generic.List<string>? events)
  {
    // ToList takes a snapshot because Birth adds kittens to s.cats during the loop.
    foreach (var mom in s.cats.Where(c => c.pregnancy != null && c.pregnancy.bornAt <= s.gameHours).ToList())
    {
      var preg = mom.pregnancy!;
      // Present requires no pregnancy, so clearing it returns her to station work.
      mom.pregnancy = null;      // clear first
      var res = Birth(r, s, mom, preg.fatherId, preg.kittenDef, preg.kittenSex);
      events?.Add(res.message);
    }
  }
}
