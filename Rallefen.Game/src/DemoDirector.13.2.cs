/*
 * Plays a scripted demo that walks through the whole tutorial by calling backend actions directly
 * and capturing frames and labelled stills along the way. When started from the menu, it first
 * runs the intro, fills in the age gate and shows the title screen, then falls through to the
 * tutorial part. Each tutorial stage waits on a Tutorial.Step with Waypoint and then performs the
 * action that step asks for, so the order of calls follows the order of the steps. The shared game
 * state, rules and backend are read throughout, and the capturing flag stays on from the start
 * until just before the application quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Rallefen.Core;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// Coroutine for a single pass of the demo: it ends with Application.Quit, so it is not
        /// meant to run twice.
        /// </summary>
        private IEnumerator Run(bool fromMenu)
        {
            var backend = game.Backend;
            var state = game.State;
            var rules = game.Rules;
            var tut = game.Tutorial;
            var interaction = game.Interaction;
            yield return null;
            yield return null;
            if (fromMenu)
            {
                // Arranque desde el menu: intro, verificacion de edad y titulo.
                var hud = game.Hud;
                // Capturing is switched on before the intro starts so that the intro frames are
                // recorded too.
                capturing = true;
                tut.Begin();
                tut.DemoRun = false;
                interaction.FocusHouse();
                game.Rig.SnapNow();
                hud.StartIntro(MenuScreen.AgeGate);
                // Captures up to 160 frames and stops early once the intro stops playing; the logo
                // still is only taken if the intro is still running at iteration 62.
                for (int i = 0; i < 160 && hud.IntroPlaying; i++)
                {
                    yield return Capture();
                    if (i == 62) yield return Still("219-inicio-logo");
                }
                hud.OpenMenu(MenuScreen.AgeGate);
                yield return Frames(70);
                yield return Still("220-inicio-edad");
                // The date goes in two stages, first day and month with an empty year, then the
                // full date, so both states get shown.
                hud.DemoAgeDate("14", "03", "");
                yield return Frames(12);
                hud.DemoAgeDate("14", "03", "1996");
                yield return Frames(40);
                // The age flag is set directly, and the date fields are cleared before the title
                // screen opens.
                GameSettings.SetAge(true);
                hud.DemoAgeDate("", "", "");
                hud.OpenMenu(MenuScreen.Title);
                yield return Frames(150);
                yield return Still("221-inicio-titulo");
                hud.DemoClose();
            }
            // Arranque limpio: tutorial desde cero con la secuencia de intro.
            tut.DemoRun = true;
            tut.Begin();
            capturing = true;
            interaction.FocusHouse();
            game.Rig.SnapNow();
            var lobby = Navigation.Lobby(state);

            yield return Waypoint(Tutorial.Step.Welcome, "190-tut-bienvenida", 60);
            tut.Next(); // Ve a invocar (valida el paso back-to-back Welcome -> Gift1).
            yield return Waypoint(Tutorial.Step.Gift1, "191-tut-regalo-1");
            yield return Waypoint(Tutorial.Step.Summon, "191b-tut-libro", 50);
            yield return Show("191c-tut-invocar", null);
            yield return Waypoint(Tutorial.Step.AssignWorker, "192-tut-trabajador", 50);
            backend.AssignCatToStation(Cat().id, Station(Profession.Collector).id);
            yield return Waypoint(Tutorial.Step.Exploit, "193-tut-explotar", 50);
            // Eight hyper clicks on the collector station, three frames apart.
            for (int i = 0; i < 8; i++)
            {
                backend.ClickHyper(Station(Profession.Collector).id, Time.unscaledTime);
                yield return Frames(3);
            }
            // Waits until the coins cover rules.cost.minCost before taking the next still.
            yield return Until(() => state.coins >= rules.cost.minCost, 200);
            yield return Frames(40);
            yield return Still("194-tut-adelantar-4-horas");
            yield return Waypoint(Tutorial.Step.CollectJar, "195-tut-frasco-lleno", 20);
            game.Hud.CoinsFrom(game.View.ItemTransform(Station(Profession.Collector).id).position + Vector3.up * 1.2f);
            Log("jar: " + backend.CollectJar(Station(Profession.Collector).id).message);
            yield return Frames(30);
            yield return Waypoint(Tutorial.Step.Gift2);
            yield return Show();
            yield return Waypoint(Tutorial.Step.AssignRecycler, "196-tut-reciclador", 50);
            backend.AssignCatToStation(Cat().id, Station(Profession.Recycler).id);
            yield return Waypoint(Tutorial.Step.CleanDirt, "197-tut-desechos", 40);
            // ToList iterates over a copy, so CleanSpot is never called while the loop is
            // enumerating the live state.dirt list.
            foreach (var spot in state.dirt.ToList())
            {
                var room = PlotLogic.Module(state, spot.moduleId);
                // The coin effect needs the spot's module; if it is missing, the spot is still
                // cleaned, just without the effect.
                if (room != null) game.Hud.CoinsFrom(game.View.SquareCenter(room, spot.gx, spot.gy) + Vector3.up * 0.2f);
                backend.CleanSpot(spot.id);
                yield return Frames(8);
            }
            yield return Waypoint(Tutorial.Step.Gift3);
            yield return Frames(90);
            yield return Still("198-tut-mafia-caja");
            // Waits for the mafia phase to return to Idle before the next Show.
            yield return Until(() => state.mafia.phase == MafiaPhase.Idle, 600);
            yield return Show();
            yield return Waypoint(Tutorial.Step.Expand, "199-tut-ampliar", 50);
            // The first bought module goes right next to the lobby at lobbyX + 1, row 0; the
            // second room later takes lobbyX + 2.
            Log("expand: " + backend.BuyModule("small", rules.plot.lobbyX + 1, 0).message);
            yield return Waypoint(Tutorial.Step.PlaceBench, "200-tut-banco", 50);
            var bench = Cheapest("builder_bench");
            Log("bench: " + (bench != null));
            // If no bench is found, no cat is assigned and the log line reads "bench: False".
            if (bench != null) backend.AssignCatToStation(Cat().id, bench.id);
            yield return Waypoint(Tutorial.Step.CraftTool, "201-tut-herramienta", 50);
            Log("tool: " + backend.QueueRecipe(Station(Profession.Builder).id, "r_tool_worker_1").message);
            yield return Frames(60);
            yield return Still("202-tut-fabricando");
            yield return Waypoint(Tutorial.Step.Gift4);
            yield return Show();
            yield return Waypoint(Tutorial.Step.PlaceKitchen, "203-tut-cocina", 50);
            var kitchen = Cheapest("kitchen");
            if (kitchen != null) backend.AssignCatToStation(Cat().id, kitchen.id);
            yield return Waypoint(Tutorial.Step.BuyFood, "204-tut-comida", 50);
            Log("food: " + backend.BuyItem("kibble", 20).message);
            // Takes the first item in any module whose definition provides food; the room is only
            // looked up when such an item exists.
            var feederItem = state.modules.SelectMany(m => m.items)
                .FirstOrDefault(i => rules.items.TryGetValue(i.type, out var def) && def.provides == "food");
            ModuleInstance feederRoom = feederItem == null ? null : PlotLogic.FindItemModule(state, feederItem.id, out _);
            if (feederItem != null)
            {
                Log(string.Format("feeder before: {0}/{1}", feederItem.servings, Pantry.CapacityOf(rules, feederItem)));
                tut.DemoRun = false; // no persistir la demo
                // Cinematica de comida: lleva el pienso al comedero y dos gatos
                // hacen su pausa para comer y beber.
                var feederT = game.View.ItemTransform(feederItem.id);
                game.Interaction.ClearSelection();
                // Detaches the camera from any followed object and frames the feeder from a fixed
                // distance, pitch and yaw.
                game.Rig.follow = null;
                game.Rig.target = feederT.position + Vector3.up * 0.5f;
                game.Rig.distance = 5.5f;
                game.Rig.pitch = 22f;
                game.Rig.yaw = 0f;
                yield return Frames(45);
                yield return CarryTo("kibble", feederT);
                Log("feeder: " + backend.FillFeeder(feederRoom.id, feederItem.id, "kibble").message);
                yield return Frames(75);
                yield return Still("204b-tut-comedero-lleno");
                // Water is only searched for in the feeder's own room.
                var waterItem = feederRoom.items.FirstOrDefault(i => rules.items.TryGetValue(i.type, out var wd) && wd.provides == "water");
                var waterT = waterItem == null ? null : game.View.ItemTransform(waterItem.id);
                Log(string.Format("feeder at {0:F1}, water at {1}", feederT.position, waterT == null ? "none" : waterT.position.ToString("F1")));
                if (waterT != null)
                {
                    // Centres the view between the two items. Example: feeder at (0,0,0) and water
                    // at (2,0,0) give target (1,0.5,0) and distance 4 + 2 × 0.9 = 5.8.
                    game.Rig.target = (feederT.position + waterT.position) * 0.5f + Vector3.up * 0.5f;
                    game.Rig.distance = 4f + Vector3.Distance(feederT.position, waterT.position) * 0.9f;
                }
                // Cats with Satisfied dependency take the breaks: the first one eats and the
                // second one drinks. With fewer than two such cats, fewer breaks are played.
                var breakers = state.cats.Where(c => c.dependency == DependencyState.Satisfied).ToList();
                if (breakers.Count > 0) game.Crowd.DemoMealBreak(breakers[0].id, "meal");
                if (breakers.Count > 1) game.Crowd.DemoMealBreak(breakers[1].id, "water");
                yield return Frames(150);
                // Logs the position, snack, path progress and wait of up to two breaking cats.
                foreach (var cat in breakers.Take(2))
                {
                    var agent = game.Crowd.Get(cat.id);
                    if (agent != null) Log(string.Format("break {0}: at {1:F1}, snack {2}, path {3}/{4}, wait {5:F1}",
                        cat.id, agent.go.transform.position, agent.snack ?? "-", agent.pathIndex, agent.path.Count, agent.wait));
                }
                yield return Still("204c-tut-comer-y-beber");
                yield return Frames(60);
                // Restores DemoRun, which was turned off for the food cinematic.
                tut.DemoRun = true;
            }
            yield return Waypoint(Tutorial.Step.CookBuff, "205-tut-buff", 50);
            Log("cook: " + backend.QueueRecipe(Station(Profession.Cook).id, "r_grilled_fish").message);
            yield return Waypoint(Tutorial.Step.Gift5);
            yield return Show();
            yield return Waypoint(Tutorial.Step.SecondRoom, "206-tut-otra-habitacion", 50);
            // Adds 200 cookies before buying the second room.
            backend.DebugAddCookies(200);
            Log("second room: " + backend.BuyModule("small", rules.plot.lobbyX + 2, 0).message);
            yield return Frames(60);
            yield return Still("207-tut-obra");
            yield return Waypoint(Tutorial.Step.PlaceExplorer, "208-tut-explorador", 50);
            var table = Cheapest("explorer_table");
            if (table != null) backend.AssignCatToStation(Cat().id, table.id);
            yield return Waypoint(Tutorial.Step.Expedition, "209-tut-expedicion", 50);
            // The explorer is the first cat whose dependency is not Satisfied; with none, no
            // expedition starts.
            var explorerCat = state.cats.FirstOrDefault(c => c.dependency != DependencyState.Satisfied);
            if (explorerCat != null) Log("expedition: " + backend.StartExpedition(explorerCat.id, 1, new string[0]).message);
            yield return Waypoint(Tutorial.Step.BuyPack, "209b-tut-sobres", 50);
            // Cinematica de sobre: la tienda abre y se compra un sobre.
            game.Hud.DemoShop(0);
            yield return Frames(60);
            yield return Still("209c-tut-tienda-sobres");
            game.Hud.Window = HudWindow.None;
            // If the pack system's Buy returns false, the pack is bought through the backend
            // instead.
            if (!game.Packs.Buy(1))
            {
                Log("pack: " + backend.BuyPacks(1).message);
            }
            // Waits for a positive pack count before the pack-opening cut.
            yield return Until(() => state.packs > 0, 300);
            yield return DemoCut("209d-tut-sobre");
            // Espera a que termine la apertura del sobre.
            yield return Until(() => !state.cats.Any(c => c.invocable) && game.Packs.OpeningProgress < 0f, 900);
            yield return Show("209e-tut-invocar-nuevo", null);
            yield return Waypoint(Tutorial.Step.Done, "210-tut-listo", 60);
            // Advances past the Done step once its still has been taken.
            tut.Next();
            yield return Frames(60);
            // The rooms are counted with PlotLogic.IsRoom, so only modules that pass that check
            // are included.
            Log(string.Format("end: frames {0}, tutorial {1}, cats {2}, rooms {3}", frame, state.tutorial, state.cats.Count, state.modules.Count(PlotLogic.IsRoom)));
            // Capturing is switched off before the application quits.
            capturing = false;
            Application.Quit();
        }
    }
}
