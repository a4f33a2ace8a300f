/*
 * Runs a scripted demo of the game through the real backend and saves a numbered JPEG frame
 * sequence, named stills, a log and the final state under a capture directory. Init reads the
 * command-line flags, fixes the frame rate and the window size, and starts exactly one scene
 * coroutine. Each scene follows the same order: wait two frames, build or change state through
 * game.Backend and game.Interaction, interleave Frames and Still calls, then clear capturing,
 * write state.json and quit. Capture and Log share the frame counter, so each log line carries the
 * number of the next frame file to be written.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Guion de demostración: construye la casa vía backend real, acelera el tiempo para mostrar
    /// gatos y necesidades y guarda una secuencia de capturas. La escena se elige con -demoScene.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// Set once in Init; every scene reads Backend, State, Rules, Hud and Interaction through
        /// it.
        /// </summary>
        GameBootstrap game;
        /// <summary>
        /// Root output folder for the stills, demo-log.txt and state.json; frames go to the
        /// "frames" subfolder.
        /// </summary>
        string dir;
        string framesDir;
        /// <summary>
        /// Index of the next frame file; it only advances when Capture actually writes a file, so
        /// the names stay contiguous even when frames are skipped.
        /// </summary>
        int frame;
        /// <summary>
        /// Gates Capture only; Still writes whether or not this is set.
        /// </summary>
        bool capturing;
        /// <summary>
        /// Window size recorded at Init; WrongSize compares the live screen against it.
        /// </summary>
        int width;
        int height;

        /// <summary>
        /// Must run before any capture, since it sets dir and framesDir and records the reference
        /// size.
        /// </summary>
        public void Init(GameBootstrap g, string[] args)
        {
            game = g;
            // The value after "-captureDir" is used only when the flag is not the last argument;
            // otherwise output goes to persistentDataPath/demo.
            int i = System.Array.IndexOf(args, "-captureDir");
            dir = i >= 0 && i + 1 < args.Length ? args[i + 1]
                : Path.Combine(Application.persistentDataPath, "demo");
            framesDir = Path.Combine(dir, "frames");
            // Creates dir too, because it is the parent of framesDir, so Log and Still can write
            // without another check.
            Directory.CreateDirectory(framesDir);
            // Unity then advances game time by a fixed 1/30 s per rendered frame, however long the
            // screenshots take, so 30 frames always equal one second of Unity time.
            Time.captureFramerate = 30;
            // Recorded before any scene changes the window; later captures are held back until the
            // window matches this size again.
            width = Screen.width; height = Screen.height;
            int s = System.Array.IndexOf(args, "-demoScene");
            // A missing "-demoScene" value, or one that matches no name below, falls through to
            // the general Run scene.
            string scene = s >= 0 && s + 1 < args.Length ? args[s + 1] : "";
            StartCoroutine(scene == "stations" ? RunStations()
                : scene == "connections" ? RunConnections()
                : scene == "life" ? RunLife()
                : scene == "breeding" ? RunBreeding()
                : scene == "album" ? RunAlbum()
                : scene == "social" ? RunSocial()
                : scene == "cats" ? RunCats()
                : scene == "talk" ? RunTalk()
                : scene == "variants" ? RunVariants()
                : scene == "menu" ? RunMenu()
                : scene == "stationlooks" ? RunStationLooks()
                : scene == "packs" ? RunPacks()
                : scene == "kit" ? RunKit()
                : scene == "tutorial" ? RunTutorial(false)
                : scene == "start" ? RunTutorial(true)
                : scene == "tools" ? RunTools()
                : scene == "routines" ? RunRoutines()
                : scene == "chaos" ? RunChaos()
                : scene == "furniture" ? RunFurniture()
                : scene == "patch10" ? RunPatch10()
                : scene == "patch11" ? RunPatch11()
                : scene == "uiref" ? RunUiRef()
                : scene == "street" ? RunStreet()
                : Run());
        }

        /// <summary>Abre paquetes y convoca gatos hasta llenar la capacidad de la casa (o el máximo dado).</summary>
        void FillHouse(int max = int.MaxValue)
        {
            // Loops while the house holds fewer cats than the smaller of max and the total
            // capacity; for example, with capacity 12 and max 5 it stops at 5 cats in the house.
            var torigin = game.Backend;
            // g counts attempts, not summoned cats, so failed packs also use up the 400-attempt
            // guard and the loop ends even when packs keep failing.
            for (int g = 0; Collection.InHouse(game.State) < System.Math.Min(max, PlotLogic.TotalCatCapacity(game.Rules, game.State)) && g < 400; g++)
            {
                var r = torigin.OpenPack();
                // A failed pack, or one with no id, is skipped without summoning anything.
                if (!r.ok || r.id == null) continue;
                torigin.SummonCat(r.id);
            }
        }

        /// <summary>
        /// Each iteration waits for one rendered frame, so count is both the frame wait and the
        /// maximum number of frame files written.
        /// </summary>
        IEnumerator Frames(int count)
        {
            for (int i = 0; i < count; i++) yield return Capture();
        }

        /// <summary>Se excluye toda captura mientras la ventana no tenga el tamaño con el que nació.</summary>
        bool WrongSize()
        {
            // Returns true, and so blocks the capture, whenever the live size differs from the
            // size recorded in Init.
            if (Screen.width == width && Screen.height == height) return false;
            // La aplicación interna del tamaño ocurre al fotograma siguiente: hasta entonces este
            // tamaño no vale. Se fuerza el correcto por si la ventana deja de tenerlo sola.
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            // Calling it again repeats the resize request, so each frame spent waiting asks for
            // the correct size again.
            return true;
        }

        IEnumerator Capture()
        {
            // Waiting for the end of the frame means the screenshot contains the fully rendered
            // frame.
            yield return new WaitForEndOfFrame();
            if (!capturing || WrongSize()) yield break;
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // JPEG quality 88, with names such as f00000.jpg then f00001.jpg; frame is incremented
            // inside the name expression.
            File.WriteAllBytes(Path.Combine(framesDir, $"f{frame++:00000}.jpg"), tex.EncodeToJPG(88));
            // Each capture makes a new texture, so it is destroyed at once to keep memory from
            // growing frame by frame.
            Destroy(tex);
        }

        IEnumerator Still(string name)
        {
            yield return new WaitForEndOfFrame();
            // Esperar a la aplicación del tamaño correcto antes del marco que sale a disco.
            for (int guard = 0; guard < 60 && WrongSize(); guard++) yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // Stills go to the root folder at quality 92 and do not advance frame, so the frame
            // sequence has no gaps.
            File.WriteAllBytes(Path.Combine(dir, name + ".jpg"), tex.EncodeToJPG(92));
            Destroy(tex);
        }

        void Log(string text)
        {
            Debug.Log("[RallefenDemo] " + text);
            // Prefixing the current frame number lets each log line be matched to the frame files
            // written around it.
            File.AppendAllText(Path.Combine(dir, "demo-log.txt"), $"{frame:00000} {text}\n");
        }

        /// <summary>Recorrido general: construcción, gatos, necesidades, decoración, tienda, libro,
        /// bolso, encargos, consumibles y lanzamiento de un gato.</summary>
        IEnumerator Run()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            // Two empty frames pass before the script touches the scene; every scene starts this
            // way.
            yield return null;
            yield return null;
            capturing = true;
            // Game time multiplier for the demo; the scenes raise it briefly to skip hours, then
            // return it to 60.
            game.timeScale = 60f;
            Log($"start: lobby and ruins, {game.State.cats.Count} cats");
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(45);
            yield return Still("01-lobby-y-ruinas");

            // Vista previa de construcción: un sitio no válido y otro válido.
            b.DebugSetFreeBuild(true);
            ix.SetMode(Mode.Build);
            ix.DemoPointer = true;
            ix.BuildDefId = "small";
            // The pointer is placed by the script; this point gives the "cannot build" preview and
            // the next point the valid one.
            ix.DemoPoint = new Vector3(44f, 10f, 0f);
            yield return Frames(30);
            yield return Still("02-construir-no-se-puede");
            ix.DemoPoint = new Vector3(12f, 2f, 0f);
            yield return Frames(30);
            yield return Still("03-construir-si-se-puede");
            ix.DemoPointer = false;
            ix.SetMode(Mode.Play);

            // The seed only advances on a successful purchase, so each furnished module gets a
            // different seed.
            int seed = 0;
            foreach (var (def, x, level) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, x, level);
                Log($"buy {def} at ({x},{level}): {r.ok} {r.message}");
                if (r.ok) game.Furnish(PlotLogic.Module(game.State, r.id), seed++);
                yield return Frames(8);
            }
            yield return Frames(20);
            yield return Still("04-casa-construida");

            // Llenar la casa de gatos, seis paquetes por fotograma.
            b.DebugAddCookies(20000);
            // Each iteration opens six packs and then waits one frame; the 400-iteration guard
            // ends the loop even if capacity is never reached.
            int guard = 0;
            while (Collection.InHouse(game.State) < PlotLogic.TotalCatCapacity(game.Rules, game.State) && guard++ < 400)
            {
                for (int s = 0; s < 6; s++)
                {
                    var pack = b.OpenPack();
                    if (pack.ok && pack.id != null) b.SummonCat(pack.id);
                    // The toast shows on successful packs whose running total is a multiple of 9,
                    // such as the 9th and 18th.
                    if (pack.ok && game.State.packsOpened % 9 == 0) game.Hud.Toast("¡Nuevo gato! " + pack.message);
                }
                yield return Capture();
            }
            // Cats summoned above are given idle work before the capacity and station counts are
            // logged.
            game.AssignIdleCats();
            Log($"cats: {game.State.cats.Count} / {PlotLogic.TotalCatCapacity(game.Rules, game.State)}, stations: {PlotLogic.StationCount(game.Rules, game.State)}");
            yield return Frames(30);
            yield return Still("05-casa-llena-de-gatos");

            // 90 frames at 1800x let needs change and dirt appear before the rooms are shown.
            game.timeScale = 1800f;
            yield return Frames(90);
            game.timeScale = 60f;
            Log($"after time: cookies {(int)game.State.cookies}, dirt {game.State.dirt.Count}");

            // Habitación: quitar una cama y ensuciar para mostrar necesidades.
            var room = game.State.modules.Where(m => m.def == "long").OrderBy(m => m.level).First();
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(60);
            yield return Still("06-habitacion");
            // The bed is kept in this variable so it can be put back later at the same grid cell
            // and rotation.
            var bed = room.items.First(i => i.def == "cat_bed");
            game.Hud.Toast(b.RemoveItem(room.id, bed.id).message + ": falta una cama");
            b.DebugSpawnDirt(room.id, 7);
            yield return Frames(45);
            yield return Still("06b-necesidades-y-suciedad");

            var desk = room.items.First(i => i.def == "worker_desk");
            // Time runs at normal speed during the clicks, and each click carries the real time
            // since startup, one click per frame for 40 frames.
            game.timeScale = 1f;
            for (int w = 0; w < 40; w++)
            {
                b.ClickHyper(desk.id, Time.realtimeSinceStartupAsDouble);
                yield return Capture();
            }
            yield return Still("06c-hyper");
            game.timeScale = 60f;
            game.Hud.Toast("Frasco: " + b.CollectJar(desk.id).message);
            // Cleans the first dirt spot in this room, if there is one; when there is none no
            // toast is shown.
            var spot = game.State.dirt.FirstOrDefault(d => d.moduleId == room.id);
            if (spot != null) game.Hud.Toast("Suciedad limpiada: " + b.CleanSpot(spot.id).message);
            yield return Frames(30);
            // Puts the removed bed back at its old position and rotation, so the room's needs are
            // met again.
            game.Hud.Toast(b.PlaceItem(room.id, "cat_bed", bed.gx, bed.gy, bed.rot, null).message + ": necesidades cubiertas");
            yield return Frames(45);

            // Decoración sobre la cuadrícula.
            ix.SetMode(Mode.Decor);
            // The grid size drives the decoration positions; W and D are used below to place items
            // near the middle.
            var grid = DecorLogic.Grid(game.Rules, room);
            b.PaintWalls(room.id, "#c9dbe8");
            yield return Frames(15);
            PlaceSomewhere(room, "table", grid);
            yield return Frames(10);
            PlaceSomewhere(room, "vase", grid);
            yield return Frames(10);
            // The clock goes 3 cells right of the grid centre, in row 5, with rotation 0.
            b.PlaceItem(room.id, "clock", grid.W / 2 + 3, 5, 0, null);
            ix.DecorDefId = "armchair";
            ix.DemoPointer = true;
            var view = game.View;
            // Puts the script pointer on the grid centre, so the armchair preview is drawn there
            // for the still.
            ix.DemoPoint = view.SquareCenter(room, grid.W / 2, grid.D / 2);
            yield return Frames(30);
            yield return Still("07-decorar-cuadricula");
            ix.DemoPointer = false;
            ix.SetMode(Mode.Play);

            // Prefers a cat in this room that is working a station, and otherwise takes any cat in
            // the room; First throws if the room has none.
            var cat = game.State.cats.FirstOrDefault(c => c.moduleId == room.id && c.stationId != null)
                ?? game.State.cats.First(c => c.moduleId == room.id);
            ix.SelectCat(cat.id);
            ix.FocusCat();
            yield return Frames(90);
            yield return Still("08-gato");
            ix.FocusRoom();
            // named is the same cat object as cat; the later steps use it for the rename, the
            // book, the tool and the coffee.
            var named = cat;
            game.Hud.Toast(b.RenameCat(named.id, "Michi").message);

            // Tienda y libro.
            game.Hud.DemoShop(0);
            yield return Frames(25);
            game.Hud.Toast(b.BuyPacks(10).message);
            yield return Frames(20);
            yield return Still("10-tienda");
            // Opens the book on the renamed cat; the first argument is the filter, and the next
            // call switches it to 0 for the "common" still.
            game.Hud.DemoBook(-1, "", named.def, named.id);
            yield return Frames(40);
            yield return Still("11-libro");
            game.Hud.DemoBook(0, "", named.def, named.id);
            yield return Frames(30);
            yield return Still("11b-libro-filtro-comunes");
            // A cat with no module is one held outside the house; the book still is only taken
            // when such a cat exists.
            var stored = game.State.cats.FirstOrDefault(c => c.moduleId == null);
            if (stored != null)
            {
                game.Hud.DemoBook(-1, "", stored.def, stored.id);
                b.MarkSeen(stored.id);
                yield return Frames(30);
                yield return Still("11c-libro-gato-guardado");
            }

            // Bolso y herramientas.
            Bag.Add(game.State, Bag.ToolKey(Profession.Worker, 3), 1);
            Bag.Add(game.State, Bag.ToolKey(Profession.Explorer, 2), 1);
            game.Hud.DemoBag(-1, "coffee");
            yield return Frames(30);
            yield return Still("12-bolso");
            game.Hud.DemoBag(2, "tool_worker_3");
            yield return Frames(25);
            yield return Still("12b-bolso-herramientas");
            // Equips the worker tool just added to the bag on the renamed cat.
            game.Hud.Toast(b.EquipTool(named.id, "tool_worker_3").message);
            yield return Frames(20);

            // Encargos: se reúne lo pedido y se entrega.
            var order = game.State.orders.First(o => o.lines.Count > 0);
            // Puts every requested item into the bag first, so the delivery below has what it
            // needs.
            foreach (var line in order.lines) Bag.Add(game.State, line.item, line.qty);
            game.Hud.Window = HudWindow.Orders;
            yield return Frames(35);
            yield return Still("13-encargos");
            game.Hud.Toast(b.DeliverOrder(order.id).message);
            yield return Frames(30);
            game.Hud.Window = HudWindow.None;

            // Consumibles.
            game.Hud.ArmedConsumable = "coffee";
            yield return Frames(25);
            yield return Still("14-barra-de-consumibles");
            // Uses the armed coffee on the renamed cat, then disarms it before the banquet is used
            // with no target.
            game.Hud.UseArmedOn(named.id);
            game.Hud.ArmedConsumable = null;
            game.Hud.Toast(b.UseConsumable("banquet", null).message);
            yield return Frames(30);

            // Arrastrar y lanzar un gato.
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(40);
            // Prefers a cat in the room that has no station, and falls back on the renamed cat.
            var thrown = game.State.cats.FirstOrDefault(c => c.moduleId == room.id && c.stationId == null) ?? named;
            ix.SelectCat(thrown.id);
            game.Crowd.BeginHold(thrown.id);
            // Drag anchor 1.5 units above grid cell (8,6).
            var from = view.SquareCenter(room, 8, 6) + Vector3.up * 1.5f;
            for (int step = 0; step < 30; step++)
            {
                // The held cat moves up to 2.5 units left and right, and its height moves between
                // 0.6 and 0.9 above the anchor, over 30 frames.
                game.Crowd.HoldAt(thrown.id, from + new Vector3(Mathf.Sin(step * 0.25f) * 2.5f, 0.6f + 0.3f * Mathf.Sin(step * 0.5f), 0f));
                yield return Capture();
            }
            yield return Still("15-arrastrar-gato");
            // Lets the cat go at the given position with this room's id, then waits 80 frames so
            // the fall can be seen.
            game.Crowd.Release(thrown.id, new Vector3(18f, 7f, 1.5f), room.id);
            yield return Frames(8);
            yield return Still("16-lanzar-gato");
            yield return Frames(80);
            ix.ClearSelection();
            // A cat outside the house, if there is one, is released through the backend.
            var stray = game.State.cats.FirstOrDefault(c => c.moduleId == null);
            if (stray != null) game.Hud.Toast(b.ReleaseCat(stray.id).message);
            yield return Frames(30);

            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(75);
            // Still names sort by number, not by the order taken; this overview is taken last.
            yield return Still("09-casa-completa");
            Log($"end: frames {frame}, cats {game.State.cats.Count}, cookies {(int)game.State.cookies}");
            capturing = false;
            // The final state is saved beside the stills so it can be checked after the run.
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(game.State));
            Application.Quit();
        }

        IEnumerator RunStations()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            var S = game.State;
            var R = game.Rules;
            yield return null;
            yield return null;
            // Everything below is built before capturing starts, in a single frame, so the station
            // scene opens on a finished, full house.
            b.DebugSetFreeBuild(true);
            int seed = 0;
            foreach (var (def, x, level) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, x, level);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), seed++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            capturing = true;
            game.timeScale = 60f;
            ix.FocusHouse();
            game.Rig.SnapNow();
            Log($"stations: {PlotLogic.StationCount(R, S)}, cats {S.cats.Count}");
            yield return Frames(40);
            yield return Still("17-casa-con-estaciones");

            // Reciclador, tier 1: encola recetas y deja pasar el tiempo.
            yield return Station("recycler", 1, "18-reciclador",
                "r_paper", "r_paper", "r_glass");
            // At 600x for 60 frames the queued recycler recipes have time to finish before the
            // "ready" still.
            game.timeScale = 600f;
            yield return Frames(60);
            game.timeScale = 60f;
            yield return Still("18b-reciclador-listo");

            // Oficina, tier 2.
            yield return Station("worker_desk", 2, "19-oficina",
                "r_map", "r_blueprint_cook_1");

            // Constructor, tier 2.
            b.DebugAddMaterials(12);
            yield return Station("builder_bench", 2, "20-constructor",
                "r_beam", "r_window", "r_cat_bed");

            // Cocina, tier 1, varias tandas.
            yield return Station("kitchen", 1, "21-cocina",
                "r_berry_juice", "r_grilled_fish", "r_coffee");

            // Mesa del explorador: planificar y lanzar un viaje corto.
            game.timeScale = 600f;
            yield return Frames(45);
            game.timeScale = 60f;
            // Makes sure there is at least one ration and one torch, which are the supplies passed
            // to StartExpedition below.
            if (Bag.Count(S, "travel_ration") < 1) Bag.Add(S, "travel_ration", 1);
            if (Bag.Count(S, "torch") < 1) Bag.Add(S, "torch", 1);
            var table = Find("explorer_table");
            ix.SelectStation(table.id);
            ix.FocusRoom();
            game.Hud.DemoExpedition(3, "travel_ration", "torch");
            game.Hud.DemoStationTier(0);
            yield return Frames(40);
            yield return Still("22-expedicion-plan");
            // The cat at the explorer table goes on the trip; the code uses its id directly with
            // no null check.
            var explorer = Crafting.CatAt(S, table);
            var start = b.StartExpedition(explorer.id, 3, new[] { "travel_ration", "torch" });
            Log($"expedition: {start.ok} {start.message}");
            game.Hud.Toast(start.message);
            yield return Frames(40);
            yield return Still("23-expedicion-en-curso");
            game.timeScale = 3600f;
            int guard = 0;
            // Waits at 3600x until the expedition is cleared or 300 frames pass.
            while (explorer.expedition != null && guard < 300) { yield return Capture(); guard++; }
            game.timeScale = 60f;
            // Shows the first log entry, or "?" when the log is empty.
            Log($"back: {(S.expeditionLog.Count > 0 ? S.expeditionLog[0] : "?")}");
            yield return Frames(40);
            yield return Still("24-expedicion-vuelta");

            // Las fichas de tier 3 muestran el estado por descubrir solo.
            var desk = Find("worker_desk");
            ix.SelectStation(desk.id);
            // Tier 3 is shown twice: here before the recipes are learned, and again after
            // DebugLearnAllRecipes.
            game.Hud.DemoStationTier(3);
            yield return Frames(35);
            yield return Still("25-tier3-por-descubrir");
            // Se aprenden todas las recetas por el atajo de depuración.
            b.DebugLearnAllRecipes();
            game.Hud.Toast("Recetas aprendidas (debug)");
            ix.SelectStation(Find("builder_bench").id);
            ix.FocusRoom();
            game.Hud.DemoStationTier(3);
            yield return Frames(40);
            yield return Still("26-tier3-constructor");

            // Construcción: colocado → en obra → terminado.
            ix.ClearSelection();
            // Free building is off from here on, so the bought module starts with build hours
            // left; the cookies and materials pay for it.
            b.DebugSetFreeBuild(false);
            b.DebugAddMaterials(20);
            b.DebugAddCookies(50000);
            ModuleInstance site = null;
            // Searches from level 3 down to -2 and from left to right for the first spot the rules
            // allow; a failed purchase lets the search go on.
            for (int level = 3;
                 level >= -2 && site == null; level--)
                for (int x = 0; x < R.plot.width && site == null; x++)
                    if (PlotLogic.CanPlaceModule(R, S, R.Module("small"), x, level).check.ok)
                    {
                        var r = b.BuyModule("small", x, level);
                        if (r.ok) site = PlotLogic.Module(S, r.id);
                        Log($"site at ({x},{level}): {r.ok} {r.message}");
                    }
            if (site != null)
            {
                game.Hud.Toast("Módulo en obra: " + site.buildHoursLeft.ToString("0.0") + " h");
                ix.FocusHouse();
                yield return Frames(45);
                yield return Still("27-modulo-en-obra");
                ix.SelectModule(site.id);
                ix.FocusRoom();
                yield return Frames(40);
                yield return Still("27b-andamio");
                game.timeScale = 600f;
                guard = 0;
                // Waits at 600x until the build hours run out, for at most 400 frames; then the
                // module is furnished with seed 3.
                while (site.buildHoursLeft > 0 && guard < 400) { yield return Capture(); guard++; }
                game.timeScale = 60f;
                game.Furnish(site, 3);
                yield return Frames(45);
                yield return Still("28-modulo-terminado");
            }

            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(45);
            Log($"end: frames {frame}, known recipes {S.knownRecipes.Count}");
            capturing = false;
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(S));
            Application.Quit();
        }

        /// <summary>Conexiones: vista previa de la escalera, paleta con el ascensor, casa conectada,
        /// escalera, ascensor y portales.</summary>
        IEnumerator RunConnections()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            var S = game.State;
            var R = game.Rules;
            yield return null;
            yield return null;
            capturing = true;
            game.timeScale = 60f;
            ix.FocusHouse();
            game.Rig.SnapNow();

            // Vista previa de la escalera en modo construcción.
            ix.SetMode(Mode.Build);
            ix.DemoPointer = true;
            ix.BuildDefId = "stairs";
            ix.DemoPoint = new Vector3(12f, 4f, 0f);
            yield return Frames(40);
            yield return Still("29-escalera-vista-previa");
            ix.DemoPointer = false;
            ix.SetMode(Mode.Play);

            b.DebugSetFreeBuild(true);
            int seed = 0;
            foreach (var (def, x, level) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, x, level);
                // Only failed purchases are logged; successful ones are furnished with an
                // increasing seed.
                if (!r.ok) Log($"buy {def} at ({x},{level}): {r.message}");
                else game.Furnish(PlotLogic.Module(S, r.id), seed++);
                yield return Frames(3);
            }
            // A small module at (0,2), logged as the room with no connection and later joined by a
            // portal.
            var aisle = b.BuyModule("small", 0, 2);
            Log($"room with no connection: {aisle.ok} {aisle.message}");

            // La habitación sin conexión se construye y se amuebla ahora.
            var lostRoom = PlotLogic.Module(S, aisle.id);
            game.Furnish(lostRoom, 5);
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            // Logs how many rooms still have no connection before any portals are placed.
            Log($"cats {S.cats.Count}, unconnected rooms {Navigation.Unconnected(R, S).Count}");
            yield return Frames(30);

            // Paleta de construcción con el ascensor elegido.
            ix.SetMode(Mode.Build);
            ix.DemoPointer = true;
            ix.BuildDefId = "elevator";
            ix.DemoPoint = new Vector3(52f, 14f, 0f);
            yield return Frames(30);
            yield return Still("30-paleta-conexiones");
            ix.DemoPointer = false;
            ix.SetMode(Mode.Play);

            ix.FocusHouse();
            yield return Frames(90);
            yield return Still("31-casa-conectada");

            var stair = S.modules.First(m => Navigation.IsStairs(R, m));
            ix.SelectModule(stair.id);
            ix.FocusRoom();
            yield return Frames(150);
            yield return Still("32-escalera-gatos");

            // Takes the first elevator on level 1; First throws if there is none.
            var elevator = S.modules.First(m => Navigation.IsElevator(R, m) && m.level == 1);
            ix.SelectModule(elevator.id);
            ix.FocusRoom();
            yield return Frames(150);
            yield return Still("33-ascensor");

            // Portales en la habitación sin conexión, en el módulo de (5,3) y en el sótano.
            int paired = 0;
            foreach (var target in new[] { lostRoom,
                PlotLogic.ModuleAt(S, 5, 3),
                PlotLogic.ModuleAt(S, 1, -2) })
            {
                var grid = DecorLogic.Grid(R, target);
                var portal = PlaceSomewhere(target, "portal", grid);
                Log($"portal in {target.def} ({target.x},{target.level}): {(portal != null ? "ok" : "no space")}");
                if (portal != null) paired++;
            }
            // The toast text expects the basement portal to be the one still without a partner.
            game.Hud.Toast($"{paired} portales: la habitación sin conexión ya está unida; el del sótano espera su pareja");
            yield return Frames(60);
            yield return Still("34b-portal-esperando");

            // Un cuarto portal en el vestíbulo.
            var lobby = Navigation.Lobby(S);
            var extra = PlaceSomewhere(lobby, "portal", DecorLogic.Grid(R, lobby));
            // The lobby portal's link is logged so the pairing with the waiting portal can be
            // checked.
            Log($"fourth portal in the lobby: {(extra != null ? "paired with " + extra.link : "no space")}");
            // Logs the unconnected count again, to compare with the count taken before the
            // portals.
            Log($"unconnected after portals: {Navigation.Unconnected(R, S).Count}");

            ix.SelectModule(lostRoom.id);
            ix.FocusRoom();
            // 180 frames in the once-unconnected room give cats time to use the portal before the
            // still.
            yield return Frames(180);
            yield return Still("34-portal");

            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(120);
            yield return Still("35-casa-con-portales");

            Log($"end: frames {frame}");
            capturing = false;
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(S));
            Application.Quit();
        }
    }
}
