/*
 * Scripted demo runs, each a coroutine that builds the sample layout under free build, adds
 * cookies, fills the house, assigns idle cats, then sets capturing and takes named stills at
 * chosen camera and HUD states before quitting the application. RunLod logs how many cats show
 * each LOD level, RunUiRef walks through shop, market, decor, guide and dock screens, RunCycle
 * sweeps the day clock frame by frame and measures frame rate, and RunStationUpgrades steps a
 * worker desk through its upgrade panel. DemoClock moves both the game-hour state and the view's
 * hour together, and the logging helpers count renderers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// Shows two cats at three camera distances and logs, at the room and house distances,
        /// which LOD level each cat renders.
        /// </summary>
        IEnumerator RunLod()
        {
            var b = game.Backend;
            var S = game.State;
            var ix = game.Interaction;
            yield return null;
            yield return null;

            // Free build is on only while the layout is bought and filled, and is switched off
            // again before any shot is taken.
            b.DebugSetFreeBuild(true);
            int slot = 0;
            foreach (var (def, x, z) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, x, z);
                // slot advances only on successful purchases, so furnishing slots stay
                // consecutive: if the second of three modules fails, the others get slots 0 and 1.
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), slot++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            for (int i = 0; i < 10; i++) yield return null;

            capturing = true;
            // Only females with a spawned crowd GameObject qualify; Crowd.Get can return null,
            // hence the null-conditional.
            var females = S.cats.Where(c => c.sex == Sex.Female && game.Crowd.Get(c.id)?.go != null).ToList();
            var female = females.FirstOrDefault();
            // With two or more females the second becomes the pregnant one; with exactly one, the
            // same cat plays both roles; with none, both are null and the loop below skips them.
            var pregnant = females.Skip(1).FirstOrDefault() ?? female;
            if (pregnant != null)
                pregnant.pregnancy = new Pregnancy
                {
                    fatherId = pregnant.id, kittenDef = pregnant.def, kittenSex = Sex.Female, bornAt = S.gameHours + 48
                };
            // Snapshot of every agent GameObject at this moment, reused by each LogCatLods call
            // below.
            var cats = game.Crowd.Agents.Where(a => a.go != null).Select(a => a.go).ToArray();

            // Each cat close up, over its room and over the whole house
            foreach (var (c, tag) in new[] { (female, "hembra"), (pregnant, "embarazada") })
            {
                if (c == null) continue;
                ix.SelectCat(c.id);
                ix.FocusCat();
                yield return Frames(80);
                // Still names combine the tag and the distance, for example "l-hembra-1-cerca".
                yield return Still("l-" + tag + "-1-cerca");
                LogCatShapes(tag + " cerca", c);
                ix.FocusRoom();
                yield return Frames(70);
                yield return Still("l-" + tag + "-2-sala");
                LogCatShapes(tag + " sala", c);
                LogCatLods(cats);
                ix.ClearSelection();
                ix.FocusHouse();
                yield return Frames(70);
                yield return Still("l-" + tag + "-3-casa");
                LogCatShapes(tag + " casa", c);
                LogCatLods(cats);
            }

            Log("fin");
            Application.Quit();
        }

        /// <summary>
        /// Captures reference stills of the HUD screens one after another, resetting the window to
        /// None between groups so each screen starts from a closed HUD.
        /// </summary>
        IEnumerator RunUiRef()
        {
            var b = game.Backend;
            var S = game.State;
            var ix = game.Interaction;
            yield return null;
            yield return null;

            b.DebugSetFreeBuild(true);
            int slot = 0;
            foreach (var (def, x, z) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, x, z);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), slot++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            for (int i = 0; i < 3; i++) yield return null;

            capturing = true;
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(30);

            // Vendor demo sequence
            string[] shopNames = { "u1-tienda-sobres", "u2-tienda-consumibles",
                "u3-tienda-decoracion", "u4-tienda-cookies", "u5-tienda-papel" };
            for (int vi = 0; vi < shopNames.Length; vi++)
            {
                // The index passed to DemoShop follows the order of shopNames, so each still is
                // named after the shop it shows.
                game.Hud.DemoShop(vi);
                yield return Frames(20);
                yield return Still(shopNames[vi]);
            }
            game.Hud.Window = HudWindow.None;

            string[] marketNames = { "u6-mercado-comprar", "u7-mercado-vender", "u8-mercado-mis-ventas" };
            // Requiring more than one unit means listing one still leaves at least one in the bag;
            // the listing is made at the current market price and only its message is logged.
            string sellable = S.inventory.Where(kv => kv.Value > 1 && Market.Tradeable(game.Rules, kv.Key))
                .Select(kv => kv.Key).FirstOrDefault();
            if (sellable != null) Log("listing: " + b.MarketList(sellable, 1, Market.Price(game.Rules, S, sellable)).message);
            // other needs just one unit, so it may be the same key as sellable.
            string other = S.inventory.Where(kv => kv.Value > 0 && Market.Tradeable(game.Rules, kv.Key))
                .Select(kv => kv.Key).FirstOrDefault();
            for (int mi = 0; mi < marketNames.Length; mi++)
            {
                // Only the sell tab gets a preset: quantity min(3, count) and market price plus 2,
                // e.g. 5 units at price 10 give quantity 3 at 12. Other tabs, or the sell tab when
                // no tradeable item exists, get null, 1 and 0.
                if (mi == 1 && other != null)
                    game.Hud.DemoMarket(1, other, Mathf.Min(3, Bag.Count(S, other)), Market.Price(game.Rules, S, other) + 2);
                else
                    game.Hud.DemoMarket(mi, null, 1, 0);
                yield return Frames(20);
                yield return Still(marketNames[mi]);
            }
            game.Hud.Window = HudWindow.None;

            // Room edit screenshots
            var room = S.modules.First(m => !Navigation.IsConnector(game.Rules, m) && m.def != "lobby");
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(40);
            ix.SetMode(Mode.Decor);
            yield return Frames(30);
            yield return Still("u9-decorar");
            ix.DecorDefId = "armchair";
            yield return Frames(20);
            yield return Still("u10-decorar-elegido");
            game.Hud.DemoDecorCategory("Decor", "sala");
            ix.DecorDefId = "cozy_three_seat_sofa";
            yield return Frames(20);
            yield return Still("u10c-decorar-muebles-sala");
            ix.SetMode(Mode.Play);

            // Prefers the first decor item and falls back to any item; an empty room skips the
            // bubble shot.
            var item = room.items.FirstOrDefault(i => { var d = game.Rules.Item(i.def); return d != null && d.kind == ItemKind.Decor; })
                       ?? room.items.FirstOrDefault();
            if (item != null)
            {
                ix.DemoBubble(item.id);
                yield return Frames(20);
                yield return Still("u10d-burbuja-mueble");
                ix.CloseItemBubble();
            }

            // Themed decoration sets
            var grid = DecorLogic.Grid(game.Rules, room);
            // Positions are relative to the grid width, e.g. W = 12 puts the rug at x 3 and the
            // lamp at x 8. A failed placement is only logged and the run continues.
            Log("rug: " + b.PlaceItem(room.id, "living_cloud_rug", grid.W / 2 - 3, 3, 0).message);
            Log("ceiling lamp: " + b.PlaceItem(room.id, "dining_chandelier", grid.W / 2 + 2, 5, 0).message);
            yield return Frames(30);
            yield return Still("u10b-alfombra-y-lampara");
            foreach (var (topic, still) in new[] { ("bano", "u3b-tienda-bano"), ("biblioteca", "u3c-tienda-biblioteca"), ("comedor", "u3d-tienda-comedor") })
            {
                game.Hud.DemoDecorRoom(topic);
                yield return Frames(15);
                yield return Still(still);
            }
            game.Hud.Window = HudWindow.None;

            // Bag and orders
            game.Hud.Open(HudWindow.Bag);
            yield return Frames(20);
            yield return Still("u11-bolso");
            game.Hud.Window = HudWindow.Orders;
            yield return Frames(20);
            yield return Still("u12-encargos");
            game.Hud.Window = HudWindow.None;

            // Bigotes guide on the market
            game.Hud.DemoMarket(0, null, 1, 0);
            game.Hud.DemoGuide("market", 1);
            yield return Frames(12);
            yield return Still("u13-guia-bigotes-mercado-hablando");
            yield return Frames(90);
            yield return Still("u13-guia-bigotes-mercado");
            game.Hud.Window = HudWindow.None;

            var prof = room.items.FirstOrDefault(i => { var d = game.Rules.Item(i.def); return d != null && d.profession != null; });
            // With no profession item in the room the stations guide is still shown, just without
            // a selected station.
            if (prof != null) ix.SelectStation(prof.id);
            game.Hud.DemoGuide("stations", 0);
            yield return Frames(60);
            yield return Still("u14-guia-rayas-estaciones");

            // The bars guide over a selected cat
            ix.SelectModule(room.id);
            // Prefers a cat in this room whose crowd agent has a look, otherwise any cat that is
            // in some module; with neither, no cat is selected.
            var anyCat = S.cats.FirstOrDefault(c => c.moduleId == room.id && game.Crowd.Get(c.id)?.look != null)
                         ?? S.cats.FirstOrDefault(c => c.moduleId != null);
            if (anyCat != null) ix.SelectCat(anyCat.id);
            game.Hud.DemoGuide("bars", 1);
            yield return Frames(60);
            yield return Still("u15-guia-miga-barras");

            // Breakdown guide
            ix.SelectModule(room.id);
            Breakdowns.Break(S, room, "pipe");
            game.Hud.DemoGuide("breakdowns", 1);
            yield return Frames(90);
            yield return Still("u16-guia-rayas-averia");
            // Clearing the list removes every breakdown, not only the pipe one added above.
            S.breakdowns.Clear();
            game.Hud.DemoGuide(null, 0);

            // Folded and open button menu
            game.Hud.DemoDock(false);
            yield return Frames(15);
            yield return Still("u17-menu-plegado");
            game.Hud.DemoDock(true);
            yield return Frames(15);
            yield return Still("u18-menu-abierto");
            game.Hud.DemoDock(false);
            game.Hud.Window = HudWindow.None;

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Records a full in-game day as consecutive captures, then stills at five fixed hours and
        /// two night views, logging frame rate at midday and at night.
        /// </summary>
        IEnumerator RunCycle()
        {
            var b = game.Backend;
            var S = game.State;
            var ix = game.Interaction;
            yield return null;
            yield return null;

            b.DebugSetFreeBuild(true);
            int slot = 0;
            foreach (var (def, x, z) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, x, z);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), slot++);
            }
            b.DebugAddCookies(20000);
            FillHouse(25);
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            for (int i = 0; i < 3; i++) yield return null;

            ix.FocusHouse();
            game.Rig.SnapNow();
            Log("ciclo: un día completo");

            capturing = true;
            // Each frame advances the clock by 1/30 hour, so 720 frames cover 24 hours starting at
            // 5:00; the last frame is (5 + 719/30) % 24 ≈ 4.97.
            for (int i = 0; i < 720; i++)
            {
                DemoClock((5f + i / 30f) % 24f);
                // ApplyHour runs right after each clock change so every captured frame shows the
                // lighting for that hour.
                game.Cycle?.ApplyHour();
                yield return Capture();
            }

            DemoClock(5f);
            float[] hours = { 6.5f, 12f, 18.5f, 20f, 23f };
            string[] names = { "d1-amanecer", "d2-mediodia", "d3-atardecer", "d4-anochecer", "d5-noche" };
            for (int i = 0; i < hours.Length; i++)
            {
                DemoClock(hours[i]);
                game.Cycle?.ApplyHour();
                yield return null;
                yield return Still(names[i]);
                // Frame rate is sampled only after the midday and night stills: 120 frames over
                // elapsed real time, with a 0.001 s floor so the division never hits zero.
                if (i == 1 || i == 4)
                {
                    float started = Time.realtimeSinceStartup;
                    for (int f = 0; f < 120; f++) yield return null;
                    float fps = 120f / Mathf.Max(0.001f, Time.realtimeSinceStartup - started);
                    Log("fps: " + fps.ToString("0.0") + (i == 1 ? " al mediodía, " : " de noche, ") + S.cats.Count + " gatos");
                }
            }

            // Evening over a room and over the whole house
            var room = S.modules.Where(m => m.def == "long" || m.def == "large").OrderBy(m => m.level)
                           .FirstOrDefault() ?? S.modules.First();
            DemoClock(22f);
            ix.SelectModule(room.id);
            ix.FocusRoom();
            game.Rig.SnapNow();
            yield return null;
            yield return Still("d6-sala-noche");
            ix.ClearSelection();
            ix.FocusHouse();
            game.Rig.SnapNow();
            DemoClock(22.5f);
            // Street from afar so the house fits in the vertical field of view
            game.Rig.pitch = 4f;
            game.Rig.distance *= 1.35f;
            game.Rig.SnapNow();
            yield return null;
            yield return Still("d7-calle-noche");

            // Releasing DemoHour hands the view back to the normal clock.
            game.View.DemoHour = null;
            Log("fin: fotogramas " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Walks a worker desk from level 1 through the upgrade panel: partial investment, full
        /// cookie investment with materials missing, then the upgrade, the levels tab and the look
        /// at levels 4 and 7.
        /// </summary>
        IEnumerator RunStationUpgrades()
        {
            var b = game.Backend;
            var S = game.State;
            var ix = game.Interaction;
            var hud = game.Hud;
            yield return null;
            yield return null;

            b.DebugSetFreeBuild(true);
            int slot = 0;
            foreach (var (def, x, z) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, x, z);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), slot++);
            }
            b.DebugAddCookies(20000);
            FillHouse(25);
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            // The game stays paused for the whole sequence.
            game.paused = true;

            // Prefers a room other than the lobby that holds a worker desk and falls back to any
            // such room; First throws if no module has one.
            var room = S.modules.FirstOrDefault(m =>
                m.def != "lobby" && m.items.Any(i => i.def == "worker_desk"))
                ?? S.modules.First(m => m.items.Any(i => i.def == "worker_desk"));
            var desk = room.items.First(i => i.def == "worker_desk");
            b.DebugSetStationLevel(desk.id, 1);
            // An occupied desk is left as is; otherwise the first cat in the room, if any, is
            // assigned to it.
            if (Crafting.CatAt(S, desk) == null)
            {
                var cat = S.cats.FirstOrDefault(c => c.moduleId == room.id);
                if (cat != null) b.AssignCatToStation(cat.id, desk.id);
            }
            var cost = StationLevels.Cost(game.Rules, 2);
            // Removing every material the level 2 cost asks for guarantees the panel shows missing
            // materials after the cookies are invested.
            foreach (var item in cost.materials.Keys) S.inventory.Remove(item);
            b.DebugAddCookies(0);
            for (int i = 0; i < 3; i++) yield return null;

            capturing = true;
            hud.Window = HudWindow.None;
            ix.SelectStation(desk.id);
            ix.FocusRoom();
            game.Rig.SnapNow();
            yield return Frames(24);
            yield return Still("m0-estacion");

            hud.OpenStationUpgrade(desk.id);
            yield return Frames(24);
            yield return Still("m1-panel");

            Log("partial investment: " + b.InvestStation(desk.id, 40).ok);
            yield return Frames(24);
            yield return Still("m2-invertido");

            // The second investment asks for the full cookie cost on top of the earlier 40; only
            // its ok flag is logged.
            Log("full investment: " + b.InvestStation(desk.id, cost.cookies).ok);
            yield return Frames(24);
            yield return Still("m3-faltan-materiales");

            // Materials are added before UpgradeSelectedStation so the upgrade can go through.
            b.DebugAddMaterials(10);
            hud.UpgradeSelectedStation();
            yield return Frames(5);
            yield return Still("m4-mejorado");

            yield return Frames(18);
            hud.DemoStationUpgradeTab(1);
            yield return Frames(24);
            yield return Still("m5-niveles");

            hud.Window = HudWindow.None;

            // Appearance per level: the station proper and its surroundings, on
            // levels 4 and 7 — after each upgrade what the player sees changes.
            foreach (int level in new[] { 4, 7 })
            {
                // Levels are set directly by the debug call, skipping the cost path used above.
                b.DebugSetStationLevel(desk.id, level);
                ix.ClearSelection();
                ix.SelectModule(room.id);
                ix.FocusRoom();
                game.Rig.SnapNow();
                yield return Frames(24);
                yield return Still(level == 4 ? "m6-aspecto-nv4" : "m7-aspecto-nv7");
            }

            Log("end: station level " + desk.level + ", cats " + Rallefen.Core.Collection.InHouse(S) + ", frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Pins the day clock to a time of day (hour in [0,24)). The cycle reads the clock on its
        /// own, so it follows this moment on the next ApplyHour.
        /// </summary>
        void DemoClock(float hour)
        {
            var S = game.State;
            // The day count is kept and only the time of day replaced, e.g. 53.7 hours with hour
            // 6.5 becomes 48 + 6.5 = 54.5; a later hour than the target moves the clock backwards
            // within the day.
            S.gameHours = Math.Floor(S.gameHours / 24) * 24 + hour;
            game.View.DemoHour = hour;
        }

        /// <summary>
        /// Counts, for LOD levels 0 to 2, how many cats render at that level; each cat is counted
        /// once, at the lowest-index level with an enabled, active renderer that a camera sees.
        /// Cats without an enabled LODGroup are skipped, and levels beyond 2 are ignored.
        /// </summary>
        void LogCatLods(GameObject[] cats)
        {
            int[] visible = new int[3];
            foreach (var cat in cats)
            {
                var lod = cat.GetComponentInChildren<LODGroup>();
                if (lod == null || !lod.enabled) continue;
                var state = lod.GetLODs();
                for (int level = 0; level < Mathf.Min(visible.Length, state.Length); level++)
                    if (state[level].renderers.Any(r => r != null && r.enabled && r.gameObject.activeInHierarchy && r.isVisible))
                    {
                        visible[level]++;
                        break;
                    }
            }
            Log($"gatos visibles por LOD: LOD0 {visible[0]}, LOD1 {visible[1]}, LOD2 {visible[2]}");
        }

        /// <summary>
        /// Skinned renderers named with a _LOD1 or _LOD2 suffix; LogRendererBreakdown leaves them
        /// out so lower LOD copies of a cat do not add to its counts.
        /// </summary>
        static bool IsLowerCatLod(Renderer r)
            => r is SkinnedMeshRenderer && (r.name.EndsWith("_LOD1") || r.name.EndsWith("_LOD2"));

        /// <summary>
        /// Sorts every enabled, active renderer into a group by walking up its parents and stopping
        /// at the first match: a cat root, an item tag, then name prefixes for moldings, street and
        /// structure; with no match it stays "otros". Because the walk starts at the renderer, a
        /// tagged item inside a Module_ object counts as an item, not structure.
        /// </summary>
        void LogRendererBreakdown(GameObject[] cats)
        {
            var catRoots = new HashSet<Transform>(cats.Select(c => c.transform));
            var groups = new Dictionary<string, int>();
            var details = new Dictionary<string, int>();
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy || IsLowerCatLod(r)) continue;
                var group = "otros";
                for (var t = r.transform; t != null; t = t.parent)
                {
                    if (catRoots.Contains(t)) { group = "gatos"; break; }
                    var tag = t.GetComponent<ItemTag>();
                    if (tag != null && tag.itemId != null)
                    {
                        // Every module's items are searched for the tag's id; an item no longer in
                        // the state leaves def null, so it counts as furniture and its detail key
                        // falls back to the transform name.
                        var live = game.State.modules.SelectMany(m => m.items).FirstOrDefault(i => i.id == tag.itemId);
                        var def = live != null ? game.Rules.Item(live.def) : null;
                        group = def != null && def.kind == ItemKind.Station ? "estaciones" : "muebles";
                        var key = live != null ? live.def : t.name;
                        details[key] = details.TryGetValue(key, out var d) ? d + 1 : 1;
                        break;
                    }
                    if (t.name.StartsWith("Molduras")) { group = "molduras"; break; }
                    if (t.name.StartsWith("Env_") || t.name == "Environment") { group = "calle"; break; }
                    if (t.name.StartsWith("Module_") || t.name.StartsWith("Door_") || t.name.StartsWith("Window_")
                        || t.name.StartsWith("Stairs_") || t.name.StartsWith("Elevator_")) { group = "estructura"; break; }
                }
                groups[group] = groups.TryGetValue(group, out var count) ? count + 1 : 1;
            }
            // Groups are logged by descending count, followed by the ten items with the most
            // renderer pieces.
            Log("renderizadores por grupo: " + string.Join(", ", groups.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}")));
            Log("objetos con más piezas: " + string.Join(", ", details.OrderByDescending(kv => kv.Value).Take(10).Select(kv => $"{kv.Key} {kv.Value}")));
        }
    }
}
