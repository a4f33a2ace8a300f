/*
 * Scripted camera tours that build the sample house, stage cats and furniture, and save a series
 * of named stills before quitting the application. Each Run coroutine turns free build on and buys
 * every module in GameBootstrap.SampleLayout, furnishing each one it bought. It then adds cookies,
 * fills the house with cats, assigns idle cats and clears S.friends before setting capturing and
 * moving game.Rig between shots. The helpers To, Shot and CameraToBin aim the rig, wait a number
 * of frames and then call Still. ProfessionOf, StationOf and IsStationFor work out a cat's trade
 * from the rules entry of the station item it works at. The setup has to finish before capturing
 * turns on, and each Still follows a Frames wait so the camera can settle on its target first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// Builds and fills the sample house, picks the busiest movable-cat room and places the
        /// showcase items in it. It then photographs the house, that room, cats at two placed
        /// litter boxes and one open box, a cat drinking and eating, visits to single items, the
        /// fuse spot during a power cut and a fight, and finally quits.
        /// </summary>
        private IEnumerator RunFurniture()
        {
            var backend = game.Backend;
            var S = game.State;
            var R = game.Rules;
            var ix = game.Interaction;
            yield return null;
            yield return null;

            // rich layout through the same API the apps use
            backend.DebugSetFreeBuild(true);
            // n counts successful purchases only, so the furnish indices stay consecutive. If the
            // second of three modules fails to buy, the third is furnished with index 1.
            int n = 0;
            foreach (var (key, x, level) in GameBootstrap.SampleLayout)
            {
                var m = backend.BuyModule(key, x, level);
                if (m.ok) game.Furnish(PlotLogic.Module(S, m.id), n++);
            }
            backend.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            // CanMove rejects cats that are tired, stressed or resting, so every cat is cleared of
            // these states before any demo cats are chosen.
            foreach (var c in S.cats) { c.tired = false; c.stressed = false; c.restUntil = 0; }
            for (int i = 0; i < 3; i++) yield return null;

            // pick the room with most cats and furnish it with the items to show
            var cats = S.cats.Where(CanMove).ToList();
            // Takes the module of each movable cat and keeps those holding at least two movable
            // cats, then picks the widest of them. With three cats in a module of width 2 and two
            // cats in one of width 3, the width-3 module wins. If no module qualifies, it falls
            // back to the first module whose def is "large".
            var room = cats.Select(ModuleAt).Where(m => cats.Count(c => ModuleAt(c) == m) >= 2)
                .OrderByDescending(m => m.width).FirstOrDefault() ?? S.modules.First(m => m.def == "large");
            var grid = DecorLogic.Grid(R, room);
            var items = new Dictionary<string, ItemInstance>();
            // Each key is tried once with PlaceSomewhere on the chosen room. Items that were
            // placed are kept by key in items so later shots can find them, and the shots for
            // missing items are skipped.
            foreach (var key in new[] { "litter_box_hooded", "litter_box_modern", "shower", "armchair", "plant", "vase", "cleaning_robot" })
            {
                var placed = PlaceSomewhere(room, key, grid);
                if (placed != null) items[key] = placed;
                Log(key + ": " + (placed != null ? "placed" : "no space"));
            }
            // These two items go through backend.PlaceItem at fixed values from the tuples rather
            // than PlaceSomewhere. On failure the backend's message is logged instead of "no
            // space".
            foreach (var (key, pos, side) in new[] { ("clock", 4, 5), ("first_aid_kit", 6, 3) })
            {
                var r = backend.PlaceItem(room.id, key, pos, side, 0);
                Log(key + ": " + (r.ok ? "placed" : r.message));
            }
            // Free build is switched off again and the view rebuilt before capturing starts, so
            // the shots show the finished layout.
            backend.DebugSetFreeBuild(false);
            game.View.ForceRebuild();
            // capturing stays true from here until just before Application.Quit at the end of the
            // method.
            capturing = true;
            ix.FocusHouse(); game.Rig.SnapNow();
            yield return Frames(60);

            // whole house first
            yield return Still("m0-casa");

            // the chosen room up close
            Log("cats with a 3D model: " + game.Crowd.Agents.Count(a => a.look != null)
                + " of " + game.Crowd.Agents.Count() + " (primitives: " + game.Crowd.Agents.Count(a => a.look == null) + ")");
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(90);
            yield return Still("m1-sala-muebles-nuevos");

            // one cat per litter box
            ix.ClearSelection();
            // used holds the ids of cats already given a demo, so the litter boxes, the open box
            // and the feeding each get a different cat.
            var used = new HashSet<string>();
            CatCrowd.Agent ag = null;
            foreach (var pair in new[] {
                ("litter_box_hooded", "m2-arenero-tapa"), ("litter_box_modern", "m3-arenero-automatico") })
            {
                // A litter box that could not be placed is skipped. If no unused movable cat is
                // left, the loop stops.
                if (!items.TryGetValue(pair.Item1, out var lb)) continue;
                var cat = cats.FirstOrDefault(c => !used.Contains(c.id));
                if (cat == null) break;
                used.Add(cat.id);
                ag = game.Crowd.Get(cat.id);
                // DemoPotty is given the placed box's id. The To call has no shot name, so it only
                // moves the camera near the box, though it still takes its ground still when the
                // BackgroundScene object exists.
                game.Crowd.DemoPotty(cat.id, lb.id);
                yield return To(Near(lb, 0.4f), 3.2f, null, 10);
                // Waits up to 360 captured frames for the agent to reach the "Poop" act, then
                // takes the still regardless. The wait at 88 then allows up to 300 frames for the
                // cat to leave that act before the exit still.
                for (int k = 0; k < 360 && ag.act != "Poop"; k++) yield return Capture();
                yield return Frames(20);
                yield return Still(pair.Item2 + "-dentro");
                for (int k = 0; k < 300 && ag.act == "Poop"; k++) yield return Capture();
                yield return Frames(70);
                yield return Still(pair.Item2 + "-sale");
                Log(pair.Item1 + ": in box seen, act after " + (ag.act ?? "-"));
                ag = null;
            }

            // open litter box, camera following the cat
            var box = room.items.FirstOrDefault(i => i.def == "litter_box");
            var potter = cats.FirstOrDefault(c => !used.Contains(c.id));
            if (box != null && potter != null)
            {
                used.Add(potter.id);
                ag = game.Crowd.Get(potter.id);
                game.Crowd.DemoPotty(potter.id, box.id);
                // The rig follows the cat's transform instead of a fixed point, so the shot tracks
                // the cat as it walks to the box.
                game.Rig.FocusCat(ag.go.transform); game.Rig.distance = 3.2f; game.Rig.pitch = 16;
                for (int k = 0; k < 360 && ag.act != "Poop"; k++) yield return Capture();
                yield return Frames(45);
                yield return Still("m4-arenero-abierto-pujo");
                yield return Frames(60);
                ag = null;
            }

            // and one drinking, then eating
            var feeder = cats.FirstOrDefault(c => !used.Contains(c.id));
            if (feeder != null)
            {
                used.Add(feeder.id);
                ag = game.Crowd.Get(feeder.id);
                // The same cat is sent first for water and then for a meal. Each stage waits up to
                // 700 frames for the matching act ("Drink", then "Eat") before its still.
                game.Crowd.DemoMealBreak(feeder.id, "water");
                game.Rig.FocusCat(ag.go.transform); game.Rig.distance = 3.4f;
                for (int k = 0; k < 700 && ag.act != "Drink"; k++) yield return Capture();
                yield return Frames(60);
                yield return Still("m5-bebe");
                game.Crowd.DemoMealBreak(feeder.id, "meal");
                for (int k = 0; k < 700 && ag.act != "Eat"; k++) yield return Capture();
                yield return Frames(60);
                yield return Still("m6-come");
                ag = null;
            }

            // needs visits: shower, bath, scratching, sit, robot, clock time-lapse,
            // first aid, worker desk recharging the jar
            game.Rig.follow = null;
            // Items taken from items were placed by this method. Those found through FindItem can
            // be anywhere in the house, and each shot runs only when its item exists.
            if (items.GetValueOrDefault("shower") is ItemInstance shower) yield return To(Near(shower, 1), 4, "m7-ducha", 60);
            if (FindItem("bath") is ItemInstance bath) yield return To(Near(bath, 0.5f), 4, "m8-banera", 60);
            if (FindItem("scratching_post") is ItemInstance post) yield return To(Near(post, 0.6f), 3.5f, "m9-rascador", 90);
            if (items.GetValueOrDefault("armchair") is ItemInstance armchair) yield return To(Near(armchair, 0.5f), 5, "m10-sillon-planta-florero", 60);
            if (items.GetValueOrDefault("cleaning_robot") is ItemInstance robot) yield return To(Near(robot, 0.3f), 6, "m11-robot", 120);
            // The timeScale of 600 applies only to the clock visit and is set back to 1 right
            // after, so the other visits run at normal speed.
            game.timeScale = 600;
            if (FindItem("clock") is ItemInstance clock) yield return To(Near(clock, 0), 3, "m12-reloj", 90);
            game.timeScale = 1;
            if (FindItem("first_aid_kit") is ItemInstance kit) yield return To(Near(kit, 0), 4, "m13-botiquin-cuadro-lampara", 40);
            // The jar is emptied for the first still and then raised by 6 forty times, two frames
            // apart. That ends at 240 after 80 frames, when the full-jar still is taken.
            var desk = S.modules.SelectMany(m => m.items).FirstOrDefault(i => i.def == "worker_desk");
            if (desk != null)
            {
                desk.jar = 0;
                yield return To(Near(desk, 1.2f), 3, "m14-tarro-vacio", 40);
                for (int i = 0; i < 40; i++) { desk.jar += 6; yield return Frames(2); }
                yield return Still("m15-tarro-lleno");
            }

            // power cut
            var lobby = Navigation.Lobby(S);
            // Aims near the far corner of the lobby's first cell, 0.6 in from cellWidth and 0.5 in
            // from cellDepth at a height of 2.2, measured from the lobby's floor origin.
            yield return To(game.View.FloorOrigin(lobby) + new Vector3(R.plot.cellWidth - 0.6f, 2.2f, R.plot.cellDepth - 0.5f), 4, "m16-fusibles", 40);
            // S.powerCut is on for 90 frames and the still, then turned off, with 30 more frames
            // before the next scene.
            S.powerCut = true;
            yield return Frames(90);
            yield return Still("m17-fusibles-apagon");
            S.powerCut = false;
            yield return Frames(30);

            // fight between two cats in the same room
            var duo = cats.Where(c => ModuleAt(c) == room).Take(2).ToList();
            if (duo.Count < 2)
                duo = cats.Where(c => !CanMove(c)).GroupBy(c => c.moduleId).Select(x => x.Take(2).ToList()).FirstOrDefault(x => x.Count == 2);
            if (duo != null && duo.Count == 2)
            {
                game.Crowd.DemoFight(duo[0].id, duo[1].id);
                // The rig follows the first fighter at distance 4.5 for the fight still.
                game.Rig.FocusCat(game.Crowd.Get(duo[0].id).go.transform); game.Rig.distance = 4.5f;
                yield return Frames(80);
                yield return Still("m18-pelea-nube-v2");
                yield return Frames(120);
            }

            // Ends on the whole house, logs the frame count, clears capturing and quits.
            ix.FocusHouse();
            yield return Frames(60);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();

            Vector3 Near(ItemInstance item, float forwardOffset)
            {
                // The centre of the item's square, measured from the chosen room's origin, with
                // forwardOffset added to its depth.
                return game.View.SquareCenter(room, item.gx, item.gy) + new Vector3(0, 0, forwardOffset);
            }

            // Searches every module's items in module order and returns the first whose def
            // matches key, or null when none does.
            ItemInstance FindItem(string key) =>
                S.modules.SelectMany(m => m.items).FirstOrDefault(i => i.def == key);
        }

        /// <summary>
        /// Windows with backgrounds in every room, portals, the door, the
        /// elevator and the stairs.
        /// </summary>
        private System.Collections.Generic.IEnumerator<object> RunKit()
        {
            // Uses the same setup as the other tours, then adds one window per room, each with its
            // own background, and portals in four fixed rooms.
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
            s.friends.Clear();

            // one window per room, each with its own background
            var windows = new[] { "window_simple", "window_elegant", "window_modern", "window_metal" };
            var backgrounds = new[] { "bg_garden", "bg_city_day", "bg_beach", "bg_night_city", "bg_snow", "bg_space" };
            var windowCount = 0;
            // Rooms are modules at level 0 or higher, leaving out the elevator and the stairs.
            var rooms = s.modules.Where(m => m.level >= 0 && m.def != "elevator" && m.def != "stairs").ToList();
            foreach (var room in rooms)
            {
                var windowDef = rules.Item(windows[windowCount % windows.Length]);
                var grid = DecorLogic.Grid(rules, room);
                var done = false;
                // Tries even x positions from 2 at row 3 and side 0 while x < W - w - 1, stopping
                // at the first success. With W 12 and w 2 it tries 2, 4, 6 and 8.
                for (var x = 2; x < grid.W - windowDef.w - 1 && !done; x += 2)
                {
                    // CanPlace filters spots before calling the backend. A spot counts as done
                    // only when PlaceItem also succeeds, and only then is the skin set on the
                    // placed item's id.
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

            // The three rooms looked up by (x, level) with ModuleAt and the lobby get a portal
            // each. Any lookup that returns null is dropped by the Where below.
            var portalRooms = new[] { PlotLogic.ModuleAt(s, 0, 1), PlotLogic.ModuleAt(s, 5, 3), PlotLogic.ModuleAt(s, 1, -2), Navigation.Lobby(s) };
            foreach (var m in portalRooms.Where(m => m != null))
                Log("portal in " + m.def + " (" + m.x + "," + m.level + "): " + (PlaceSomewhere(m, "portal", DecorLogic.Grid(rules, m)) != null ? "ok" : "no space"));
            backend.DebugSetFreeBuild(false);
            game.View.ForceRebuild();
            capturing = true;
            // timeScale is raised to 60 for all the remaining shots of this tour.
            game.timeScale = 60f;
            itx.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(90);
            yield return Still("180-casa-kit");

            // The room close-up uses the first level-0 room holding any item whose def starts with
            // "window_", and it is skipped if none does.
            var windowRoom = rooms.FirstOrDefault(m => m.items.Any(i => i.def.StartsWith("window_")) && m.level == 0);
            if (windowRoom != null)
            {
                itx.SelectModule(windowRoom.id);
                itx.FocusRoom();
                yield return Frames(90);
                yield return Still("181-habitacion-ventana");
            }

            var large = s.modules.First(m => m.def == "large" && m.level == 0);
            // Aims at the right edge of the first large module on level 0: (x + width) ×
            // cellWidth, 1.6 up and 3 forward. With x 2, width 3 and cellWidth 4, that is x = 20.
            yield return Shot(new Vector3((large.x + large.width) * game.Rules.plot.cellWidth, 1.6f, 3f), 9f, "182-puerta", 150);
            var elevator = s.modules.First(m => m.def == "elevator");
            // Centres on the elevator's column at (x + 0.5) × cellWidth, 2 above its floor at
            // level × levelHeight. At level 2 with levelHeight 3, that is a height of 8.
            yield return Shot(new Vector3((elevator.x + 0.5f) * rules.plot.cellWidth, elevator.level * rules.plot.levelHeight + 2f, 4.3f), 11f, "183-ascensor", 160);
            var stairs = s.modules.First(m => m.def == "stairs");
            yield return Shot(new Vector3((stairs.x + 0.5f) * rules.plot.cellWidth, stairs.level * rules.plot.levelHeight + 3.5f, 3f), 14f, "184-escalera", 90);

            var lobbyPortal = Navigation.Lobby(s).items.FirstOrDefault(i => i.def == "portal");
            // Each portal shot needs both the portal item and its transform from the view. Either
            // one missing skips the shot, and the camera aims 1.1 above the portal's position.
            var lobbyPortalT = lobbyPortal != null ? game.View.ItemTransform(lobbyPortal.id) : null;
            if (lobbyPortalT != null)
                yield return Shot(lobbyPortalT.position + Vector3.up * 1.1f, 6f, "185-portal", 90);

            // This is the module at (1, -2), one of the portal rooms above, so its portal forms
            // the second shot.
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

        /// <summary>
        /// Moves the rig to a fixed point and waits the given frames, then takes the named still if
        /// there is one. After that it takes a ground still with the BackgroundScene object moved
        /// under the spot.
        /// </summary>
        private IEnumerator To(Vector3 dst, float dist, string shot, int frames = 70, float spd = 0)
        {
            var rig = game.Rig;
            rig.follow = null;
            // spd only overrides the rig speed when positive. The default of 0 leaves the current
            // speed.
            if (spd > 0) rig.speed = spd;
            rig.target = dst;
            rig.distance = dist;
            // When the rig is already within 0.05 of dst, the target is moved aside by (0.5, 0,
            // 0.3) for one frame and then set back. The rig therefore passes through a change of
            // target even when it is already there.
            if ((rig.target - rig.Position).magnitude < 0.05f)
            {
                rig.target = dst + new Vector3(0.5f, 0, 0.3f);
                yield return Frames(1);
                rig.target = dst;
            }
            Log("camera to " + dst + " dist " + dist + " (at " + rig.Position + ")");
            for (int i = 0; i < frames; i++)
            {
                // With a shot named, every fifth frame yields Capture and the rest yield plain
                // frames. A 60-frame wait captures at frames 0, 5 … 55, which is 12 captures.
                if (shot != null && i % 5 == 0) yield return Capture();
                else yield return null;
            }
            if (shot != null) yield return Still(shot);

            // ground scene at the spot, lower and closer
            var scene = GameObject.Find("BackgroundScene");
            // The ground still runs only when a GameObject named "BackgroundScene" exists. It is
            // named "ground-" plus the shot, or "ground-scene" when the shot is null.
            if (scene != null)
            {
                rig.distance = 1.9f;
                rig.pitch = 16;
                // The scene is placed under the target at y 0 for the still and then moved back to
                // its fixed spot at (5.1, 0, 3.93). The rig keeps the 1.9 distance and the pitch
                // of 16 afterwards.
                scene.transform.position = new Vector3(dst.x, 0, dst.z);
                yield return Frames(10);
                yield return Still("ground-" + (shot ?? "scene"));
                scene.transform.position = new Vector3(5.1f, 0, 3.93f);
            }
        }

        /// <summary>
        /// Aims the camera at a fixed point, then takes the still after the frames.
        /// </summary>
        private IEnumerator Shot(Vector3 at, float distance, string still, int frames)
        {
            game.Interaction.ClearSelection();
            game.Rig.follow = null;
            game.Rig.target = at; game.Rig.distance = distance;
            // A fixed pitch of 12 and yaw of 0 give every fixed-point shot the same angle,
            // whatever the previous shot left on the rig.
            game.Rig.pitch = 12f; game.Rig.yaw = 0f;
            yield return Frames(frames);
            yield return Still(still);
        }

        /// <summary>
        /// Selects and frames a room, then takes the still after the frames; the room stays
        /// selected.
        /// </summary>
        private IEnumerator Shot(ModuleInstance room, string still, int frames)
        {
            game.Interaction.SelectModule(room.id);
            game.Interaction.FocusRoom();
            yield return Frames(frames);
            yield return Still(still);
        }

        /// <summary>
        /// Builds the sample house and shows cats at their stations: the cook, worker, recycler and
        /// explorer, then a cat at the litter box, napping, drinking and eating. It ends with the
        /// scare when services go off.
        /// </summary>
        private IEnumerator RunRoutines()
        {
            IGameBackend backend = game.Backend;
            GameState state = game.State;
            RulesData rules = game.Rules;

            yield return null;
            yield return null;

            // The sample lot.
            backend.DebugSetFreeBuild(true);
            // z counts only modules that were bought, giving consecutive furnish indices as in the
            // other tours.
            int z = 0;
            foreach ((string kind, int gx, int gz) in GameBootstrap.SampleLayout)
            {
                OpResult bought = backend.BuyModule(kind, gx, gz);
                if (bought.ok) game.Furnish(PlotLogic.Module(state, bought.id)!, z++);
            }
            backend.DebugSetFreeBuild(false);
            backend.DebugAddCookies(20000);
            FillHouse(int.MaxValue);
            game.AssignIdleCats();
            state.friends.Clear();     // no characters to cluster around
            foreach (var cat in state.cats)
            {
                cat.tired = false;
                cat.stressed = false;
                cat.restUntil = 0;
            }
            // Each cat with a trade gets at least one tool of that trade, indexed by the
            // profession's int value. A count of 0 becomes 1, and 3 stays 3.
            foreach (var cat in state.cats)
            {
                Profession? work = ProfessionOf(cat);
                if (work != null) cat.tools[(int)work] = Math.Max(1, cat.tools[(int)work]);
            }
            // The two loops above and this call do the same work as PrepareCats.
            backend.DebugAddCookies(0);

            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(90);

            // --- r20: from the bin, every station ---
            Profession[] trades = { Profession.Cook, Profession.Worker };
            foreach (Profession p in trades)
            {
                // Picks the first cat of the trade that is in a module and not on an expedition.
                // If there is none, it logs the trade and moves on without a still.
                CatInstance? c = state.cats.FirstOrDefault(x => ProfessionOf(x) == p && x.moduleId != null && x.expedition == null);
                if (c == null) { Log($"no {p}"); continue; }
                // The still name is built from the enum value plus one and the lowercased trade
                // name. A profession with int value k gives "r(k+1)-name-en-su-estacion".
                yield return CameraToBin(c, 120, $"r{(int)p + 1}-{p.ToString().ToLowerInvariant()}-en-su-estacion");
                Report(c, p.ToString());
            }

            // --- r30: the cook at work ---
            CatInstance? chef = state.cats.FirstOrDefault(c => ProfessionOf(c) == Profession.Cook);
            if (chef != null)
            {
                yield return CameraToBin(chef, 100, "r31-cocinero-pica");
                Report(chef, "Cook chop");
                yield return Frames(130);
                yield return Still("r32-cocinero-cocina");
                Report(chef, "Cook stir");
                yield return Frames(130);
                yield return Still("r33-cocinero-sirve");
                Report(chef, "Cook serve");
            }

            // --- r40: the recycler ---
            CatInstance? recycle = state.cats.FirstOrDefault(c => ProfessionOf(c) == Profession.Cleaner);
            if (recycle != null)
            {
                // The recycler's station queue is emptied first, and ?. skips this when the cat
                // has no station. DebugAddCookies(0) then signals that the state changed.
                StationOf(recycle)?.queue.Clear();
                backend.DebugAddCookies(0);
                yield return CameraToBin(recycle, 150, "r41-reciclador-barre");
                CatCrowd.Agent? ra = game.Crowd.Get(recycle.id);
                Log($"recycler: room {ra?.room}, working {ra?.working}, act {ra?.act ?? "-"}, sweep {ra?.sweep}");
                yield return Frames(150);
                yield return Still("r42-reciclador-otra-sala");
                Log($"recycler later: room {ra?.room}, act {ra?.act ?? "-"}");
            }

            // --- r50: expedition ---
            CatInstance? explorer = state.cats.FirstOrDefault(c => ProfessionOf(c) == Profession.Explorer);
            if (explorer != null)
            {
                // The agent is fetched before the expedition starts, so its leaving stage can be
                // watched as the cat goes.
                CatCrowd.Agent? a = game.Crowd.Get(explorer.id);
                yield return CameraToBin(explorer, 40);
                Log($"expedition: {backend.StartExpedition(explorer.id, 1, new string[0]).message}");
                yield return Frames(45);
                yield return Still("r51-explorador-empaca");
                // Captures for up to 900 frames or until leaving reaches 4, logging the agent
                // every 90 frames, at 0, 90 … 810. After that the camera switches to the lobby for
                // the departure still.
                for (int f = 0; f < 900 && a != null && a.leaving < 4; f++)
                {
                    if (f % 90 == 0)
                        Log($"explorer: leaving {a.leaving}, wait {a.wait:F1}, path {a.pathIndex}/{a.path.Count}, gaze {a.gaze:F1}, room {a.room}");
                    yield return Capture();
                }
                Log($"explorer: leaving {a?.leaving}, room {a?.room}, at {a?.go.transform.position:F1}");
                game.Rig.follow = null;
                ModuleInstance? lobby = Navigation.Lobby(state);
                if (lobby != null) { game.Interaction.SelectModule(lobby.id); game.Interaction.FocusRoom(); }
                yield return Frames(45);
                yield return Still("r52-explorador-salio");
                game.Interaction.ClearSelection();
            }

            // --- r60: every personal need, one demonstration each ---
            List<CatInstance> homebodies = state.cats.Where(CatCrowd.CanRest).ToList();
            // The litter cat must be grown; the nap cat is any other active homebody, so the two
            // demos use different cats.
            CatInstance? potty = homebodies.FirstOrDefault(c => c.moduleId != null && c.expedition == null && Breeding.Grown(state, c));
            if (potty != null)
            {
                // DemoPotty is called here without a box id. The still is taken after up to 300
                // frames waiting for "Poop", plus 30 more.
                game.Crowd.DemoPotty(potty.id);
                CatCrowd.Agent? a = game.Crowd.Get(potty.id);
                yield return CameraToBin(potty, 20);
                for (int f = 0; f < 300 && a!.act != "Poop"; f++) yield return Capture();
                yield return Frames(30);
                yield return Still("r61-arenero");
                Log($"litter box: act {a!.act ?? "-"}");
            }
            // Excluding potty keeps the nap on a second cat. If it is the only suitable homebody,
            // the nap demo is skipped.
            CatInstance? sleepy = homebodies.FirstOrDefault(c => c != potty && c.moduleId != null && c.expedition == null);
            if (sleepy != null)
            {
                game.Crowd.DemoNap(sleepy.id);
                CatCrowd.Agent? a = game.Crowd.Get(sleepy.id);
                yield return CameraToBin(sleepy, 20);
                // Waits up to 300 frames for the agent's napping flag and then 60 more, taking the
                // still whether or not the flag came on.
                for (int f = 0; f < 300 && !a!.napping; f++) yield return Capture();
                yield return Frames(60);
                yield return Still("r62-siesta");
                Log($"nap: napping {a!.napping}");
            }
            var lobbyId = Navigation.Lobby(state)?.id;
            // Prefers a grown cat and falls back to any active cat, so the drink and meal shots
            // still run.
            CatInstance? thirsty = state.cats.FirstOrDefault(c => c.moduleId != null && c.expedition == null
                                      && Breeding.Grown(state, c))
                                   ?? state.cats.FirstOrDefault(c => c.moduleId != null && c.expedition == null);
            if (thirsty != null)
            {
                // Water first, then a meal on the same cat. Each stage waits up to 300 frames for
                // "Drink" or "Eat" and 40 more before its still.
                game.Crowd.DemoMealBreak(thirsty.id, "water");
                CatCrowd.Agent? a = game.Crowd.Get(thirsty.id);
                yield return CameraToBin(thirsty, 20);
                for (int f = 0; f < 300 && a!.act != "Drink"; f++) yield return Capture();
                yield return Frames(40);
                yield return Still("r63-bebe");
                Log($"drink: act {a!.act ?? "-"}");
                game.Crowd.DemoMealBreak(thirsty.id, "meal");
                for (int f = 0; f < 300 && a.act != "Eat"; f++) yield return Capture();
                yield return Frames(40);
                yield return Still("r64-come");
                Log($"eat: act {a.act ?? "-"}");
            }
            game.Rig.follow = null;
            game.Interaction.FocusHouse();
            yield return Frames(40);

            // --- r70: no power ---
            state.servicesOn = false;
            yield return Frames(20);
            yield return Still("r71-susto-sin-luz");
            int scared = game.Crowd.Agents.Count(x => x.act == "Scared");
            Log($"scared: {scared}");
            yield return Frames(60);
            state.servicesOn = true;
            yield return Frames(40);
            Log($"end: frames {frame}");
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Builds the sample house and shows every job station at room levels 1 to 3,
        /// waiting for each station to leave its idle state before taking the still.
        /// </summary>
        IEnumerator RunStationLooks()
        {
            var backend = game.Backend;
            var S = game.State;
            yield return null;
            yield return null;

            // This tour also learns every recipe and adds materials, so the stations have work to
            // show.
            backend.DebugSetFreeBuild(true);
            int furnished = 0;
            foreach (var (type, x, z) in GameBootstrap.SampleLayout)
            {
                var bought = backend.BuyModule(type, x, z);
                if (bought.ok)
                {
                    game.Furnish(PlotLogic.Module(S, bought.id), furnished++);
                }
            }
            backend.DebugSetFreeBuild(false);
            backend.DebugAddCookies(20000d);
            backend.DebugLearnAllRecipes();
            backend.DebugAddMaterials(50);
            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            PrepareCats();
            capturing = true;
            game.timeScale = 60f;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();

            var professions = new[]
            {
                Profession.Worker, Profession.Cook, Profession.Builder, Profession.Cleaner, Profession.Explorer,
            };
            var styles = new[] { "vieja", "madera", "tecno" };
            // For each room level from 1 to 3, every module's roomLevel is set, the cats are
            // readied again and the view is rebuilt. styles[level - 1] names the station look, so
            // level 2 uses "madera".
            for (int level = 1; level <= 3; level++)
            {
                foreach (var module in S.modules)
                {
                    module.roomLevel = level;
                }
                PrepareCats();
                game.View.ForceRebuild();
                game.Hud.Toast("Nivel de habitación " + level + ": estaciones " + styles[level - 1], null);
                game.Interaction.FocusHouse();
                yield return Frames(60);
                yield return Still($"s{level}0-casa-{styles[level - 1]}");

                foreach (var p in professions)
                {
                    ItemInstance station = null;
                    ModuleInstance room = null;
                    // The first pass wants a station of the profession that some cat works at, and
                    // the second accepts any station of it. Both loops stop at the first station
                    // found.
                    foreach (var pass in new[] { true, false })
                    {
                        foreach (var module in S.modules)
                        {
                            station = module.items.FirstOrDefault(item => IsStationFor(item, p, pass));
                            if (station != null)
                            {
                                room = module;
                                break;
                            }
                        }
                        if (station != null)
                        {
                            break;
                        }
                    }
                    if (station == null)
                    {
                        Log($"no {p} station with a cat");
                        continue;
                    }

                    // For the explorer station, the cat working there is sent on an expedition if
                    // it is not already on one, so the station shows that work.
                    if (p == Profession.Explorer)
                    {
                        var explorer = S.cats.FirstOrDefault(c => WorksAt(c, station));
                        if (explorer != null && explorer.expedition == null)
                        {
                            Log("expedition: " + backend.StartExpedition(explorer.id, 1, new string[0]).message);
                        }
                    }

                    game.Interaction.SelectStation(station.id);
                    var anchor = game.View.ItemTransform(station.id);
                    game.Rig.follow = null;
                    game.Rig.target = anchor.position + Vector3.up * 0.7f;
                    game.Rig.distance = 4.2f;
                    game.Rig.pitch = 14f;
                    game.Rig.yaw = 0f;
                    yield return Frames(30);

                    // Waits up to 120 frames for the station to leave "Idle", then 60 more before
                    // the still. The log shows "primitive" when the view has no station state.
                    for (int i = 0; i < 120 && game.View.StationState(station.id) == "Idle"; i++)
                    {
                        yield return Capture();
                    }
                    yield return Frames(60);
                    Log($"L{level - 1} {p}: {game.View.StationState(station.id) ?? "primitive"}, room level {room.roomLevel}");
                    // With level 2 and (int)p equal to 0 for Worker, this gives "s21-worker-madera".
                    yield return Still($"s{level}{(int)p + 1}-{p.ToString().ToLowerInvariant()}-{styles[level - 1]}");
                }
            }

            game.Interaction.ClearSelection();
            game.Interaction.FocusHouse();
            yield return Frames(30);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// A cat free to take part: in the house, not away or pregnant, not tired, stressed or
        /// resting, and with an agent in the crowd.
        /// </summary>
        private bool CanMove(CatInstance c) =>
            CatCrowd.CanRest(c) && !c.tired && !c.stressed && c.restUntil <= game.State.gameHours
            && game.Crowd.Get(c.id) != null;

        /// <summary>The module the cat is in; null for a cat in the book.</summary>
        private ModuleInstance ModuleAt(CatInstance c) => PlotLogic.Module(game.State, c.moduleId);

        /// <summary>The station the cat works at; null for a cat without one.</summary>
        private ItemInstance StationOf(CatInstance c)
        {
            // FindItemModule fills station through its out parameter; the module it finds is not
            // used here.
            PlotLogic.FindItemModule(game.State, c.stationId, out ItemInstance station);
            return station;
        }

        /// <summary>
        /// A cat's profession is the profession of the station it works at, so a cat without a
        /// station has none.
        /// </summary>
        private Profession? ProfessionOf(CatInstance c)
        {
            ItemInstance station = StationOf(c);
            if (station == null) return null;
            // A station whose def has no rules entry also gives no profession, through the ?. on
            // the lookup.
            return game.Rules.Item(station.def)?.profession;
        }

        private bool WorksAt(CatInstance c, ItemInstance station) => c.stationId == station.id;

        /// <summary>
        /// A station of the profession; with withCat set, only one that a cat works at.
        /// </summary>
        private bool IsStationFor(ItemInstance item, Profession p, bool withCat) =>
            game.Rules.Item(item.def)?.profession == p
            && (!withCat || game.State.cats.Any(c => WorksAt(c, item)));

        /// <summary>
        /// Follows the cat up close for the frames, then takes the still when one is named.
        /// </summary>
        private IEnumerator CameraToBin(CatInstance cat, int frames, string still = null)
        {
            CatCrowd.Agent agent = game.Crowd.Get(cat.id);
            // With no agent for the cat, the coroutine ends at once, so neither the camera move
            // nor the still happens.
            if (agent == null) yield break;
            game.Interaction.ClearSelection();
            game.Rig.FocusCat(agent.go.transform);
            // Close follow framing: distance 3.6, pitch 20, yaw 0.
            game.Rig.distance = 3.6f; game.Rig.pitch = 20f; game.Rig.yaw = 0f;
            yield return Frames(frames);
            if (still != null) yield return Still(still);
        }

        /// <summary>
        /// Logs whether the cat is working, how squarely it faces its station and what it is
        /// doing.
        /// </summary>
        private void Report(CatInstance c, string label)
        {
            CatCrowd.Agent agent = game.Crowd.Get(c.id);
            Transform station = game.View.ItemTransform(c.stationId);
            if (agent == null || station == null) { Log($"{label}: no agent or station"); return; }
            // The direction to the station is flattened to the ground plane before the dot with
            // the cat's forward. 1 means facing it squarely, 0 side-on and -1 facing away, and a
            // cat standing exactly on the station gives 0 because the zero vector normalizes to
            // zero.
            Vector3 to = station.position - agent.go.transform.position; to.y = 0;
            Log($"{label}: {c.id} working {agent.working}, facing the station {Vector3.Dot(agent.go.transform.forward, to.normalized):F2}, act {agent.act ?? "-"}");
        }

        /// <summary>
        /// Readies every cat to work: no tiredness, stress or rest, and at least one tool of its
        /// own trade. The zero cookies only let the view know the state changed.
        /// </summary>
        private void PrepareCats()
        {
            // Same per-cat reset as in RunRoutines: states cleared and at least one tool of the
            // trade, for cats whose station gives a profession.
            foreach (CatInstance cat in game.State.cats)
            {
                cat.tired = false;
                cat.stressed = false;
                cat.restUntil = 0;
                Profession? work = ProfessionOf(cat);
                if (work != null) cat.tools[(int)work] = Math.Max(1, cat.tools[(int)work]);
            }
            game.Backend.DebugAddCookies(0);
        }
    }
}
