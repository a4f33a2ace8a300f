/*
 * Two scripted demo coroutines drive the game through backend calls and save numbered stills of
 * the result. Each one waits two frames, builds the sample layout with free build switched on,
 * tops up cookies and fills the house, then places extra items. It switches free build off, forces
 * a view rebuild and only then sets capturing. After that it alternates between camera moves,
 * frame waits and Still calls, and finally clears capturing and quits. Changes go either through
 * the backend or straight onto game.State fields, and the view shows them a few frames later.
 */
using System.Collections;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// The marketing demo. A deterministic script drives the game through its
    /// public backend API while this component screenshots the main camera.
    /// The game code knows nothing about it: the same commands the UI issues.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// The kit demo: furnishes the widest room the cats live in, then shows
        /// each piece in use, the fuse box, a power cut and a fight.
        /// </summary>
        private System.Collections.Generic.IEnumerator<object> DemoKit()
        {
            var backend = game.Backend;
            var s = game.State;
            var rules = game.Rules;
            var itx = game.Interaction;

            // sample layout, instant, generous budget
            yield return null;
            yield return null;
            // Free build stays on only for the setup block and is switched off again before
            // capture starts.
            backend.DebugSetFreeBuild(true);
            var slot = 0;
            foreach (var (def, x, level) in GameBootstrap.SampleLayout)
            {
                var bought = backend.BuyModule(def, x, level);
                // slot only advances on a successful purchase, so furnishing slots stay
                // consecutive: if the second purchase fails, the third module gets slot 1.
                if (bought.ok) game.Furnish(PlotLogic.Module(s, bought.id), slot++);
            }
            backend.DebugAddCookies(20_000);
            FillHouse(int.MaxValue);
            game.AssignIdleCats();
            s.friends.Clear();
            // Each cat's tired, stressed and rest timer are reset before any scripted act is
            // issued.
            foreach (var c in s.cats) { c.tired = false; c.stressed = false; c.restUntil = 0; }
            for (var i = 0; i < 3; i++) yield return null; // layout apply is deferred

            // Only cats whose moduleId resolves to an existing module are kept; every later scene
            // picks its cats from this list.
            var cats = s.cats.Where(c => PlotLogic.Module(s, c.moduleId) != null).ToList();
            // Picks the widest "large" module that houses at least one cat. Otherwise it falls
            // back to the first "large" module in the state, and First throws if there is none.
            var room = cats.Select(c => PlotLogic.Module(s, c.moduleId)).Where(m => m != null && m.def == "large").OrderByDescending(m => m.width).FirstOrDefault()
                ?? s.modules.First(m => m.def == "large");

            var gridSz = DecorLogic.Grid(rules, room);
            var items = new System.Collections.Generic.Dictionary<string, ItemInstance>();
            // Only kinds that PlaceSomewhere actually placed are stored in items, so later lookups
            // for an unplaced kind find nothing.
            foreach (var kind in new[] { "litter_box_hooded", "litter_box_modern", "shower", "armchair", "plant", "vase", "cleaning_robot" })
            {
                var item = PlaceSomewhere(room, kind, gridSz);
                if (item != null) items[kind] = item;
                Log(kind + ": " + (item != null ? "placed" : "no space"));
            }
            // These two go to fixed grid cells, and failures are logged with the backend's
            // message. They are not stored in items; their shots look them up through RoomItem.
            foreach (var (kind, x, y) in new[] { ("clock", 4, 5), ("first_aid_kit", 6, 3) })
            {
                var placed = backend.PlaceItem(room.id, kind, x, y, 0, null);
                Log(kind + ": " + (placed.ok ? "placed" : placed.message));
            }
            backend.DebugSetFreeBuild(false);
            // The rebuild comes after free build is switched off, so the first captured frames
            // already show every placed item.
            game.View.ForceRebuild();
            capturing = true;
            itx.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(60);

            // the money shot
            yield return Still("m0-casa");
            // Logs how many crowd agents have a look, against the total and the count without one.
            Log("cats with a 3D model: " + game.Crowd.Agents.Count(a => a.look != null) + " of " + game.Crowd.Agents.Count() + " (primitives: " + game.Crowd.Agents.Count(a => a.look == null) + ")");
            itx.SelectModule(room.id);
            itx.FocusRoom();
            yield return Frames(90);
            yield return Still("m1-sala-muebles-nuevos");

            // one unused cat per litter box, photographed inside and leaving
            itx.ClearSelection();
            // Each cat id is used once, so every scripted act below gets a different cat.
            var used = new System.Collections.Generic.HashSet<string>();
            CatCrowd.Agent catAgent = null;
            var kitSteps = new (string, string)[] {
                ("litter_box_hooded", "m2-arenero-tapa"),
                ("litter_box_modern", "m3-arenero-automatico"),
            };
            for (var ks = 0; ks < kitSteps.Length; ks++)
            {
                var itemKind = kitSteps[ks].Item1;
                var shot = kitSteps[ks].Item2;
                // A kind that found no space is skipped together with both of its stills.
                if (!items.TryGetValue(itemKind, out var item)) continue;
                var cat = cats.FirstOrDefault(c => !used.Contains(c.id));
                // When every cat in the list is used up, the remaining litter-box steps are
                // dropped.
                if (cat == null) break;
                used.Add(cat.id);
                catAgent = game.Crowd.Get(cat.id);
                game.Crowd.DemoPotty(cat.id, item.id);
                // Null is passed as the still name here; the "-dentro" and "-sale" stills are
                // taken explicitly below.
                yield return Fix(FacingItem(item, 0.4f), 3.2f, null, 10, 0f);
                // Waits up to 360 captured frames for the act to become "Poop". If it never does,
                // the loop still ends and the still is taken anyway.
                for (var i = 0; i < 360 && catAgent.act != "Poop"; i++) yield return Capture();
                yield return Frames(20);
                yield return Still(shot + "-dentro");
                // Waits up to 300 frames for the cat to leave the "Poop" act.
                for (var i = 0; i < 300 && catAgent.act == "Poop"; i++) yield return Capture();
                yield return Frames(70);
                yield return Still(shot + "-sale");
                Log(itemKind + ": in box seen, act after " + (catAgent.act ?? "-"));
                catAgent = null;
            }

            // the stock litter box, followed by the camera
            var blue = room.items.FirstOrDefault(i => i.def == "litter_box");
            var poop = cats.FirstOrDefault(c => !used.Contains(c.id));
            if (blue != null && poop != null)
            {
                used.Add(poop.id);
                catAgent = game.Crowd.Get(poop.id);
                game.Crowd.DemoPotty(poop.id, blue.id);
                game.Rig.FocusCat(catAgent.go.transform);
                // Distance and pitch are set after FocusCat so they override whatever the focus
                // call chose.
                game.Rig.distance = 3.2f; game.Rig.pitch = 16;
                for (var i = 0; i < 360 && catAgent.act != "Poop"; i++) yield return Capture();
                yield return Frames(45);
                yield return Still("m4-arenero-abierto-pujo");
                yield return Frames(60);
                catAgent = null;
            }

            // water, then a meal: show BOTH things
            var drinker = cats.FirstOrDefault(c => !used.Contains(c.id));
            if (drinker != null)
            {
                used.Add(drinker.id);
                catAgent = game.Crowd.Get(drinker.id);
                // Water is requested first and meal second. Each gets up to 700 captured frames to
                // reach its act before the still is taken.
                game.Crowd.DemoMealBreak(drinker.id, "water");
                game.Rig.FocusCat(catAgent.go.transform);
                game.Rig.distance = 3.4f;
                for (var i = 0; i < 700 && catAgent.act != "Drink"; i++) yield return Capture();
                yield return Frames(60);
                yield return Still("m5-bebe");
                game.Crowd.DemoMealBreak(drinker.id, "meal");
                for (var i = 0; i < 700 && catAgent.act != "Eat"; i++) yield return Capture();
                yield return Frames(60);
                yield return Still("m6-come");
                catAgent = null;
            }
            // Following is released so the fixed-point close-ups below are not dragged toward the
            // last cat.
            game.Rig.follow = null;

            // furniture close-ups
            yield return Fix(FacingItem(items.GetValueOrDefault("shower"), 1f), 4f, "m7-ducha", 60, 0f);
            yield return Fix(FacingItem(RoomItem("bath"), 0.5f), 4f, "m8-banera", 60, 0f);
            yield return Fix(FacingItem(RoomItem("scratching_post"), 0.6f), 3.5f, "m9-rascador", 90, 0f);
            yield return Fix(FacingItem(items.GetValueOrDefault("armchair"), 0.5f), 5f, "m10-sillon-planta-florero", 60, 0f);
            yield return Fix(FacingItem(items.GetValueOrDefault("cleaning_robot"), 0.3f), 6f, "m11-robot", 120, 0f);
            // Time runs 600 times faster only during the clock shot and is restored to 1 straight
            // after.
            game.timeScale = 600f;
            yield return Fix(FacingItem(RoomItem("clock"), 0f), 3f, "m12-reloj", 90, 0f);
            game.timeScale = 1f;
            yield return Fix(FacingItem(RoomItem("first_aid_kit"), 0f), 4f, "m13-botiquin-cuadro-lampara", 40, 0f);

            // the desk jar, empty and then filled up
            var desk = s.modules.SelectMany(m => m.items).FirstOrDefault(i => i.def == "worker_desk");
            if (desk != null)
            {
                // The jar starts empty and grows by 6 every 2 frames for 40 steps, so it ends at
                // 240 after 80 frames.
                desk.jar = 0;
                yield return Fix(FacingItem(desk, 1.2f), 3f, "m14-tarro-vacio", 40, 0f);
                for (var f = 0; f < 40; f++) { desk.jar += 6; yield return Frames(2); }
                yield return Still("m15-tarro-lleno");
            }

            // fuse box in the lobby, then a power cut
            var lobby = Navigation.Lobby(s);
            // The camera target is 0.6 in from the lobby's far width edge, 2.2 up and 0.5 in from
            // its depth edge.
            yield return Fix(game.View.FloorOrigin(lobby) + new Vector3(rules.plot.cellWidth - 0.6f, 2.2f, rules.plot.cellDepth - 0.5f), 4f, "m16-fusibles", 40, 0f);
            // The power cut is toggled directly on the state, held for 90 frames plus the still,
            // and then cleared.
            s.powerCut = true;
            yield return Frames(90);
            yield return Still("m17-fusibles-apagon");
            s.powerCut = false;
            yield return Frames(30);

            // a fight between two cats of the same room
            var pair = cats.Where(c => c.moduleId == room.id).Take(2).ToList();
            if (pair.Count < 2)
                pair = cats.Where(c => PlotLogic.Module(s, c.moduleId) != null).GroupBy(c => c.moduleId)
                    .Select(g => g.Take(2).ToList()).FirstOrDefault(g => g.Count == 2);
            if (pair != null && pair.Count == 2)
            {
                game.Crowd.DemoFight(pair[0].id, pair[1].id);
                var fighter = game.Crowd.Get(pair[0].id);
                game.Rig.FocusCat(fighter.go.transform);
                game.Rig.distance = 4.5f;
                yield return Frames(80);
                yield return Still("m18-pelea-nube-v2");
                yield return Frames(120);
            }

            // wrap-up
            itx.FocusHouse();
            yield return Frames(60);
            Log("end: frames " + frame);
            capturing = false;
            // Application.Quit has no effect in the Unity editor, so the coroutine simply ends
            // there.
            Application.Quit();
        }

        /// <summary>
        /// Windows with backgrounds in every room, portals, the door, the
        /// elevator and the stairs.
        /// </summary>
        private System.Collections.Generic.IEnumerator<object> DemoWindowsAndPortals()
        {
            var backend = game.Backend;
            var s = game.State;
            var rules = game.Rules;
            var itx = game.Interaction;

            yield return null;
            yield return null;
            backend.DebugSetFreeBuild(true);
            var slot = 0;
            foreach (var (def, x, level) in GameBootstrap.SampleLayout)
            {
                var bought = backend.BuyModule(def, x, level);
                if (bought.ok) game.Furnish(PlotLogic.Module(s, bought.id), slot++);
            }
            backend.DebugAddCookies(20_000);
            FillHouse(int.MaxValue);
            game.AssignIdleCats();
            // Unlike the kit demo, cat flags are not reset here, because no scripted cat acts
            // follow.
            s.friends.Clear();

            // one window per room, each with its own background
            var windows = new[] { "window_simple", "window_elegant", "window_modern", "window_metal" };
            var backgrounds = new[] { "bg_garden", "bg_city_day", "bg_beach", "bg_night_city", "bg_snow", "bg_space" };
            var windowCount = 0;
            // Rooms at level 0 and above, excluding the elevator and the stairs modules.
            var rooms = s.modules.Where(m => m.level >= 0 && m.def != "elevator" && m.def != "stairs").ToList();
            foreach (var room in rooms)
            {
                var windowDef = rules.Item(windows[windowCount % windows.Length]);
                var grid = DecorLogic.Grid(rules, room);
                var done = false;
                // Scans row 3 from x=2 in steps of 2 while x < W - w - 1. With W=12 and w=2 it
                // tries x=2, 4, 6 and 8. CanPlace is checked before PlaceItem, and the first
                // success ends the scan.
                for (var x = 2; x < grid.W - windowDef.w - 1 && !done; x += 2)
                {
                    if (DecorLogic.CanPlace(rules, s, room, windowDef, x, 3, 0, null).ok)
                    {
                        var placed = backend.PlaceItem(room.id, windowDef.id, x, 3, 0, null);
                        if (placed.ok)
                        {
                            backend.SetItemSkin(room.id, placed.id, backgrounds[windowCount % backgrounds.Length]);
                            done = true;
                        }
                    }
                }
                if (done) windowCount++;
            }
            Log("windows placed: " + windowCount);

            // Rooms are looked up by grid coordinates and Lobby. Any null entry is filtered out
            // before placement.
            var portalRooms = new[] { PlotLogic.ModuleAt(s, 0, 1), PlotLogic.ModuleAt(s, 5, 3), PlotLogic.ModuleAt(s, 1, -2), Navigation.Lobby(s) };
            foreach (var m in portalRooms.Where(m => m != null))
                Log("portal in " + m.def + " (" + m.x + "," + m.level + "): " + (PlaceSomewhere(m, "portal", DecorLogic.Grid(rules, m)) != null ? "ok" : "no space"));
            backend.DebugSetFreeBuild(false);
            game.View.ForceRebuild();
            capturing = true;
            // Time runs 60 times faster from here on and is not reset before quitting.
            game.timeScale = 60f;
            itx.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(90);
            yield return Still("180-casa-kit");

            // The first ground-level room that received a window gets the room close-up.
            var windowRoom = rooms.FirstOrDefault(m => m.items.Any(i => i.def.StartsWith("window_")) && m.level == 0);
            if (windowRoom != null)
            {
                itx.SelectModule(windowRoom.id);
                itx.FocusRoom();
                yield return Frames(90);
                yield return Still("181-habitacion-ventana");
            }

            // The door shot targets the right edge of the first ground-level "large" module, at (x
            // + width) * cellWidth. First throws if no such module exists.
            var large = s.modules.First(m => m.def == "large" && m.level == 0);
            yield return Shot(new Vector3((large.x + large.width) * game.Rules.plot.cellWidth, 1.6f, 3f), 9f, "182-puerta", 150);
            var elevator = s.modules.First(m => m.def == "elevator");
            // Centres on the elevator's cell, 2 units above its level's floor height.
            yield return Shot(new Vector3((elevator.x + 0.5f) * rules.plot.cellWidth, elevator.level * rules.plot.levelHeight + 2f, 4.3f), 11f, "183-ascensor", 160);
            var stairs = s.modules.First(m => m.def == "stairs");
            yield return Shot(new Vector3((stairs.x + 0.5f) * rules.plot.cellWidth, stairs.level * rules.plot.levelHeight + 3.5f, 3f), 14f, "184-escalera", 90);

            var lobbyPortal = Navigation.Lobby(s).items.FirstOrDefault(i => i.def == "portal");
            // When the portal has no view transform, its shot is skipped.
            var lobbyPortalT = lobbyPortal != null ? game.View.ItemTransform(lobbyPortal.id) : null;
            if (lobbyPortalT != null)
                yield return Shot(lobbyPortalT.position + Vector3.up * 1.1f, 6f, "185-portal", 90);

            // Same coordinates as the third portal room above, so this shot shows that room's
            // portal if one was placed.
            var below = PlotLogic.ModuleAt(s, 1, -2);
            var pairPortal = below?.items.FirstOrDefault(i => i.def == "portal");
            var pairPortalT = pairPortal != null ? game.View.ItemTransform(pairPortal.id) : null;
            if (pairPortalT != null)
                yield return Shot(pairPortalT.position + Vector3.up * 1.1f, 6f, "186-portal-pareja", 90);

            itx.FocusHouse();
            yield return Frames(60);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }
    }
}
