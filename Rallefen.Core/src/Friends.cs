/*
 * Keeps the social side of GameState: a friend roster seeded once, a capped log, Check gates for
 * the player's gifts, help and sabotage, and the attacks friends make on the player. Step moves
 * time forward. It counts down the fuse repair and, for each friend, rolls chances scaled by the
 * step length for gifts, visits, help deliveries and attacks. AttackPlayer sets s.attack, which
 * blocks further attacks and sabotage until Repaired reports the damage undone, while RepairText
 * walks the player through the repair. Once-a-day limits compare Day against each friend's
 * last-action day fields.
 */
namespace Rallefen.Core;

using System.Collections.Generic;
using System.Linq;
using System;

/// <summary>
/// Social demo: friends who visit, tip cookies and try to hurt you. Gifts and help
/// are capped and once a day, and friends who are new, away or still repairing
/// their house are shielded from attacks.
/// </summary>
public static class Friends {

    /// <summary>
    /// Whole days from gameHours, truncated: 49.5 hours is day 2. The once-a-day fields store this
    /// number, so a limit resets at each 24-hour boundary.
    /// </summary>
    public static int Day(GameState s) => (int)(s.gameHours / 24);

    /// <summary>
    /// Yields null when no friend has the id; the Can* checks turn that null into their "No
    /// encontrado" failure.
    /// </summary>
    public static FriendState? Friend(GameState s, string id) =>
        s.friends.FirstOrDefault(f => f.id == id);

    /// <summary>
    /// Seeds only into an empty list, so it runs once per save; ids are f1, f2, ... in name order.
    /// The last name gets joinedDaysAgo 1 and the second-to-last has been away 30 hours, so the
    /// new-friend and away shields in Shield can apply, depending on shieldNewDays and
    /// shieldAwayHours.
    /// </summary>
    public static void EnsureFriends(RulesData r, GameState s, IRandom rng) {
        if (s.friends.Count > 0) return;
        for (int i = 0; i < r.social.friendNames.Count; i++) {
            string name = r.social.friendNames[i];
            s.friends.Add(new FriendState {
                id = "f" + (i + 1),
                name = name,
                level = 2 + rng.Next(14),
                joinedDaysAgo = i == r.social.friendNames.Count - 1 ? 1 : 5 + rng.Next(200),
                pantryMeals = 20 + rng.Next(60),
                jarCookies = 100 + rng.Next(800),
                awaySince = i == r.social.friendNames.Count - 2 ? s.gameHours - 30 : -1,
            });
        }
    }

    /// <summary>
    /// Newest entry first; once there are more than 20 entries the oldest is dropped, so the log
    /// holds at most 20.
    /// </summary>
    public static void Log(GameState s, string text, List<string>? events) {
        s.socialLog.Insert(0, text);
        if (s.socialLog.Count > 20) s.socialLog.RemoveAt(s.socialLog.Count - 1);
        events?.Add(text);
    }

    /// <summary>
    /// Only checks and moves no cookies. The order of the tests decides which message is shown;
    /// with giftMaxCookies 50, both 0 and 51 fail on the range test.
    /// </summary>
    public static Check CanGift(RulesData r, GameState s, FriendState? f, int cookies) {
        if (f == null) return Check.Fail("No encontrado");
        if (cookies <= 0 || cookies > r.social.giftMaxCookies)
            return Check.Fail($"Un regalo es de 1 a {r.social.giftMaxCookies} cookies");
        if (f.lastGiftDay == Day(s)) return Check.Fail("Ya le regalaste hoy");
        if (s.cookies < cookies) return Check.Fail("No tienes tantas cookies");
        return Check.Pass;
    }

    /// <summary>
    /// Same pattern as CanGift, but the stock comes from the bag count of the given item instead of
    /// cookies.
    /// </summary>
    public static Check CanHelp(RulesData r, GameState s, FriendState? f,
                                string item, int qty) {
        if (f == null) return Check.Fail("No encontrado");
        if (qty <= 0 || qty > r.social.helpMaxItems)
            return Check.Fail($"Una ayuda es de 1 a {r.social.helpMaxItems} cosas");
        if (f.lastHelpDay == Day(s)) return Check.Fail("Ya le ayudaste hoy");
        if (Bag.Count(s, item) < qty) return Check.Fail("No tienes tantos");
        return Check.Pass;
    }

