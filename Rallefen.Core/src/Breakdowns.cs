using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core;

/// <summary>A fault on a module: a broken cable leaves the room dark, a broken
/// pipe floods it. Faults come at random or from mischievous cats, and are
/// repaired over time by present cleaners while the house has power.</summary>
public sealed class Breakdown
{
  public string id;
  public string moduleId;
  public string kind;
  public double since;
  public double repairDone;     // worker hours already put on it
  public string? cause;         // the cat that did it, when there is one
}

public static class Breakdowns
{
  /// <summary>The kinds of fault.</summary>
  public const string Cable = "cable";
  public const string Pipe = "pipe";

  public static bool Has(GameState s, string moduleId, string kind) =>
    s.breakdowns.Any(b => b.moduleId == moduleId && b.kind == kind);

  /// <summary>A room with a broken cable: without light.</summary>
  public static bool Dark(GameState s, ModuleInstance? m) => m != null && Has(s, m.id, Cable);
  /// <summary>A room with a broken pipe: flooded.</summary>
  public static bool Flooded(GameState s, ModuleInstance? m) => m != null && Has(s, m.id, Pipe);

  /// <summary>A cat that ate a whole bowl, until its fat time runs out.</summary>
  public static bool Fat(GameState s, CatInstance c) => c.fatUntil > s.gameHours;

  /// <summary>Only finished rooms break, never connector corridors.</summary>
  static bool Breakable(RulesData r, ModuleInstance m) => m.buildHoursLeft <= 0 && !Navigation.IsConnector(r, m);

  /// <summary>Put one fault on a module (once per kind).</summary>
  public static Breakdown? Break(GameState s, ModuleInstance? m, string kind, string? cause = null)
  {
    // Only one fault per kind per module. A repeat returns null and leaves the existing fault's
    // time and repair progress untouched, so callers must check for null before reporting.
    if (m == null || Has(s, m.id, kind)) return null;
    var b = new Breakdown { id = s.NewId("b"), moduleId = m.id, kind = kind, since = s.gameHours, cause = cause };
    s.breakdowns.Add(b);
    return b;
  }

  /// <summary>Random faults on finished rooms, mischief of cats in a bad mood
  /// (a chewed cable, a burst pipe or an emptied bowl), and repairs by the
  /// present cleaners, oldest fault first.</summary>
  public static void Step(RulesData r, GameState s, double h, IRandom rng, List<string>? events)
  {
    var e = r.economy;
    foreach (var m in s.modules)
    {
      if (!Breakable(r, m)) continue;
      // The per-hour chance is multiplied by the step length. At 0.01 per hour, a 2-hour step
      // gives 0.02, and a step long enough to reach 1 always breaks.
      if (rng.NextDouble() < e.breakdownChancePerHour * h)
      {
        var b = Break(s, m, rng.NextDouble() < 0.5 ? Cable : Pipe);
        if (b != null) events?.Add(Message(r, s, b));
      }
    }
    // —— Gatos traviesos: de mal humor en casa, a veces rompen algo o se comen el comedero ———————
    foreach (var c in s.cats)
    {
      if (!Wellbeing.InHouse(s, c) || c.pregnancy != null) continue;               // en casa y no preñada
      if (Wellbeing.Mood(r, s, c) >= e.mischiefMood) continue;                       // estaba contenta: jugaba sola sin más
      if (rng.NextDouble() >= e.mischiefChancePerHour * h) continue;
      var room = PlotLogic.Module(s, c.moduleId);
      if (room == null || !Breakable(r, room)) continue;                            // donde está no toca nada
      var who = Collection.DisplayName(r, c);
      var roll = rng.Next(3);                                                        // 2 de cada 3 muerde algo, 1 de cada 3 se come el comedero
      // Only the first bowl that still has servings can be emptied.
      var food = room.items.FirstOrDefault(i => Pantry.CapacityOf(r, i) > 0 && i.servings > 0);
      // When the roll is 2 but there is no such bowl, this falls through to the else branch, where
      // roll 2 becomes a pipe. Without food, pipes come twice as often as cables.
      if (roll == 2 && food != null)
      {
        // Se come el comedero: el plato queda vacío y engorda. Hace falta
        // un comedero con comida en esta habitación.
        food.servings = 0;
        c.fatUntil = s.gameHours + e.fatHours;
        c.lastMischief = "gorge";
        c.lastMischiefAt = s.gameHours;
        events?.Add(who + " se comió todo el comedero y engordó");
      }
      else
      {
        var kind = roll == 0 ? Cable : Pipe;
        // If the room already has this fault, Break returns null, so no mischief is recorded and
        // no event is added.
        var b = Break(s, room, kind, c.id);
        if (b != null)
        {
          // Se apunta la travesura y cuándo la hizo.
          c.lastMischief = kind; c.lastMischiefAt = s.gameHours;
          events?.Add(who + (kind == Cable
            ? " mordió un cable: "
            : " rompió una tubería: ") + RoomEffect(kind));
        }
      }
    }
    // Reparaciones: con energía en casa, cada limpiador presente trabaja en una
    // avería; la más antigua se cierra primero.
    if (s.breakdowns.Count > 0 && HouseSim.Powered(s))
    {
      // Each cleaner station with a present cat repairs one fault per step. Two cleaners and three
      // faults leave the newest fault waiting.
      var hammers = s.modules.SelectMany(m => m.items)
        .Count(i => r.Item(i.def) is { profession: Profession.Cleaner } && Crafting.Present(s, Crafting.CatAt(s, i)));
      // ToList takes a snapshot so faults can be removed from s.breakdowns inside the loop.
      foreach (var b in s.breakdowns.OrderBy(x => x.since).Take(hammers).ToList())
      {
        // Repair accumulates plain hours, not scaled by skill. With repairHours 6 and 1-hour
        // steps, a fault closes on the sixth step.
        b.repairDone += h;
        if (b.repairDone >= e.repairHours)
        {
          s.breakdowns.Remove(b);
          events?.Add("El reciclador arregló " + (b.kind == Cable ? "el cable" : "la tubería") + " de " + RoomName(r, s, b.moduleId));
        }
      }
    }
  }

  public static string Message(RulesData r, GameState s, Breakdown b) =>
    (b.kind == Cable ? "Se rompió un cable en " : "Se rompió una tubería en ")
    + RoomName(r, s, b.moduleId) + ": " + RoomEffect(b.kind);

  static string RoomEffect(string kind) => kind == Cable
    ? "sala a oscuras y máquinas paradas"
    : "el suelo se inunda";
  static string RoomName(RulesData r, GameState s, string moduleId)
  {
    var m = PlotLogic.Module(s, moduleId);
    // The name is lowercased so it reads mid-sentence.
    if (m != null) return (r.Module(m.def)?.name ?? m.def).ToLowerInvariant();
    return "la casa";
  }
}
