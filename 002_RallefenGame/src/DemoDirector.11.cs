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
        private IEnumerator Run()
        {
            var backend = game.Backend;
            var S = game.State;
            var R = game.Rules;
            var ix = game.Interaction;
            yield return null;
            yield return null;

            // rich layout through the same API the apps use
            backend.DebugSetFreeBuild(true);
            int n = 0;
            foreach (var (key, x, level) in GameBootstrap.SampleLayout)
            {
                var m = backend.BuyModule(key, x, level);
                // n only advances on a successful purchase, so Furnish gets consecutive indexes
                // over bought modules alone.
                if (m.ok) game.Furnish(PlotLogic.Module(S, m.id), n++);
            }
            backend.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            // Clears fatigue, stress and rest timers so CanMove below sees every cat as free to
            // take part.
            foreach (var c in S.cats) { c.tired = false; c.stressed = false; c.restUntil = 0; }
            for (int i = 0; i < 3; i++) yield return null;

            // pick the room with most cats and furnish it with the items to show
            var cats = S.cats.Where(CanMove).ToList();
            // Takes the widest room that holds at least two movable cats. If none qualifies, it
            // falls back to the first "large" module, and First throws when there is none.
            var room = cats.Select(ModuleAt).Where(m => cats.Count(c => ModuleAt(c) == m) >= 2)
                .OrderByDescending(m => m.width).FirstOrDefault() ?? S.modules.First(m => m.def == "large");
            var grid = DecorLogic.Grid(R, room);
            var items = new Dictionary<string, ItemInstance>();
            foreach (var key in new[] { "litter_box_hooded", "litter_box_modern", "shower", "armchair", "plant", "vase", "cleaning_robot" })
            {
                var placed = PlaceSomewhere(room, key, grid);
                if (placed != null) items[key] = placed;
                Log(key + ": " + (placed != null ? "placed" : "no space"));
            }
            foreach (var (key, pos, side) in new[] { ("clock", 4, 5), ("first_aid_kit", 6, 3) })
            {
                var r = backend.PlaceItem(room.id, key, pos, side);
                Log(key + ": " + (r.ok ? "placed" : r.message));
            }
            backend.DebugSetFreeBuild(false);
            game.View.ForceRebuild();
            capturing = true;
            // Snaps the camera so the first frames do not show it travelling from its start pose.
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
            var used = new HashSet<string>();
            CatCrowd.Agent ag = null;
            foreach (var pair in new[] {
                ("litter_box_hooded", "m2-arenero-tapa"), ("litter_box_modern", "m3-arenero-automatico") })
            {
                if (!items.TryGetValue(pair.Item1, out var lb)) continue;
                var cat = cats.FirstOrDefault(c => !used.Contains(c.id));
                // Stops the box scenes once every movable cat has been used.
                if (cat == null) break;
                used.Add(cat.id);
                ag = game.Crowd.Get(cat.id);
                game.Crowd.DemoPotty(cat.id, lb.id);
                yield return To(Near(lb, 0.4f), 3.2f, null, 10);
                // Waits at most 360 frames for the cat to start pooping, capturing each frame, so
                // a cat that never reaches the box cannot stall the demo.
                for (int k = 0; k < 360 && ag.act != "Poop"; k++) yield return Capture();
                yield return Frames(20);
                yield return Still(pair.Item2 + "-dentro");
                // Stops waiting after 300 frames, so the "-sale" shot is taken even if the cat is
                // still in the box.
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
            yield return To(Near(items.GetValueOrDefault("shower"), 1), 4, "m7-ducha", 60);
            yield return To(Near(FindItem("bath"), 0.5f), 4, "m8-banera", 60);
            yield return To(Near(FindItem("scratching_post"), 0.6f), 3.5f, "m9-rascador", 90);
            yield return To(Near(items.GetValueOrDefault("armchair"), 0.5f), 5, "m10-sillon-planta-florero", 60);
            yield return To(Near(items.GetValueOrDefault("cleaning_robot"), 0.3f), 6, "m11-robot", 120);
            // Time runs 600x only for the clock shot and is set back to 1 before the next one.
            game.timeScale = 600;
            yield return To(Near(FindItem("clock"), 0), 3, "m12-reloj", 90);
            game.timeScale = 1;
            yield return To(Near(FindItem("first_aid_kit"), 0), 4, "m13-botiquin-cuadro-lampara", 40);
            var desk = S.modules.SelectMany(m => m.items).FirstOrDefault(i => i.def == "worker_desk");
            if (desk != null)
            {
                desk.jar = 0;
                yield return To(Near(desk, 1.2f), 3, "m14-tarro-vacio", 40);
                // Fills the jar from 0 to 240 in 40 steps of 6, two frames each, 80 frames in all.
                for (int i = 0; i < 40; i++) { desk.jar += 6; yield return Frames(2); }
                yield return Still("m15-tarro-lleno");
            }

            // power cut
            var lobby = Navigation.Lobby(S);
            yield return To(game.View.FloorOrigin(lobby) + new Vector3(R.plot.cellWidth - 0.6f, 2.2f, R.plot.cellDepth - 0.5f), 4, "m16-fusibles", 40);
            // The cut lasts 90 frames and is always undone, so later scenes are lit.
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
                game.Rig.FocusCat(game.Crowd.Get(duo[0].id).go.transform); game.Rig.distance = 4.5f;
                yield return Frames(80);
                yield return Still("m18-pelea-nube-v2");
                yield return Frames(120);
            }

            ix.FocusHouse();
            yield return Frames(60);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();

            Vector3 Near(ItemInstance item, float forwardOffset)
            {
                var origin = game.View.FloorOrigin(room);
                // x is the centre of the item's column. With cellWidth 2 and item.x 3, that is 7.
                // Depth is slot + 1.6 + forwardOffset, measured from the chosen room's origin.
                return origin + new Vector3((item.x + 0.5f) * R.plot.cellWidth, 0, item.slot + 1.6f + forwardOffset);
            }

            ItemInstance FindItem(string key) =>
                S.modules.SelectMany(m => m.items).FirstOrDefault(i => i.def == key);
        }

        private IEnumerator RunKit()
        {
            var backend = game.Backend;
            var S = game.State;
            var R = game.Rules;
            var ix = game.Interaction;
            yield return null;
            yield return null;

            backend.DebugSetFreeBuild(true);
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

            string[] windowKeys = { "window_simple", "window_elegant", "window_modern", "window_metal" };
            string[] skins = { "bg_garden", "bg_city_day", "bg_beach", "bg_night_city", "bg_snow", "bg_space" };
            int w = 0;
            var rooms = S.modules.Where(m => m.def != "lobby" && m.def != "large" && m.def != "balcony").ToList();
            foreach (var m in rooms)
            {
                // The design is chosen by how many windows were already placed, not by room index,
                // so a room with no space does not skip a design.
                var def = R.Item(windowKeys[w % windowKeys.Length]);
                var grid = DecorLogic.Grid(R, m);
                bool done = false;
                // Candidate positions start at 2 and step by 2 while pos + window width stays
                // below W - 1. With W 10 and width 2, pos tries 2, 4 and 6.
                for (int pos = 2; pos < grid.W - def.w - 1 && !done; pos += 2)
                    if (DecorLogic.CanPlace(R, S, m, def, pos, side: 3).ok)
                    {
                        var r = backend.PlaceItem(m.id, def.id, pos, 3);
                        // The backdrop uses the same counter as the window design, so window and
                        // backdrop advance together.
                        if (r.ok) { backend.SetItemSkin(m.id, r.id, skins[w % skins.Length]); done = true; }
                    }
                if (done) w++;
            }
            Log("windows placed: " + w);
            // Positions with no module are filtered out; the lobby is always tried.
            foreach (var m in new[] { PlotLogic.ModuleAt(S, 0, 1), PlotLogic.ModuleAt(S, 5, 3), PlotLogic.ModuleAt(S, 1, -2), Navigation.Lobby(S) }.Where(x => x != null))
                Log("portal in " + m.def + " (" + m.x + "," + m.level + "): " + (PlaceSomewhere(m, "portal", DecorLogic.Grid(R, m)) != null ? "ok" : "no space"));

            backend.DebugSetFreeBuild(false);
            game.View.ForceRebuild();
            capturing = true;
            // This speed is kept until quit.
            game.timeScale = 60;
            ix.FocusHouse(); game.Rig.SnapNow();
            yield return Frames(90);
            yield return Still("180-casa-kit");

            var withWindow = rooms.FirstOrDefault(m => m.items.Any(i => i.def.StartsWith("window_")) && m.level == 0);
            if (withWindow != null)
            {
                ix.SelectModule(withWindow.id); ix.FocusRoom();
                yield return Frames(90);
                yield return Still("181-habitacion-ventana");
            }

            // Throws if there is no ground-level large module.
            var big = S.modules.First(m => m.def == "large" && m.level == 0);
            // Aims at the right edge of that module, (x + width) * cellWidth.
            yield return To(new Vector3((big.x + big.width) * game.Rules.plot.cellWidth, 1.6f, 3f), 9f, "182-puerta", 150);

            var stand = S.modules.First(m => m.def == "elevator_stand");
            yield return To(new Vector3((stand.x + 0.5f) * R.plot.cellWidth, stand.level * R.plot.levelHeight + 2f, 4.3f), 11f, "183-ascensor", 160);
            var stairs = S.modules.First(m => m.def == "stairs");
            yield return To(new Vector3((stairs.x + 0.5f) * R.plot.cellWidth, stairs.level * R.plot.levelHeight + 3.5f, 3f), 14, "184-escalera", 90);

            var lobby = Navigation.Lobby(S);
            var portal = lobby.items.FirstOrDefault(i => i.def == "portal");
            var pt = portal != null ? game.View.ItemTransform(portal.id) : null;
            if (pt != null) yield return To(pt.position + Vector3.up * 1.1f, 6, "185-portal", 90);
            var shared = PlotLogic.ModuleAt(S, 1, -2);
            var poolPortal = shared == null ? null : shared.items.FirstOrDefault(i => i.def == "portal");
            var ppTr = poolPortal != null ? game.View.ItemTransform(poolPortal.id) : null;
            if (ppTr != null) yield return To(ppTr.position + Vector3.up * 1.1f, 6, "186-portal-pareja", 90);

            ix.FocusHouse();
            yield return Frames(60);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        private IEnumerator To(Vector3 dst, float dist, string shot, int frames = 70, float spd = 0)
        {
            var rig = game.Rig;
            // Every move drops cat following, so To always targets a fixed point.
            rig.follow = null;
            if (spd > 0) rig.speed = spd;
            rig.focus = dst;
            rig.distance = dist;
            // When the camera already sits within 0.05 of the target, the focus is shifted for one
            // frame and then restored so the rig moves.
            if ((rig.focus - rig.Position).magnitude < 0.05f)
            {
                rig.focus = dst + new Vector3(0.5f, 0, 0.3f);
                yield return Frames(1);
                rig.focus = dst;
            }
            Log("camera to " + dst + " dist " + dist + " (at " + rig.Position + ")");
            for (int i = 0; i < frames; i++)
            {
                // With a shot name, every fifth frame is captured. The default 70 frames give 14
                // captures.
                if (shot != null && i % 5 == 0) yield return Capture();
                else yield return null;
            }
            if (shot != null) yield return Still(shot);

            // ground scene at the spot, lower and closer
            var scene = GameObject.Find("BackgroundScene");
            if (scene != null)
            {
                rig.distance = 1.9f;
                rig.pitch = 16;
                // The backdrop is moved under the spot for a close low shot and then returned to
                // its fixed position.
                scene.transform.position = new Vector3(dst.x, 0, dst.z);
                yield return Frames(10);
                // A call without a shot name saves "ground-scene".
                yield return Still("ground-" + (shot ?? "scene"));
                scene.transform.position = new Vector3(5.1f, 0, 3.93f);
            }
        }
    }
}