    /// <summary>Why a friend cannot be attacked right now, or null if able.</summary>
    public static string? Shield(RulesData r, GameState s, FriendState f) {
        // The first matching reason wins. awaySince -1 means not away; a friend whose awaySince is
        // gameHours - 30 is shielded when shieldAwayHours is 30 or less.
        if (f.joinedDaysAgo < r.social.shieldNewDays)
            return $"{f.name} es nuevo: protegido sus primeros {r.social.shieldNewDays} días";
        if (f.awaySince != -1 && s.gameHours - f.awaySince >= r.social.shieldAwayHours)
            return $"{f.name} lleva más de 24 h fuera: protegido";
        if (f.repairedAt > s.gameHours)
            return $"La casa de {f.name} todavía se está reparando";
        return null;
    }

    /// <summary>
    /// Sabotage is refused while the player's own house is still under attack. The cookie cost is
    /// only checked here, and freeBuild skips it.
    /// </summary>
    public static Check CanSabotage(RulesData r, GameState s, FriendState? f) {
        if (f == null) return Check.Fail("No encontrado");
        if (s.attack != null) return Check.Fail("Primero repara tu casa");
        if (f.lastAttackDay == Day(s)) return Check.Fail($"Ya atacaste a {f.name} hoy");
        if (Shield(r, s, f) is { } why) return Check.Fail(why);
        if (!s.freeBuild && s.cookies < r.social.sabotageCookies)
            return Check.Fail($"La mafia cobra {r.social.sabotageCookies} cookies");
        return Check.Pass;
    }

