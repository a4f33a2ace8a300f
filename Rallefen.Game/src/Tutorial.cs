/*
 * Runs the in-game tutorial as a sequence of steps whose index lives in the game state's tutorial
 * field, which changes only through backend calls. Each frame, Update notices when that index
 * changes and calls Enter once for the new step, which focuses the camera, starts a gift or a time
 * skip, or does setup. It then polls Done for the current step and advances when the condition
 * holds. The busy flag, set by the Gift and FastForward coroutines, and any open pack hold
 * advancement until they finish. Init must be called first; Next, Skip and the HUD properties are
 * the outside controls and display.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// The tutorial walks the same backend as the player: gifts arrive in an envelope, the cat
    /// book holds the roster until the cat is invoked, and each step is a check over the state.
    /// </summary>
    public sealed class Tutorial : MonoBehaviour
    {
        public const int Gifts = 5;

        /// <summary>
        /// Each step's ordinal is the value stored in the state, and Active, Skip and Focus compare
        /// it numerically. Inserting or reordering members therefore shifts saved progress and
        /// those ranges, and Done must stay the last member.
        /// </summary>
        public enum Step
        {
            Welcome, Gift1, Summon, AssignWorker, Exploit, CollectJar,
            Gift2, AssignRecycler, CleanDirt,
            Gift3, Expand, PlaceBench, CraftTool,
            Gift4, PlaceKitchen, BuyFood, CookBuff,
            Gift5, SecondRoom, PlaceExplorer, Expedition,
            BuyPack, Done
        }

        /// <summary>A starter box: the builder's bench, a blueprint and building materials.</summary>
        static readonly Dictionary<string, int> WelcomeBox = new()
        {
            {"builder_bench", 1}, {"blueprint_worker_1", 1},
            {"plank", 12}, {"metal_sheet", 4}, {"beam", 4}, {"brick", 6},
        };

        /// <summary>
        /// The R and S shorthands below read through this reference, so nothing works until Init
        /// sets it.
        /// </summary>
        GameBootstrap game;
        /// <summary>
        /// Index of the step Enter last ran for; -1 makes the next Update enter the current step
        /// even if the index is unchanged.
        /// </summary>
        int entered = -1;
        /// <summary>
        /// True while a Gift or FastForward coroutine runs; meanwhile Update neither polls nor
        /// advances, and Next is ignored.
        /// </summary>
        bool busy;
        /// <summary>
        /// Per-step memory for CollectJar and CookBuff, cleared each time a step is entered.
        /// </summary>
        bool sawFull;
        bool sawQueue;
        /// <summary>
        /// Captured on entering BuyFood (pantry total) or BuyPack (packs opened); Done compares
        /// against it to detect an increase.
        /// </summary>
        double baseline;
        /// <summary>
        /// Message exposed while a fast-forward runs; null otherwise.
        /// </summary>
        string lapse;

        /// <summary>Demo levels run the tutorial only when asked.</summary>
        public bool DemoRun;

        RulesData R => game.Rules;
        GameState S => game.State;

        public void Init(GameBootstrap g) => game = g;

        /// <summary>
        /// Values from 0 (Welcome) to 22 (Done) mean running. The -1 set on finishing or skipping,
        /// or any value past Done, leaves the tutorial inactive.
        /// </summary>
        public bool Active => S != null && S.tutorial >= 0 && S.tutorial <= 22;
        /// <summary>
        /// Clamped so an out-of-range stored value still maps to a valid step.
        /// </summary>
        public Step Current => (Step)Mathf.Clamp(S.tutorial, 0, 22);
        public bool Busy => busy;
        public string Lapse => lapse;

        /// <summary>
        /// Resetting entered makes the next Update run Enter for the starting step even if the
        /// stored index did not change.
        /// </summary>
        public void Begin()
        {
            game.Backend.StartTutorial();
            entered = -1;
            busy = false;
        }

        /// <summary>
        /// Welcome and Done have no completion check in Done, so they only move through here. On
        /// Done the tutorial is closed with -1 instead of advanced.
        /// </summary>
        public void Next()
        {
            if (!Active || busy) return;
            if (Current == Step.Done) { game.Backend.SetTutorial(-1); game.Hud.Toast("¡A jugar!"); return; }
            Advance();
        }

        public void Skip()
        {
            if (!Active) return;
            // Stopping coroutines can cut a FastForward short, which is why the time scale, lapse
            // text and busy flag are reset by hand here.
            StopAllCoroutines();
            busy = false;
            lapse = null;
            game.timeScale = 1f;
            // The gifts not yet handed out still arrive: the items of the gifts ahead and up to
            // five cats.
            var box = new Dictionary<string, int>();
            int at = (int)Current;
            // The checks are cumulative by ordinal. Skipping at Gift3 or earlier gives the welcome
            // box, kitchen and explorer table with the second argument true. Skipping at Expand
            // gives only the kitchen and explorer table, with false.
            if (at <= (int)Step.Gift3) foreach (var kv in WelcomeBox) box[kv.Key] = kv.Value;
            if (at <= (int)Step.Gift4) box["kitchen"] = 1;
            if (at <= (int)Step.Gift5) box["explorer_table"] = 1;
            if (box.Count > 0) game.Backend.GiveItems(box, at <= (int)Step.Gift3);
            // The i < 10 cap ends the loop even if a gift call leaves the cat count unchanged.
            for (int i = 0; S.cats.Count < 5 && i < 10; i++) game.Backend.GiftCat(ModelNumbers());
            game.Backend.SetTutorial(-1);
            game.Hud.Toast("Tutorial saltado: tus gatos están en el libro (invócalos desde ahí) y las estaciones en el bolso");
        }

        /// <summary>
        /// Only asks the backend; the next Update sees the new index and runs Enter for it.
        /// </summary>
        void Advance() => game.Backend.SetTutorial(S.tutorial + 1);

        /// <summary>Model numbers of the cat roster that have a model.</summary>
        List<int> ModelNumbers()
        {
            // Gives an empty list when the art asset cannot be loaded; only entries with a model
            // contribute their number.
            var art = Resources.Load<CatArt>("Cats/CatArt");
            if (art == null) return new List<int>();
            return art.cats.Where(e => e.model != null).Select(e => e.number).ToList();
        }

        void Update()
        {
            if (game == null || S == null || !Active) return;
            if (game.demo && !DemoRun) return;
            // A dialog on top (a cat's interaction) waits for the player; the step resumes after.
            if (game.Hud.MenuOpen || game.VisitingFriend != null) return;
            if ((int)Current != entered)
            {
                entered = (int)Current;
                sawFull = sawQueue = false;
                Enter(Current);
            }
            // Steps that are being carried out (and packs mid-opening) hold the gate shut.
            if (busy || (game.Packs != null && game.Packs.Active)) return;
            // Welcome, the gift steps and Done fall to the default false in Done, so they never
            // advance here; gift steps advance from their own coroutine.
            if (Done(Current)) Advance();
        }

        /// <summary>What to do the moment a step begins.</summary>
        void Enter(Step step)
        {
            Focus(step);
            switch (step)
            {
                case Step.Gift1: case Step.Gift2: case Step.Gift3: case Step.Gift4: case Step.Gift5:
                    StartCoroutine(Gift(step)); break;
                case Step.CollectJar:
                    // Four hours pass so the jar fills without waiting.
                    StartCoroutine(FastForward(4, 5f, "Adelantamos 4 horas para no esperar la producción…")); break;
                case Step.CleanDirt:
                    var lobby = Navigation.Lobby(S);
                    // Dirt is added only when none exists, so re-entering the step does not pile
                    // up more. With no lobby and no dirt, the step completes at once.
                    if (lobby != null && !S.dirt.Any()) game.Backend.AddDirt(lobby.id, 8);
                    break;
                case Step.BuyFood: baseline = Pantry.Total(S); break;
                case Step.BuyPack: baseline = S.packsOpened; break;
            }
        }

        /// <summary>Shows the part of the house the current lesson is about.</summary>
        void Focus(Step step)
        {
            var iv = game.Interaction;
            // The two building steps frame the whole house rather than one room.
            if (step == Step.Expand || step == Step.SecondRoom) { iv.ClearSelection(); iv.FocusHouse(); return; }
            var lobby = Navigation.Lobby(S);
            var rooms = S.modules
                .Where(m => !Navigation.IsConnector(R, m) && m != lobby && m.buildHoursLeft <= 0)
                .ToList();
            // The rooms list excludes the lobby and unfinished modules. Steps up to CleanDirt, or
            // a house with no finished room, use the lobby. From PlaceExplorer on, the last
            // finished room in module order is used; otherwise the first, so PlaceBench with one
            // extra room picks that room.
            var target = (int)step <= (int)Step.CleanDirt || rooms.Count == 0 ? lobby
                : (int)step >= (int)Step.PlaceExplorer ? rooms.Last() : rooms.First();
            // The food step goes to the room that has the feeder.
            if (step == Step.BuyFood)
            {
                var food = Pantry.Feeders(R, S).FirstOrDefault();
                // The module holding the first feeder overrides the choice when one is found.
                if (food != null && PlotLogic.FindItemModule(S, food.id, out _) is { } fm) target = fm;
            }
            // Gift steps leave the view where it is.
            if (target == null || step is Step.Gift1 or Step.Gift2 or Step.Gift3 or Step.Gift4 or Step.Gift5) return;
            iv.SelectModule(target.id);
            iv.FocusRoom();
        }

        /// <summary>Opens a gift envelope, then moves on to the next step.</summary>
        IEnumerator Gift(Step step)
        {
            // Set before any yield so Update stops polling while the envelope plays.
            busy = true;
            // A new cat is gifted only when the state has no tutorial cat; otherwise the step goes
            // straight to its items.
            if (S.tutorialCat == null)
            {
                var op = game.Backend.GiftCat(ModelNumbers());
                var placed = S.cats.FirstOrDefault(c => c.id == op.id);
                if (placed != null && game.Packs != null)
                    game.Packs.Show(new PackResult { cat = R.Cat(placed.def), sex = placed.sex }, placed);
                yield return null; // one frame for the envelope to open
                while (game.Packs != null && game.Packs.Active) yield return null;
            }
            if (step == Step.Gift3)
            {
                // The mafia knocks at the lobby and the welcome box drops in the bag.
                var lobby = Navigation.Lobby(S);
                if (lobby != null)
                {
                    game.Interaction.SelectModule(lobby.id);
                    game.Interaction.FocusRoom();
                }
                game.Hud.Toast("¡Tocan la puerta! Es la mafia gatuna…");
                yield return Wait(1.5f);
                var own = game.Backend.GiveItems(WelcomeBox, true);
                yield return Wait(3f);
                game.Hud.Toast("Caja de bienvenida: " + own.message);
            }
            else if (step == Step.Gift4)
                game.Hud.Toast("Cocina desbloqueada: " + game.Backend.GiveItems(new Dictionary<string, int> { { "kitchen", 1 } }, false).message);
            else if (step == Step.Gift5)
                game.Hud.Toast("Para el explorador: " + game.Backend.GiveItems(new Dictionary<string, int> { { "explorer_table", 1 } }, false).message);
            // Clears busy before advancing itself, since Done has no case for gift steps.
            busy = false;
            Advance();
        }

        IEnumerator Wait(float seconds)
        {
            // Unscaled: the waiting steps below change the game clock while waiting.
            for (float t = 0; t < seconds; t += Time.unscaledDeltaTime) yield return null;
        }

        /// <summary>
        /// Time passes so the lesson isn't a wait at 1x: the clock jumps `hours` over `seconds` of
        /// wall time, then drops back to normal pace.
        /// </summary>
        IEnumerator FastForward(double hours, float seconds, string text)
        {
            busy = true;
            lapse = text;
            // The player's own faster pace is restored after.
            float before = game.timeScale;
            // The scale turns the skipped hours into game seconds per wall second: 4 hours over 5
            // seconds is 14400 / 5 = 2880.
            game.timeScale = (float)(hours * 3600 / seconds);
            yield return Wait(seconds);
            // A previous scale of 1 or less comes back as 1, while a faster player pace is kept.
            game.timeScale = before <= 1f ? 1f : before;
            lapse = null;
            busy = false;
        }

        /// <summary>Whether any cat is working as the profession.</summary>
        bool Working(Profession p) => S.cats.Any(c =>
            c.stationId != null && R.Item(PlotLogic.FindItemModule(S, c.stationId, out var a) != null ? a.def : null) is ItemDef d
            && d.profession == p);

        /// <summary>
        /// Every station-kind item in any module whose definition has the profession, in module
        /// order, which the FirstOrDefault callers below rely on.
        /// </summary>
        IEnumerable<ItemInstance> Stations(Profession p) =>
            S.modules.SelectMany(m => m.items).Where(i => R.Item(i.def) is { kind: ItemKind.Station } d
                && d.profession == p);

        /// <summary>
        /// Counts finished non-connector modules including the lobby, so Expand's 2 means one room
        /// beyond the lobby and SecondRoom's 3 means a further one.
        /// </summary>
        int Rooms => S.modules.Count(m => !Navigation.IsConnector(R, m) && m.buildHoursLeft <= 0);

        bool Done(Step step)
        {
            switch (step)
            {
                case Step.Summon: return S.cats.Any(c => c.moduleId != null);
                case Step.AssignWorker: return Working(Profession.Worker);
                case Step.Exploit: return Stations(Profession.Worker).Any(i => i.hyperSeconds > 0);
                case Step.CollectJar:
                    var desk = Stations(Profession.Worker).FirstOrDefault();
                    // Without a worker desk there is nothing to collect, so the step passes.
                    if (desk == null) return true;
                    if (desk.jar >= 1) sawFull = true;
                    // Done once the jar has been seen at 1 or more and later below 1, that is,
                    // after it is emptied.
                    return sawFull && desk.jar < 1;
                case Step.AssignRecycler: return Working(Profession.Cleaner);
                case Step.CleanDirt: return !S.dirt.Any();
                case Step.Expand: return Rooms >= 2;
                case Step.PlaceBench: return Working(Profession.Builder);
                case Step.CraftTool:
                    // Either the tool in the bag or a cat with a nonzero first tool slot ends the
                    // step.
                    if (Bag.Count(S, "tool_worker_1") > 0 || S.cats.Any(c => c.tools[0] > 0)) return true;
                    // The builder's plan takes hours that are not the lesson.
                    if (Stations(Profession.Builder).FirstOrDefault(i => i.queue.Count > 0) != null && !busy)
                        StartCoroutine(FastForward(1.3, 3f, "Adelantamos el tiempo mientras el constructor trabaja…"));
                    // Starting the fast-forward sets busy before its first yield, so Update stops
                    // polling until the clock returns to normal; the next poll checks for the tool
                    // again.
                    return false;
                case Step.PlaceKitchen: return Working(Profession.Cook);
                // Compared with the total captured in Enter, so any purchase that raises the
                // pantry completes the step.
                case Step.BuyFood: return Pantry.Total(S) > baseline;
                case Step.CookBuff:
                    // The dish goes in the bag (not at the jar), so watch the queue instead: it empties
                    // when the meal is ready.
                    if (Stations(Profession.Cook).FirstOrDefault(i => i.queue.Count > 0) != null)
                    {
                        sawQueue = true;
                        if (!busy)
                            StartCoroutine(FastForward(0.6, 3f, "Adelantamos el tiempo hasta que el plato esté listo…"));
                        return false;
                    }
                    // True only if a queue was seen during this step and has since emptied,
                    // because sawQueue is cleared on entering.
                    return sawQueue;
                case Step.SecondRoom:
                    // Three finished rooms counting the lobby.
                    if (Rooms >= 3) return true;
                    // Waits for the room under construction, fast-forwarding the build.
                    if (S.modules.Any(m => m.buildHoursLeft > 0) && Working(Profession.Builder) && !busy)
                        StartCoroutine(FastForward(S.modules.Where(m => m.buildHoursLeft > 0).Max(m => m.buildHoursLeft) + 0.3, 4f,
                            "Adelantamos el tiempo mientras el constructor levanta la habitación…"));
                    return false;
                case Step.PlaceExplorer: return Working(Profession.Explorer);
                case Step.Expedition: return S.cats.Any(c => c.expedition != null);
                // The pack display must also have closed, not just the count risen above the
                // baseline.
                case Step.BuyPack: return S.packsOpened > baseline && (game.Packs == null || !game.Packs.Active);
                default: return false;
            }
        }

        /// <summary>
        /// Groups steps by the profession they teach; Done and any other value get the closing
        /// title.
        /// </summary>
        public string Title => Current switch
        {
            Step.Welcome => "Bienvenido a la mansión",
            Step.Gift1 or Step.Gift2 or Step.Gift3 or Step.Gift4 or Step.Gift5 => "Un regalo",
            Step.Summon => "El libro de gatos",
            Step.BuyPack => "Los sobres",
            Step.AssignWorker or Step.Exploit or Step.CollectJar => "El trabajador",
            Step.AssignRecycler or Step.CleanDirt => "El reciclador",
            Step.Expand or Step.PlaceBench or Step.CraftTool => "El constructor",
            Step.PlaceKitchen or Step.BuyFood or Step.CookBuff => "El cocinero",
            Step.SecondRoom or Step.PlaceExplorer or Step.Expedition => "El explorador",
            _ => "¡Listo!"
        };

        /// <summary>
        /// The instruction text for the current step, in the same grouping as Title; any step
        /// without its own entry shows the closing text.
        /// </summary>
        public string Text => Current switch
        {
            Step.Welcome => "Heredaste esta mansión en ruinas: un lobby con un escritorio viejo y un reciclador. Los gatos del barrio te mandan regalos, y cada uno te enseñará algo.",
            Step.Gift1 => "Tu primer regalo viene en un sobre: córtalo. Es un gato para trabajar, y se guarda en tu libro de gatos.",
            Step.Summon => "Los gatos nuevos se guardan en el libro y no entran a la mansión hasta que los invocas. Abre el libro (C o el botón del libro), elige la carta del gato y pulsa Invocar a la casa.",
            Step.AssignWorker => "Arrastra al gato hasta el escritorio (o tócalo y elige Trabajo) para que produzca cookies.",
            Step.Exploit => "Haz clic varias veces en el escritorio: es el impulso de explotación, que acelera la producción.",
            Step.CollectJar => "El escritorio llena su frasco de cookies. Cuando esté lleno, haz clic en el escritorio para recogerlas.",
            Step.Gift2 => "Otro regalo: el reciclador.",
            Step.AssignRecycler => "Invócalo desde el libro (C) y ponlo en el reciclador: limpia la casa y también gana cookies.",
            Step.CleanDirt => "Aparecieron desechos en el lobby. Haz clic en cada uno: la higiene sube la moral de los gatos y cada limpieza da cookies.",
            Step.Gift3 => "Otro regalo: el constructor.",
            Step.Expand => "La mafia te dejó una caja de bienvenida en el bolso. Amplía la mansión: modo Construir (B) y elige una habitación pequeña junto al lobby. La primera es gratis.",
            Step.PlaceBench => "En Decorar (V), coloca el banco del constructor (está en tu bolso) en la habitación nueva. Invoca al constructor desde el libro (C) y ponlo a trabajar ahí.",
            Step.CraftTool => "Haz clic en el banco y fabrica la herramienta de tu plano: Guantes nivel 1, para tu trabajador.",
            Step.Gift4 => "Otro regalo: el cocinero.",
            Step.PlaceKitchen => "Ya tienes la cocina en el bolso: colócala en la habitación nueva, invoca al cocinero desde el libro (C) y ponlo en ella.",
            Step.BuyFood => "Pide comida para la mansión: en la Tienda (T), Consumibles, compra croquetas (van al bolso). Arrástralas desde la barra de abajo hasta el comedero: se llena según la cantidad.",
            Step.CookBuff => "Prepara un plato con buff: haz clic en la cocina y elige uno (por ejemplo, Pescado a la parrilla). Va a tu bolso: llévalo a la barra y de ahí al comedero, o dáselo a un gato.",
            Step.Gift5 => "El último regalo: el explorador.",
            Step.SecondRoom => "La casa ya no tiene sitio para la mesa del explorador: construye otra habitación (B). Esta la levanta el constructor.",
            Step.PlaceExplorer => "Coloca la mesa del explorador (en tu bolso) en la habitación nueva, invoca al explorador desde el libro (C) y ponlo en ella.",
            Step.Expedition => "Haz clic en la mesa del explorador y mándalo de expedición al patio trasero (nivel 1).",
            Step.BuyPack => "Más gatos: en la Tienda (T), pestaña Sobres, compra un sobre (100 cookies). Córtalo; el gato va a tu libro, y lo invocas cuando quieras y haya sitio en la mansión.",
            _ => "Ya conoces la mansión. Abre sobres en la tienda, cumple pedidos, amplía la casa y cuida a tus gatos."
        };

        /// <summary>
        /// Only Welcome and Done show a button, matching the two steps that move through Next. It
        /// is null for the rest, which advance through their checks or coroutines.
        /// </summary>
        public string Button => Current == Step.Welcome ? "Empezar"
            : Current == Step.Done ? "¡A jugar!" : null;
        /// <summary>
        /// One-based position, while StepCount includes Done: 22 + 1 = 23 steps.
        /// </summary>
        public int StepNumber => (int)Current + 1;
        public int StepCount => (int)Step.Done + 1;
    }
}
