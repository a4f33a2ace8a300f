using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core;

/// <summary>Estaciones de trabajo: colas de recetas, producción y construcción.</summary>
public static class Crafting
{
  /// <summary>Hours a job takes: while there are few finished rooms (lobby and
  /// connectors aside), the early crafting bands scale the recipe's hours.</summary>
  public static double JobHours(RulesData r, GameState s, RecipeDef recipe)
  {
    var rooms = 0;
    var lobby = Navigation.Lobby(s);
    foreach (var m in s.modules)
      if (m != lobby && m.buildHoursLeft <= 0 && !Navigation.IsConnector(r, m)) rooms++;
    // Bands are read in order and the first whose room count exceeds the current one wins, so they
    // must be in ascending order. With bands (2, 0.5) and (4, 0.75) and 3 rooms, the factor is
    // 0.75.
    foreach (var band in r.economy.earlyCraft)
      if (rooms < band.rooms) return recipe.hours * band.factor;
    return recipe.hours;
  }

  /// <summary>Condiciones de trabajo: el factor de comida del gato por el
  /// multiplicador de la habitación (nunca bajo 0) y el ánimo de la casa.</summary>
  public static double WorkConditions(RulesData r, CatInstance cat, double roomMultiplier, double morale) =>
    Food.WorkFactor(r, cat) * Math.Max(0, roomMultiplier) * morale;

  /// <summary>Por qué avanza despacio: None si las condiciones dan al menos
  /// el 80%; si no, las causas: cansancio, higiene &lt; 0.2, habitación &lt; 1
  /// o ánimo de la casa &lt; 1.</summary>
  public static SlowCause SlowReasons(RulesData r, GameState s, ModuleInstance? m, CatInstance? cat)
  {
    if (cat == null || m == null) return SlowCause.None;
    var room = Math.Max(0, Needs.Room(r, s, m).needMultiplier);
    var morale = Economy.Morale(r, Economy.Cleanliness(r, s));
    // Buffs count toward the threshold. Conditions of 0.7 with a 0.2 bonus give 0.84, which is not
    // slow.
    if (WorkConditions(r, cat, room, morale) * (1 + Buffs.Bonus(s, cat)) >= 0.8) return SlowCause.None;
    var why = SlowCause.None;
    // Tiredness is only reported when it actually slows work.
    if (cat.tired && r.economy.tiredSpeed < 1) why |= SlowCause.Tired;
    if (cat.hygiene < 0.2) why |= SlowCause.Dirty;
    if (room < 1) why |= SlowCause.Room;
    if (morale < 1) why |= SlowCause.House;
    return why;
  }

  /// <summary>Recetas de su estación, por tier y nombre.</summary>
  public static IEnumerable<RecipeDef> ForStation(RulesData r, Profession station) =>
    r.recipes.Where(rc => rc.station == station).OrderBy(rc => rc.tier).ThenBy(rc => rc.name);

  public static bool Known(GameState s, RecipeDef rc) => rc.startKnown || s.knownRecipes.Contains(rc.id);

  /// <summary>How many orders may advance at once with these tools: below level
  /// 3 one, below 5 two, from 5 on three.</summary>
  public static int Parallel(CatInstance? cat, Profession p)
  {
    var level = cat?.tools[(int)p] ?? 0;
    // Level 0–2 gives 1 order, 3–4 gives 2, and 5 or more gives 3. With no cat the level is 0.
    return level < 5 ? (level < 3 ? 1 : 2) : 3;
  }

  public static CatInstance? CatAt(GameState s, ItemInstance station) =>
    s.cats.FirstOrDefault(c => c.stationId == station.id);
  /// <summary>A cat working this station: placed, not away, injured, resting, pregnant or growing.</summary>
  public static bool Present(GameState s, CatInstance? cat) =>
    cat != null && cat.moduleId != null && cat.expedition == null && cat.injuredUntil <= s.gameHours && cat.restUntil <= s.gameHours && cat.pregnancy == null && cat.growingUntil <= s.gameHours;

  public static Check CanQueue(RulesData r, GameState s, ItemInstance station, RecipeDef rc)
  {
    var def = r.Item(station.def);
    if (def?.kind != ItemKind.Station || def.profession != rc.station)
      return Check.Fail("Esta estación no hace eso");
    if (!Known(s, rc)) return Check.Fail("Receta por descubrir en expediciones");
    if (station.queue.Count >= StationLevels.QueueSize(r, station.level))
      return Check.Fail("La cola está llena");
    // Inputs are only checked against the bag here, not taken from it.
    foreach (var kv in rc.inputs)
      if (Bag.Count(s, kv.Key) < kv.Value) return Check.Fail("Falta " + Bag.Name(r, kv.Key));
    return Check.Pass;
  }

  public static string Ingredients(RulesData r, RecipeDef rc) =>
    string.Join(" + ", rc.inputs.Select(kv => kv.Value + " " + Bag.Name(r, kv.Key)));

