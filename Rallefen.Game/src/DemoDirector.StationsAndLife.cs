/*
 * Four coroutines each stage one screenshot demo in the running game and then quit. Each one
 * builds GameBootstrap.SampleLayout through the backend, adds cookies and cats, and sets capturing
 * with a baseline timeScale of 60. It then alternates between changing state through backend and
 * debug calls, moving the camera or HUD, and yielding Frames before saving a named Still. Long
 * waits raise timeScale and yield Capture until a condition clears, with a guard count that bounds
 * each loop. Every script clears capturing and calls Application.Quit; the first three also
 * serialize the state to state.json in dir.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Screenshot harness for the demos: it builds a demo house, reveals each piece of UI in turn,
    /// captures it, and then quits.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        // ----------------------------------------------------------------------------------------
        //  TIERS DEMO: stations at level 0, the buttons, an expedition, discovery, construction
        // ----------------------------------------------------------------------------------------

        IEnumerator RunStations()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            var S = game.State;
            var R = game.Rules;

            // Two bare yields let two frames pass before the first purchase.
            yield return null;
            yield return null;
            // Free build stays on through the station steps and is switched off only at step 8, so
            // the scaffold site there is bought under normal rules.
            b.DebugSetFreeBuild(true);
            int seed = 0;
            foreach (var (id, x, lv) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(id, x, lv);
                // seed counts only successful purchases, so placed modules get consecutive
                // furnishing seeds: if the second buy fails, the third module is furnished with
                // seed 1.
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), seed++);
            }

            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            capturing = true;
            // 60 is the baseline speed that every sped-up step below returns to.
            game.timeScale = 60;
            ix.FocusHouse();
            game.Rig.SnapNow();
            Log($"stations: {PlotLogic.StationCount(R, S)}, cats {S.cats.Count}");
            yield return Frames(40);
            yield return Still("17-casa-con-estaciones");

            // 2) reciclador: tal y como sale y según se llena
            yield return Station("recycler", 1, "18-reciclador", "r_paper", "r_paper", "r_glass");
            // Running at 600 for 60 frames lets the recycler's work advance before the ready
            // still, then the speed drops back to 60.
            game.timeScale = 600;
            yield return Frames(60);
            game.timeScale = 60;
            yield return Still("18b-reciclador-listo");

            // 3) mesa de trabajo constructiva: varias recetas en cola
            yield return Station("worker_desk", 2, "19-oficina", "r_map", "r_blueprint_cook_1");
            // Materials are added between the desk and the builder bench, so they are in place
            // before the bench recipes are queued.
            b.DebugAddMaterials(12);
            yield return Station("builder_bench", 2, "20-constructor", "r_beam", "r_window", "r_cat_bed");

            // 4) cocina: platos sencillos
            yield return Station("kitchen", 1, "21-cocina", "r_berry_juice", "r_grilled_fish", "r_coffee");
            game.timeScale = 600;
            yield return Frames(45);
            game.timeScale = 60;

            // 5) mesa de exploración: enviar a una expedición
            if (Bag.Count(S, "travel_ration") < 1) Bag.Add(S, "travel_ration", 1);
            if (Bag.Count(S, "torch") < 1) Bag.Add(S, "torch", 1);
            var table = Find("explorer_table");
            // The sample house can leave the table without a cat: one from its room, else from the
            // house, sits at it.
            var tableRoom = PlotLogic.FindItemModule(S, table.id, out _);
            // The fallback needs at least one cat with a module, or First throws.
            if (Crafting.CatAt(S, table) == null)
                b.AssignCatToStation((S.cats.FirstOrDefault(c => c.moduleId == tableRoom.id) ?? S.cats.First(c => c.moduleId != null)).id, table.id);
            ix.SelectStation(table.id);
            ix.FocusRoom();
            // The plan panel gets the same 3 and the same two items that StartExpedition receives
            // below.
            game.Hud.DemoExpedition(3, "travel_ration", "torch");
            game.Hud.DemoStationTier(0);
            yield return Frames(40);
            yield return Still("22-expedicion-plan");

            // The cat is read again here because the assignment above may have just placed one at
            // the table.
            var explorer = Crafting.CatAt(S, table);
            var start = b.StartExpedition(explorer.id, 3, new[] { "travel_ration", "torch" });
            Log("expedition: " + start.ok + " " + start.message);
            game.Hud.Toast(start.message);
            yield return Frames(40);
            yield return Still("23-expedicion-en-curso");

            // Skip ahead until the cat is back.
            game.timeScale = 3600;
            // The post-increment lets guard pass for values 0 to 299, so the wait ends when the
            // expedition clears or after 300 Capture yields.
            int guard = 0;
            while (explorer.expedition != null && guard++ < 300)
                yield return Capture();
            game.timeScale = 60;
            // The first log entry is logged, or "?" when the log is empty.
            Log("back: " + (S.expeditionLog.Count > 0 ? S.expeditionLog[0] : "?"));
            yield return Frames(40);
            yield return Still("24-expedicion-vuelta");

            // 6) mesa de mejoras avanzada ya mostrando recetas por descubrir
            var desk = Find("worker_desk");
            ix.SelectStation(desk.id);
            game.Hud.DemoStationTier(3);
            yield return Frames(35);
            yield return Still("25-tier3-por-descubrir");

            // 7) nivel 3 con todas las recetas aprendidas, en el constructor
            b.DebugLearnAllRecipes();
            game.Hud.Toast("Recetas aprendidas (debug)");
            ix.SelectStation(Find("builder_bench").id);
            ix.FocusRoom();
            game.Hud.DemoStationTier(3);
            yield return Frames(40);
            yield return Still("26-tier3-constructor");

            // 8) construir un módulo nuevo (andamio mientras está en obra)
            ix.ClearSelection();
            b.DebugSetFreeBuild(false);
            b.DebugAddMaterials(20);
            b.DebugAddCookies(50000);
            ModuleInstance site = null;
            // Rows are scanned from 3 down to -2 and columns from 0 across the plot width, and
            // both loops stop once site is set. If (0,3) fails the check and (1,3) passes, the
            // module is bought at (1,3). A failed buy leaves site null, so the scan goes on.
            for (int y2 = 3; y2 >= -2 && site == null; y2--)
                for (int x2 = 0; x2 < R.plot.width && site == null; x2++)
                    if (PlotLogic.CanPlaceModule(R, S, R.Module("small"), x2, y2).check.ok)
                    {
                        var r = b.BuyModule("small", x2, y2);
                        if (r.ok) site = PlotLogic.Module(S, r.id);
                        Log($"site at ({x2},{y2}): {r.ok} {r.message}");
                    }
            // With no free spot, stills 27 to 28 are skipped and the script goes straight to its
            // ending.
            if (site != null)
            {
                game.Hud.Toast($"Módulo en obra: {site.buildHoursLeft:0.0} h");
                ix.FocusHouse();
                yield return Frames(45);
                yield return Still("27-modulo-en-obra");
                ix.SelectModule(site.id);
                ix.FocusRoom();
                yield return Frames(40);
                yield return Still("27b-andamio");
                game.timeScale = 600;
                // guard is reused from the expedition wait and reset, so this wait gets its own
                // limit of 400 Capture yields at 600x.
                guard = 0;
                while (site.buildHoursLeft > 0 && guard++ < 400) yield return Capture();
                game.timeScale = 60;
                // The finished module is furnished only after its build hours reach zero, with
                // seed 3.
                game.Furnish(site, 3);
                yield return Frames(45);
                yield return Still("28-modulo-terminado");
            }

            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(45);
            Log("end: frames " + frame + ", known recipes " + S.knownRecipes.Count);
            capturing = false;
            // The final state is written to dir before quitting, after capturing is cleared.
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(S));
            Application.Quit();
        }

        // ----------------------------------------------------------------------------------------
        //  CONEXIONES DEMO: escalera, elevador y portales
        // ----------------------------------------------------------------------------------------

        IEnumerator RunConnections()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            var S = game.State;
            var R = game.Rules;

            yield return null;
            yield return null;
            capturing = true;
            game.timeScale = 60;
            ix.FocusHouse();
            game.Rig.SnapNow();

            // 1) vista previa de la escalera en la paleta de construcción
            ix.SetMode(Mode.Build);
            ix.DemoPointer = true;
            ix.BuildDefId = "stairs";
            // DemoPoint is a fixed world position set together with BuildDefId before the preview
            // frames.
            ix.DemoPoint = new Vector3(12f, 4f, 0f);
            yield return Frames(40);
            yield return Still("29-escalera-vista-previa");
            ix.DemoPointer = false;
            ix.SetMode(Mode.Play);

            // 2) casa de demostración
            b.DebugSetFreeBuild(true);
            int seed = 0;
            foreach (var (id, x, lv) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(id, x, lv);
                // Failed purchases are logged with their coordinates and skip furnishing, so seed
                // counts only the modules that were placed.
                if (!r.ok) Log($"buy {id} at ({x},{lv}): {r.message}");
                else game.Furnish(PlotLogic.Module(S, r.id), seed++);
                yield return Frames(3);   // deja pasar unos frames entre compras
            }
            // un módulo sin conexión: sirve para demostrar el portal
            var trap = b.BuyModule("small", 0, 2);
            Log("room with no connection: " + trap.ok + " " + trap.message);
            var lostRoom = PlotLogic.Module(S, trap.id);
            game.Furnish(lostRoom, 5);

            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            // This unconnected count is the before value compared with the log after the portals.
            Log($"cats {S.cats.Count}, unconnected rooms {Navigation.Unconnected(R, S).Count}");
            yield return Frames(30);

            // 3) la paleta de construcción con el ascensor
            ix.SetMode(Mode.Build);
            // The same pointer setup as the stairs preview, now with the elevator def at another
            // point.
            ix.DemoPointer = true;
            ix.BuildDefId = "elevator";
            ix.DemoPoint = new Vector3(52f, 14f, 0f);
            yield return Frames(30);
            yield return Still("30-paleta-conexiones");
            ix.DemoPointer = false;
            ix.SetMode(Mode.Play);

            // 4) la casa ya unida
            ix.FocusHouse();
            yield return Frames(90);
            yield return Still("31-casa-conectada");

            // 5) seguir a los gatos por una escalera y por un ascensor
            var stair = S.modules.First(m => Navigation.IsStairs(R, m));
            ix.SelectModule(stair.id);
            ix.FocusRoom();
            yield return Frames(150);
            yield return Still("32-escalera-gatos");
            var elev = S.modules.First(m => Navigation.IsElevator(R, m) && m.level == 1);
            ix.SelectModule(elev.id);
            ix.FocusRoom();
            yield return Frames(150);
            yield return Still("33-ascensor");

            // 6) un portal en cada una de tres habitaciones; el cuarto, en el recibidor
            int placed = 0;
            // Portals go into lostRoom and the modules at (5,3) and (1,-2), in that order.
            var wings = new[] { lostRoom, PlotLogic.ModuleAt(S, 5, 3), PlotLogic.ModuleAt(S, 1, -2) };
            foreach (var m in wings)
            {
                var g = DecorLogic.Grid(R, m);
                // PlaceSomewhere returns null when the room has no space, and only non-null
                // results raise placed.
                var portal = PlaceSomewhere(m, "portal", g);
                Log($"portal in {m.def} ({m.x},{m.level}): {(portal != null ? "ok" : "no space")}");
                if (portal != null) placed++;
            }
            // Only the count in the toast depends on the results; the rest of its text is fixed.
            game.Hud.Toast($"{placed} portales: la habitación sin conexión ya está unida; el del sótano espera su pareja");
            yield return Frames(60);
            yield return Still("34b-portal-esperando");

            var lobby = Navigation.Lobby(S);
            // The lobby gets a fourth portal; the log reads its link to show which portal it
            // paired with.
            var lobbyPortal = PlaceSomewhere(lobby, "portal", DecorLogic.Grid(R, lobby));
            Log("fourth portal in the lobby: " + (lobbyPortal != null ? "paired with " + lobbyPortal.link : "no space"));
            // Logged against the earlier count to show whether the portals joined lostRoom.
            Log("unconnected after portals: " + Navigation.Unconnected(R, S).Count);

            // 7) la habitación sin conexión con su portal, y la casa entera
            ix.SelectModule(lostRoom.id);
            ix.FocusRoom();
            yield return Frames(180);
            yield return Still("34-portal");
            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(120);
            yield return Still("35-casa-con-portales");

            Log("end: frames " + frame);
            capturing = false;
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(S));
            Application.Quit();
        }

        // ----------------------------------------------------------------------------------------
        //  VIDA DEMO: comida, cansancio, cama, caricia, cocina, mejora y robot
        // ----------------------------------------------------------------------------------------

        IEnumerator RunLife()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            var S = game.State;
            var R = game.Rules;

            yield return null;
            yield return null;
            b.DebugSetFreeBuild(true);
            int seed = 0;
            foreach (var (id, x, lv) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(id, x, lv);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), seed++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            // Free build is off from here on, so the upgrade at step 6 runs under normal rules.
            b.DebugSetFreeBuild(false);

            capturing = true;
            game.timeScale = 60;
            ix.FocusHouse();
            game.Rig.SnapNow();

            // 1) despensa y compras automáticas: el primer tick deja avisos de compra
            var pending = new System.Collections.Generic.List<string>();
            // A 4.1 tick collects event strings into pending; only those containing "Compra"
            // become toasts, two at most.
            b.Tick(4.1, pending);
            foreach (var msg in pending.Where(e => e.Contains("Compra")).Take(2)) game.Hud.Toast(msg);
            Log($"pantry {Pantry.Total(S)}/{Pantry.Capacity(R, S)}, working {S.cats.Count(c => Food.AtWork(S, c))}, events {pending.Count}");
            yield return Frames(30);
            game.Hud.Window = HudWindow.Pantry;
            yield return Frames(45);
            yield return Still("36-despensa");
            game.Hud.Window = HudWindow.None;

            // 2) gatos cansados y el panel de uno de ellos
            b.SetAutoKibble(false);
            Pantry.Clear(S);
            b.Tick(8.1, null);
            var room = S.modules.First(m => m.def == "large" && m.level == 0);
            ix.SelectModule(room.id);
            ix.FocusRoom();
            Log("tired cats: " + S.cats.Count(c => c.tired));
            yield return Frames(70);
            yield return Still("37-gatos-cansados");
            // First requires a tired cat in the level 0 large room, or it throws.
            var tired = S.cats.First(c => c.tired && c.moduleId == room.id);
            ix.SelectCat(tired.id);
            yield return Frames(40);
            yield return Still("37b-panel-cansado");

            // 3) compra pienso y va a la cama
            game.Hud.Toast(b.BuyItem("kibble", 60).message);
            game.Hud.Toast(b.RestInBed(tired.id).message);
            b.SetAutoKibble(true);
            b.Tick(0.05, null);
            yield return Frames(70);
            yield return Still("38-a-la-cama");

            // 4) caricia y ronroneo
            // Another cat of the room, or of the house when the demo cats, given to the emptiest
            // rooms first, leave the tired one alone in it; the camera frames its room.
            var awake_ = S.cats.FirstOrDefault(c => c.moduleId == room.id && c.id != tired.id)
                ?? S.cats.First(c => c.moduleId != null && c.id != tired.id);
            // awake_ prefers a cat in the same room and otherwise any housed cat other than the
            // tired one.
            ix.SelectCat(awake_.id);
            ix.FocusRoom();
            game.Hud.Toast(b.PetCat(awake_.id).message);
            game.Crowd.Purr(awake_.id);
            yield return Frames(40);
            yield return Still("39-acariciar");

            // 5) cocinar a mano en la cocina
            b.Tick(1.0, null);
            var kitchen = Find("kitchen");
            Bag.Add(S, "grilled_fish", 2);
            Bag.Add(S, "berry_juice", 2);
            Log("queue ration: " + b.QueueRecipe(kitchen.id, "r_travel_ration").message);
            ix.SelectStation(kitchen.id);
            ix.FocusRoom();
            yield return Frames(30);
            game.Hud.OpenCooking(kitchen.id);
            yield return Frames(30);
            yield return Still("40-cocinar-ingredientes");
            // DemoCook is called five times with pauses, and stills are taken after the second and
            // the fourth calls.
            game.Hud.DemoCook();
            yield return Frames(20);
            game.Hud.DemoCook();
            yield return Frames(20);
            yield return Still("41-cocinar-remover");
            game.Hud.DemoCook();
            yield return Frames(15);
            game.Hud.DemoCook();
            yield return Frames(25);
            yield return Still("42-cocinar-servir");
            game.Hud.DemoCook();
            yield return Frames(40);

            // 6) mejora: botón en el panel de la estancia y módulo en obra mientras
            ix.ClearSelection();
            // Four upgrade kits are added before the large level 1 room is selected and its
            // upgrade is started.
            Bag.Add(S, "upgrade_kit", 4);
            var big = S.modules.First(m => m.def == "large" && m.level == 1);
            ix.SelectModule(big.id);
            ix.FocusRoom();
            yield return Frames(40);
            yield return Still("43-mejora-boton");
            game.Hud.Toast(b.UpgradeModule(big.id).message);
            yield return Frames(40);
            yield return Still("44-mejorando");
            game.timeScale = 3600;
            // This guard is scoped to the loop: up to 400 Capture yields at 3600x while upgrade
            // hours remain.
            for (int guard = 0; big.upgradeHoursLeft > 0 && guard < 400; guard++)
                yield return Capture();
            game.timeScale = 60;
            // After refurnishing with seed 2, the log reads cat capacity and station slots at the
            // new room level.
            game.Furnish(big, 2);
            Log($"upgraded to {big.roomLevel}: cats {PlotLogic.CatCapacity(R, big)}, stations {PlotLogic.StationSlots(R, big)}");
            yield return Frames(45);
            yield return Still("45-nivel-2");

            // 7) robot de limpieza
            Bag.Add(S, "cleaning_robot", 1);
            var grid2 = DecorLogic.Grid(R, room);
            var robot = PlaceSomewhere(room, "cleaning_robot", grid2);
            Log("robot: " + (robot != null));
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(120);
            yield return Still("46-robot");
            ix.ClearSelection();

            // 8) el álbum: una página, las raras y una búsqueda
            var firstCat = S.cats.Select(c => R.Cat(c.def)).OrderBy(c => c.number).First();
            game.Hud.DemoBook(-1, "", firstCat.id, null);
            yield return Frames(40);
            yield return Still("47-album-pagina");
            game.Hud.BookRarity((int)Rarity.Rare);
            yield return Frames(35);
            yield return Still("48-album-raras");
            game.Hud.BookRarity(-1);
            // The rarity filter is reset with -1 before the text search runs.
            game.Hud.BookSearch("05");
            yield return Frames(35);
            yield return Still("49-album-busqueda");
            game.Hud.Window = HudWindow.None;
            ix.FocusHouse();
            yield return Frames(45);
            Log($"end: frames {frame}, tired {S.cats.Count(c => c.tired)}, pantry {Pantry.Total(S)}");
            capturing = false;
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(S));
            Application.Quit();
        }

        // ----------------------------------------------------------------------------------------
        //  ÁLBUM 3D DEMO: abrir, pasar y arrastrar páginas, filtrar, ver una ficha y buscar
        // ----------------------------------------------------------------------------------------

        IEnumerator RunAlbum()
        {
            var b = game.Backend;
            var S = game.State;
            var R = game.Rules;
            yield return null;
            yield return null;
            b.DebugSetFreeBuild(true);
            int seed = 0;
            foreach (var (id, x, lv) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(id, x, lv);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), seed++);
            }
            b.DebugAddCookies(40000);
            FillHouse();
            // Three packs of 10 are bought on top of 40000 cookies, so the album has more owned
            // cats to show.
            b.BuyPacks(10); b.BuyPacks(10); b.BuyPacks(10);
            game.AssignIdleCats();

            capturing = true;
            game.timeScale = 60;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(20);
            // album can be null; the opening stills below run either way, but steps 1 to 5 run
            // only when it exists.
            var album = game.Hud.Album3D;
            Log("album 3D: " + (album != null) + ", owned " + Collection.DistinctOwned(S) + "/" + R.cats.Count);

            // Apertura directa en la página del primer gato
            var first = S.cats.Select(c => R.Cat(c.def)).OrderBy(c => c.number).First();
            game.Hud.DemoBook(-1, "", first.id, null);
            // After 12 frames the still catches the album mid-opening; 40 more frames give the
            // open view.
            yield return Frames(12);
            yield return Still("61-album-abriendo");
            yield return Frames(40);
            yield return Still("62-album-abierto");

            if (album != null)
            {
                // 1) pasar a las páginas 1-2
                album.Turn(1);
                yield return Frames(11);
                yield return Still("63-album-pasando");
                yield return Frames(30);
                yield return Still("64-album-paginas-1-2");

                // 2) arrastrar la página a mano y soltarla
                album.DemoScrub(0.3f);
                yield return Frames(8);
                album.DemoScrub(0.6f);
                yield return Frames(8);
                yield return Still("65-album-arrastrar");
                album.DemoRelease();
                yield return Frames(30);

                // 3) filtro de rareza: los legendarios
                game.Hud.BookRarity((int)Rarity.Legendary);
                yield return Frames(30);
                yield return Still("66-album-legendarios");
                game.Hud.BookRarity(-1);

                // 4) la ficha de un gato raro
                var revealed = S.cats.Select(c => R.Cat(c.def)).Where(c => c.rarity == Rarity.Rare)
                    .OrderBy(c => c.number).FirstOrDefault() ?? first;
                // revealed falls back to the first cat when no rare cat is owned.
                game.Hud.BookSelect(revealed.id);
                yield return Frames(40);
                yield return Still("67-album-chiste");

                // 5) la búsqueda por texto
                game.Hud.BookSearch("Gris");
                yield return Frames(40);
                yield return Still("68-album-busqueda");
            }
            game.Hud.Window = HudWindow.None;
            yield return Frames(30);
            Log("end: frames " + frame);
            capturing = false;
            // Unlike the other three demos, this one quits without writing state.json.
            Application.Quit();
        }
    }
}
