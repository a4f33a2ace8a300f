/*
 * Runs every game rule locally against one mutable GameState. Most public operations look things
 * up, validate them through rule helpers such as PlotLogic, Costs, Breeding or Friends, change the
 * state, call Notify to raise Changed, and return an OpResult carrying a Spanish message for the
 * player. Tick moves time forward in a fixed order: auto-assignment, the house simulation, chance
 * breeding, expedition returns, then order refresh. CatchUp feeds Tick the hours since the last
 * save. Networked features are split in two: an outgoing event such as ListingOut or LetterOut,
 * and a later callback such as MarketListed or ReceiveLetter that settles the local copy. The
 * constructor and ReplaceState normalise a loaded state, and Save and Deserialize move it to and
 * from JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Rallefen.Core
{
    /// <summary>
    /// El juego en local: todas las reglas se ejecutan aquí. Los clientes nunca
    /// deciden, solo piden que esto ejecute.
    /// </summary>
    public sealed class LocalBackend : IGameBackend
    {
        /// <summary>
        /// CatchUp clamps the time away to this value, so a player gone for ten days gets exactly
        /// 168 simulated hours.
        /// </summary>
        public const double MaxAwayHours = 7 * 24;   // 168 h = una semana
        /// <summary>
        /// Set once in the constructor. Every operation reads its definitions from here: modules,
        /// items, recipes, prices and chances.
        /// </summary>
        public RulesData Rules { get; }
        /// <summary>
        /// Replaced as a whole by ReplaceState. Each operation reads State afresh when it runs, so
        /// a loaded save takes effect on the very next call.
        /// </summary>
        public GameState State { get; private set; }

        /// <summary>Salta cuando cambia algo visible. La interfaz (sea texto o pantalla) se refresca aquí.</summary>
        public event Action Changed;
        /// <summary>
        /// Raised by RollPack right after Changed, with the roll and the new cat, so a screen can
        /// refresh first and then show the opening.
        /// </summary>
        public event Action<PackResult, CatInstance> PackOpened;
        /// <summary>
        /// Raised by every Breed call that gets past validation, including the chance breedings
        /// started from Tick. The result says whether it failed, gave birth at once or began a
        /// pregnancy.
        /// </summary>
        public event Action<BreedResult> Bred;
        /// <summary>
        /// Raised only from Tick, once for each cat whose birth falls inside that tick's time span.
        /// </summary>
        public event Action<CatInstance> KittenBorn;

        /// <summary>
        /// Real-time timestamps of recent hyper clicks, in seconds. ClickHyper uses them as a
        /// one-second sliding window, and ReplaceState clears them so an old session's clicks do
        /// not count against a new one.
        /// </summary>
        private readonly Queue<double> recentClicks = new Queue<double>();
        /// <summary>
        /// Every random choice an instance makes goes through this source: pack rolls, breeding
        /// chance and kitten sex, dirt positions, sabotage cards, and the helpers it is passed to.
        /// </summary>
        private readonly IRandom rng;

        // Cheerful house colours.
        private static readonly string[] PastelWalls = {
            "#A8DDB9", "#F5C4A3", "#C9B9EC", "#A9D1EE", "#F2DC8E", "#EFB3BE" };
        /// <summary>
        /// CheerfulWalls indexes this list and PastelWalls with the same hash. With six colours and
        /// five styles, a given colour and style pair comes back every 30 hash values.
        /// </summary>
        private static readonly string[] CheerfulStyles = { "stripes", "dots", "panels", "floral", "plain" };
        /// <summary>
        /// Normalises the state it is handed before any operation can run. Station levels are
        /// migrated, friends are filled in, loose portals are paired, stranded items go back to the
        /// bag and the pantry is ensured; each helper changes the state in place.
        /// </summary>
        public LocalBackend(RulesData rules, GameState state, IRandom rng)
        {
            Rules = rules;
            State = state;
            this.rng = rng;
            StationLevels.Migrate(rules, state);
            Friends.EnsureFriends(rules, state, rng);
            Navigation.PairLoosePortals(rules, state);
            // This runs before Pantry.Ensure, so the pantry step sees the modules as they are
            // after stranded items have left them.
            ReturnStrandedItems(rules, state);
            Pantry.Ensure(rules, state);
        }

        /// <summary>
        /// Items sitting on a host where they cannot stay (a tabletop item whose host is gone
        /// or is no surface, or any other item with a host) go back to the bag: nothing is
        /// ever silently lost.
        /// </summary>
        private static void ReturnStrandedItems(RulesData r, GameState s)
        {
            // The check runs module by module, and a host only counts if it is in the same module
            // as the item resting on it.
            foreach (var m in s.modules)
            {
                // An item is stranded when it has a host and either its own definition is not
                // tabletop, or no host with that id exists in this module, or the host's
                // definition is not a surface. For example, a cup on a table that is not a surface
                // goes back, and so does a rug that somehow carries a hostId.
                foreach (var stranded in m.items.Where(i => i.hostId != null
                    && (r.Item(i.def)?.placement != Placement.Tabletop
                    || r.Item(m.items.FirstOrDefault(h => h.id == i.hostId)?.def)?.surface != true)).ToList())
                {
                    // The ToList above takes a snapshot, so items can be removed from m.items here
                    // while the loop is still running. Each stranded item adds one unit of its
                    // definition to the bag.
                    m.items.Remove(stranded);
                    Bag.Add(s, stranded.def);
                }
            }
        }

        // ================================================================
        //  NUEVA PARTIDA
        // ================================================================
        public static GameState NewGame(RulesData r, IRandom rng)
        {
            // The start dictionaries are copied with new Dictionary(...), so spending from the new
            // game's inventory, free modules or pantry never changes the start data kept in the
            // rules.
            var s = new GameState
            {
                cookies = r.start.cookies,
                inventory = new Dictionary<string, int>(r.start.inventory),
                freeModules = new Dictionary<string, int>(r.start.freeModules),
                pantry = new Dictionary<string, int>(r.start.pantry),
                gameHours = r.start.hour
            };
            // bornAt and gameHours both begin at the rules' start hour, so the account's age
            // counts from the same clock as the rest of the simulation.
            s.bornAt = r.start.hour;
            s.nextBillAt = s.gameHours + 24;    // first water bill arrives a day later
            // The lobby is the first module, always at level 0 and sized 1×1, at the column the
            // plot rules reserve for it. Starting items and cats go straight into it.
            var lobby = new ModuleInstance { id = s.NewId("m"), def = "lobby", x = r.plot.lobbyX, level = 0, width = 1, height = 1 };
            s.modules.Add(lobby);

            // Starting items are added at their listed grid positions and rotations, with no
            // DecorLogic placement check.
            foreach (var start in r.start.lobbyItems)
                lobby.items.Add(new ItemInstance { id = s.NewId("i"), def = start.def, gx = start.gx, gy = start.gy, rot = start.rot });

            // Starting cats go straight into the lobby. Cats from packs opened later arrive with a
            // null moduleId and wait in the collection until SummonCat brings them in.
            for (int i = 0; i < r.start.startingCats; i++)
            {
                PackResult first = Packs.Roll(r, rng);
                s.cats.Add(new CatInstance { id = s.NewId("c"), def = first.cat.id, sex = first.sex, moduleId = lobby.id });
            }
            // The first cat sits at the first desk: the game starts working, not loading.
            var desk = lobby.items.FirstOrDefault(i => i.def == "worker_desk");
            // Only the first starting cat is seated, and only if the lobby holds a worker_desk.
            // With zero startingCats no one is seated.
            if (desk != null && s.cats.Count > 0) s.cats[0].stationId = desk.id;
            Pantry.Ensure(r, s);
            // The hotbar is padded to eight slots with empty strings. SetHotbarSlot assumes that
            // same size and pads again before writing.
            s.hotbar = new List<string>(r.start.hotbar);
            while (s.hotbar.Count < 8) s.hotbar.Add("");
            // Orders, friends and market listings are rolled last, once the state already holds
            // its modules, cats and pantry.
            Orders.Refresh(r, s, rng);
            Friends.EnsureFriends(r, s, rng);
            Market.Refresh(r, s, rng);
            return s;
        }

        /// <summary>
        /// The single place Changed is raised. Nearly every state-changing method calls it once,
        /// just before returning.
        /// </summary>
        void Notify() => Changed?.Invoke();

        /// <summary>Replaces the whole game state (loading a save) and tells the screen.</summary>
        public void ReplaceState(GameState state)
        {
            // Unlike the constructor, this reload path does not return stranded items or ensure
            // the pantry. It migrates stations, pairs portals, fills friends and then tells the
            // screen.
            State = state;
            StationLevels.Migrate(Rules, state);
            // Clears the click window, so click timestamps from the previous game cannot trip the
            // rate limit in ClickHyper for the loaded one.
            recentClicks.Clear();
            Friends.EnsureFriends(Rules, state, rng);
            Navigation.PairLoosePortals(Rules, state);
            Notify();
        }

        // ================================================================
        //  CASA Y GATOS
        // ================================================================
        public OpResult OpenPack()
        {
            // With freeBuild on, both the affordability check and the charge are skipped, so packs
            // cost nothing.
            if (!State.freeBuild && State.cookies < Rules.packs.price) return OpResult.Fail($"Un sobre cuesta {Rules.packs.price} cookies");
            if (!State.freeBuild) State.cookies -= Rules.packs.price;
            return RollPack();
        }

        /// <summary>
        /// Rolls and records one pack without charging for it. OpenPack and BuyPacks take payment
        /// first and then call this once per pack.
        /// </summary>
        OpResult RollPack()
        {
            RulesData r = Rules;
            GameState s = State;
            PackResult first = Packs.Roll(r, rng);
            // The new cat has no module and is flagged isNew. It sits in the collection book until
            // SummonCat places it, and MarkSeen or a move clears the flag.
            var cat = new CatInstance { id = s.NewId("c"), def = first.cat.id, sex = first.sex, moduleId = null, isNew = true };
            s.cats.Add(cat);
            s.packsOpened++;
            string msg = $"{first.cat.name} ({Packs.RarityLabel(first.cat.rarity)}, {(first.sex == Sex.Male ? "macho" : "hembra")})";
            // A pack's bonus is either a tool or a blueprint, each keyed by profession and level.
            // One unit goes into the bag and its name is added to the message.
            if (first.bonus == "tool") { Bag.Add(s, Bag.ToolKey(first.bonusProfession, first.bonusLevel)); msg += $" + {Bag.Name(r, Bag.ToolKey(first.bonusProfession, first.bonusLevel))}"; }
            else if (first.bonus == "blueprint") { Bag.Add(s, Bag.BlueprintKey(first.bonusProfession, first.bonusLevel)); msg += $" + {Bag.Name(r, Bag.BlueprintKey(first.bonusProfession, first.bonusLevel))}"; }
            msg += " · guardado en el libro: invócalo desde ahí";
            // Changed fires before PackOpened, so listeners of PackOpened find the new cat already
            // in State.
            Notify();
            PackOpened?.Invoke(first, cat);
            return OpResult.Ok(msg, cat.id);
        }

        /// <summary>A home module with room for one more cat (null if all are full).</summary>
        ModuleInstance HomeWithSpace()
        {
            // Picks the module with the most free cat slots. bestFree starts at 0, so a full
            // module is never chosen, and the strict > means the first module wins a tie. For
            // example, free slots of 0, 2 and 2 pick the second module.
            ModuleInstance best = null;
            int bestFree = 0;
            foreach (var m in State.modules)
            {
                int free = PlotLogic.CatCapacity(Rules, m) - PlotLogic.CatsIn(State, m.id);
                if (free > bestFree) { best = m; bestFree = free; }
            }
            return best;
        }

        /// <summary>Debug: fills the home with random cats, free of charge.</summary>
        public OpResult DebugSpawnCats(int count)
        {
            // The previous freeBuild value is saved and restored at the end, so this debug helper
            // leaves the player's free-build setting as it found it.
            bool wasFree = State.freeBuild;
            State.freeBuild = true;
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                ModuleInstance home = HomeWithSpace();
                if (home == null) break;                         // nowhere left to live
                PackResult first = Packs.Roll(Rules, rng);
                State.cats.Add(new CatInstance
                {
                    id = State.NewId("c"),
                    def = first.cat.id,
                    sex = first.sex,
                    moduleId = home.id
                });
                made++;
            }
            State.freeBuild = wasFree;
            Notify();
            // The message tells apart a complete run from one cut short by HomeWithSpace returning
            // null. For example, asking for 5 and making 3 reports that the house is full.
            return OpResult.Ok(made == count ? $"+{made} gatos" : $"+{made} gatos (la casa está llena)");
        }

        public OpResult AssignCatToStation(string catId, string stationId)
        {
            // The station is found in any module. The module that holds it becomes the room the
            // cat must live in.
            CatInstance cat = State.cats.FirstOrDefault(c => c.id == catId);
            ModuleInstance home = PlotLogic.FindItemModule(State, stationId, out ItemInstance station);
            if (cat == null || station == null) return OpResult.Fail("No encontrado");
            // Only items whose definition kind is Station can take a cat; decor or portals are
            // refused.
            if (Rules.Item(station.def)?.kind != ItemKind.Station) return OpResult.Fail("Eso no es una estación");

            // One cat per station: the old occupant moves on.
            CatInstance occupant = State.cats.FirstOrDefault(c => c.stationId == stationId);
            // Any other cat holding this station loses it, which keeps the rule of at most one cat
            // per station. Reassigning the same cat leaves it untouched.
            if (occupant != null && occupant != cat) occupant.stationId = null;

            // A cat already living in the station's room does not need a free slot. A cat from
            // another room is only moved in if the room is below its capacity.
            if (cat.moduleId != home.id)
            {
                if (PlotLogic.CatsIn(State, home.id) >= PlotLogic.CatCapacity(Rules, home)) return OpResult.Fail("Esa habitación está llena");
                cat.moduleId = home.id;
            }
            cat.stationId = stationId;
            Notify();
            return OpResult.Ok();
        }

        public OpResult UnassignCat(string catId)
        {
            // Only the station link is cleared; the cat stays in its room.
            CatInstance cat = State.cats.FirstOrDefault(c => c.id == catId);
            if (cat == null) return OpResult.Fail("No encontrado");
            cat.stationId = null;
            Notify();
            return OpResult.Ok();
        }

        /// <summary>
        /// Moves a cat to another module of the house, leaving its station.
        /// </summary>
        public OpResult MoveCat(string catId, string moduleId)
        {
            // Targets are looked up by id, and a missing cat or module fails before anything
            // changes.
            CatInstance cat = State.cats.FirstOrDefault(c => c.id == catId);
            ModuleInstance target = PlotLogic.Module(State, moduleId);
            if (cat == null || target == null) return OpResult.Fail("No encontrado");
            // Moving to the room the cat is already in succeeds without touching its station or
            // isNew flag.
            if (cat.moduleId == moduleId) return OpResult.Ok();
            // Capacity counts the cats already in the target room. For example, a room of capacity
            // 2 holding 2 cats refuses a third.
            if (PlotLogic.CatsIn(State, moduleId) >= PlotLogic.CatCapacity(Rules, target))
                return OpResult.Fail("Esa habitación está llena");
            cat.moduleId = moduleId;
            cat.stationId = null;       // moving rooms means leaving the station
            // Moving a cat counts as having seen it, so the new-cat marker goes away.
            cat.isNew = false;
            Notify();
            return OpResult.Ok();
        }

        // ================================================================
        //  OBRAS: LA CASA NO EXPLOTA, SE CONSTRUYE A POCO
        // ================================================================

        /// <summary>
        /// Buys and builds a module. Unless it is free, it stays under construction for
        /// some builder hours. Ruins on the spot are cleared and give cans and bottles.
        /// </summary>
        public OpResult BuyModule(string moduleDefId, int x, int level)
        {
            // A module that is missing from the rules and one marked not buyable give the same
            // refusal.
            RulesData r = Rules;
            GameState s = State;
            ModuleDef def = r.Module(moduleDefId);
            if (def == null || !def.buyable) return OpResult.Fail("Ese módulo no se vende");

            // An elevator placed where no elevator column exists yet is bought as a pair. It
            // extends one floor up when that pair can be placed, and otherwise one floor down;
            // BuyElevatorPair then checks and charges the pair itself.
            if (def.connector == "elevator" && !PlotLogic.ElevatorColumnAt(r, s, x, level))
                return BuyElevatorPair(x, level, PlotLogic.CanPlaceElevatorPair(r, s, def, x, level, level + 1).check.ok
                    ? level + 1 : level - 1);

            // The placement result also counts earth and ruin cells under the footprint. Build
            // time and scrap below depend on those counts.
            PlotLogic.ModulePlacement p = PlotLogic.CanPlaceModule(r, s, def, x, level);
            if (!p.check.ok) return OpResult.Fail(p.check.reason);
            Cost price = Costs.Module(r, s, def);
            // Nothing is paid or built unless the whole price can be afforded. Costs.Missing
            // supplies the message that lists what is short.
            if (!Costs.CanAfford(s, price)) return OpResult.Fail(Costs.Missing(s, price));

            Costs.Pay(s, price);
            // A free price spends one of the free modules of this kind granted at the start.
            if (price.free) s.freeModules[def.id]--;
            var module = new ModuleInstance { id = s.NewId("m"), def = def.id, x = x, level = level, width = def.width, height = def.height };
            // Walls get a colour and style picked from the new module's id, so the module looks
            // finished before any wallpaper is applied.
            CheerfulWalls(module);
            // Free modules and free-build mode finish at once. Otherwise buildHoursLeft is set
            // from the digging and clearing needed, and the module stays under construction until
            // builders work it off.
            if (!price.free && !s.freeBuild)
                module.buildHoursLeft = PlotLogic.BuildHours(r, s, def, p.earthCells, p.ruinCells);
            s.modules.Add(module);
            // Each cleared ruin cell adds ruinJunk units of cans_bottles. For example, 3 ruin
            // cells with ruinJunk 4 add 12. TryGetValue leaves scrap at 0 when the key is absent.
            if (p.ruinCells > 0)
            {
                s.inventory.TryGetValue("cans_bottles", out int scrap);
                s.inventory["cans_bottles"] = scrap + p.ruinCells * r.plot.ruinJunk;
            }
            Notify();
            string junk = p.ruinCells > 0 ? $" (ruinas despejadas: +{p.ruinCells * r.plot.ruinJunk} latas y botellas)" : "";
            // The hours are formatted with at most one decimal, so 2.25 shows as "2.3".
            string when = module.buildHoursLeft > 0
                ? $" en obra: {module.buildHoursLeft:0.#} h con un constructor" : " construido";
            // The new module's id goes back with the message so the caller can select it.
            return OpResult.Ok($"{def.name}{when}{junk}", module.id);
        }

        /// <summary>
        /// Elevators are bought in pairs on the same column: one module per floor, two
        /// floors, at twice the price of one module.
        /// </summary>
        public OpResult BuyElevatorPair(int x, int level, int otherLevel)
        {
            // Can be reached directly or from BuyModule. The pair always fills the two floors low
            // and low+1 on column x, whichever of level and otherLevel is the lower.
            RulesData r = Rules;
            GameState s = State;
            ModuleDef def = r.Module("elevator");
            if (def == null) return OpResult.Fail("Ese módulo no se vende");

            PlotLogic.ModulePlacement p = PlotLogic.CanPlaceElevatorPair(r, s, def, x, level, otherLevel);
            if (!p.check.ok) return OpResult.Fail(p.check.reason);
            // A pair costs the price of one elevator module doubled.
            Cost price = Costs.Times(Costs.Module(r, s, def), 2);
            if (!Costs.CanAfford(s, price)) return OpResult.Fail(Costs.Missing(s, price));

            Costs.Pay(s, price);
            // A free pair uses up only one unit of freeModules, even though two modules are
            // created.
            if (price.free) s.freeModules[def.id]--;
            string entry = null;
            int low = Math.Min(level, otherLevel);
            double longest = 0;
            int scrap = 0;
            // Each floor gets its own 1×1 module, and build hours and scrap are worked out per
            // cell. One earth cell is counted for digging and one ruin cell for clearing.
            for (int f = low; f <= low + 1; f++)
            {
                CellState cell = PlotLogic.Cell(r, s, x, f);
                var module = new ModuleInstance { id = s.NewId("m"), def = def.id, x = x, level = f, width = 1, height = 1 };
                CheerfulWalls(module);
                if (!price.free && !s.freeBuild)
                    module.buildHoursLeft = PlotLogic.BuildHours(r, s, def, cell == CellState.Earth ? 1 : 0,
                        cell == CellState.Ruin ? 1 : 0);
                if (cell == CellState.Ruin) scrap += r.plot.ruinJunk;
                // Only the longer of the two build times is reported, labelled as hours per floor.
                longest = Math.Max(longest, module.buildHoursLeft);
                s.modules.Add(module);
                // The id returned is the module on the floor the player asked for, not necessarily
                // the lower one.
                if (f == level) entry = module.id;
            }
            // Scrap is added once for both floors. For example, one ruin cell with ruinJunk 5
            // gives +5 cans_bottles.
            if (scrap > 0)
            {
                s.inventory.TryGetValue("cans_bottles", out int stock);
                s.inventory["cans_bottles"] = stock + scrap;
            }
            Notify();
            string when = longest > 0 ? $" en obra: {longest:0.#} h por piso con un constructor" : " construido";
            return OpResult.Ok($"Ascensor de los pisos {low} y {low + 1}{when}"
                + (scrap > 0 ? $" (ruinas despejadas: +{scrap} latas y botellas)" : ""), entry);
        }

        /// <summary>A pastel, cheerful baseline (the house should look like itself before any wallpaper store exists).</summary>
        static void CheerfulWalls(ModuleInstance module)
        {
            // The hash reads every digit of the id as one decimal number and skips other
            // characters; for an id such as "m12" it is 12. Overflow wraps silently because the
            // arithmetic is on uint.
            uint h = 0;
            for (int i = 0; i < module.id.Length; i++)
                if (module.id[i] >= '0' && module.id[i] <= '9') h = h * 10u + (uint)(module.id[i] - '0');
            // With h = 12 the colour index is 12 % 6 = 0 and the style index below is 12 % 5 = 2,
            // "panels". The same id always gives the same look.
            module.wallColor = PastelWalls[h % (uint)PastelWalls.Length];
            module.wallStyle = CheerfulStyles[h % (uint)CheerfulStyles.Length];
        }

        // ================================================================
        //  MUEBLES
        // ================================================================
        public OpResult PlaceItem(string moduleId, string itemDefId, int gx, int gy, int rot, string hostId = null)
        {
            RulesData r = Rules;
            GameState s = State;
            ModuleInstance module = PlotLogic.Module(s, moduleId);
            ItemDef def = r.Item(itemDefId);
            if (module == null || def == null) return OpResult.Fail("No encontrado");
            // DecorLogic.CanPlace checks the footprint, rotation and host before anything is paid,
            // and its reason becomes the failure message.
            Check fits = DecorLogic.CanPlace(r, s, module, def, gx, gy, rot, hostId);
            if (!fits.ok) return OpResult.Fail(fits.reason);

            // An item kept in the bag is used first and costs nothing more. Only when the bag has
            // none is the price checked and paid.
            bool fromBag = Bag.Count(s, def.id) > 0;
            Cost price = Costs.Item(def);
            if (!fromBag && !Costs.CanAfford(s, price)) return OpResult.Fail(Costs.Missing(s, price));
            if (fromBag) Bag.Add(s, def.id, -1);
            else Costs.Pay(s, price);

            // Floor and rug items keep the rotation masked to 0–3, so rot 5 becomes 1. Every other
            // placement is stored unrotated, and only tabletop items keep the hostId.
            var inst = new ItemInstance
            {
                id = s.NewId("i"), def = def.id, gx = gx, gy = gy,
                rot = (def.placement == Placement.Floor || def.placement == Placement.Rug) ? rot & 3 : 0,
                hostId = def.placement == Placement.Tabletop ? hostId : null
            };
            // A new station starts at the level that StationLevels.FromRoom derives from its
            // room's level.
            if (def.kind == ItemKind.Station) inst.level = StationLevels.FromRoom(module.roomLevel);
            module.items.Add(inst);
            string msg = $"{def.name} colocado";
            // Portals pair in two steps. The first one placed stays pending. When a second one is
            // placed, Navigation.PendingPortal returns the waiting mate and its module, and both
            // links are set so each points at the other.
            if (def.kind == ItemKind.Portal)
            {
                var (destination, mate) = Navigation.PendingPortal(r, s, inst.id);
                if (mate != null)
                {
                    mate.link = inst.id;
                    inst.link = mate.id;
                    msg = $"Portal conectado: lleva a {r.Module(destination.def)?.name ?? "la otra habitación"} del piso {destination.level} y vuelve";
                }
                else msg = "Portal colocado: ahora entra en la habitación donde quieres que salga el otro";
            }
            Notify();
            return OpResult.Ok(msg, inst.id);
        }

        public OpResult RemoveItem(string moduleId, string itemId)
        {
            // The item has to be in the named module; one in another module is reported as not
            // found.
            ModuleInstance module = PlotLogic.Module(State, moduleId);
            ItemInstance inst = module?.items.FirstOrDefault(i => i.id == itemId);
            if (inst == null) return OpResult.Fail("No encontrado");
            // A linked portal's mate loses its link, so the mate falls back to the unpaired state
            // instead of pointing at an item that no longer exists.
            if (inst.link != null && PlotLogic.FindItemModule(State, inst.link, out ItemInstance mate) != null) mate.link = null;
            // Removes the item together with anything whose hostId is this item. Only items
            // resting directly on it go; nothing further down a chain is followed.
            module.items.RemoveAll(i => i.id == itemId || i.hostId == itemId);   // a table takes its cup with it
            // Any cat working at the removed item loses its station but stays in the room.
            foreach (CatInstance c in State.cats.Where(c => c.stationId == itemId)) c.stationId = null;
            Notify();
            return OpResult.Ok("Quitado");
        }

        /// <summary>Turns a floor or rug item 90 degrees (searching the turn that fits). Other placements do not rotate.</summary>
        public OpResult RotateItem(string itemId)
        {
            // Works from the item id alone; FindItemModule finds the module that holds the item.
            ModuleInstance module = PlotLogic.FindItemModule(State, itemId, out ItemInstance inst);
            ItemDef def = inst == null ? null : Rules.Item(inst.def);
            if (module == null || def == null) return OpResult.Fail("No encontrado");
            if (def.placement != Placement.Floor && def.placement != Placement.Rug) return OpResult.Fail("Este mueble no se gira");
            // Items resting on top would no longer line up after a turn, so they have to be taken
            // off first.
            if (module.items.Any(i => i.hostId == itemId)) return OpResult.Fail("Quita primero lo que tiene encima");
            DecorLogic.Footprint(def, inst.rot, out int w, out int h);
            // The current footprint's centre is kept so the item turns in place. For example, a
            // 2×1 item at (3,4) has its centre at (4, 4.5); if the turned footprint is 1×2, it
            // lands at (round 3.5, round 3.5), which is (4,4).
            double cx = inst.gx + w * 0.5, cy = inst.gy + h * 0.5;
            // The item is taken out of the module while trying the turns, so CanPlace does not see
            // it colliding with itself. Every failure path puts it back.
            module.items.Remove(inst);
            // Tries 90°, 180° and 270° in that order and keeps the first turn that fits.
            for (int turn = 1; turn <= 3; turn++)
            {
                int rot = (inst.rot + turn) & 3;
                DecorLogic.Footprint(def, rot, out int rw, out int rh);
                int gx = (int)Math.Round(cx - rw * 0.5), gy = (int)Math.Round(cy - rh * 0.5);
                if (!DecorLogic.CanPlace(Rules, State, module, def, gx, gy, rot, inst.hostId).ok) continue;
                inst.rot = rot; inst.gx = gx; inst.gy = gy;
                module.items.Add(inst);
                Notify();
                return OpResult.Ok($"{def.name} girado");
            }
            // No turn fits: the item goes back with its old position and rotation unchanged, and
            // no Changed is raised.
            module.items.Add(inst);
            return OpResult.Fail("No cabe girado aquí");
        }

        /// <summary>
        /// Puts a furniture item (and what is sitting on top of it) back into the bag,
        /// ready to place again somewhere else. The cookies it cost are NOT returned:
        /// that is what selling is for.
        /// </summary>
        public OpResult StoreItem(string itemId)
        {
            // The item and each item resting on it are added to the bag as one unit of their
            // definitions.
            ModuleInstance module = PlotLogic.FindItemModule(State, itemId, out ItemInstance inst);
            if (module == null || inst == null) return OpResult.Fail("No encontrado");
            foreach (ItemInstance top in module.items.Where(i => i.id == itemId || i.hostId == itemId).ToList())
                Bag.Add(State, top.def);
            string name = Rules.Item(inst.def)?.name ?? inst.def;
            // RemoveItem then deletes them from the module, unlinks portals and frees any cat at
            // the station. Its failure result is passed on as it stands.
            OpResult removed = RemoveItem(module.id, itemId);
            if (!removed.ok) return removed;
            return OpResult.Ok($"{name} guardado en el bolso");
        }

        /// <summary>Sells a furniture item: half its price in cookies, and the materials back in the bag at half.</summary>
        public OpResult SellItem(string itemId)
        {
            // Same lookup as StoreItem, but the definition is required because the refund is
            // worked out from it.
            ModuleInstance module = PlotLogic.FindItemModule(State, itemId, out ItemInstance inst);
            ItemDef def = inst == null ? null : Rules.Item(inst.def);
            if (module == null || def == null) return OpResult.Fail("No encontrado");
            // what is sitting on top of it goes back to the bag
            foreach (ItemInstance top in module.items.Where(i => i.hostId == itemId).ToList())
                Bag.Add(State, top.def);
            // Integer halving rounds down, so an item costing 25 cookies returns 12.
            int cookies = def.cookies / 2;
            State.cookies += cookies;
            foreach (KeyValuePair<string, int> material in def.materials)
                if (material.Value / 2 > 0) Bag.Add(State, material.Key, material.Value / 2);
            // RemoveItem raises Changed, so this method does not call Notify itself.
            RemoveItem(module.id, itemId);
            return OpResult.Ok($"{def.name} vendido"
                + (cookies > 0 ? $": +{cookies} cookies" : "")
                + (def.materials.Any(kv => kv.Value / 2 > 0) ? " y la mitad de sus materiales" : ""));
        }

        /// <summary>
        /// Uses the same halving as SellItem, for showing a sale price beforehand. A null
        /// definition gives 0.
        /// </summary>
        public static int SellCookies(ItemDef def) => def?.cookies / 2 ?? 0;

        /// <summary>
        /// A new account: the mansion has no cats, the explorer table becomes a plain
        /// recycler and the guide starts from the first step.
        /// </summary>
        public OpResult StartTutorial()
        {
            GameState s = State;
            // Every cat is removed, including ones only sitting in the collection, so the tutorial
            // starts with an empty book.
            s.cats.Clear();
            ModuleInstance lobby = Navigation.Lobby(s);
            ItemInstance stand = lobby?.items.FirstOrDefault(i => i.def == "explorer_table");
            // The explorer table in the lobby is turned into a recycler by changing its definition
            // in place; its position and id stay the same.
            if (stand != null) stand.def = "recycler";    // a plain recycler before the mission arrives
            // Both automatic helpers are switched off during the tutorial. SetTutorial switches
            // them back on when the tutorial ends.
            s.autoAssign = false;
            s.autoKibble = false;
            // Feeder servings are capped at 6, so the new player soon sees feeders need refilling.
            foreach (ItemInstance feeder in Pantry.Feeders(Rules, s))
                if (feeder.servings > 6) feeder.servings = 6;
            // Step 0 marks the tutorial as running, and CatchUp skips offline time while tutorial
            // is 0 or above.
            s.tutorial = 0;
            s.tutorialCat = null;
            Notify();
            return OpResult.Ok("Bienvenido a la mansión");
        }

        public OpResult SetTutorial(int step)
        {
            // A negative step ends the tutorial. The automatic helpers come back on only when
            // moving from a running tutorial to ended, so ending an already ended tutorial changes
            // nothing else.
            if (step < 0 && State.tutorial >= 0) { State.autoAssign = true; State.autoKibble = true; }
            State.tutorial = step;
            State.tutorialCat = null;
            Notify();
            return OpResult.Ok("");
        }

        /// <summary>First gift cat of the tutorial: preferably one of the cats each cook needs, otherwise any common cat at random.</summary>
        public OpResult GiftCat(IList<int> preferNumbers)
        {
            RulesData r = Rules;
            GameState s = State;
            // Only common cats can be gifted.
            var commons = r.cats.Where(c => c.rarity == Rarity.Common).ToList();
            // The preferred pool holds the commons whose card number is listed and that the player
            // does not own yet. If it ends up empty, any common is drawn at random.
            List<CatDef> wanted = preferNumbers != null
                ? commons.Where(c => preferNumbers.Contains(c.number) && s.cats.All(o => o.def != c.id)).ToList()
                : new List<CatDef>();
            List<CatDef> pool = wanted.Count > 0 ? wanted : commons;
            CatDef def = pool[rng.Next(pool.Count)];
            // The gift is a coin-flip sex and, like a pack cat, waits in the collection with isNew
            // set.
            var cat = new CatInstance { id = s.NewId("c"), def = def.id, sex = rng.NextDouble() < 0.5 ? Sex.Male : Sex.Female, moduleId = null, isNew = true };
            s.cats.Add(cat);
            // tutorialCat remembers this gift so the tutorial steps can refer to it; SetTutorial
            // and StartTutorial clear it.
            s.tutorialCat = cat.id;
            Notify();
            return OpResult.Ok($"Regalo: {def.name}", cat.id);
        }

        /// <summary>Puts items in the bag; deliveries brought by the mafia are counted.</summary>
        public OpResult GiveItems(Dictionary<string, int> items, bool byMafia)
        {
            // Each entry adds its count to the bag. A negative value would take units away, since
            // it is passed on unchanged.
            foreach (KeyValuePair<string, int> kv in items) Bag.Add(State, kv.Key, kv.Value);
            if (byMafia) State.mafiaDeliveries++;
            Notify();
            // The message lists each item by name, with "×N" only when more than one unit was
            // given.
            return OpResult.Ok(string.Join(", ", items.Select(kv => Bag.Name(Rules, kv.Key) + (kv.Value > 1 ? $" ×{kv.Value}" : ""))));
        }

        public OpResult AddDirt(string moduleId, int count)
        {
            ModuleInstance m = PlotLogic.Module(State, moduleId);
            if (m == null) return OpResult.Fail("No encontrado");
            // Grid W and D bound the random cell, and FloorBlocked marks cells covered by
            // furniture, which never get dirt.
            DecorLogic.GridSize g = DecorLogic.Grid(Rules, m);
            var blocked = DecorLogic.FloorBlocked(Rules, m);
            int made = 0;
            // At most 600 random tries, so a crowded floor returns fewer spots than asked for
            // instead of looping forever.
            for (int tries = 0; made < count && tries < 600; tries++)
            {
                int x = rng.Next(g.W), y = rng.Next(g.D);
                // A new spot must sit at least two cells away on some axis from every other spot
                // in this module. For example, with a spot at (5,5), a candidate at (6,6) is
                // rejected and one at (7,5) is allowed.
                if (blocked[x, y] || State.dirt.Any(d => d.moduleId == m.id && Math.Abs(d.gx - x) < 2 && Math.Abs(d.gy - y) < 2)) continue;
                State.dirt.Add(new DirtSpot { id = State.NewId("d"), moduleId = m.id, gx = x, gy = y });
                made++;
            }
            Notify();
            // The count reported is how many spots were actually made, which can be below count.
            return OpResult.Ok(made + " desechos");
        }

        public OpResult SetItemSkin(string moduleId, string itemId, string skin)
        {
            ModuleInstance m = PlotLogic.Module(State, moduleId);
            ItemInstance it = m?.items.FirstOrDefault(i => i.id == itemId);
            if (it == null) return OpResult.Fail("No encontrado");
            // The skin string is stored as given, with no check against the item's definition.
            it.skin = skin; Notify();
            return OpResult.Ok("Paisaje cambiado");
        }

        public OpResult SetFloorStyle(string moduleId, string style)
        {
            ModuleInstance m = PlotLogic.Module(State, moduleId);
            if (m == null) return OpResult.Fail("No encontrado");
            // The floor style string is stored as given; unlike wallpapers, it has no ownership
            // check.
            m.floorStyle = style;
            Notify();
            return OpResult.Ok("Suelo cambiado");
        }

        public OpResult PaintWalls(string moduleId, string color)
        {
            ModuleInstance m = PlotLogic.Module(State, moduleId);
            if (m == null) return OpResult.Fail("No encontrado");
            // Any colour string is accepted and replaces the pastel colour chosen by
            // CheerfulWalls.
            m.wallColor = color;
            Notify();
            return OpResult.Ok();
        }

        // ================================================================
        //  LOS GATOS
        // ================================================================

        CatInstance FindCat(string id) => State.cats.FirstOrDefault(c => c.id == id);

        /// <summary>Brings a cat of the collection into the house (a free room with space).</summary>
        public OpResult SummonCat(string catId, string moduleId = null)
        {
            // Cats whose moduleId is null live only in the collection book. This method gives them
            // a room.
            CatInstance c = FindCat(catId);
            if (c == null) return OpResult.Fail("No encontrado");
            // A cat already in the house is treated as success, and the call changes nothing.
            if (c.moduleId != null) return OpResult.Ok("Ya está en la casa");
            // With no module given, the room with the most free slots is used. A named module must
            // still have room.
            ModuleInstance m = moduleId != null ? PlotLogic.Module(State, moduleId) : HomeWithSpace();
            if (m == null || PlotLogic.CatsIn(State, m.id) >= PlotLogic.CatCapacity(Rules, m))
                return OpResult.Fail("No hay espacio en la casa: construye módulos o retira un gato");
            c.moduleId = m.id;
            c.isNew = false;
            Notify();
            return OpResult.Ok($"{Collection.DisplayName(Rules, c)} llegó a la casa", m.id);
        }

        /// <summary>Puts a cat back into the collection (it goes out of the house, it is not deleted).</summary>
        public OpResult RetireCat(string catId)
        {
            // The cat is kept with its tools and pregnancy; only its room and station are cleared.
            CatInstance c = FindCat(catId);
            if (c == null) return OpResult.Fail("No encontrado");
            c.moduleId = null;
            c.stationId = null;
            Notify();
            return OpResult.Ok($"{Collection.DisplayName(Rules, c)} vuelve al libro");
        }

        /// <summary>Names a cat (up to 20 letters) instead of calling it by its card name; an empty name puts the card name back.</summary>
        public OpResult RenameCat(string catId, string name)
        {
            CatInstance c = FindCat(catId);
            if (c == null) return OpResult.Fail("No encontrado");
            // The name is trimmed first, so surrounding spaces do not count toward the 20-letter
            // limit. A null name is treated as empty.
            name = (name ?? "").Trim();
            if (name.Length > 20) return OpResult.Fail("Máximo 20 letras");
            // An empty name stores a null nickname, and DisplayName then falls back to the card
            // name.
            c.nickname = name.Length == 0 ? null : name;
            Notify();
            return OpResult.Ok(name.Length == 0 ? "Vuelve a su nombre de carta" : $"Ahora se llama {name}");
        }

        /// <summary>
        /// Frees a cat for good: the tools it carried go back to the bag and the house
        /// gets the release value in cookies.
        /// </summary>
        public OpResult ReleaseCat(string catId)
        {
            CatInstance c = FindCat(catId);
            if (c == null) return OpResult.Fail("No encontrado");
            // tools is indexed by the profession's int value, and each entry holds the tool level,
            // where 0 means none. Each tool carried goes back to the bag under its profession and
            // level key.
            for (int i = 0; i < c.tools.Length; i++)
                if (c.tools[i] > 0) Bag.Add(State, Bag.ToolKey((Profession)i, c.tools[i]));
            // The cat is removed from the state for good. The release value comes from the rules
            // alone and does not depend on which cat it was.
            State.cats.Remove(c);
            int value = Collection.ReleaseValue(Rules);
            State.cookies += value;
            Notify();
            // c is still readable after removal from the list, so its display name can go into the
            // message.
            return OpResult.Ok($"{Collection.DisplayName(Rules, c)} fue liberado: +{value} cookies");
        }

        /// <summary>
        /// Breeding started by the player always takes the paid path, with full rule checks.
        /// </summary>
        public OpResult Breed(string catA, string catB) => Breed(catA, catB, false);

        /// <summary>
        /// Two cats breed. A paid breeding checks every rule and costs its price; a chance
        /// breeding only needs a male and a female that are free to breed. Either can fail;
        /// otherwise the kitten, of random sex, is born now or after the gestation time.
        /// </summary>
        public OpResult Breed(string catA, string catB, bool byChance)
        {
            // The chance path only needs opposite sexes and no blocker on either cat; the paid
            // path hands the full check to Breeding.CanBreed.
            CatInstance a = FindCat(catA), b = FindCat(catB);
            if (byChance)
            {
                if (a == null || b == null || a.sex == b.sex) return OpResult.Fail("Hace falta un macho y una hembra");
                string blocked = Breeding.Blocker(Rules, State, a) ?? Breeding.Blocker(Rules, State, b);
                if (blocked != null) return OpResult.Fail(blocked);
            }
            else
            {
                Check check = Breeding.CanBreed(Rules, State, a, b);
                if (!check.ok) return OpResult.Fail(check.reason);
            }

            // The female is chosen as mother, and the other cat is father. On the chance path the
            // sexes are known to differ, so one of them is female.
            CatInstance mother = a.sex == Sex.Female ? a : b;
            CatInstance father = ReferenceEquals(mother, a) ? b : a;
            // The breeding fee is paid only on the player path and before the roll, so a failed
            // paid breeding still costs its price.
            if (!byChance) Breeding.Pay(Rules, State);
            string names = $"{Collection.DisplayName(Rules, mother)} y {Collection.DisplayName(Rules, father)}";
            var result = new BreedResult { mother = mother, father = father };
            // A debug override set by DebugNextBreed wins over the real roll. It is cleared
            // straight away, so it applies to one breeding only.
            bool failed = nextBreedFail ?? rng.NextDouble() < Breeding.FailChance(Rules, mother, father);
            nextBreedFail = null;
            if (failed)
            {
                // both rest before trying again
                mother.breedAgainAt = father.breedAgainAt = State.gameHours + Rules.breeding.failCooldownHours;
                result.failed = true;
                result.message = $"No hubo suerte: {names} no tuvieron gatito. Pueden volver a intentarlo en {Rules.breeding.failCooldownHours} h";
            }
            else
            {
                // The kitten's card and sex are rolled now, even when the birth is delayed, and
                // stored in the Pregnancy.
                CatDef kitten = Breeding.RollKitten(Rules, mother, father, rng);
                Sex sex = rng.NextDouble() < 0.5 ? Sex.Male : Sex.Female;
                mother.lastBredAt = father.lastBredAt = State.gameHours;
                // With no gestation time, Breeding.Birth creates the kitten at once and provides
                // the message. Otherwise the mother carries a Pregnancy that records its due hour.
                if (Rules.breeding.gestationHours <= 0)
                {
                    var (born, line) = Breeding.Birth(Rules, State, mother, father.id, kitten.id, sex);
                    result.kitten = born;
                    result.message = line;
                }
                else
                {
                    mother.pregnancy = new Pregnancy
                    {
                        fatherId = father.id, kittenDef = kitten.id, kittenSex = sex,
                        bornAt = State.gameHours + Rules.breeding.gestationHours
                    };
                    result.message = $"{names} esperan un gatito: nace en {Rules.breeding.gestationHours} h";
                }
            }
            // Changed fires before Bred, so listeners see the pregnancy or the new kitten already
            // in State.
            Notify();
            Bred?.Invoke(result);
            return OpResult.Ok(result.message);
        }

        /// <summary>Tests only: tells the next breeding to fail (or succeed). Null again means real chance.</summary>
        bool? nextBreedFail;
        public void DebugNextBreed(bool fail) => nextBreedFail = fail;

        /// <summary>The owner picks the safe or the cheeky version of the breeding scene. No mechanic depends on it.</summary>
        public OpResult SetSafeBreeding(bool on)
        {
            // Only stores the choice for the breeding scene; nothing in this class reads
            // safeBreeding.
            State.safeBreeding = on;
            Notify();
            return OpResult.Ok(on ? "Escena de cría: versión segura" : "Escena de cría: versión pícara");
        }

        public OpResult SetWallStyle(string moduleId, string style)
        {
            ModuleInstance m = PlotLogic.Module(State, moduleId);
            // The style must be one of the rules' wallpapers, found by id.
            WallpaperDef def = Rules.wallpapers.FirstOrDefault(w => w.id == style);
            if (m == null || def == null) return OpResult.Fail("No encontrado");
            // Wallpapers with a cookie price need the pack bought first. Free ones, and any
            // wallpaper while free-build is on, can be used at once.
            if (def.cookies > 0 && !State.wallpapers.Contains(def.id) && !State.freeBuild)
                return OpResult.Fail($"{def.name} viene en un pack de la tienda");
            m.wallStyle = style;
            Notify();
            return OpResult.Ok();
        }

        public OpResult BuyWallpaperPack(string id)
        {
            WallpaperDef def = Rules.wallpapers.FirstOrDefault(w => w.id == id);
            // Only wallpapers with a price can be bought; free ones get this refusal.
            if (def == null || def.cookies <= 0) return OpResult.Fail("Ese papel tapiz es gratis");
            if (State.wallpapers.Contains(id)) return OpResult.Fail("Ya lo tienes");
            // cookies is truncated to int for the shortfall. For example, a price of 50 with 32.7
            // cookies shows 18 missing.
            if (!State.freeBuild && State.cookies < def.cookies) return OpResult.Fail($"Te faltan {def.cookies - (int)State.cookies} cookies");
            if (!State.freeBuild) State.cookies -= def.cookies;
            State.wallpapers.Add(id);
            Notify();
            return OpResult.Ok($"Pack {def.name} comprado: ya puedes usarlo en las paredes");
        }

        // ================================================================
        //  MERCADO
        //  Los anuncios viven en el servidor: aquí se avisa si estamos en
        //  linea, se confirma despues, y si falla se devuelven los materiales
        //  (nunca se cobra dos veces ni se pierde nada).
        // ================================================================
        public bool OnlineMarket { get; set; }
        /// <summary>
        /// Raised by MarketList only while OnlineMarket is true. The listener sends the listing and
        /// later answers with MarketListed or MarketListFailed.
        /// </summary>
        public event Action<Listing> ListingOut;
        /// <summary>
        /// Raised by MarketCancel for listings the server already knows, and answered later through
        /// MarketWithdrawn.
        /// </summary>
        public event Action<Listing> WithdrawOut;

        /// <summary>El servidor confirmo el anuncio: queda ligado a su numero.</summary>
        public void MarketListed(string localId, int serverId)
        {
            // Looks the listing up by its local id. An unknown id, for example one already
            // cancelled, is ignored.
            Listing l = State.market.mine.FirstOrDefault(x => x.id == localId);
            if (l == null) return;
            // A serverId above 0 marks the listing as known to the server. MarketCancel then
            // withdraws it through the server instead of locally.
            l.serverId = serverId; l.pending = false;
            Notify();
        }

        /// <summary>El servidor rechazo (sin conexion, etc.): devuelvo los materiales.</summary>
        public void MarketListFailed(string localId)
        {
            Listing l = State.market.mine.FirstOrDefault(x => x.id == localId);
            if (l == null) return;
            // A rejected listing is removed and its full quantity goes back to the bag, since
            // nothing was sold.
            State.market.mine.Remove(l);
            Bag.Add(State, l.item, l.qty);
            Notify();
        }

        /// <summary>Retirada resuelta: se hizo (vuelven los materiales) o quedo pendiente.</summary>
        public void MarketWithdrawn(int serverId, bool done)
        {
            // Withdrawals are matched by server id, because that is the id the server reports.
            Listing l = State.market.mine.FirstOrDefault(x => x.serverId == serverId);
            if (l == null) return;
            // On success the listing goes and its goods return to the bag. Otherwise only the
            // pending flag is cleared, so the player can ask to cancel again.
            if (done) { State.market.mine.Remove(l); Bag.Add(State, l.item, l.qty); }
            else l.pending = false;
            Notify();
        }

        /// <summary>Anuncios propios aun no confirmados (al conectar se reenvian).</summary>
        public List<Listing> MarketUnsent() => State.market.mine.Where(l => l.serverId == 0 && !l.pending).ToList();
        /// <summary>
        /// Marks a listing as in flight while a resend is under way.
        /// </summary>
        public void MarketSending(Listing l) => l.pending = true;
        /// <summary>
        /// Clears every in-flight flag, so listings caught by a lost connection can be resent or
        /// cancelled again.
        /// </summary>
        public void MarketResetPending() { foreach (Listing l in State.market.mine) l.pending = false; }

        /// <summary>Compra el anuncio entero.</summary>
        public OpResult MarketBuy(string listingId) =>
            BuyListing(listingId, State.market.offers.FirstOrDefault(x => x.id == listingId)?.qty ?? 0);

        public OpResult BuyListing(string listingId, int units)
        {
            Listing l = State.market.offers.FirstOrDefault(x => x.id == listingId);
            Check can = Market.CanBuy(State, l, units);
            if (!can.ok) return OpResult.Fail(can.reason);
            // The total is worked out in long before Market.Buy runs, so large quantities times
            // prices do not overflow int. For example, 100000 units at 50000 would exceed
            // int.MaxValue.
            long paid = (long)units * l.unitPrice;
            Market.Buy(Rules, State, l, units);
            Notify();
            return OpResult.Ok($"Compraste {units} {Bag.Name(Rules, l.item)} a {l.seller} por {paid} cookies");
        }

        public OpResult MarketList(string item, int qty, int unitPrice)
        {
            Check ok = Market.CanList(Rules, State, item, qty, unitPrice);
            if (!ok.ok) return OpResult.Fail(ok.reason);
            // Market.List creates the listing entry from the given item, quantity and price.
            Listing l = Market.List(Rules, State, item, qty, unitPrice);
            // Online, the listing is marked pending and handed to ListingOut. It stays pending
            // until the server confirms or rejects it.
            if (OnlineMarket)
            {
                l.pending = true;
                ListingOut?.Invoke(l);
            }
            Notify();
            return OpResult.Ok((OnlineMarket ? "Al mercado de jugadores: " : "En venta: ") + $"{qty} {Bag.Name(Rules, item)} a {unitPrice} cookies cada uno");
        }

        public OpResult MarketCancel(string listingId)
        {
            Listing l = State.market.mine.FirstOrDefault(x => x.id == listingId);
            if (l == null) return OpResult.Fail("No encontrado");
            // A listing still travelling to the server cannot be cancelled, because its server id
            // is not known yet.
            if (l.pending) return OpResult.Fail("Espera un momento: está yendo al mercado");
            // A listing the server knows is only marked pending here and withdrawn through
            // WithdrawOut. The goods come back in MarketWithdrawn once the server agrees.
            if (l.serverId > 0)
            {
                l.pending = true;
                WithdrawOut?.Invoke(l);
                Notify();
                return OpResult.Ok("Retirando el anuncio del mercado de jugadores…");
            }
            // A listing that never reached the server is removed here and now, and its goods
            // return to the bag.
            State.market.mine.Remove(l);
            Bag.Add(State, l.item, l.qty);
            Notify();
            return OpResult.Ok("Anuncio retirado: vuelve al bolso");
        }

        // ================================================================
        //  VECINOS
        // ================================================================
        public event Action<Letter> LetterOut;

        void Send(FriendState f, Letter letter)
        {
            // Only real neighbours get letters. Simulated friends, and unknown ids that give null,
            // are skipped without any error.
            if (f == null || !f.neighbour) return;
            // The letter is addressed from the friend's account and name, so callers fill in only
            // the kind and its contents.
            letter.account = f.account;
            letter.to = f.name;
            LetterOut?.Invoke(letter);
        }

        /// <summary>El servidor entrega una carta para este jugador.</summary>
        public bool ReceiveLetter(int letterId, string kind, string from, int cookies, string item, int qty, string attack, List<string> events, int listing = 0)
        {
            // Friends.Receive applies the letter and reports whether anything changed. Changed is
            // raised only then, so duplicate or empty letters cause no refresh.
            bool changed = Friends.Receive(Rules, State, letterId, kind, from, cookies, item, qty, attack, rng, events, listing);
            if (changed) Notify();
            return changed;
        }

        /// <summary>La lista de vecinos del servidor sustituye a los simulados (o se quedan los simulados si no hay).</summary>
        public void SetNeighbours(List<NeighbourInfo> list, long nowUnix)
        {
            // A server list replaces the friends with real neighbours, timed by nowUnix. A null
            // list brings back the simulated friends.
            if (list != null) Friends.SyncNeighbours(State, list, nowUnix);
            else Friends.RestoreSimulated(Rules, State, rng);
            Notify();
        }

        /// <summary>Avisa al vecino de que lo visitaste.</summary>
        public void Visited(string friendId)
        {
            // Only sends a visit letter; this house's state does not change, so no Changed is
            // raised.
            Send(Friends.Friend(State, friendId), new Letter { kind = "visita" });
        }

        public OpResult GiftFriend(string friendId, int cookies)
        {
            FriendState f = Friends.Friend(State, friendId);
            // Friends.CanGift checks the friend and the amount before anything is taken.
            Check ck = Friends.CanGift(Rules, State, f, cookies);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            // Cookies are taken in full even with freeBuild on, and the day is recorded so the
            // friend's gift limit can apply.
            State.cookies -= cookies;
            f.lastGiftDay = Friends.Day(State);
            Send(f, new Letter { kind = "regalo", cookies = cookies });
            Friends.Log(State, $"Regalaste {cookies} cookies a {f.name} (lo lleva la mafia)");
            Notify();
            return OpResult.Ok($"La mafia lleva tu regalo a {f.name}: {cookies} cookies");
        }

        public OpResult HelpFriend(string friendId, string item, int qty)
        {
            FriendState f = Friends.Friend(State, friendId);
            Check ck = Friends.CanHelp(Rules, State, f, item, qty);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            // The items leave the bag before the letter goes out, and the help day is recorded
            // against the friend.
            Bag.Add(State, item, -qty);
            f.lastHelpDay = Friends.Day(State);
            Send(f, new Letter { kind = "ayuda", item = item, qty = qty });
            Friends.Log(State, $"Ayudaste a {f.name} con {qty} {Bag.Name(Rules, item)}");
            Notify();
            return OpResult.Ok($"La mafia lleva {qty} {Bag.Name(Rules, item)} a {f.name}");
        }

        /// <summary>Pide a los amigos un material.</summary>
        public OpResult AskHelp(string item)
        {
            // Only one request is kept at a time; a new item replaces the previous one.
            if (string.IsNullOrEmpty(item)) return OpResult.Fail("Elige qué pedir");
            State.helpRequest = item;
            Notify();
            return OpResult.Ok($"Pediste {Bag.Name(Rules, item)} a tus amigos: el primero que pueda te mandará hasta {Rules.social.helpMaxItems}");
        }

        public OpResult StartSabotage(string friendId)
        {
            FriendState f = Friends.Friend(State, friendId);
            Check ck = Friends.CanSabotage(Rules, State, f);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            // The sabotage fee is skipped in free-build mode. The attack day is recorded on the
            // target either way.
            if (!State.freeBuild) State.cookies -= Rules.social.sabotageCookies;
            // Friends.Deal creates the face-down card game aimed at this friend. It stays in
            // State.sabotage until a card is flipped.
            State.sabotage = Friends.Deal(f.id, rng);
            f.lastAttackDay = Friends.Day(State);
            Notify();
            return OpResult.Ok("La mafia reparte 5 cartas boca abajo: elige una");
        }

        public OpResult FlipSabotageCard(int index)
        {
            SabotageGame g = State.sabotage;
            // A negative flipped value means no card has been turned yet. Once one is turned,
            // flipped holds its index and further flips are refused.
            if (g == null || g.flipped >= 0 || index < 0 || index >= g.cards.Count) return OpResult.Fail("No hay cartas que dar vuelta");
            FriendState f = Friends.Friend(State, g.friendId);
            g.flipped = index;
            SabotageCard card = g.cards[index];
            switch (card)
            {
                case SabotageCard.Dirt:
                    // The three attack cards leave the friend paralysed for 2 to 6 game hours from
                    // now; for example, a roll of 0.5 gives now + 4. The attack kind travels in
                    // the letter.
                    f.repairedAt = State.gameHours + 2 + rng.NextDouble() * 4;
                    Send(f, new Letter { kind = "sabotaje", attack = "dirt" });
                    g.result = $"¡Suciedad! La casa de {f.name} queda llena de manchas y paralizada";
                    break;
                case SabotageCard.PowerCut:
                    f.repairedAt = State.gameHours + 2 + rng.NextDouble() * 4;
                    Send(f, new Letter { kind = "sabotaje", attack = "power" });
                    g.result = $"¡Apagón! A {f.name} se le cortó la luz y su casa queda paralizada";
                    break;
                case SabotageCard.Theft:
                {
                    f.repairedAt = State.gameHours + 2 + rng.NextDouble() * 4;
                    Send(f, new Letter { kind = "sabotaje", attack = "theft" });
                    // half the victim's meals and part of its jar come to this house
                    int meals = f.pantryMeals / 2, jars = System.Math.Min(Rules.social.theftJarMax, f.jarCookies / 4);
                    f.pantryMeals -= meals; f.jarCookies -= jars;
                    // The stolen meals go into this house's pantry as kibble, whatever food the
                    // victim had.
                    Pantry.Store(Rules, State, "kibble", meals);
                    State.cookies += jars;
                    g.result = $"¡Robo! Tu mafia le quitó a {f.name} {meals} comidas y {jars} cookies, y te las quedas";
                    break;
                }
                case SabotageCard.Loss:
                {
                    // The losing card turns a random one of the three attacks on the local player
                    // instead.
                    string lose = new[] { "dirt", "power", "theft" }[rng.Next(3)];
                    Friends.AttackPlayer(Rules, State, lose, $"la mafia (carta perdedora)", rng);
                    g.result = "¡Carta perdedora! La mafia te sabotea a ti";
                    break;
                }
                // Any card not handled above grants the guards count from the rules.
                default:   // Guards
                    State.guards = Rules.social.guards;
                    g.result = $"Carta de defensa: 2 guardias de la mafia cuidan tu casa hasta que paren un ataque";
                    break;
            }
            // Whatever the card, its outcome goes into the friends log as well as into the result.
            Friends.Log(State, g.result);
            Notify();
            return OpResult.Ok(g.result);
        }

        /// <summary>Arregla los fusibles del apagón a clics.</summary>
        public OpResult ClickFuse()
        {
            // Only works during a power cut.
            if (!State.powerCut) return OpResult.Fail("La luz funciona");
            // fuseLeft below 0 means the repair has not started, so the first click only sets the
            // full repair time. Later clicks subtract. For example, repair 10 and click 3 go 10,
            // 7, 4, 1, −2, so the fifth click restores power.
            if (State.fuseLeft < 0) State.fuseLeft = Rules.social.fuseRepairMinutes;
            else State.fuseLeft -= Rules.social.fuseClickMinutes;
            // Once power is back, fuseLeft goes back to −1, ready for the next power cut.
            if (State.fuseLeft <= 0) { State.powerCut = false; State.fuseLeft = -1; Friends.Log(State, "Fusibles reparados: vuelve la luz"); }
            Notify();
            return OpResult.Ok(State.powerCut ? $"Reparando fusibles: {System.Math.Ceiling(State.fuseLeft)} min" : "¡Luz!");
        }

        /// <summary>El ataque del escondite se resuelve dando de comer a cada gato escondido.</summary>
        public OpResult FeedHiddenCat(string catId)
        {
            AttackState a = State.attack;
            // Only cats listed as hidden by the current attack can be fed, each of them once.
            if (a == null || !a.hidden.Contains(catId)) return OpResult.Fail("Ese gato no está escondido");
            if (a.fedIds.Contains(catId)) return OpResult.Fail("Ya comió");
            // Feeding waits until Friends.Repaired reports the sabotage damage fixed.
            if (!Friends.Repaired(Rules, State)) return OpResult.Fail("Primero repara el daño del sabotaje");
            // Each feeding uses the best meal in the pantry. With an empty pantry, nothing is fed.
            string meal = Pantry.Best(Rules, State, ConsumableKind.Meal);
            if (meal == null) return OpResult.Fail("No hay comida en la despensa");
            Pantry.Remove(State, meal);
            a.fedIds.Add(catId);
            // The attack ends once the fed count reaches the number of hidden cats, and
            // State.attack goes back to null.
            if (a.fed >= a.hidden.Count) { State.attack = null; Friends.Log(State, "Los gatos salen de su escondite: la casa vuelve a la normalidad"); }
            Notify();
            return OpResult.Ok(State.attack == null ? "¡La casa vuelve a la normalidad!" : $"Comió y se calmó ({a.fed}/{a.hidden.Count})");
        }

        /// <summary>Debug: makes the local player the victim of a sabotage (for offline tests).</summary>
        public OpResult DebugAttackMe(string kind)
        {
            // Friends.AttackPlayer returns null when the house is already paralysed and "guarded"
            // when guards stop the attack. Any other value means the attack landed.
            string built = Friends.AttackPlayer(Rules, State, kind, $"Pelusa (debug)", rng);
            Notify();
            return built != null ? OpResult.Ok(built == "guarded" ? "Los guardias pararon el ataque" : $"Sabotaje: {kind}") : OpResult.Fail("La casa ya está paralizada");
        }

        /// <summary>The Steam market needs the online account, so offline there is nothing to sell on it.</summary>
        public OpResult SellCatOnSteam(string catId)
        {
            // Always refuses and never looks at the cat.
            return OpResult.Fail("El Mercado de Steam llega con la fase online. " +
                "Un gato herido, cansado, embarazado o creciendo no se podrá vender.");
        }

        public OpResult MarkSeen(string catId)
        {
            CatInstance c = FindCat(catId);
            // A missing cat, or one already seen, returns success without raising Changed.
            if (c == null || !c.isNew) return OpResult.Ok();
            c.isNew = false;
            Notify();
            return OpResult.Ok();
        }

        // ================================================================
        //  HERRAMIENTAS Y CONSUMIBLES
        // ================================================================
        public OpResult EquipTool(string catId, string toolKey)
        {
            CatInstance c = FindCat(catId);
            // The tool key has to parse into a profession and a level; otherwise the call fails as
            // not found.
            if (c == null || !Bag.TryParseTool(toolKey, out Profession p, out int level)) return OpResult.Fail("No encontrado");
            if (Bag.Count(State, toolKey) <= 0) return OpResult.Fail("No tienes esa herramienta");
            // A stressed cat can still be given a tool in an empty slot, but cannot swap one it
            // already holds.
            if (c.stressed && c.tools[(int)p] > 0) return OpResult.Fail("Está estresado: no se le puede cambiar la herramienta hasta que descanse y la casa esté limpia");
            Bag.Add(State, toolKey, -1);
            // One unit of the new tool leaves the bag and any tool already in that slot goes back,
            // so tools are swapped and never lost.
            if (c.tools[(int)p] > 0) Bag.Add(State, Bag.ToolKey(p, c.tools[(int)p]));
            c.tools[(int)p] = level;
            Notify();
            return OpResult.Ok($"{Collection.DisplayName(Rules, c)} usa {Bag.Name(Rules, toolKey)}: habilidad {Economy.SkillForTool(Rules, level)}");
        }

        public OpResult UnequipTool(string catId, Profession profession)
        {
            CatInstance c = FindCat(catId);
            if (c == null || c.tools[(int)profession] == 0) return OpResult.Fail("No tiene esa herramienta");
            // A stressed cat cannot put a tool down at all.
            if (c.stressed) return OpResult.Fail("Está estresado: no se le puede quitar la herramienta hasta que descanse y la casa esté limpia");
            Bag.Add(State, Bag.ToolKey(profession, c.tools[(int)profession]));
            c.tools[(int)profession] = 0;
            Notify();
            return OpResult.Ok("Herramienta guardada en el bolso");
        }

        /// <summary>Spends one unit of a consumable: a meal/drink buff on a cat, or a house-wide speed buff.</summary>
        public OpResult UseConsumable(string key, string catId = null)
        {
            ConsumableDef def = Rules.Consumable(key);
            if (def == null) return OpResult.Fail("Eso no se consume");
            // The bag must hold at least one unit. It is only taken after the kind-specific checks
            // below have passed.
            if (Bag.Count(State, key) <= 0) return OpResult.Fail($"No te quedan: {def.name.ToLowerInvariant()}");
            CatInstance cat = FindCat(catId);
            string line;
            switch (def.kind)
            {
                // A house buff replaces any running one and ends def.hours from now. For example,
                // speed 0.25 for 2 h reads "+25%".
                case ConsumableKind.House:
                    State.houseBuff = def.speed;
                    State.houseBuffUntil = State.gameHours + def.hours;
                    line = $"{def.name}: +{(int)Math.Round(def.speed * 100)}% para toda la casa durante {def.hours} h";
                    break;
                case ConsumableKind.Meal:
                case ConsumableKind.Drink:
                    // Meals and drinks need a cat that is in the house. Each kind sets its own
                    // buff and end hour on the cat, so both can run at once.
                    if (cat == null || cat.moduleId == null) return OpResult.Fail("Haz clic en un gato de la casa");
                    if (def.kind == ConsumableKind.Meal) { cat.mealBuff = def.speed; cat.mealBuffUntil = State.gameHours + def.hours; }
                    else { cat.drinkBuff = def.speed; cat.drinkBuffUntil = State.gameHours + def.hours; }
                    // A food with zero speed gives no buff, and only says the cat ate it.
                    line = Collection.DisplayName(Rules, cat) + (def.speed > 0
                        ? $": +{(int)Math.Round(def.speed * 100)}% de velocidad durante {def.hours} h"
                        : $" comió {def.name.ToLowerInvariant()}");
                    break;
                // Rations only need a cat. They use up a unit and report it; this method sets no
                // state on the cat.
                default:   // Ration
                    if (cat == null) return OpResult.Fail("Haz clic en un explorador");
                    line = $"{def.name} lista para la próxima expedición de {Collection.DisplayName(Rules, cat)}";
                    break;
            }
            // The unit is taken only when every check above has passed, so failures cost nothing.
            Bag.Add(State, key, -1);
            Notify();
            return OpResult.Ok(line);
        }

        /// <summary>Puts a consumable in a hotbar slot, or empties it (empty key).</summary>
        public OpResult SetHotbarSlot(int slot, string key)
        {
            while (State.hotbar.Count < 8) State.hotbar.Add("");
            // The slot has to be 0 to 7 once the hotbar is padded.
            if (slot < 0 || slot >= State.hotbar.Count) return OpResult.Fail("Casilla inválida");
            if (!string.IsNullOrEmpty(key) && Rules.Consumable(key) == null) return OpResult.Fail("Solo consumibles en la barra");
            // A consumable sits in one slot at most: any slot already holding the key is cleared
            // before the new slot is set.
            if (!string.IsNullOrEmpty(key))   // one slot per item
                for (int i = 0; i < State.hotbar.Count; i++) if (State.hotbar[i] == key) State.hotbar[i] = "";
            // A null or empty key clears the slot.
            State.hotbar[slot] = key ?? "";
            Notify();
            return OpResult.Ok();
        }

        // ================================================================
        //  TIENDA
        // ================================================================
        /// <summary>Buys a bundle of packs and opens them one after another.</summary>
        public OpResult BuyPacks(int count)
        {
            // A matching bundle sets the price; otherwise each pack costs the single-pack price.
            // For example, 7 packs with no 7-pack bundle at 50 each cost 350.
            int price = Rules.shop.packBundles.FirstOrDefault(b => b.count == count)?.cookies
                ?? count * Rules.packs.price;
            if (!State.freeBuild && State.cookies < price) return OpResult.Fail($"Te faltan {price - (int)State.cookies} cookies");
            // Payment is taken once for the whole bundle; each RollPack below then records one
            // pack and raises Changed.
            if (!State.freeBuild) State.cookies -= price;
            OpResult first = null;
            // Packs are opened one after another. With count 1 the single pack's own message is
            // returned; for other counts a summary is returned.
            for (int i = 0; i < count; i++) first = RollPack();
            return count == 1 ? first : OpResult.Ok($"{count} sobres abiertos: mira el libro");
        }

        public OpResult BuyItem(string key, int quantity)
        {
            // The consumable's shop price wins. Only when it has none is a decor item's cookie
            // price used, and anything else cannot be bought.
            int price = Rules.Consumable(key)?.shopCookies ?? 0;
            if (price == 0 && Rules.Item(key) is ItemDef def && def.kind == ItemKind.Decor) price = def.cookies;
            if (price <= 0 || quantity <= 0) return OpResult.Fail("Eso no se vende en la tienda");
            // Total cost is price × quantity; for example, 3 units at 20 cost 60. Free-build mode
            // skips the charge but still fills the bag.
            int cost = price * quantity;
            if (!State.freeBuild && State.cookies < cost) return OpResult.Fail($"Te faltan {cost - (int)State.cookies} cookies");
            if (!State.freeBuild) State.cookies -= cost;
            Bag.Add(State, key, quantity);
            Notify();
            return OpResult.Ok($"+{quantity} {Bag.Name(Rules, key)} al bolso");
        }

        public OpResult BuyCookies(int offerIndex)
        {
            // Always refuses; the offer index is not used.
            return OpResult.Fail("Comprar cookies con dinero real llega con Steam, en la fase online");
        }

        // ================================================================
        //  ENCARGOS
        // ================================================================
        public OpResult DeliverOrder(string orderId)
        {
            OrderInstance order = State.orders.FirstOrDefault(x => x.id == orderId);
            // An order whose lines are empty is a slot waiting for its next order, so it cannot be
            // delivered.
            if (order == null || order.lines.Count == 0) return OpResult.Fail("No hay encargo");
            if (!Orders.CanDeliver(State, order)) return OpResult.Fail("Te faltan cosas para este encargo");
            // Every line's quantity leaves the bag; Orders.CanDeliver has already confirmed they
            // are all there.
            foreach (OrderLine line in order.lines) Bag.Add(State, line.item, -line.qty);
            State.cookies += order.reward;
            string line2 = $"Encargo entregado: +{order.reward} cookies";
            if (order.bonus != null) { Bag.Add(State, order.bonus); line2 += $" + {Bag.Name(Rules, order.bonus)}"; }
            // The order object stays in State.orders as a slot. Emptying its lines and setting
            // availableAt tells Orders.Refresh when to fill it again.
            order.lines.Clear();                       // the slot is free right away
            // The refresh delay is in minutes and is turned into game hours. For example, 30
            // minutes makes the slot available 0.5 h from now.
            order.availableAt = State.gameHours + Rules.orders.refreshDeliveredMinutes / 60.0;
            State.ordersDelivered++;
            Notify();
            return OpResult.Ok(line2);
        }

        /// <summary>No quiero este pedido: nada de cookies y llega otro antes.</summary>
        public OpResult DiscardOrder(string orderId)
        {
            OrderInstance order = State.orders.FirstOrDefault(x => x.id == orderId);
            if (order == null || order.lines.Count == 0) return OpResult.Fail("No hay encargo");
            order.lines.Clear();
            // A discarded order pays nothing; its slot refills after the discard delay in the
            // rules.
            order.availableAt = State.gameHours + Rules.orders.refreshDiscardedMinutes / 60.0;
            Notify();
            return OpResult.Ok($"Encargo descartado: llega otro en 1 h");
        }

        // ================================================================
        //  TRABAJO DE LA CASA
        // ================================================================
        /// <summary>Turns auto-assign on or off: free cats take free stations of their own module.</summary>
        public OpResult SetAutoAssign(bool on)
        {
            // Only the flag changes here. AutoAssign reads it at the start of each Tick.
            State.autoAssign = on;
            Notify();
            return OpResult.Ok();
        }

        /// <summary>Acaricia un gato: trabaja más rápido durante un rato.</summary>
        public OpResult PetCat(string catId)
        {
            CatInstance c = FindCat(catId);
            // Care.CanPet decides whether the cat can be petted, including a missing cat, before
            // Care.Pet applies the bonus.
            Check ck = Care.CanPet(Rules, State, c);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            Care.Pet(Rules, State, c);
            Notify();
            return OpResult.Ok($"{Collection.DisplayName(Rules, c)} ronronea: +{(int)System.Math.Round(Rules.economy.petBonus * 100)}% durante {Rules.economy.petHours} h");
        }

        /// <summary>El gato se baña en una bañera o ducha; hace falta agua.</summary>
        public OpResult Bathe(string catId, string itemId)
        {
            CatInstance c = State.cats.FirstOrDefault(x => x.id == catId);
            // Bathing and playing need a cat that is in the house, at an item whose need kind
            // matches.
            if (c == null || c.moduleId == null) return OpResult.Fail("Ese gato no está en la casa");
            PlotLogic.FindItemModule(State, itemId, out ItemInstance item);
            if (item == null || Rules.Item(item.def)?.need != NeedKind.Hygiene)
                return OpResult.Fail("Eso no es una bañera ni una ducha");
            // Baths also need water, which the water bill controls.
            if (!Wellbeing.CanBathe(State)) return OpResult.Fail("Sin agua: paga la factura");
            Wellbeing.Bathe(Rules, State, c, item);
            Notify();
            return OpResult.Ok($"{Collection.DisplayName(Rules, c)} está limpio");
        }

        /// <summary>El gato juega en un rascador.</summary>
        public OpResult PlayAt(string catId, string itemId)
        {
            CatInstance c = State.cats.FirstOrDefault(x => x.id == catId);
            if (c == null || c.moduleId == null) return OpResult.Fail("Ese gato no está en la casa");
            PlotLogic.FindItemModule(State, itemId, out ItemInstance item);
            if (item == null || Rules.Item(item.def)?.need != NeedKind.Fun)
                return OpResult.Fail("Eso no es un rascador");
            Wellbeing.Play(Rules, c);
            Notify();
            return OpResult.Ok($"{Collection.DisplayName(Rules, c)} se divirtió");
        }

        /// <summary>El gato cansado se acuesta en su cama y descansa antes.</summary>
        public OpResult RestInBed(string catId)
        {
            // Only tired cats can be sent to bed.
            CatInstance c = FindCat(catId);
            if (c == null) return OpResult.Fail("No encontrado");
            if (!c.tired) return OpResult.Fail($"{Collection.DisplayName(Rules, c)} no está cansado");
            c.bedRest = true;
            // A pending rest end is pulled in to at most bedRestHours from now, and never pushed
            // later. For example, at hour 10 with rest until 14 and bedRestHours 0.083, rest ends
            // at about 10.083.
            if (c.restUntil > State.gameHours) c.restUntil = System.Math.Min(c.restUntil, State.gameHours + Rules.economy.bedRestHours);
            Notify();
            return OpResult.Ok(Collection.DisplayName(Rules, c) + " se acuesta: descansa en 5 minutos"
                + (c.missedMeals + c.missedDrinks > 0 ? " cuando coma y beba" : ""));
        }

        /// <summary>Sube un modulo a su siguiente nivel de habitacion: paga los materiales y queda en obra.</summary>
        public OpResult UpgradeModule(string moduleId)
        {
            ModuleInstance m = PlotLogic.Module(State, moduleId);
            // Rooms.CanUpgrade decides whether the module exists and can go up a level.
            Check ck = Rooms.CanUpgrade(Rules, State, m);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            RoomUpgrade next = Rooms.Next(Rules, m);
            // Paid upgrades take their materials from the bag and set upgradeHoursLeft without
            // changing the level here. Free-build upgrades set the new room level at once.
            if (!State.freeBuild)
            {
                foreach (KeyValuePair<string, int> row in Rooms.Cost(Rules, m, next)) Bag.Add(State, row.Key, -row.Value);
                m.upgradeHoursLeft = Rooms.UpgradeHours(Rules, State, next);
            }
            else m.roomLevel = next.level;
            Notify();
            string name = Rules.Module(m.def)?.name ?? "Módulo";
            // The message depends on whether construction hours were set.
            return OpResult.Ok(m.upgradeHoursLeft > 0
                ? $"{name}: mejora a nivel {next.level} en obra ({m.upgradeHoursLeft:0.###} h de constructor)"
                : $"{name} sube a nivel {next.level}");
        }

        // ---------- COMIDA: CALDERA Y CROQUETAS ----------

        public OpResult MoveToPantry(string key, int qty)
        {
            // Only food that Pantry.Holds accepts can go to the feeders.
            if (!Pantry.Holds(Rules, key)) return OpResult.Fail("En los comederos solo va comida");
            // The amount is limited to what the bag holds. For example, asking for 10 with 4 in
            // the bag moves 4.
            qty = System.Math.Min(qty, Bag.Count(State, key));
            if (qty <= 0) return OpResult.Fail("No tienes eso en el bolso");
            Bag.Add(State, key, -qty);
            // Pantry.Store reports how many units it placed, and the message is chosen by that
            // count.
            int kept = Pantry.Store(Rules, State, key, qty);
            Notify();
            return kept > 0 ? OpResult.Ok($"{kept} {Bag.Name(Rules, key)} a los comederos") : OpResult.Fail("No hay comedero libre para eso");
        }

        public OpResult FillFeeder(string moduleId, string itemId, string key)
        {
            RulesData r = Rules;
            GameState s = State;
            ModuleInstance m = PlotLogic.Module(s, moduleId);
            ItemInstance item = m?.items.FirstOrDefault(i => i.id == itemId);
            // Pantry.CapacityOf sets the feeder's limit; an item with no capacity is not a feeder.
            int capacity = Pantry.CapacityOf(r, item);
            if (item == null || capacity <= 0) return OpResult.Fail("Eso no es un comedero");
            if (!Pantry.Holds(r, key)) return OpResult.Fail("En el comedero solo va comida");
            int holding = Bag.Count(s, key);
            if (holding <= 0) return OpResult.Fail($"No te quedan: {Bag.Name(r, key)}");
            // A feeder holds one food at a time. While it has servings, only the same food can be
            // added.
            if (item.servings > 0 && item.food != key) return OpResult.Fail($"Este comedero tiene {Bag.Name(r, item.food)}: espera a que se vacíe o usa otro");
            // The fill can use up to the whole bag stock. Only the amount actually added leaves
            // the bag.
            int kept = Pantry.Fill(r, item, key, holding);
            if (kept <= 0) return OpResult.Fail("El comedero está lleno");
            Bag.Add(s, key, -kept);
            Notify();
            return OpResult.Ok($"Comedero: +{kept} {Bag.Name(r, key)} ({item.servings}/{capacity})", item.id);
        }

        /// <summary>The owner empties a litter box by hand.</summary>
        public OpResult CleanLitter(string itemId)
        {
            PlotLogic.FindItemModule(State, itemId, out ItemInstance box);
            // Litter.IsBox decides whether the item is a litter box, including when no item was
            // found.
            if (!Litter.IsBox(Rules, box)) return OpResult.Fail("Eso no es un arenero");
            // self-cleaning boxes need no hand
            if (Rules.Item(box.def).litterUses <= 0) return OpResult.Fail("Este arenero se limpia solo");
            box.litterUsed = 0;
            Notify();
            return OpResult.Ok("Arenero limpio");
        }

        public OpResult TakeFromPantry(string key, int qty)
        {
            // The amount is limited to what the pantry holds before it is moved to the bag.
            qty = System.Math.Min(qty, Pantry.Count(State, key));
            if (qty <= 0) return OpResult.Fail("No hay eso en la despensa");
            Pantry.Remove(State, key, qty);
            Bag.Add(State, key, qty);
            Notify();
            return OpResult.Ok($"{qty} {Bag.Name(Rules, key)} al bolso");
        }

        public OpResult SetAutoKibble(bool on)
        {
            // Only the flag changes here; the kibble purchases happen elsewhere.
            State.autoKibble = on;
            Notify();
            return OpResult.Ok(on ? "Compra automática de croquetas: SÍ" : "Compra automática de croquetas: NO");
        }

        /// <summary>Finishes the first dish of a station by hand.</summary>
        public OpResult CookByHand(string stationId)
        {
            PlotLogic.FindItemModule(State, stationId, out ItemInstance station);
            // Crafting.CanCookByHand checks the station, including a missing one, before the first
            // queued dish is finished.
            Check ck = Crafting.CanCookByHand(Rules, State, station);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            string done = Crafting.FinishFirst(Rules, State, station);
            Notify();
            return OpResult.Ok($"¡Hecho a mano! {done} listo");
        }

        /// <summary>
        /// Runs at the start of every Tick while autoAssign is on, and returns how many cats got a
        /// station so Tick can decide whether to notify.
        /// </summary>
        int AutoAssign()
        {
            if (!State.autoAssign) return 0;
            int n = 0;
            foreach (ModuleInstance m in State.modules)
            foreach (ItemInstance station in m.items)
            {
                // Only stations that are free are filled, and only with cats living in the same
                // module.
                if (Rules.Item(station.def)?.kind != ItemKind.Station) continue;
                if (State.cats.Any(c => c.stationId == station.id)) continue;                // someone already there
                // The station's profession picks which tool slot to compare. A station with no
                // profession falls back to the enum's default value.
                int p = (int)Rules.Item(station.def).profession.GetValueOrDefault();
                // Candidates are cats in this room with no station that Crafting.Present counts as
                // present. Among them, the one with the highest tool level for this profession
                // takes the station, and on a tie the earliest in State.cats wins.
                CatInstance free = State.cats.Where(c => c.moduleId == m.id && c.stationId == null && Crafting.Present(State, c))
                                             .OrderByDescending(c => c.tools[p]).FirstOrDefault();   // best tool wins the job
                if (free != null) { free.stationId = station.id; n++; }
            }
            return n;
        }

        public OpResult QueueRecipe(string stationId, string recipeId)
        {
            PlotLogic.FindItemModule(State, stationId, out ItemInstance station);
            RecipeDef recipe = Rules.Recipe(recipeId);
            if (station == null || recipe == null) return OpResult.Fail("No encontrado");
            Check ck = Crafting.CanQueue(Rules, State, station, recipe);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            // The recipe's inputs leave the bag when the job is queued, not when it is made.
            // CancelJob gives them back.
            foreach (KeyValuePair<string, int> kv in recipe.inputs) Bag.Add(State, kv.Key, -kv.Value);
            station.queue.Add(new CraftJob { recipe = recipe.id });
            Notify();
            // The job is queued even with no cat present at the station; the message then warns
            // that one is missing.
            return OpResult.Ok($"En cola: {recipe.name}" + (Crafting.Present(State, Crafting.CatAt(State, station)) ? "" : " (falta un gato en la estación)"));
        }

        public OpResult CancelJob(string stationId, int index)
        {
            PlotLogic.FindItemModule(State, stationId, out ItemInstance station);
            // The index has to point at a job in the station's queue.
            if (station == null || index < 0 || index >= station.queue.Count) return OpResult.Fail("No encontrado");
            RecipeDef recipe = Rules.Recipe(station.queue[index].recipe);
            // Inputs come back only while the recipe is still defined; the job is removed either
            // way.
            if (recipe != null) foreach (KeyValuePair<string, int> kv in recipe.inputs) Bag.Add(State, kv.Key, kv.Value);
            station.queue.RemoveAt(index);
            Notify();
            return OpResult.Ok("Cancelado: se devolvieron los materiales");
        }

        // ---------- EXPEDICIONES ----------
        public OpResult StartExpedition(string catId, int level, IList<string> gear)
        {
            CatInstance c = FindCat(catId);
            Check ck = Expeditions.CanStart(Rules, State, c, level, gear);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            ExpeditionLevel lvl = Expeditions.Level(Rules, level);
            // Some levels need a map, which is used up when the trip starts.
            string map = Expeditions.MapFor(Rules, level);
            if (map != null) Bag.Add(State, map, -1);
            // The trip's speed comes from the level of the station the cat sits at.
            PlotLogic.FindItemModule(State, c.stationId, out ItemInstance desk);
            var exp = new ExpeditionState { level = level, startedAt = State.gameHours,
                endsAt = State.gameHours + lvl.hours / StationLevels.Speed(desk.level) };   // station level speeds the trip
            // Without a travel ration in the gear, the best meal in the pantry is eaten. An empty
            // pantry does not stop the trip.
            if (gear == null || !gear.Contains("travel_ration"))     // without a ration the cat eats the best meal in the pantry
            {
                string meal = Pantry.Best(Rules, State, ConsumableKind.Meal);
                if (meal != null) Pantry.Remove(State, meal);
            }
            // Each kind of gear counts once even when listed twice. Multipliers multiply together,
            // so two items of 0.8 risk give 0.64.
            foreach (string key in (gear ?? new List<string>()).Distinct())
            {
                GearDef g = Expeditions.Gear(Rules, key);
                exp.riskMultiplier *= g.riskMultiplier;
                exp.lootMultiplier *= g.lootMultiplier;
                Bag.Add(State, key, -1);
            }
            c.expedition = exp;
            Notify();
            AreaDef area = Expeditions.Area(Rules, lvl.area);
            return OpResult.Ok($"{Collection.DisplayName(Rules, c)} salió de expedición a {area.name} (nivel {level}), vuelve en {exp.endsAt - exp.startedAt:0.#} h");
        }

        /// <summary>
        /// Settles every cat whose trip has ended by the current game hour. Called from Tick after
        /// the house simulation and chance breeding.
        /// </summary>
        int ReturnExpeditions(List<string> events)
        {
            int returned = 0;
            foreach (CatInstance c in State.cats)
            {
                if (c.expedition == null || c.expedition.endsAt > State.gameHours) continue;
                ExpeditionState e = c.expedition;
                Expeditions.Outcome o = Expeditions.Resolve(Rules, State, c, rng);
                // Loot goes to the bag.
                foreach (KeyValuePair<string, int> kv in o.loot) Bag.Add(State, kv.Key, kv.Value);
                var notable = new List<string>();
                foreach (string extra in o.extras)
                {
                    // Extras starting with "recipe:" (7 characters) teach the recipe named after
                    // the prefix. Any other extra is one bag item, and both are listed in the
                    // message.
                    if (extra.StartsWith("recipe:")) { RecipeDef r = Rules.Recipe(extra.Substring(7)); State.knownRecipes.Add(r.id); notable.Add($"receta: {r.name}"); }
                    else { Bag.Add(State, extra); notable.Add(Bag.Name(Rules, extra)); }
                }
                ExpeditionLevel lvl = Expeditions.Level(Rules, e.level);
                // injury rest is a fraction of the trip, shorter with first aid in the room
                if (o.result == "injured")
                {
                    // Injury rest is a fraction of the trip's planned hours, shortened when the
                    // cat's room has first aid. For example, 6 h × 0.5 × 0.5 gives 1.5 h.
                    ModuleInstance home = PlotLogic.Module(State, c.moduleId);
                    bool aided = home != null && Needs.Room(Rules, State, home).firstAid;
                    // The rest counts from when the trip ended, not from now, so time that passed
                    // during a catch-up already counts toward healing.
                    c.injuredUntil = e.endsAt + lvl.hours * Rules.expeditions.injuredRestFraction
                        * (aided ? Rules.economy.firstAidHealingFactor : 1);
                }
                // Clearing the expedition here means each trip is settled only once.
                c.expedition = null;
                string name = Collection.DisplayName(Rules, c);
                int total = o.loot.Values.Sum();
                string line = o.result == "empty" ? $"{name} volvió del nivel {e.level} sin nada"
                    : $"{name} volvió del nivel {e.level}" + (o.result == "injured" ? " herido" : "")
                    + $" con {total} recursos ({string.Join(", ", o.loot.OrderByDescending(kv => kv.Value).Select(kv => kv.Value + " " + Bag.Name(Rules, kv.Key)))})"
                    + (notable.Count > 0 ? $" y {string.Join(", ", notable)}" : "");
                events?.Add(line);
                // The log keeps the newest line first and holds at most 12 lines.
                State.expeditionLog.Insert(0, line);
                if (State.expeditionLog.Count > 12) State.expeditionLog.RemoveAt(State.expeditionLog.Count - 1);
                returned++;
            }
            return returned;
        }

        /// <summary>Test helper: unlocks every recipe so crafting tests do not depend on expedition luck.</summary>
        public void DebugLearnAllRecipes()
        {
            // Adds every recipe id to the known set.
            foreach (RecipeDef r in Rules.recipes) State.knownRecipes.Add(r.id);
            Notify();
        }

        public OpResult CollectJar(string itemId)
        {
            PlotLogic.FindItemModule(State, itemId, out ItemInstance item);
            // Only whole cookies are taken. For example, a jar at 3.7 pays 3 and keeps 0.7 to keep
            // growing.
            if (item == null || item.jar < 1) return OpResult.Fail("No hay galletas para recoger");
            int whole = (int)System.Math.Floor(item.jar);
            item.jar -= whole;
            State.cookies += whole;
            Notify();
            return OpResult.Ok($"+{whole} cookies");
        }

        public OpResult ClickHyper(string itemId, double realTimeSeconds)
        {
            while (recentClicks.Count > 0 && realTimeSeconds - recentClicks.Peek() > 1.0) recentClicks.Dequeue();
            // Refused clicks are not recorded, so holding the button does not keep stretching the
            // window.
            if (recentClicks.Count >= Rules.economy.maxClicksPerSecond) return OpResult.Fail("Demasiados clics");
            recentClicks.Enqueue(realTimeSeconds);
            PlotLogic.FindItemModule(State, itemId, out ItemInstance item);
            if (item == null) return OpResult.Fail("No encontrado");
            // Each click adds hyper seconds up to the cap in the rules. This path raises no
            // Changed.
            item.hyperSeconds = System.Math.Min(Rules.economy.hyperMaxSeconds, item.hyperSeconds + Rules.economy.hyperSecondsPerClick);
            return OpResult.Ok();
        }

        public OpResult CleanSpot(string spotId)
        {
            DirtSpot spot = State.dirt.FirstOrDefault(d => d.id == spotId);
            if (spot == null) return OpResult.Fail("No encontrado");
            State.dirt.Remove(spot);
            // Only ordinary dirt pays the click reward.
            if (!spot.attack) State.cookies += Rules.economy.dirtClickCookies;   // sabotage spots pay nothing
            Notify();
            return OpResult.Ok(spot.attack ? "Mancha del sabotaje limpia" : $"+{Rules.economy.dirtClickCookies} cookies");
        }

        // ================================================================
        //  TIEMPO QUE AVANZA
        // ================================================================
        public void Tick(double hours, List<string> events)
        {
            // Zero or negative hours do nothing at all, including AutoAssign and the order
            // refresh.
            if (hours <= 0) return;
            // These snapshots are taken before anything runs, so the changes can be compared
            // afterwards to decide whether Changed should be raised.
            int dirtBefore = State.dirt.Count;
            int litterBefore = State.modules.Sum(m => m.items.Count(i => Litter.IsFull(Rules, i)));
            int eventsBefore = events?.Count ?? 0;
            int kittensBefore = State.kittensBorn;
            double start = State.gameHours;
            // Auto-assignment runs before the simulation, so cats seated now already work during
            // this tick.
            int autoAssigned = AutoAssign();
            HouseSim.Tick(Rules, State, hours, rng, events);
            ChanceBreeding(hours);
            int returned = ReturnExpeditions(events);
            bool ordersMoved = Orders.Refresh(Rules, State, rng);
            // boardUpdates counts how many ticks changed the order board.
            if (ordersMoved) State.boardUpdates++;
            bool born = State.kittensBorn != kittensBefore;
            bool litter = State.modules.Sum(m => m.items.Count(i => Litter.IsFull(Rules, i))) != litterBefore;
            // Changed is raised once when any compared value changed or new events were added, and
            // not at all for a quiet tick.
            if (born || autoAssigned > 0 || returned > 0 || ordersMoved || litter || State.dirt.Count != dirtBefore
                || (events != null && events.Count != eventsBefore))
                Notify();                   // one batched wave for this tick, not one per event
            if (born)
            {
                // A kitten counts as born this tick when growingUntil minus growHours is at or
                // after the tick's start. The 1e-9 allows for rounding. For example, with start 10
                // and growHours 24, growingUntil 36 gives 12 and counts, while growingUntil 30
                // gives 6 and does not.
                foreach (CatInstance c in State.cats.Where(c => c.mother != null && c.growingUntil - Rules.breeding.growHours > start - 1e-9).ToList())
                    KittenBorn?.Invoke(c);
            }
        }

        /// <summary>Run fast-forward on first load: everything the house did while the game was closed, capped at a week.</summary>
        public string CatchUp(long nowUnix, List<string> events)
        {
            // The save time is moved to now before any early return, so the same gap is never
            // simulated twice.
            long last = State.savedAtUnix;
            State.savedAtUnix = nowUnix;
            // No earlier save time, or a tutorial in progress, means nothing is simulated.
            if (last <= 0 || State.tutorial >= 0) return null;
            // The seconds away become hours, capped at MaxAwayHours. For example, 5400 s becomes
            // 1.5 h.
            double hours = System.Math.Min(MaxAwayHours, (nowUnix - last) / 3600.0);
            // Less than one minute away returns null and skips the Tick.
            if (hours < 1.0 / 60.0) return null;   // closed less than a minute: nothing to report
            // Jar totals, cookies, kittens and dirt are taken before the Tick so the summary can
            // report what changed.
            double jarsBefore = Jars();
            double cookiesBefore = State.cookies;
            int kittensBefore = State.kittensBorn;
            int dirtBefore = State.dirt.Count;
            Tick(hours, events);
            var summary = new List<string>();
            double jarsMade = Jars() - jarsBefore;
            // Jar growth is only reported as whole cookies, and only when it reaches at least 1.
            if (jarsMade >= 1) summary.Add($"+{System.Math.Floor(jarsMade)} galletas en las mesas");
            double net = State.cookies - cookiesBefore;
            // Net cookie change can be negative, for example after bills or purchases. It is shown
            // with a sign and rounded down in size, so −12.8 shows as "−12".
            if (System.Math.Abs(net) >= 1) summary.Add($"{(net > 0 ? "+" : "−")}{System.Math.Floor(System.Math.Abs(net))} cookies en la cuenta");
            int kittens = State.kittensBorn - kittensBefore;
            if (kittens > 0) summary.Add(kittens == 1 ? "nació un gatito" : $"nacieron {kittens} gatitos");
            int dirt = State.dirt.Count - dirtBefore;
            if (dirt > 0) summary.Add($"{dirt}{(dirt == 1 ? " mancha nueva" : " manchas nuevas")}");
            int minutes = (int)System.Math.Round(hours * 60);
            // Time is shown as hours and minutes from 60 minutes up. For example, 1.5 h reads "1 h
            // 30 min" and 45 minutes reads "45 min".
            string awake = minutes >= 60 ? $"{minutes / 60} h" + (minutes % 60 > 0 ? $" {minutes % 60} min" : "") : $"{minutes} min";
            return $"Mientras no estabas ({awake}): " + (summary.Count > 0 ? string.Join(", ", summary) : "la casa siguió su día") + ".";
        }

        /// <summary>
        /// Sums the jars of every item in every module, cookies not yet collected included.
        /// </summary>
        double Jars() => State.modules.SelectMany(m => m.items).Sum(i => i.jar);

        /// <summary>
        /// A male and a female free to breed in the same room may have a kitten by chance,
        /// at a per-hour chance that differs when the room is locked.
        /// </summary>
        void ChanceBreeding(double hours)
        {
            // Each room gets at most one chance breeding per call, however many pairs it holds.
            foreach (ModuleInstance m in State.modules)
            {
                if (Navigation.IsConnector(Rules, m)) continue;   // elevators and doors are not rooms
                // Cats count only when they are in this room and Breeding.Blocker finds nothing
                // stopping them.
                List<CatInstance> eligible = State.cats.Where(c => c.moduleId == m.id
                    && Breeding.Blocker(Rules, State, c) == null).ToList();
                List<CatInstance> females = eligible.Where(c => c.sex == Sex.Female).ToList();
                List<CatInstance> males = eligible.Where(c => c.sex == Sex.Male).ToList();
                if (females.Count == 0 || males.Count == 0) continue;
                // Locked rooms use their own per-hour chance.
                double perHour = Navigation.Locked(Rules, State, m) ? Rules.breeding.lockedChancePerHour : Rules.breeding.chancePerHour;
                // The per-hour chance is compounded over the tick's hours. For example, 0.1 per
                // hour over 2 h gives 1 − 0.9² = 0.19. The 0.999 cap keeps the chance below
                // certainty for short ticks.
                double chance = 1 - System.Math.Pow(1 - System.Math.Min(0.999, perHour), hours);
                if (rng.NextDouble() >= chance) continue;
                // A random female and a random male are chosen. Breed's chance path skips payment
                // and full rule checks, but still raises Bred.
                Breed(females[rng.Next(females.Count)].id, males[rng.Next(males.Count)].id, true);
            }
        }

        public OpResult RepairBreakdown(string breakdownId)
        {
            // A breakdown that is already gone is reported as fixed.
            Breakdown b = State.breakdowns.FirstOrDefault(x => x.id == breakdownId);
            if (b == null) return OpResult.Fail("Ya está arreglado");
            State.breakdowns.Remove(b);
            Notify();
            // Only "cable" has its own message; every other kind is reported as a pipe.
            return OpResult.Ok(b.kind == "cable" ? "Cable arreglado: vuelve la luz" : "Tubería arreglada: el agua se seca");
        }

        // ================================================================
        //  PUERTAS Y CONSOLAS
        // ================================================================
        public OpResult ToggleDoor(int column, int level)
        {
            // A door is stored as "column,level" and sits between column−1 and column on that
            // level.
            string key = column + "," + level;
            ModuleInstance left = PlotLogic.ModuleAt(State, column - 1, level);
            // There must be a module to the left, and Navigation.DoorNeighbour must find a
            // neighbour for it one column to the right.
            if (left == null || Navigation.DoorNeighbour(Rules, State, left, 1, level) == null) return OpResult.Fail("Ahí no hay puerta");
            bool closing = !State.closedDoors.Contains(key);
            // Each call flips the door: a closed key is removed, and an open one is added.
            if (closing) State.closedDoors.Add(key); else State.closedDoors.Remove(key);
            Notify();
            // a closed door imprisons only when it separates a locked room from whatever is outside
            ModuleInstance right = PlotLogic.ModuleAt(State, column, level);
            // Whether a room is locked is checked after the door changes, so the message reflects
            // the new layout.
            bool locking = Navigation.Locked(Rules, State, left) || Navigation.Locked(Rules, State, right);
            return OpResult.Ok(closing ? (locking ? "Puerta cerrada: la habitación queda encerrada" : "Puerta cerrada") : "Puerta abierta");
        }

        // ---------- NIVEL DE MESAS ----------

        /// <summary>The owner pays cookies from the account into a station's upgrade kitty, never past the next level's cost.</summary>
        public OpResult InvestStation(string itemId, double amount)
        {
            PlotLogic.FindItemModule(State, itemId, out ItemInstance item);
            // StationLevels.CanInvest checks the station and the amount before any cookies leave
            // the account.
            Check ck = StationLevels.CanInvest(Rules, State, item, amount);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            // The payment never goes past what the next level still needs. For example, a cost of
            // 100 with 70 already invested and 50 offered takes only 30.
            double pay = System.Math.Min(amount, StationLevels.Cost(Rules, item.level + 1).cookies - item.invested);
            State.cookies -= pay;
            // The kitty is clamped to the next level's cookie cost again, so it cannot overshoot.
            item.invested = System.Math.Min(StationLevels.Cost(Rules, item.level + 1).cookies, item.invested + pay);
            Notify();
            return OpResult.Ok();
        }

        /// <summary>Levels a station up once the kitty covers the cost (cookies + materials from the bag).</summary>
        public OpResult UpgradeStation(string itemId)
        {
            PlotLogic.FindItemModule(State, itemId, out ItemInstance item);
            // StationLevels.CanUpgrade decides whether the kitty and the bag cover the next level.
            Check ck = StationLevels.CanUpgrade(Rules, State, item);
            if (!ck.ok) return OpResult.Fail(ck.reason);
            // The cookies were already paid into the kitty, so only the materials are taken here.
            // The kitty then resets to 0 for the level after.
            foreach (KeyValuePair<string, int> mat in StationLevels.Cost(Rules, item.level + 1).materials) Bag.Add(State, mat.Key, -mat.Value);
            item.level++;
            item.invested = 0;
            Notify();
            return OpResult.Ok($"¡{Rules.Item(item.def).name} sube a nivel {item.level}!");
        }

        /// <summary>Tests and debug buttons only: sets a station's level directly (no cost, no kitty). Production path is kitty plus materials.</summary>
        public OpResult DebugSetStationLevel(string itemId, int level)
        {
            PlotLogic.FindItemModule(State, itemId, out ItemInstance item);
            // Only stations can have a level.
            if (Rules.Item(item?.def)?.kind != ItemKind.Station) return OpResult.Fail("Mesa no encontrada");
            // The level is clamped to the allowed range, and the kitty is emptied.
            item.level = StationLevels.Clamp(level);
            item.invested = 0;
            Notify();
            return OpResult.Ok();
        }

        // ================================================================
        //  MODO DESARROLLADOR (solo para probar; no toca la logica normal)
        // ================================================================

        /// <summary>Suma cookies a la cuenta para probar.</summary>
        public void DebugAddCookies(double amount)
        {
            // Adds cookies to the account; a negative amount would take them away.
            State.cookies += amount;
            Notify();
        }

        /// <summary>+N de cada material del juego en el bolso (lado mercado/debug).</summary>
        public void DebugAddMaterials(int amount)
        {
            // Collects every material id that appears in module costs, item costs, the materials
            // list and the consumables. The set keeps each id only once.
            HashSet<string> all = new HashSet<string>();
            foreach (ModuleDef m in Rules.modules) foreach (string k in m.materials.Keys) all.Add(k);
            foreach (ItemDef it in Rules.items) foreach (string k in it.materials.Keys) all.Add(k);
            foreach (MaterialDef mat in Rules.materials) all.Add(mat.id);
            foreach (ConsumableDef con in Rules.consumables) all.Add(con.id);
            foreach (string k in all)
            {
                // Each id gets the amount added on top of what is held; a missing key starts from
                // 0.
                State.inventory.TryGetValue(k, out int have);
                State.inventory[k] = have + amount;
            }

            Notify();
        }

        /// <summary>Ignora cookies y materiales de construir/amueblar (prueba de maqueta).</summary>
        public void DebugSetFreeBuild(bool on)
        {
            // Purchases across the backend check this flag to skip payment and build time.
            State.freeBuild = on;
            Notify();
        }

        /// <summary>Pone unas cuantas manchas nuevas en un modulo para probar.</summary>
        public int DebugSpawnDirt(string moduleId, int count)
        {
            // An unknown module gives 0 and raises no Changed.
            ModuleInstance module = PlotLogic.Module(State, moduleId);
            if (module == null) return 0;
            int made = 0;
            // HouseSim.SpawnDirt reports whether each attempt placed a spot, so the return value
            // is the number actually made.
            for (int i = 0; i < count; i++) if (HouseSim.SpawnDirt(Rules, State, module, rng)) made++;
            Notify();
            return made;
        }

        // ================================================================
        //  GUARDADO
        // ================================================================

        /// <summary>Saves and loads use the same JSON format for every frontend.</summary>
        public static string Serialize(GameState s) => JsonConvert.SerializeObject(s, Formatting.Indented);
        /// <summary>
        /// Reads the same indented JSON that Serialize writes. Loading the result into a running
        /// backend needs ReplaceState so it is normalised.
        /// </summary>
        public static GameState Deserialize(string json) => JsonConvert.DeserializeObject<GameState>(json);
        /// <summary>
        /// Stamps the save time first, so CatchUp can later measure how long the game was closed.
        /// </summary>
        public void Save(string path)
        {
            State.savedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string folder = Path.GetDirectoryName(path);
            // Creates the folder when the path has one; a bare file name is written to the current
            // directory.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // The full text is written to a .tmp file before the old save is deleted. If the write
            // throws, the previous save is still there.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Serialize(State));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Any profession not listed, including values beyond the enum's named ones, is labelled
        /// "explorador".
        /// </summary>
        public static string ProfessionLabel(Profession p) => p switch
        {
            Profession.Worker => "trabajador", Profession.Builder => "constructor",
            Profession.Cook => "cocinero", Profession.Cleaner => "limpiador", _ => "explorador"
        };
    }
}