  public static void Step(RulesData r, GameState s, double h, double morale, List<string>? events)
  {
    foreach (var m in s.modules)
    {
      if (m.buildHoursLeft > 0) continue;
      var roomMult = Needs.Room(r, s, m).needMultiplier;
      foreach (var item in m.items)
      {
        if (item.queue.Count == 0) continue;
        var def = r.Item(item.def);
        var cat = CatAt(s, item);
        // Without house power, no station advances.
        if (def?.profession == null || !Present(s, cat) || !HouseSim.Powered(s)) continue;
        var p = def.profession.Value;
        var speed = Economy.Speed(r, Economy.SkillForTool(r, cat!.tools[(int)p]))
          * StationLevels.Speed(item.level) * (1 + Buffs.Bonus(s, cat)) * WorkConditions(r, cat, roomMult, morale);
        // Hyper: the boost multiplies the speed while it runs.
        if (item.hyperSeconds > 0) speed *= r.economy.hyperMultiplier;
        var par = Parallel(cat, p);
        // Only the first par orders advance, and each gets the full h * speed rather than a share.
        for (var k = 0; k < item.queue.Count && k < par; k++) item.queue[k].progress += h * speed;
        // The loop runs backwards so RemoveAt does not skip entries. Any order can finish here,
        // not only the ones that advanced this step. Orders with an unknown recipe are dropped
        // without output.
        for (var i = item.queue.Count - 1; i >= 0; i--)
        {
          var offset = item.queue[i]; var rc = r.Recipe(offset.recipe);
          if (rc == null) { item.queue.RemoveAt(i); continue; }
          // JobHours is recomputed on every check, so rooms finishing mid-job change the target.
          if (offset.progress < JobHours(r, s, rc)) continue;
          Bag.Add(s, rc.output, rc.qty);
          item.queue.RemoveAt(i);
          events?.Add("Listo en " + def.name + ": " + Bag.Name(r, rc.output));
        }
      }
    }
  }

  /// <summary>Construcción: el primer módulo en obra (o, si no hay, en mejora)
  /// avanza con la velocidad de los constructores libres.</summary>
  public static void Construction(RulesData r, GameState s, double h, double morale, List<string>? events)
  {
    // Only one module progresses at a time. Building comes before upgrades, in list order.
    var target = s.modules.FirstOrDefault(m => m.buildHoursLeft > 0) ?? s.modules.FirstOrDefault(m => m.upgradeHoursLeft > 0);
    if (target == null) return;
    var speed = 0d;
    foreach (var m in s.modules)
    {
      // Builder stations inside unfinished rooms don't contribute.
      if (m.buildHoursLeft > 0) continue;
      var room = Math.Max(0, Needs.Room(r, s, m).needMultiplier) * morale;
      foreach (var item in m.items)
      {
        var def = r.Item(item.def);
        if (def?.profession != Profession.Builder || item.queue.Count > 0) continue;    // un constructor con cola no construye
        var cat = CatAt(s, item);
        if (!Present(s, cat) || !HouseSim.Powered(s)) continue;
        var par = item.hyperSeconds > 0 ? r.economy.hyperMultiplier : 1;
        // The speeds of all free builders are added together.
        speed += Economy.Speed(r, Economy.SkillForTool(r, cat!.tools[(int)Profession.Builder]))
          * StationLevels.Speed(item.level) * (1 + Buffs.Bonus(s, cat)) * Food.WorkFactor(r, cat) * room * par;
      }
    }
    if (speed <= 0) return;     // nadie puede construir o mejorar ahora
    if (target.buildHoursLeft <= 0)    // mejora: sube el nivel de la habitación
    {
      target.upgradeHoursLeft -= h * speed;
      if (target.upgradeHoursLeft <= 0)
      {
        // Any overshoot is discarded, and a completed upgrade raises the level by exactly one.
        target.upgradeHoursLeft = 0; target.roomLevel++;
        events?.Add((r.Module(target.def)?.name ?? "Módulo") + " sube a nivel " + target.roomLevel);
      }
    }
    else
    {
      target.buildHoursLeft -= h * speed;
      // Leftover progress does not carry over to the next module in the works.
      if (target.buildHoursLeft <= 0) { target.buildHoursLeft = 0; events?.Add((r.Module(target.def)?.name ?? "Módulo") + " terminado"); }
    }
  }

  /// <summary>Whether a crafter's desk is busy.</summary>
  public static bool WorkerBusy(ItemInstance desk) => desk.queue.Count > 0;

  /// <summary>Whether the first job of a kitchen's queue can be finished by hand.</summary>
  public static Check CanCookByHand(RulesData r, GameState s, ItemInstance? station)
  {
    var def = r.Item(station?.def);
    if (def?.profession != Profession.Cook) return Check.Fail("Solo en la cocina");
    if (station!.queue.Count == 0) return Check.Fail("No hay nada en la cola");
    if (!Present(s, CatAt(s, station))) return Check.Fail("Hace falta un cocinero en la cocina");
    return Check.Pass;
  }

  /// <summary>Termina a mano el primer encargo de la cola y entrega su producto.</summary>
  public static string FinishFirst(RulesData r, GameState s, ItemInstance station)
  {
    // This expects a non-empty queue, which CanCookByHand ensures. The job ends regardless of its
    // progress, and it is removed even if its recipe is unknown.
    var job = station.queue[0];
    var rc = r.Recipe(job.recipe);
    station.queue.RemoveAt(0);
    if (rc == null) return "Nada";
    Bag.Add(s, rc.output, rc.qty);
    return Bag.Name(r, rc.output);
  }
}