    /// <summary>The mini-game: the five sabotage cards in shuffled order.</summary>
    public static SabotageGame Deal(string friendId, IRandom rng) {
        var deck = new List<SabotageCard> {
            SabotageCard.Dirt, SabotageCard.PowerCut, SabotageCard.Theft,
            SabotageCard.Loss, SabotageCard.Defence,
        };
        // Walks from the last card down to index 1, swapping each with a position 0..i, which
        // gives every order of the five cards the same chance if rng is uniform.
        for (int i = deck.Count - 1; i > 0; i--) {   // Fisher-Yates with our own rng
            int j = rng.Next(i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }
        return new SabotageGame { friendId = friendId, cards = deck };
    }

    /// <summary>
    /// Counts from game hour 0: with shieldNewDays 3 the player is safe for hours below 72, unless
    /// freeBuild is on.
    /// </summary>
    public static bool PlayerShielded(RulesData r, GameState s) =>
        s.gameHours < r.social.shieldNewDays * 24 && !s.freeBuild;

    /// <summary>Carry out an attack. Returns what was played, or "guarded"/null.</summary>
    public static string? AttackPlayer(RulesData r, GameState s, string kind, string by,
                                       IRandom rng, List<string>? events) {
        // Only one attack at a time; a second one returns null and changes nothing.
        if (s.attack != null) return null;
        // One attack uses up all guards at once, and no AttackState is created, so nothing needs
        // repairing.
        if (s.guards > 0) {
            s.guards = 0;
            Log(s, $"Los guardias de la mafia pararon un ataque de {by}", events);
            return "guarded";
        }
        var atk = new AttackState { kind = kind, by = by };
        switch (kind) {
            case "dirt": {
                var playable = s.modules
                    .Where(m => m.buildHoursLeft <= 0 && !Navigation.IsConnector(r, m))
                    .ToList();
                // Stops after dirtSpots successful spawns or 400 tries, whichever comes first, so
                // a house where SpawnDirt keeps failing cannot loop forever. An empty playable
                // list spawns nothing.
                for (int k = 0, spawned = 0;
                     playable.Count > 0 && spawned < r.social.dirtSpots && k < 400; k++)
                    if (HouseSim.SpawnDirt(r, s, playable[rng.Next(playable.Count)], rng)) {
                        // Assumes a successful SpawnDirt has appended its spot at the end of
                        // s.dirt; the attack flag is what Repaired and RepairText count, so
                        // ordinary dirt is left out.
                        s.dirt[^1].attack = true;
                        spawned++;
                    }
                break;
            }
            case "power":
                s.powerCut = true;
                // -1 means the repair has not started; Step only counts down values of 0 or more,
                // and RepairText asks for a click on the fuse box until then.
                s.fuseLeft = -1;
                break;
            // Any kind other than "dirt" or "power" is treated as theft.
            default: {
                // raid the food banks and steal a cut of the loose cookies
                int left = atk.stolenMeals = (int)Math.Floor(
                    Pantry.Of(r, s, ConsumableKind.Meal) * r.social.theftPantryFraction);
                // Empties the first meal key found, then the next, until the amount is taken or no
                // meal keys remain.
                while (left > 0) {
                    string? key = Pantry.Contents(s).Keys
                                        .FirstOrDefault(k => r.Consumable(k)?.kind == ConsumableKind.Meal);
                    if (key == null) break;
                    int take = Math.Min(left, Pantry.Count(s, key));
                    Pantry.Remove(s, key, take);
                    left -= take;
                }
                double jars = s.modules.Sum(m => m.items.Sum(i => i.jar));
                // Every jar loses the same share: 200 jar cookies, fraction 0.25 and max 40 give
                // want 40, drop 0.2, so each jar loses a fifth.
                double want = Math.Min(r.social.theftJarMax, jars * r.social.theftJarFraction);
                double drop = jars > 0 ? want / jars : 0;
                foreach (var m in s.modules) foreach (var i in m.items) i.jar -= i.jar * drop;
                double safe = SafeKeeps(r, s);
                // Only cookies above what safe items keep can be taken: 500 cookies, safe 100 and
                // fraction 0.1 give 40, then the cap theftCookieMax applies.
                int cookies = (int)Math.Min(r.social.theftCookieMax,
                                            Math.Floor(Math.Max(0, s.cookies - safe)
                                                       * r.social.theftCookieFraction));
                s.cookies -= cookies;
                atk.stolenCookies = cookies;
                break;
            }
        }
        // hide cats: each of them must be fed by hand
        var inHouse = s.cats.Where(c => c.moduleId != null && c.expedition == null)
                           .Select(c => c.id).ToList();
        // Removing each pick keeps the hidden cats distinct; a house with fewer cats than
        // hiddenCatsToFeed hides all of them.
        for (int k = 0; k < r.social.hiddenCatsToFeed && inHouse.Count > 0; k++) {
            int pick = rng.Next(inHouse.Count);
            atk.hidden.Add(inHouse[pick]);
            inHouse.RemoveAt(pick);
        }
        // From here on, further attacks and sabotage are blocked until s.attack is cleared.
        s.attack = atk;
        s.lastAttackedAt = s.gameHours;
        string what = kind == "dirt" ? "llenó la casa de suciedad"
                    : kind == "power" ? "cortó la luz"
                    : "robó comida y cookies";
        Log(s, $"¡Sabotaje! La mafia de {by} {what}. La casa está paralizada", events);
        return kind;
    }

    /// <summary>
    /// Items whose definition is unknown add 0.
    /// </summary>
    public static double SafeKeeps(RulesData r, GameState s) =>
        s.modules.SelectMany(m => m.items).Sum(i => r.Item(i.def)?.safeKeeps ?? 0);

    /// <summary>
    /// With no attack the house counts as repaired. For theft the pantry needs at least max(10,
    /// stolenMeals) meals, so stealing 4 still requires 10.
    /// </summary>
    public static bool Repaired(RulesData r, GameState s) {
        AttackState? atk = s.attack; if (atk == null) return true;
        return atk.kind switch {
            "dirt"  => s.dirt.All(d => !d.attack),
            "power" => !s.powerCut,
            _       => Pantry.Of(r, s, ConsumableKind.Meal) >= Math.Max(10, atk.stolenMeals),
        };
    }

    /// <summary>
    /// Step 1 shows until Repaired is true, then step 2 about hand-feeding; this method only builds
    /// the text and does not clear s.attack.
    /// </summary>
    public static string RepairText(RulesData r, GameState s) {
        AttackState? atk = s.attack; if (atk == null) return "";
        if (!Repaired(r, s))
            return atk.kind switch {
                "dirt"  => $"1. Limpia la suciedad del ataque: quedan "
                           + $"{s.dirt.Count(d => d.attack)} manchas (clic en cada una)",
                "power" => s.fuseLeft >= 0
                           ? $"1. Reparando los fusibles: {Math.Ceiling(s.fuseLeft)} min (los clics aceleran)"
                           : "1. Haz clic en la caja de fusibles del lobby para repararla",
                _ => $"1. Rellena los comederos: {Pantry.Of(r, s, ConsumableKind.Meal)}"
                     + $"/{Math.Max(10, atk.stolenMeals)} comidas (arrastra comida de la barra"
                     + " al comedero)",
            };
        return $"2. Alimenta a mano a los gatos escondidos: {atk.fed}/{atk.hidden.Count}";
    }

    /// <summary>
    /// Friends acting on their own: the fuse repair runs down, and friends tip
    /// cookies, visit, help with your own request and now and then send the Mafia.
    /// </summary>
    public static void Step(RulesData r, GameState s, double h, IRandom rng, List<string>? events) {
        if (s.powerCut && s.fuseLeft >= 0) {
            // fuseLeft is kept in minutes, so hours are turned into minutes first: fuseLeft 15
            // with h 0.5 reaches -15 and the power comes back.
            s.fuseLeft -= h * 60;
            if (s.fuseLeft <= 0) {
                s.powerCut = false;
                s.fuseLeft = -1;
                Log(s, "Fusibles reparados: vuelve la luz", events);
            }
        }
        int day = Day(s);
        foreach (var f in s.friends) {
            // Turns per-day chances into per-step chances: with h 1 and a daily chance of 0.5 the
            // roll is about 0.021.
            double p = h / 24;
            if (f.lastGiftToMeDay != day && rng.NextDouble() < r.social.friendGiftChancePerDay * p) {
                f.lastGiftToMeDay = day;
                // Gives 10 up to giftMaxCookies if rng.Next(n) returns 0..n-1.
                int amount = 10 + rng.Next(r.social.giftMaxCookies - 9);
                s.cookies += amount;
                s.mafiaDeliveries++;
                Log(s, $"{f.name} te regaló {amount} cookies (lo trajo la mafia)", events);
            }
            if (rng.NextDouble() < r.social.friendVisitChancePerDay * p)
                Log(s, $"{f.name} visitó tu casa"
                       + (rng.NextDouble() < 0.5 ? " y le dio me gusta" : ""), events);
            // The request is cleared once answered, so at most one friend fills it per step and
            // later friends in the loop see null.
            if (s.helpRequest != null && f.lastHelpToMeDay != day
                && rng.NextDouble() < 0.5 * h) {
                f.lastHelpToMeDay = day;
                int amount = 1 + rng.Next(r.social.helpMaxItems);
                Bag.Add(s, s.helpRequest, amount);
                s.mafiaDeliveries++;
                Log(s, $"{f.name} te ayudó con {amount} {Bag.Name(r, s.helpRequest)}"
                       + " (lo trajo la mafia)", events);
                s.helpRequest = null;
            }
            // Because s.attack is checked inside the loop, one attack in a step stops the later
            // friends from attacking in that same step.
            if (s.attack == null && !PlayerShielded(r, s) && f.lastAttackOnMeDay != day
                && f.joinedDaysAgo >= 1 && rng.NextDouble()
                   < r.social.friendAttackChancePerDay * p) {
                f.lastAttackOnMeDay = day;
                string[] kinds = { "dirt", "power", "theft" };
                AttackPlayer(r, s, kinds[rng.Next(kinds.Length)], f.name, rng, events);
            }
        }
    }
}
