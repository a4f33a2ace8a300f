/*
 * Plays the tutorial from start to end as a scripted demo that captures named stills, then quits
 * the application. RunTutorial moves the backend through each tutorial step in order. At blocks
 * until the tutorial reaches a step and settles there. Say opens the album and summons the newest
 * unplaced cat, Pick chooses a free cat, and Holder puts a station into a room. The calls must
 * follow the tutorial's step order, because each At waits for its step. The tutorial's DemoRun
 * flag stays on for the whole run except the feeder scene.
 */
using System.Collections;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// When fromMenu is true, the startup frames run before the tutorial begins; otherwise the
        /// tour starts after two empty frames.
        /// </summary>
        IEnumerator RunTutorial(bool fromMenu)
        {
            var B = game.Backend; var S = game.State; var R = game.Rules; var tut = game.Tutorial; var inter = game.Interaction;
            yield return null;
            yield return null;
            if (fromMenu) yield return StartupFrames(false);
            // DemoRun is set before Begin, so the tutorial starts in demo mode.
            tut.DemoRun = true;
            tut.Begin();
            // capturing stays true until the tour ends just before quitting.
            capturing = true;
            inter.FocusHouse();
            game.Rig.SnapNow();
            var lobby = Navigation.Lobby(S);
            yield return At(Tutorial.Step.Welcome, "190-tut-bienvenida", 60);
            // The welcome step is advanced by hand, since no game action moves it on.
            tut.Next();
            yield return At(Tutorial.Step.Gift1, "191-tut-regalo-1");
            yield return At(Tutorial.Step.Summon, "191b-tut-libro", 50);
            yield return Say("191c-tut-invocar");
            yield return At(Tutorial.Step.AssignWorker, "192-tut-trabajador", 50);
            // Puts the last free cat on the worker desk that Find returns.
            B.AssignCatToStation(Pick().id, Find("worker_desk").id);
            yield return At(Tutorial.Step.Exploit, "193-tut-explotar", 50);
            // Eight hyper clicks three frames apart, each stamped with unscaled time so that a
            // paused or scaled clock does not change them.
            for (int i = 0; i < 8; i++) { B.ClickHyper(Find("worker_desk").id, Time.unscaledTime); yield return Frames(3); }
            // Compares the step as an int, so a tutorial already past CollectJar also ends the
            // wait.
            yield return Until(() => S.tutorial >= (int)Tutorial.Step.CollectJar, 200);
            yield return Frames(40);
            yield return Still("194-tut-adelantar-4-horas");
            yield return At(Tutorial.Step.CollectJar, "195-tut-frasco-lleno", 20);
            // Coins fly from 1.2 units above the desk before the jar is collected.
            game.Hud.CoinsFrom(game.View.ItemTransform(Find("worker_desk").id).position + Vector3.up * 1.2f);
            Log("jar: " + B.CollectJar(Find("worker_desk").id).message);
            yield return Frames(30);
            yield return At(Tutorial.Step.Gift2);
            yield return Say(null);
            yield return At(Tutorial.Step.AssignRecycler, "196-tut-reciclador", 50);
            B.AssignCatToStation(Pick().id, Find("recycler").id);
            yield return At(Tutorial.Step.CleanDirt, "197-tut-desechos", 40);
            // Iterates over a copy of the dirt list so that CleanSpot can remove spots during the
            // loop. A spot whose module is not found is still cleaned, but it shows no coin
            // effect.
            foreach (var d in S.dirt.ToList()) { var mm = PlotLogic.Module(S, d.moduleId); if (mm != null) game.Hud.CoinsFrom(game.View.SquareCenter(mm, d.gx, d.gy) + Vector3.up * 0.2f); B.CleanSpot(d.id); yield return Frames(8); }
            yield return At(Tutorial.Step.Gift3);
            yield return Frames(90);
            yield return Still("198-tut-mafia-caja");
            yield return Until(() => S.tutorial >= (int)Tutorial.Step.Expand, 600);
            yield return Say(null);
            yield return At(Tutorial.Step.Expand, "199-tut-ampliar", 50);
            // Buys a small room one column right of the lobby, at level 0.
            Log("expand: " + B.BuyModule("small", R.plot.lobbyX + 1, 0).message);
            yield return At(Tutorial.Step.PlaceBench, "200-tut-banco", 50);
            // Holder returns null when no room has space, and the bench assignment is then
            // skipped.
            var bench = Holder("builder_bench");
            Log("bench: " + (bench != null));
            if (bench != null) B.AssignCatToStation(Pick().id, bench.id);
            yield return At(Tutorial.Step.CraftTool, "201-tut-herramienta", 50);
            Log("tool: " + B.QueueRecipe(Find("builder_bench").id, "r_tool_worker_1").message);
            yield return Frames(60);
            yield return Still("202-tut-fabricando");
            yield return At(Tutorial.Step.Gift4);
            yield return Say(null);
            yield return At(Tutorial.Step.PlaceKitchen, "203-tut-cocina", 50);
            var kitchen = Holder("kitchen");
            if (kitchen != null) B.AssignCatToStation(Pick()?.id, kitchen.id);
            yield return At(Tutorial.Step.BuyFood, "204-tut-comida", 50);
            Log("food: " + B.BuyItem("kibble", 20).message);
            // The feeder is the first item, across all rooms in order, with a pantry capacity
            // above zero; with none, the whole feeding scene is skipped.
            var auto = S.modules.SelectMany(mm => mm.items).FirstOrDefault(it => Pantry.CapacityOf(R, it) > 0);
            ModuleInstance feederRoom = auto == null ? null : PlotLogic.FindItemModule(S, auto.id, out _);
            if (auto != null)
            {
                Log($"feeder before: {auto.servings}/{Pantry.CapacityOf(R, auto)}");
                // Demo mode is turned off while the camera is driven by hand for the feeder, and
                // turned back on once the scene ends.
                tut.DemoRun = false;
                var fx = game.View.ItemTransform(auto.id);
                game.Interaction.ClearSelection();
                game.Rig.follow = null;
                game.Rig.target = fx.position + Vector3.up * 0.5f;
                // Frames the feeder from 5.5 units away at a 22-degree pitch, 0.5 units above it.
                game.Rig.distance = 5.5f; game.Rig.pitch = 22; game.Rig.yaw = 0;
                yield return Frames(45);
                yield return CarryTo("kibble", fx);
                // The kibble is carried to the feeder first, then the feeder is filled through the
                // backend.
                Log("feeder: " + B.FillFeeder(feederRoom.id, auto.id, "kibble").message);
                yield return Frames(75);
                yield return Still("204b-tut-comedero-lleno");
                var water = feederRoom.items.FirstOrDefault(it => it.def == "water_dispenser");
                var wt = water == null ? null : game.View.ItemTransform(water.id);
                Log($"feeder at {fx.position:F1}, water at {(wt != null ? wt.position.ToString("F1") : "none")}");
                if (wt != null)
                {
                    // Centres the camera between feeder and water and backs it off by their
                    // spacing. For example, 2 units apart gives a distance of 4 + 1.8 = 5.8.
                    game.Rig.target = (fx.position + wt.position) * 0.5f + Vector3.up * 0.5f;
                    game.Rig.distance = 4f + Vector3.Distance(fx.position, wt.position) * 0.9f;
                }
                // Idle cats are those placed in a room with no station and no expedition. The
                // first is sent for a meal and the second for water.
                var breakr = S.cats.Where(c => c.moduleId != null && c.stationId == null && c.expedition == null).ToList();
                if (breakr.Count > 0) game.Crowd.DemoMealBreak(breakr[0].id, "meal");
                if (breakr.Count > 1) game.Crowd.DemoMealBreak(breakr[1].id, "water");
                yield return Frames(150);
                // Logs where each of the two break cats stands on its path after 150 frames.
                foreach (var cat in breakr.Take(2))
                {
                    var ag = game.Crowd.Get(cat.id);
                    if (ag == null) continue;
                    Log($"break {cat.id}: at {ag.go.transform.position:F1}, snack {ag.snack ?? "-"}, path {ag.pathIndex}/{ag.path.Count}, wait {ag.wait:F1}");
                }
                yield return Still("204c-tut-comer-y-beber");
                yield return Frames(60);
                tut.DemoRun = true;
            }
            yield return At(Tutorial.Step.CookBuff, "205-tut-buff", 50);
            Log("cook: " + B.QueueRecipe(Find("kitchen").id, "r_grilled_fish").message);
            yield return At(Tutorial.Step.Gift5);
            yield return Say(null);
            yield return At(Tutorial.Step.SecondRoom, "206-tut-otra-habitacion", 50);
            // Adds 200 cookies before buying the second small room, two columns right of the
            // lobby.
            B.DebugAddCookies(200);
            Log("second room: " + B.BuyModule("small", R.plot.lobbyX + 2, 0).message);
            yield return Frames(60);
            yield return Still("207-tut-obra");
            yield return At(Tutorial.Step.PlaceExplorer, "208-tut-explorador", 50);
            var table = Holder("explorer_table");
            if (table != null) B.AssignCatToStation(Pick()?.id, table.id);
            yield return At(Tutorial.Step.Expedition, "209-tut-expedicion", 50);
            // The explorer goes out from its table.
            var scout = table != null ? Crafting.CatAt(S, table) : null;
            // Starts the expedition only if a cat sits at the explorer table, passing 1 and an
            // empty array.
            if (scout != null) Log("expedition: " + B.StartExpedition(scout.id, 1, new string[0]).message);
            yield return At(Tutorial.Step.BuyPack, "209b-tut-sobres", 50);
            game.Hud.DemoShop(0);
            yield return Frames(60);

            yield return Still("209c-tut-tienda-sobres");
            game.Hud.Window = HudWindow.None;
            // Buys through the pack opener first, and falls back to the backend purchase when that
            // returns false.
            if (!game.Packs.Buy(1)) Log("pack: " + B.BuyPacks(1).message);
            // Waits until the pack's cats bring the total to five before cutting to the opening.
            yield return Until(() => S.cats.Count >= 5, 300);
            yield return DemoCut("209d-tut-sobre");
            // Waits for the pack opening to finish.
            yield return Until(() => !game.Packs.Active, 900);
            yield return Say("209e-tut-invocar-nuevo");
            yield return At(Tutorial.Step.Done, "210-tut-listo", 60);
            // Done is advanced by hand, like Welcome.
            tut.Next();
            yield return Frames(60);
            // The room count leaves out the lobby.
            Log($"end: frames {frame}, tutorial {S.tutorial}, cats {S.cats.Count}, rooms {S.modules.Count(mm => mm.def != "lobby")}");
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Waits until the tutorial stands at the step, idle and with no pack open, lets the
        /// frames pass and takes the still when one is named. A gift step is busy until its pack
        /// is opened, so there the wait is for the pack's cut, which the tour then makes.
        /// </summary>
        IEnumerator At(Tutorial.Step step, string still = null, int frames = 50)
        {
            var tut = game.Tutorial;
            // Gift steps stay busy until their pack is opened, so they need a different wait
            // condition.
            bool gift = step is Tutorial.Step.Gift1 or Tutorial.Step.Gift2 or Tutorial.Step.Gift3 or Tutorial.Step.Gift4 or Tutorial.Step.Gift5;
            // For a gift, waits for the pack's cut phase; otherwise waits until the tutorial is
            // idle with no pack active. The limit is 1500.
            yield return Until(() => tut.Current == step && (gift ? game.Packs.Current == PackOpening.Phase.Cut : !tut.Busy && !game.Packs.Active), 1500);
            yield return Frames(frames);
            if (still != null) yield return Still(still);
            // The pack's cut is made only after the still.
            if (gift) yield return DemoCut(null);
            Log($"step {(int)step} {step}: cats {game.State.cats.Count}, cookies {game.State.cookies:0}");
        }

        /// <summary>
        /// Opens the album on the last unplaced cat's page, clicks across the 3D book until that
        /// card is picked (or selects it directly), then summons the cat.
        /// </summary>
        IEnumerator Say(string still)
        {
            var S = game.State;
            // Takes the last cat that is neither placed in a room nor away; with none, nothing is
            // summoned.
            var cat = S.cats.LastOrDefault(c => c.moduleId == null && c.expedition == null);
            if (cat == null) yield break;
            // Opens the album with no selection, then turns to the page holding the cat's
            // definition.
            game.Hud.DemoBook(-1, "", null, null);
            game.Hud.BookGoToPage(Album.PageOf(game.Rules, cat.def));
            yield return Frames(70);

            var album = game.Hud.Album3D;
            bool picked = false;
            // Up to 768 clicks. Column 0 lands at about 0.132 across and column 31 at about 0.868,
            // each in the middle of its cell.
            if (album != null)
                for (int row = 0; row < 24 && !picked; row++)
                    for (int col = 0; col < 32 && !picked; col++)
                    {
                        // Clicks a 32 by 24 grid across the book, inset to 0.12–0.88 across and
                        // 0.08–0.92 down, and stops at the first click that selects this cat's card.
                        album.Click(new Vector2(0.12f + 0.76f * (col + 0.5f) / 32f,
                                                0.08f + 0.84f * (row + 0.5f) / 24f));
                        picked = game.Hud.BookSelected == cat.def;
                    }
            Log("book click picks the card: " + picked + (album == null ? " (no 3D album)" : ""));
            // When no click picked the card, or there is no 3D album, the card is selected
            // directly.
            if (!picked)
                game.Hud.DemoBook(-1, "", cat.def, cat.id);
            yield return Frames(50);
            if (still != null) yield return Still(still);

            // The summon result's message is both logged and shown as a toast.
            var result = game.Backend.SummonCat(cat.id);
            Log("summon: " + result.message);
            game.Hud.Toast(result.message, null);
            yield return Frames(30);
            // Closes the album before the tour moves on.
            game.Hud.Window = HudWindow.None;
            yield return Frames(20);
        }

        /// <summary>The last cat without a station or an expedition.</summary>
        CatInstance Pick() => game.State.cats.LastOrDefault(c => c.stationId == null && c.expedition == null);

        /// <summary>
        /// Places the item in the first room that takes it, trying rooms from the top floor down
        /// and right to left; null if no room has space.
        /// </summary>
        ItemInstance Holder(string def)
        {
            // Connector rooms are skipped. For example, rooms at (level 1, x 2), (level 1, x 3)
            // and (level 0, x 5) are tried in the order x 3, x 2, then the level-0 room.
            foreach (var m in game.State.modules.Where(m => !Navigation.IsConnector(game.Rules, m))
                         .OrderByDescending(m => m.level).ThenByDescending(m => m.x))
            {
                // PlaceSomewhere gets the room's decor grid and returns null when the item fits
                // nowhere in it.
                var item = PlaceSomewhere(m, def, DecorLogic.Grid(game.Rules, m));
                if (item != null) return item;
            }
            return null;
        }
    }
}
