using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Rallefen.Game
{
    // Grabador de la demo automática (-demoScene): recorre la partida, saca una captura
    // por frame en un directorio y al terminar cierra la aplicación.
    public sealed partial class DemoDirector : MonoBehaviour
    {
        GameBootstrap game;
        string dir, framesDir;
        int frame;
        bool capturing;
        int width, height;

        // Verificacion visual (correcciones2): estados quietos de encargos, menu inferior,
        // decorar, libro, bolso, tienda, ficha del gato, opciones, pausa, mercado y cierre X
        // del panel.
        IEnumerator RunCorrections2()
        {
            IGameBackend b = game.Backend;
            GameState state = game.State;
            Interaction ix = game.Interaction;
            Hud hud = game.Hud;
            yield return null;
            yield return null;

            b.DebugSetFreeBuild(true);
            int seed = 0;
            foreach ((string def, int gx, int gy) in GameBootstrap.SampleLayout)
            {
                OpResult o = b.BuyModule(def, gx, gy);
                if (!o.ok) continue;
                // seed only grows on a successful buy, so built modules get consecutive furnishing
                // seeds even when some positions are rejected.
                game.Furnish(PlotLogic.Module(state, o.id), seed++);
            }
            // Cookies and materials are added before FillHouse so that packs can be opened. Free
            // build is switched back off only after everything is built.
            b.DebugAddCookies(20000);
            b.DebugAddMaterials(20);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            // Capturing is still off, so these four frames only let the house settle and write no
            // files.
            yield return Frames(4);
            // From here on the game is paused, so every still in this scene shows a frozen state.
            game.paused = true;
            capturing = true;
            hud.DemoClose();
            hud.DemoGuide(null, 0);
            ix.ClearSelection();
            ix.FocusHouse();
            game.Rig.SnapNow();

            // K1: encargos con su ayuda puesta.
            foreach (OrderLine line in state.orders.First(o => o.lines.Count > 0).lines)
                Bag.Add(state, line.item, line.qty);
            hud.Open(HudWindow.Orders);
            yield return Frames(24);
            yield return Still("k1-encargos");
            hud.Window = HudWindow.None;

            // K2: desbloqueo destacado y menú secundario con las vistas nuevas.
            hud.DemoDock(true);
            yield return Frames(24);
            yield return Still("k2-menu");

            // K3: decorar con su lista titulada por categorias.
            ModuleInstance room = state.modules.First(m =>
                !Navigation.IsConnector(game.Rules, m) && m.def != "lobby");
            ix.SelectModule(room.id);
            ix.FocusRoom();
            game.Rig.SnapNow();
            ix.SetMode(Mode.Decor);
            hud.DemoDecorCategory("Decor", "sala");
            yield return Frames(24);
            yield return Still("k3-decorar");
            ix.SetMode(Mode.Play);
            ix.ClearSelection();

            // K4: el libro, etiquetado por categoria, con la ultima pagina.
            hud.DemoDock(false);
            // Only cats whose def the rules know have an album page.
            CatInstance cc = state.cats.First(c => game.Rules.Cat(c.def) != null);
            hud.DemoBook(-1, "", null, null);
            hud.BookGoToPage(Album.PageOf(game.Rules, cc.def));
            yield return Frames(60);
            yield return Still("k4-album");

            // K5: bolso, orden de dos maneras y con la leyenda de costes del encargo.
            hud.DemoBag(-1, null);
            yield return Frames(24);
            yield return Still("k5-bolso");

            // K6: tienda, con la tabla de cantidades por precio.
            hud.DemoShop(3);
            yield return Frames(24);
            yield return Still("k6-tienda-cookies");

            // K7: ficha del gato con accesorios.
            hud.Window = HudWindow.None;
            CatInstance comp = state.cats.FirstOrDefault(c =>
            {
                if (c.moduleId == null || c.stationId == null) return false;
                PlotLogic.FindItemModule(state, c.stationId, out ItemInstance st2);
                // A station with no item leaves st2 null. The null-conditional chain then compares
                // null with Worker, which is false, so that cat is skipped.
                return game.Rules.Item(st2?.def)?.profession == Profession.Worker;
            });
            // Falls back to any cat placed in a module. This throws if no cat is placed.
            comp ??= state.cats.First(c => c.moduleId != null);
            string g2 = Bag.ToolKey(Profession.Worker, 2);
            // The tool goes into the bag first so that EquipTool has a copy to take.
            Bag.Add(state, g2, 1);
            Log("gloves: " + b.EquipTool(comp.id, g2).message);
            ix.SelectCat(comp.id);
            ix.FocusCat();
            game.Rig.SnapNow();
            yield return Frames(24);
            yield return Still("k7-gato-guantes");

            // K8: las pestañas nuevas de Opciones.
            hud.OpenMenu(MenuScreen.Options);
            hud.DemoOptionsTab(1);
            yield return Frames(24);
            yield return Still("k8-opciones-pantalla");
            hud.DemoOptionsTab(4);
            yield return Frames(24);
            yield return Still("k8-opciones-juego");

            // K9: la pausa de la partida.
            hud.DemoClose();
            hud.OpenMenu(MenuScreen.Pause);
            yield return Frames(24);
            yield return Still("k9-pausa");
            hud.DemoClose();
            ix.ClearSelection();

            // K10: oferta parcial — comprar 3 de 8.
            Listing part = new Listing { id = "demo-parcial", item = "plank", qty = 8,
                unitPrice = Market.Price(game.Rules, state, "plank"), seller = "Miga",
                listedAt = state.gameHours };
            // Putting the listing at index 0 makes it the first offer in the list. Buying 3 of its
            // 8 units leaves a partial listing.
            state.market.offers.Insert(0, part);
            hud.DemoMarketPurchase(part, 3);
            yield return Frames(24);
            yield return Still("k10-mercado-comprar-3");

            // K11: la pestaña Vender con columna Algo y oferta activa.
            Log("listing 1: " + b.MarketList("plank", 2, Market.Price(game.Rules, state, "plank")).message);
            Log("listing 2: " + b.MarketList("brick", 3, Market.Price(game.Rules, state, "brick")).message);
            hud.DemoMarket(1, "plank", 10, 0);
            yield return Frames(24);
            yield return Still("k11-mercado-vender");

            // K12: el cierre con X sobre los encargos.
            hud.Open(HudWindow.Orders);
            yield return Frames(24);
            hud.DemoMouse(hud.DemoAnchor("window.close"));
            // Four frames let the hover on the close button show before the still is taken. The
            // pointer is cleared right afterwards.
            yield return Frames(4);
            yield return Still("k12-cerrar");
            hud.DemoMouse(null);

            // Capturing stops before quitting, so no frame is taken during shutdown.
            capturing = false;
            Log("end: " + "correcciones2" + $", frames {frame}");
            Application.Quit();
        }

        public void Init(GameBootstrap g, string[] args)
        {
            int qualityLevel = QualitySettings.GetQualityLevel();
            string qualityLine = $"[RallefenDemo] quality {QualitySettings.names[qualityLevel]} ({qualityLevel})";
            Debug.Log(qualityLine);
            game = g;
            // Sin vsync ni tope de fotogramas para medir la cadena de render.
            if (Array.IndexOf(args, "-demoNoVsync") >= 0)
            {
                QualitySettings.vSyncCount = 0;
                // -1 removes the frame cap.
                Application.targetFrameRate = -1;
            }
            int i = Array.IndexOf(args, "-captureDir");
            // A flag given as the last argument has no value and is ignored. Without a value the
            // folder defaults to "demo" under persistent data. CreateDirectory on framesDir also
            // creates dir.
            dir = i >= 0 && i + 1 < args.Length ? args[i + 1] : Path.Combine(Application.persistentDataPath, "demo");
            framesDir = Path.Combine(dir, "frames");
            Directory.CreateDirectory(framesDir);
            // La calidad se deja escrita al principio del registro.
            File.WriteAllText(Path.Combine(dir, "demo-log.txt"), qualityLine + "\n");
            // Unity avanza el reloj a 30 fotos por segundo simulado.
            Time.captureFramerate = 30;
            // The size is recorded once here. WrongSize restores this exact size, so resizing the
            // window after Init is undone.
            width = Screen.width; height = Screen.height;
            int nCats = Array.IndexOf(args, "-demoCats");
            if (nCats >= 0 && nCats + 1 < args.Length && int.TryParse(args[nCats + 1], out int n))
                demoCats = Math.Max(0, n);
            int s = Array.IndexOf(args, "-demoScene");
            // A missing or unknown scene name runs the default tour.
            StartCoroutine(s >= 0 && s + 1 < args.Length ? args[s + 1] switch
            {
                "revision" => RunPcReview(),
                "tactil" => RunTouch(),
                "lod" => RunLod(),
                "rediseno" => RunRedesign(),
                "correcciones2" => RunCorrections2(),
                "mejoras" => RunStationUpgrades(),
                "fps" => RunFps(),
                "ciclo" => RunCycle(),
                "aspecto" => RunLook(),
                "interfaz" => RunInterface(),
                "arranque" => RunStartup(),
                "correcciones" => RunCorrections(),
                "stations" => RunStations(),
                "connections" => RunConnections(),
                "life" => RunLife(),
                "breeding" => RunBreeding(),
                "album" => RunAlbum(),
                "social" => RunSocial(),
                "cats" => RunCats(),
                "talk" => RunTalk(),
                "variants" => RunVariants(),
                "menu" => RunMenu(),
                "stationlooks" => RunStationLooks(),
                "guias" => RunGuides(),
                "cuentas" => RunCuentas(),
                "street" => RunStreet(),
                "uiref" => RunUiRef(),
                "patch11" => RunPatch11(),
                "patch10" => RunPatch10(),
                "furniture" => RunFurniture(),
                "chaos" => RunChaos(),
                "routines" => RunRoutines(),
                "tools" => RunTools(),
                "start" => RunTutorial(true),
                "tutorial" => RunTutorial(false),
                "kit" => RunKit(),
                "packs" => RunPacks(),
                _ => Run(),
            } : Run());
        }
        
        void FillHouse() => FillHouse(demoCats);

        void FillHouse(int max)
        {
            IGameBackend b = game.Backend;
            // El tope es el total de gatos del solar.
            for (int tries = 0; Collection.InHouse(game.State) < Math.Min(max, PlotLogic.TotalCatCapacity(game.Rules, game.State)) && tries < 400; tries++)
            {
                OpResult packed = b.OpenPack();
                if (packed.ok && packed.id != null) b.SummonCat(packed.id, null);
            }
        }
        
        IEnumerator Frames(int count)
        {
            for (int i = 0; i < count; i++) yield return Capture();
        }
        
        // Si cambia la resolución de salida, se vuelve a fijar para no capturar una región
        // a medio pintar.
        bool WrongSize()
        {
            if (Screen.width == width && Screen.height == height) return false;
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            // Returning true makes Capture drop this frame, because the new resolution takes
            // effect on a later frame.
            return true;
        }

        IEnumerator Capture()
        {
            yield return new WaitForEndOfFrame();
            // Frames are skipped while capturing is off or the window has just been resized. The
            // counter only advances when a file is written, so the frame files stay consecutive
            // from f00000 with no gaps.
            if (!capturing || WrongSize()) yield break;
            // JPG deja los fotogramas pequeños.
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(framesDir, $"f{frame++:00000}.jpg"), tex.EncodeToJPG(88));
            UnityEngine.Object.Destroy(tex);
        }

        // Imagen con nombre, a más calidad, para las pantallas que se revisan una a una.
        IEnumerator Still(string name)
        {
            yield return new WaitForEndOfFrame();
            // Waits at most 60 more frames for the window to return to the recorded size, then
            // captures whatever is on screen. Stills ignore the capturing flag and do not advance
            // the frame counter.
            for (int i = 0; i < 60 && WrongSize(); i++) yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(dir, name + ".jpg"), tex.EncodeToJPG(92));
            UnityEngine.Object.Destroy(tex);
        }
        
        void Log(string text)
        {
            Debug.Log("[RallefenDemo] " + text);
            // Se escribe directo por si el cierre por Quit llega a tirar alguna línea del buffer.
            File.AppendAllText(Path.Combine(dir, "demo-log.txt"), $"{frame:00000} {text}\n");
        }

        IEnumerator Run()
        {
            IGameBackend b = game.Backend;
            Interaction ix = game.Interaction;
            yield return null;
            yield return null;
            // Nothing has been captured during the two frames above, because capturing only starts
            // here.
            capturing = true;
            game.timeScale = 60f;
            Log("start: lobby and ruins, " + game.State.cats.Count + " cats");

            // 1. Inicio: lobby y casillas de ruina.
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(45);
            yield return Still("01-lobby-y-ruinas");

            // 2. Construir mostrando una casilla inválida y una válida.
            b.DebugSetFreeBuild(true);
            ix.SetMode(Mode.Build);
            ix.DemoPointer = true;
            ix.BuildDefId = "small";
            ix.DemoPoint = new Vector3(44, 10, 0);
            yield return Frames(30);
            yield return Still("02-construir-no-se-puede");
            ix.DemoPoint = new Vector3(12, 2, 0);
            yield return Frames(30);
            yield return Still("03-construir-si-se-puede");
            ix.DemoPointer = false;
            ix.SetMode(Mode.Play);

            // 3. Construir la casa.
            int seed = 0;
            foreach ((string def, int gx, int gy) in GameBootstrap.SampleLayout)
            {
                OpResult o = b.BuyModule(def, gx, gy);
                Log($"buy {def} at ({gx},{gy}): {o.ok} {o.message}");
                if (o.ok) game.Furnish(PlotLogic.Module(game.State, o.id), seed++);
                yield return Frames(8);
            }
            yield return Frames(20);
            yield return Still("04-casa-construida");

            // 4. Casa llena de gatos.
            b.DebugAddCookies(20000);            // cookies
            int guard = 0;
            int targetCats = Math.Min(demoCats, PlotLogic.TotalCatCapacity(game.Rules, game.State));
            // guard stops after 400 captured frames even if the target is never reached. Up to 6
            // packs are opened per captured frame, so the house fills visibly over time.
            while (Collection.InHouse(game.State) < targetCats && guard++ < 400)
            {
                for (int i = 0; i < 6 && Collection.InHouse(game.State) < targetCats; i++)
                {
                    OpResult r = b.OpenPack();
                    if (r.ok && r.id != null) b.SummonCat(r.id, null);
                    // A toast appears when the total number of packs opened is a multiple of 9,
                    // for example the 9th and the 18th.
                    if (r.ok && game.State.packsOpened % 9 == 0)
                        game.Hud.Toast($"¡Nuevo gato! {r.message}");
                }
                yield return Capture();
            }
            game.AssignIdleCats();
            Log("cats: " + game.State.cats.Count + " / " + PlotLogic.TotalCatCapacity(game.Rules, game.State) + ", stations: " + PlotLogic.StationCount(game.Rules, game.State));
            yield return Frames(30);
            yield return Still("05-casa-llena-de-gatos");

            // 5. Un rato de juego a más velocidad: suciedad, cookies, pedidos.
            game.timeScale = 1800f;
            yield return Frames(90);
            game.timeScale = 60f;
            Log("after time: cookies " + (int)game.State.cookies + ", dirt " + game.State.dirt.Count);

            // 6. Inspeccionar una habitación: vista detallada con cartel y objetos.
            ModuleInstance room = game.State.modules.Where(m => m.def == "long").OrderBy(m => m.level).First();
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(60);
            yield return Still("06-habitacion");

            // Faltan necesidades del gato: quitar la cama lo deja sin las cubiertas.
            ItemInstance bed = room.items.First(i => i.def == "cat_bed");
            game.Hud.Toast(b.RemoveItem(room.id, bed.id).message + ": falta una cama");
            // Aparece suciedad en la habitación.
            b.DebugSpawnDirt(room.id, 7);
            yield return Frames(45);
            yield return Still("06b-necesidades-y-suciedad");

            // Hiperempleado: pulsado repetidamente junto al escritorio.
            ItemInstance desk = room.items.First(i => i.def == "worker_desk");
            // Hyper clicks run at normal speed and are stamped with real time rather than game
            // time.
            game.timeScale = 1f;
            for (int i = 0; i < 40; i++)
            {
                b.ClickHyper(desk.id, Time.realtimeSinceStartupAsDouble);
                yield return Capture();
            }
            yield return Still("06c-hyper");
            game.timeScale = 60f;

            // La cosecha: el frasco se vacía y un spot de suciedad se limpia.
            game.Hud.Toast("Frasco: " + b.CollectJar(desk.id).message);
            DirtSpot jarSpot = game.State.dirt.FirstOrDefault(d => d.moduleId == room.id);
            if (jarSpot != null) game.Hud.Toast("Suciedad limpiada: " + b.CleanSpot(jarSpot.id).message);
            yield return Frames(30);
            game.Hud.Toast(b.PlaceItem(room.id, "cat_bed", bed.gx, bed.gy, bed.rot).message + ": necesidades cubiertas");
            yield return Frames(45);

            // 6b. Decorar: las paredes se cambian de color y hay objetos en la cuadrícula.
            ix.SetMode(Mode.Decor);
            var grid = DecorLogic.Grid(game.Rules, room);
            b.PaintWalls(room.id, "#c9dbe8");
            yield return Frames(15);
            PlaceSomewhere(room, "table", grid);
            yield return Frames(10);
            PlaceSomewhere(room, "vase", grid);
            yield return Frames(10);
            // Three columns right of centre in row 5. With W = 16 that is column 11. The result is
            // not checked.
            b.PlaceItem(room.id, "clock", grid.W / 2 + 3, 5, 0);
            ix.DecorDefId = "armchair";
            ix.DemoPointer = true;
            HouseView view = game.View;
            // The pointer targets the middle square using integer division. A grid 9 wide and 6
            // deep gives square (4, 3).
            ix.DemoPoint = view.SquareCenter(room, grid.W / 2, grid.D / 2);
            yield return Frames(30);
            yield return Still("07-decorar-cuadricula");
            ix.DemoPointer = false;
            ix.SetMode(Mode.Play);

            // 7. Inspeccionar un gato trabajando.
            CatInstance cat = game.State.cats.FirstOrDefault(c => c.moduleId == room.id && c.stationId != null) ?? game.State.cats.First(c => c.moduleId == room.id);
            ix.SelectCat(cat.id);
            ix.FocusCat();
            yield return Frames(90);
            yield return Still("08-gato");
            ix.FocusRoom();

            // 8. Abrir sobres y poner nombres.
            CatInstance named = cat;  // le ponemos nombre al gato seleccionado
            game.Hud.Toast(b.RenameCat(named.id, "Michi").message);
            game.Hud.DemoShop(0);
            yield return Frames(25);
            // Mostrar la cantidad con varios sobres: con uno no se ve nada.
            game.Hud.Toast(b.BuyPacks(10).message);
            yield return Frames(20);
            yield return Still("10-tienda");

            // 9. Álbum paso a paso.
            game.Hud.DemoBook(-1, "", named.def, named.id);
            yield return Frames(40);
            yield return Still("11-libro");
            // El filtro por rareza y las etiquetas por categoria.
            game.Hud.DemoBook(0, "", named.def, named.id);
            yield return Frames(30);
            yield return Still("11b-libro-filtro-comunes");
            // Un gato guardado tiene su ficha propia.
            CatInstance saved = game.State.cats.FirstOrDefault(c => c.moduleId == null);
            if (saved != null)
            {
                game.Hud.DemoBook(-1, "", saved.def, saved.id);
                b.MarkSeen(saved.id);
                yield return Frames(30);
                yield return Still("11c-libro-gato-guardado");
            }

            // 10. Bolso y consumibles.
            Bag.Add(game.State, Bag.ToolKey(Profession.Worker, 3), 1);
            Bag.Add(game.State, Bag.ToolKey(Profession.Explorer, 2), 1);
            game.Hud.DemoBag(-1, "coffee");
            yield return Frames(30);
            yield return Still("12-bolso");
            game.Hud.DemoBag(2, "tool_worker_3");
            yield return Frames(25);
            yield return Still("12b-bolso-herramientas");
            // Equipar una herramienta al gato inspeccionado.
            game.Hud.Toast(b.EquipTool(named.id, "tool_worker_3").message);
            yield return Frames(20);

            // 12. Encargo: completar un encargo.
            OrderInstance order = game.State.orders.First(o => o.lines.Count > 0);
            foreach (OrderLine line in order.lines) Bag.Add(game.State, line.item, line.qty);
            game.Hud.Window = HudWindow.Orders;
            yield return Frames(35);
            yield return Still("13-encargos");
            game.Hud.Toast(b.DeliverOrder(order.id).message);
            yield return Frames(30);
            game.Hud.Window = HudWindow.None;

            // 13. "Poción de gato": cafe armado -> click sobre el gato inspeccionado.
            game.Hud.ArmedConsumable = "coffee";
            yield return Frames(25);
            yield return Still("14-barra-de-consumibles");
            game.Hud.UseArmedOn(named.id);
            game.Hud.ArmedConsumable = null;

            // 14. Festín comunitario.
            game.Hud.Toast(b.UseConsumable("banquet").message);
            yield return Frames(30);

            // 15. Sacar un gato a mano: arrastrada suave hasta otra habitación y suelta.
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(40);
            // Prefers an idle cat in the room, otherwise the named cat.
            CatInstance thrown = game.State.cats.FirstOrDefault(c => c.moduleId == room.id && c.stationId == null) ?? named;
            ix.SelectCat(thrown.id);
            game.Crowd.BeginHold(thrown.id);
            Vector3 from = view.SquareCenter(room, 8, 6) + Vector3.up * 1.5f;
            for (int i = 0; i < 30; i++)
            {
                // Across 30 frames, i*0.25 reaches 7.25 rad, just over one full sideways swing of
                // ±2.5. The height bobs between 0.3 and 0.9 above the hold point.
                game.Crowd.HoldAt(thrown.id, from + new Vector3(Mathf.Sin(i * 0.25f) * 2.5f, 0.6f + 0.3f * Mathf.Sin(i * 0.5f), 0));
                yield return Capture();
            }
            yield return Still("15-arrastrar-gato");
            game.Crowd.Release(thrown.id, new Vector3(18, 7, 1.5f), room.id);
            yield return Frames(8);
            yield return Still("16-lanzar-gato");
            yield return Frames(80);
            ix.ClearSelection();

            // 11. Soltar un gato guardado.
            CatInstance free = game.State.cats.FirstOrDefault(c => c.moduleId == null);
            if (free != null) game.Hud.Toast(b.ReleaseCat(free.id).message);
            yield return Frames(30);

            // 16. Casa completa al final.
            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(75);
            yield return Still("09-casa-completa");

            Log("end: frames " + frame + ", cats " + game.State.cats.Count + ", cookies " + (int)game.State.cookies);
            capturing = false;
            // The final state is saved after the last log line and before Quit.
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(game.State));
            Application.Quit();
        }
    }
}
