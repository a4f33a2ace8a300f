/*
 * Scripted capture runs for the demo director. Each Run coroutine waits two frames and then builds
 * the sample house through the real backend: it buys modules, furnishes them, adds cookies, fills
 * the house and assigns idle cats. It then raises the capturing flag and walks the HUD,
 * interaction and settings through a fixed sequence, waiting a set number of frames before each
 * named still. At the end it logs the frame counter, lowers the flag and quits. Station,
 * PlaceSomewhere, Find, LogCatShapes and CatName are helpers that the runs share.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        int demoCats = 25;

        /// <summary>
        /// Menu run: it builds and decorates the house, then captures the age gate, pause, options
        /// tabs, credits and a scaled HUD in a fixed order.
        /// </summary>
        IEnumerator RunMenu()
        {
            var b = game.Backend;
            var S = game.State;
            var hud = game.Hud;
            // Two empty frames pass before the backend is touched.
            yield return null;
            yield return null;
            // Hand-build the sample house through the real backend.
            b.DebugSetFreeBuild(true);
            // vi only advances when a purchase succeeds, so furnishing indices stay consecutive.
            // If the second module fails to buy, the third is furnished with index 1.
            int vi = 0;
            foreach (var (def, gx, gy) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, gx, gy);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), vi++);
            }
            // Free build is switched off again before the cookie grant, so later purchases in the
            // session pay normally.
            b.DebugSetFreeBuild(false);
            b.DebugAddCookies(20000);

            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            // Wall styles cycle through the array by module index. Module 7 gets walls[7 % 6],
            // which is "stripes".
            string[] walls = { "floral", "stripes", "dots", "panels", "wood", "brick" };
            for (int k = 0; k < S.modules.Count; k++)
                S.modules[k].wallStyle = walls[k % walls.Length];

            // The view is rebuilt by force because the wall styles were changed directly on state,
            // not through the backend.
            game.View.ForceRebuild();
            // The capturing flag goes up only after the house is built and styled.
            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            hud.OpenMenu(MenuScreen.AgeGate);
            yield return Frames(70);
            yield return Still("140-edad-vacia");
            // The date is entered in two steps, day and month first and the year 12 frames later,
            // so both the partial and the full entry are on screen.
            hud.DemoAgeDate("14", "03", "");
            yield return Frames(12);
            hud.DemoAgeDate("14", "03", "1996");
            yield return Frames(40);
            yield return Still("141-edad-fecha");
            // The age is confirmed and the date fields are emptied before the pause menu opens, so
            // the gate does not show the typed date again.
            GameSettings.SetAge(true);
            hud.DemoAgeDate("", "", "");
            hud.OpenMenu(MenuScreen.Pause);
            yield return Frames(40);
            yield return Still("142-pausa");
            hud.OpenMenu(MenuScreen.Options);
            hud.DemoOptionsTab(0);
            yield return Frames(30);
            // The voice volume is swept over 20 captured steps. i / 19 runs from 0 to 1, so step 0
            // is 0.8, step 19 is 0.45 and step 10 is about 0.616. Apply is called on each step so
            // that the change takes effect.
            for (int i = 0; i < 20; i++)
            {
                GameSettings.Voices = Mathf.Lerp(0.8f, 0.45f, i / 19f);
                GameSettings.Apply();
                yield return Capture();
            }
            game.Audio.Preview();
            yield return Frames(30);
            yield return Still("143-opciones-sonido");
            hud.DemoOptionsTab(1);
            yield return Frames(30);
            yield return Still("144-opciones-pantalla");
            // Bloom off and brightness 0.3 are shown for 30 frames without a still, then restored
            // to bloom on and brightness 0.
            GameSettings.Bloom = false; GameSettings.Brightness = 0.3f; GameSettings.Apply();
            yield return Frames(30);
            GameSettings.Bloom = true; GameSettings.Brightness = 0f; GameSettings.Apply();

            hud.DemoOptionsTab(2);
            yield return Frames(30);
            yield return Still("145-opciones-controles");
            // DemoRebind puts the Bag action into its waiting-for-key state for still 146.
            // DemoBind then assigns B for still 147.
            hud.DemoRebind(GameAction.Bag);
            yield return Frames(30);
            yield return Still("146-pulsa-una-tecla");
            hud.DemoBind(GameAction.Bag, Key.B);
            yield return Frames(40);
            yield return Still("147-tecla-cambiada");
            // The log shows the Bag key next to the Build key. ResetKeys then undoes the rebind
            // before the content tab.
            Log("keys: bag " + GameSettings.KeyName(GameSettings.KeyOf(GameAction.Bag))
                + ", build " + GameSettings.KeyName(GameSettings.KeyOf(GameAction.Build)));
            GameSettings.ResetKeys();

            hud.DemoOptionsTab(3);
            yield return Frames(30);
            yield return Still("148-opciones-contenido");
            // Adult is cleared only for the second content still and set back to true straight
            // after it.
            GameSettings.Adult = false;
            yield return Frames(30);
            yield return Still("149-contenido-otra-edad");
            GameSettings.Adult = true;
            hud.DemoBack();
            yield return Frames(30);

            hud.OpenMenu(MenuScreen.Credits);
            yield return Frames(40);
            yield return Still("150-creditos");
            hud.DemoBack();
            yield return Frames(30);
            // After the credits, the menus are closed for 90 frames before the pause menu is
            // reopened for its own still.
            hud.DemoClose();
            yield return Frames(90);
            hud.OpenMenu(MenuScreen.Pause);
            yield return Frames(50);
            yield return Still("151-pausa");
            hud.DemoClose();
            // The HUD scale is 1.30 for this still and is set back to 1 before the run ends.
            GameSettings.UiScale = 1.30f;
            yield return Frames(50);
            yield return Still("152-hud-125");
            GameSettings.UiScale = 1;
            yield return Frames(30);
            Log("end: frames " + frame);
            capturing = false;
            // Unity ignores Application.Quit inside the editor, so in editor runs only the capture
            // stops.
            Application.Quit();
        }

        /// <summary>
        /// Variants run: feeder, kitchen and builder bench stills on the sample house built by
        /// game.BuildSampleHouse.
        /// </summary>
        IEnumerator RunVariants()
        {
            var b = game.Backend;
            RulesData rules = game.Rules;
            yield return null;
            yield return null;
            game.BuildSampleHouse();
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            capturing = true;
            yield return Frames(40);
            // A feeder whose hopper is empty: "Needs filling".
            var feeder = game.State.modules.SelectMany(m => m.items)
                .First(i => Pantry.CapacityOf(rules, i) > 0);
            // The module selection is cleared before the feeder is queued and focused.
            game.Interaction.SelectModule(null);
            // The first recipe whose output Pantry.Holds accepts is queued on the feeder; First
            // throws if no recipe qualifies. The 20 materials are added after this queue call.
            b.QueueRecipe(feeder.id, rules.recipes.First(rc => Pantry.Holds(rules, rc.output)).id);
            b.DebugAddMaterials(20);
            // The builder's bench makes the gloves below from their plan, one for each queue.
            Bag.Add(game.State, "blueprint_worker_1", 2);
            // Four frames let the queued recipe and the bag change settle before the camera moves.
            yield return Frames(4);
            game.Interaction.FocusHouse();
            // SelectStation has to run before FocusItem, because the item focus targets the
            // selected station.
            game.Interaction.SelectStation(feeder.id);
            game.Interaction.FocusItem();
            yield return Frames(35);
            yield return Still("130-comedero-vacio");
            // Food: two dishes of the kitchen, from the materials added above.
            yield return Station("kitchen", 1, "131-ovo-comida",
                "r_grilled_fish", "r_berry_juice");
            // One cat more, put straight into the house.
            b.DebugSpawnCats(1);
            // This still is taken after the extra cat has been spawned.
            yield return Station("builder_bench", 0, "131-mugs-gato", "r_tool_worker_1");
            // ToList copies the crowd before the loop destroys the cats' GameObjects. Entries
            // whose go is already null are skipped.
            foreach (var c in game.Crowd.All.ToList())
                if (c.go != null) UnityEngine.Object.Destroy(c.go);
            // The state's cat list is emptied before FillHouse (a module's cats are the ones whose
            // moduleId names it), so the queue still starts from a freshly filled house and not
            // the extra cat.
            game.State.cats.Clear();
            FillHouse();
            game.AssignIdleCats();
            // This is the same bench and recipe as before, captured again now that the house has
            // been refilled.
            yield return Station("builder_bench", 0, "132-mugs-cola", "r_tool_worker_1");
            Log($"end: frames {frame}");
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// The station is found through Find, so the first placed item of that definition by id is
        /// used, and a missing one throws. The room is focused and the HUD tier is set, and then 35
        /// frames are requested. Each recipe is queued, logged and toasted, with 6 frames after
        /// each one, and a final 35 frames come before the still. With two recipes, 35 + 6 + 6 + 35
        /// frames are requested.
        /// </summary>
        IEnumerator Station(string def, int tier, string still, params string[] recipes)
        {
            var station = Find(def);
            var itx = game.Interaction;
            itx.SelectStation(station.id);
            itx.FocusRoom();
            // The HUD tier is set before the queue calls, so the still shows the recipes of that
            // tier.
            game.Hud.DemoStationTier(tier);
            yield return Frames(35);
            foreach (var id in recipes)
            {
                var r = game.Backend.QueueRecipe(station.id, id);
                Log($"{def} queue {id}: {r.ok} {r.message}");
                // The toast is shown whether or not the queue call succeeded, so a failure message
                // is visible in the still too.
                game.Hud.Toast(r.message);
                yield return Frames(6);
            }
            yield return Frames(35);
            yield return Still(still);
        }

        /// <summary>Places the item at the first free spot in the module's grid; null if it has none.</summary>
        ItemInstance PlaceSomewhere(ModuleInstance m, string defId, DecorLogic.GridSize g)
        {
            // The scan keeps a margin of 2 cells at the top and left, 2 at the far depth edge and
            // 4 at the far width edge, and always uses rotation 0. With W = 10 and D = 8, x runs
            // from 2 to 5 and y runs from 2 to 5. A grid with W of 6 or less, or D of 4 or less,
            // returns null without any check.
            var def = game.Rules.Item(defId);
            // Rows are the outer loop, so the first fit in row-major order wins.
            for (int y = 2; y < g.D - 2; y++)
                for (int x = 2; x < g.W - 4; x++)
                    if (DecorLogic.CanPlace(game.Rules, game.State, m, def, x, y, 0).ok)
                    {
                        // If CanPlace allows a spot but PlaceItem still fails, the scan goes on to
                        // the next cell.
                        var r = game.Backend.PlaceItem(m.id, defId, x, y, 0);
                        // The placed instance is looked up in the module's item list by the id the
                        // backend returned.
                        if (r.ok) return m.items.First(i => i.id == r.id);
                    }
            return null;
        }

        /// <summary>
        /// PC review: table, dock, feeder and litter box stills.
        /// </summary>
        IEnumerator RunPcReview()
        {
            // A stills subfolder is created under the output directory. CreateDirectory does
            // nothing if the folder already exists.
            Directory.CreateDirectory(Path.Combine(dir, "stills"));
            yield return null;
            yield return null;
            var b = game.Backend;
            var ix = game.Interaction;
            var hud = game.Hud;
            // This run buys the layout with free build on and leaves it on for the rest of the
            // run.
            b.DebugSetFreeBuild(true);
            int vi = 0;
            foreach (var (def, gx, gy) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, gx, gy);
                if (r.ok) game.Furnish(PlotLogic.Module(game.State, r.id), vi++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            game.paused = true;               // no roaming patrons on the panel
            hud.DemoClose();
            // The guide and the demo mouse are cleared, so no overlay or pointer shows in the
            // stills.
            hud.DemoGuide(null);
            hud.DemoMouse(null);
            ix.ClearSelection();
            ix.SetMode(Mode.Play);
            ix.FocusHouse();
            capturing = true;
            game.Rig.SnapNow();
            yield return Frames(20);

            // --- P1: selected NPC table in the RoomView. ---
            var table = game.State.modules.SelectMany(m => m.items)
                .FirstOrDefault(i => { var d = game.Rules.Item(i.def); return d != null && d.kind == ItemKind.Station; });
            // With no station in the house, the P1 still shows the house view with nothing
            // selected.
            if (table != null) { ix.SelectStation(table.id); ix.FocusRoom(); }
            yield return Frames(20);
            yield return Still("stills/p1-mesa-con-x");

            // --- P2 / P3: the dock open and folded. ---
            ix.ClearSelection();
            // DemoDock(true) opens the dock for P2, and FoldDock folds it for P3.
            hud.DemoDock(true);
            yield return Frames(10);
            yield return Still("stills/p2-menu-abierto");
            hud.FoldDock();
            yield return Frames(10);
            yield return Still("stills/p3-menu-cerrado");

            // --- P4: comedero with its bubble. ---
            var feeder = game.State.modules.SelectMany(m => m.items).FirstOrDefault(i => Pantry.CapacityOf(game.Rules, i) > 0);
            // The feeder's module comes from FindItemModule. If that module is not found, ?.id
            // passes null to SelectModule. The bubble is opened on the feeder item itself.
            if (feeder != null) { ix.SelectModule(PlotLogic.FindItemModule(game.State, feeder.id, out _)?.id); ix.FocusRoom(); ix.DemoBubble(feeder.id); }
            // The log records which feeder was used and its servings, or "none" and 0 when there
            // is none.
            Log($"feeder: {feeder?.def ?? "none"} {feeder?.servings ?? 0}");
            yield return Frames(20);
            yield return Still("stills/p4-comedero");
            ix.CloseItemBubble();

            // --- P5 / P6: arenero lleno y limpio. ---
            var litter = game.State.modules.SelectMany(m => m.items)
                .FirstOrDefault(i => Litter.IsBox(game.Rules, i) && game.Rules.Item(i.def).litterUses > 0);
            if (litter != null)
            {
                // litterUsed is set to the box's full use count, so IsFull reports it as full for
                // P5.
                litter.litterUsed = game.Rules.Item(litter.def).litterUses;
                ix.SelectModule(PlotLogic.FindItemModule(game.State, litter.id, out _)?.id); ix.FocusRoom();
                ix.DemoBubble(litter.id);
            }
            Log("litter: " + (litter?.def ?? "none") + " full " + (litter != null && Litter.IsFull(game.Rules, litter)));
            yield return Frames(20);
            yield return Still("stills/p5-arenero-lleno");
            // CleanLitter runs between the two litter stills. The log records its message and the
            // full state afterwards, so the log shows whether the clean emptied the box.
            if (litter != null) Log("clean: " + b.CleanLitter(litter.id).message + ", full " + Litter.IsFull(game.Rules, litter));
            yield return Frames(20);
            yield return Still("stills/p6-arenero-limpio");
            Log($"end: pc review, frames {frame}");
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// The redesign review: dock closed/open, building, designing, friends,
        /// a cat card and a sabotage -- on the real sample house, at pauses.
        /// </summary>
        IEnumerator RunRedesign()
        {
            // Redesign run. Unlike the PC review, free build is switched off after furnishing and
            // 20 materials are added.
            var b = game.Backend;
            var state = game.State;
            var ix = game.Interaction;
            var hud = game.Hud;
            yield return null;
            yield return null;
            b.DebugSetFreeBuild(true);
            int vi = 0;
            foreach (var (def, gx, gy) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, gx, gy);
                if (r.ok) game.Furnish(PlotLogic.Module(state, r.id), vi++);
            }
            b.DebugAddCookies(20000);
            b.DebugAddMaterials(20);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            yield return Frames(4);
            // The game is paused before capturing starts.
            game.paused = true;
            capturing = true;
            hud.DemoClose();
            hud.DemoGuide(null);
            hud.DemoMouse(null);
            ix.ClearSelection();
            ix.SetMode(Mode.Play);
            ix.FocusHouse();
            game.Rig.SnapNow();
            // The dock is shown closed, then open, then closed again, so build mode starts with it
            // closed.
            hud.DemoDock(false);
            yield return Frames(24);
            yield return Still("r1-menu-cerrado");
            hud.DemoDock(true);
            yield return Frames(24);
            yield return Still("r2-menu-abierto");
            hud.DemoDock(false);

            // Build mode with the first buyable room.
            ix.SetMode(Mode.Build);
            // The first buyable module definition without a connector is picked; First throws if
            // there is none.
            ix.BuildDefId = game.Rules.modules.First(d => d.buyable && d.connector == null).id;
            // The camera is snapped again two frames after the mode switch, so the build camera is
            // already settled in the still.
            yield return Frames(2);
            game.Rig.SnapNow();
            yield return Frames(24);
            yield return Still("r3-construir");

            // Design mode over a selected room: Muebles / Paredes / Suelos.
            var aRoom = state.modules.First(m => !Navigation.IsConnector(game.Rules, m) && m.def != "lobby");
            ix.SelectModule(aRoom.id);
            ix.FocusRoom();
            game.Rig.SnapNow();
            ix.SetMode(Mode.Decor);
            // The sofa is chosen under the "Decor" / "sala" category. DemoDecorSurface(1) and (2)
            // then switch the same room to walls and floors.
            hud.DemoDecorCategory("Decor", "sala");
            ix.DecorDefId = "cozy_three_seat_sofa";
            yield return Frames(2);
            game.Rig.SnapNow();          // no recentering wind-up on the demo
            yield return Frames(24);
            yield return Still("r4-decorar-muebles");
            hud.DemoDecorSurface(1);
            yield return Frames(24);
            yield return Still("r5-decorar-paredes");
            hud.DemoDecorSurface(2);
            yield return Frames(24);
            yield return Still("r6-decorar-suelos");

            // The socials windows, with a real log. Filler friends up to
            // four: levels 3-6, mixed ages including a newcomer.
            ix.SetMode(Mode.Play);
            ix.ClearSelection();
            ix.FocusHouse();
            game.Rig.SnapNow();   // no recentering wind-up on the demo
            var names = new[] { "Miga", "Canela", "Nube", "Bigotes" };
            // The friend list is padded up to four, and k is the current count. With two existing
            // friends, entries k = 2 (level 5, 12 days) and k = 3 (level 6, joined 0 days ago) are
            // added.
            while (state.friends.Count < 4)
            {
                int k = state.friends.Count;
                state.friends.Add(new FriendState { id = "rediseno-" + k, name = names[k], level = 3 + k, joinedDaysAgo = k == 3 ? 0 : 12, awaySince = -1 });
            }
            var cast = state.friends.Take(4).ToList();
            // The fourth friend is marked as a newcomer even if it already existed before this
            // run.
            cast[3].joinedDaysAgo = 0;
            cast[3].awaySince = -1;
            // The social log is seeded only when it is empty, using the cast's names, so an
            // existing log is kept as it is.
            if (state.socialLog.Count == 0)
            {
                state.socialLog.Add(cast[0].name + " visitó tu casa");
                state.socialLog.Add(cast[1].name + " te regaló 43 cookies (lo trajo la mafia)");
                state.socialLog.Add(cast[2].name + " compró tus 4 Tablón: +20 cookies");
                state.socialLog.Add(cast[3].name + " le dio me gusta a tu casa");
                state.socialLog.Add(cast[0].name + " te ayudó con 5 Tablón (lo trajo la mafia)");
                state.socialLog.Add(cast[2].name + " visitó tu casa");
            }
            hud.Open(HudWindow.Friends);
            yield return Frames(24);
            yield return Still("r7-amigos");
            // Setting Window to None closes the friends window before the cat card.
            hud.Window = HudWindow.None;
            // The working cat with the longest name, for the card.
            var cat = state.cats.Where(c => c.moduleId != null && c.stationId != null && game.Rules.Cat(c.def) != null)
                          .OrderByDescending(c => Collection.DisplayName(game.Rules, c).Length).FirstOrDefault()
                      ?? state.cats.First(c => c.moduleId != null);
            // Gloves for the cat: the equipped tools are part of the card's
            // work icons.
            var equipped = Bag.ToolKey(Profession.Worker, 2);
            // The tool is added to the bag before EquipTool, so there is one to equip. The reply
            // message is logged next to the cat's display name.
            Bag.Add(state, equipped, 1);
            Log("gloves: " + b.EquipTool(cat.id, equipped).message + " · cat: " + Collection.DisplayName(game.Rules, cat));
            ix.SelectCat(cat.id);
            ix.FocusCat();
            game.Rig.SnapNow();          // no wind-up: the card is what shows
            yield return Frames(24);
            // The demo mouse is placed on the card's pet action anchor for the still, and cleared
            // afterwards.
            hud.DemoMouse(hud.DemoAnchor("cat.action.pet"));
            yield return Frames(4);
            yield return Still("r8-gato");
            hud.DemoMouse(null);

            // A sabotage on the house, credited to a named attacker.
            ix.ClearSelection();
            ix.FocusHouse();
            game.Rig.SnapNow();
            // DebugAttackMe("dirt") puts an attack on the house. The name in its by field is
            // changed only when state.attack is set.
            Log("sabotage: " + b.DebugAttackMe("dirt").message);
            if (state.attack != null) state.attack.by = "Kira";
            yield return Frames(24);
            yield return Still("r9-sabotaje");
            Log($"end: frames {frame}");
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Touch review at the 130% HUD: the house, the pinch, pan and turn
        /// gestures, a window, design mode under the pointer and a scrolled list.
        /// </summary>
        IEnumerator RunTouch()
        {
            // Touch mode and the 1.30 HUD scale are set before the two waiting frames, so the
            // house is built under touch settings.
            TouchInput.ForceTouch = true;
            GameSettings.UiScale = 1.30f;
            Directory.CreateDirectory(Path.Combine(dir, "stills"));
            yield return null;
            yield return null;
            var b = game.Backend;
            var ix = game.Interaction;
            var hud = game.Hud;
            b.DebugSetFreeBuild(true);
            int vi = 0;
            foreach (var (def, gx, gy) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(def, gx, gy);
                if (r.ok) game.Furnish(PlotLogic.Module(game.State, r.id), vi++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            game.paused = true;
            hud.DemoClose();
            hud.DemoGuide(null);
            hud.DemoMouse(null);
            ix.ClearSelection();
            ix.SetMode(Mode.Play);
            ix.FocusHouse();
            capturing = true;
            game.Rig.SnapNow();
            yield return Frames(24);
            yield return Still("stills/t1-casa");
            // The three touch gestures.
            TouchInput.GestureSample(new UnityEngine.Vector2(900, 500), new UnityEngine.Vector2(1300, 500), new UnityEngine.Vector2(700, 500), new UnityEngine.Vector2(1500, 500));
            // ApplyTouchGestures is called after each sample, so the camera rig applies that
            // gesture.
            game.Rig.ApplyTouchGestures();
            yield return Frames(24);
            yield return Still("stills/t2-pinch");
            // Pan: the first pair repeats the second pinch pair. Both points shift by (120, 60),
            // so the spacing stays 800.
            TouchInput.GestureSample(new UnityEngine.Vector2(700, 500), new UnityEngine.Vector2(1500, 500), new UnityEngine.Vector2(820, 560), new UnityEngine.Vector2(1620, 560));
            game.Rig.ApplyTouchGestures();
            yield return Frames(24);
            yield return Still("stills/t3-pan");
            var center = new UnityEngine.Vector2(1220, 560);
            // Turn: both pairs are 800 apart and centred on (1220, 560), the midpoint of the pan's
            // second pair. The second pair is rotated 20 degrees, so turn is about (375.9, 136.8).
            var turn = new UnityEngine.Vector2(Mathf.Cos(20 * Mathf.Deg2Rad), Mathf.Sin(20 * Mathf.Deg2Rad)) * 400;
            TouchInput.GestureSample(center - UnityEngine.Vector2.right * 400, center + UnityEngine.Vector2.right * 400, center - turn, center + turn);
            game.Rig.ApplyTouchGestures();
            yield return Frames(24);
            yield return Still("stills/t4-giro");
            // A window open over the house.
            hud.Window = HudWindow.Pantry;
            yield return Frames(12);
            yield return Still("stills/t5-ventana-atras");

            // Design mode needs a selected room; the demo pointer makes the
            // preview follow the thumb.
            ix.Back();
            // The first non-connector room that is not the lobby is used; First throws if there is
            // none.
            var room = game.State.modules.First(m => !Navigation.IsConnector(game.Rules, m) && m.def != "lobby");
            ix.SelectModule(room.id);
            ix.FocusRoom();
            ix.SetMode(Mode.Decor);
            hud.DemoDecorCategory("Decor", "sala");
            ix.DecorDefId = "cozy_three_seat_sofa";
            // The demo pointer is held at the room centre while the still is taken, then switched
            // off.
            ix.DemoPointer = true;
            ix.DemoPoint = game.View.RoomCenter(room);
            yield return Frames(24);
            yield return Still("stills/t6-decorar");
            ix.DemoPointer = false;

            ix.SetMode(Mode.Play);
            // The decor room is cleared after the return to play mode, before the market opens.
            hud.DemoDecorRoom(null);
            // The market list, scrolled by touch.
            hud.Open(HudWindow.Market);
            yield return Frames(12);
            // A touch scroll of (0, -320) is applied to the open market list.
            hud.DemoTouchScroll(new UnityEngine.Vector2(0, -320));
            yield return Frames(12);
            yield return Still("stills/t7-lista");
            Log($"end: touch review, frames {frame}");
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Connector modules are skipped; items come in id order (the bag keeps counts, not
        /// items, so every item here is placed). First throws when no such item exists.
        /// </summary>
        ItemInstance Find(string def) => game.State.modules
            .Where(m => !Navigation.IsConnector(game.Rules, m)).SelectMany(m => m.items)
            .Where(i => i.def == def)
            .OrderBy(i => i.id).First();

        /// <summary>
        /// Logs the Femenino and Pregnant blend shape weights of each "_LOD" skinned mesh on the
        /// cat's crowd GameObject, including inactive children.
        /// </summary>
        void LogCatShapes(string tag, CatInstance c)
        {
            // A null cat, or a cat without a crowd entry or object, logs "no cat" and stops.
            var renderer = c == null ? null : game.Crowd.Get(c.id)?.go;
            if (renderer == null) { Log($"{tag}: no cat"); return; }
            foreach (var mr in renderer.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = mr.sharedMesh;
                // Renderers without a shared mesh, and those whose name lacks "_LOD", are skipped.
                if (mesh == null || !mr.name.Contains("_LOD")) continue;
                // GetBlendShapeIndex returns -1 for a missing shape, and the log then prints -1 in
                // place of a weight.
                int f = mesh.GetBlendShapeIndex("Femenino"), p = mesh.GetBlendShapeIndex("Pregnant");
                Log($"{tag} {CatName(c)} {mr.name}: visible {mr.isVisible}, Femenino {(f >= 0 ? mr.GetBlendShapeWeight(f) : -1):0}, Pregnant {(p >= 0 ? mr.GetBlendShapeWeight(p) : -1):0}");
            }
        }

        /// <summary>
        /// Returns the name from the cat's rules definition, looked up by def.
        /// </summary>
        string CatName(CatInstance c) => game.Rules.Cat(c.def).name;
    }
}
