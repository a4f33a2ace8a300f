/*
 * Runs a scripted demo as a coroutine, capturing a fixed series of named shots. It first builds
 * and furnishes the sample layout with free building on, fills the house, settles the cats and
 * places a shower. Each shot then poses the camera or a cat, waits a set number of frames, and
 * calls Still with a page name. Waits for a cat's activity poll Capture with a step cap, so a
 * stalled cat delays a shot but never blocks the run. Enter is the shared helper that puts the
 * camera on a cat, and the run ends by quitting the application.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using Rallefen.Core;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        private IEnumerator RunPatch11()
        {
            var backend = game.Backend;
            var st = game.State;
            var rules = game.Rules;
            var interaction = game.Interaction;
            yield return null;
            yield return null;
            // Free building stays on for the layout purchases and the shower placement, and is
            // switched off before the first shot.
            backend.DebugSetFreeBuild(true);
            int slot = 0;
            // slot advances only on a successful purchase, so furnishing slots stay contiguous. If
            // the second module fails to buy, the third one gets slot 1.
            foreach (var (def, gx, gy) in GameBootstrap.SampleLayout)
            {
                var bought = backend.BuyModule(def, gx, gy);
                if (bought.ok) game.Furnish(PlotLogic.Module(st, bought.id), slot++);
            }
            backend.DebugAddCookies(20000);
            FillHouse(int.MaxValue);
            game.AssignIdleCats();
            // Demo state: settled cats, no visiting friends, no stress badge and no mid-rest pose.
            st.friends.Clear();
            foreach (var c in st.cats)
            {
                c.tired = false;
                c.stressed = false;
                c.restUntil = 0;
                c.hygiene = 0.9; c.fun = 0.9;
            }
            for (int settle = 0; settle < 3; settle++) yield return null;
            // Only cats whose moduleId resolves to a module are kept, and every later cat choice
            // except the book cat draws from this list.
            var cats = st.cats.Where(c => PlotLogic.Module(st, c.moduleId) != null).ToList();
            // Picks the widest room holding a cat that takes furniture (not stairs or a lift). If no
            // cat's room does, it falls back to the first "large" module, and First throws if none
            // exists.
            ModuleInstance room = cats.Select(c => PlotLogic.Module(st, c.moduleId))
                .Where(m => m != null && !Navigation.IsConnector(rules, m))
                .OrderByDescending(m => m.width)
                .FirstOrDefault()
                ?? st.modules.First(m => m.def == "large");
            // PlaceSomewhere can return null when the room has no space; the care loop below then
            // skips the shower.
            var shower = PlaceSomewhere(room, "shower", DecorLogic.Grid(rules, room));
            Log("shower: " + (shower != null ? "placed" : "no space"));
            backend.DebugSetFreeBuild(false);
            game.View.ForceRebuild();
            // capturing stays true from here until just before the quit.
            capturing = true;
            interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(60);
            yield return Still("p0-casa-barrio");
            var art = Resources.Load<EnvironmentArt>("Environment/EnvironmentArt");
            // A missing asset logs 0 blocks instead of throwing.
            Log($"environment: {art?.blocks.Count ?? 0} blocks");
            // The two side views use yaw -28 and +28, and yaw returns to 0 before the cat
            // close-up.
            game.Rig.yaw = -28;
            yield return Frames(70);
            yield return Still("p1-barrio-izquierda");
            game.Rig.yaw = 28;
            yield return Frames(70);
            yield return Still("p2-barrio-derecha");
            game.Rig.yaw = 0;
            // This prefers a cat in the chosen room and otherwise takes the first cat; First
            // throws if the list is empty.
            var cat = cats.FirstOrDefault(c => c.moduleId == room.id) ?? cats.First();
            cat.hygiene = 0.35; cat.fun = 0.7; // so the photo has urgencies to show
            interaction.SelectCat(cat.id);
            yield return Enter(cat, 5f);
            yield return Frames(60);
            yield return Still("p3-barritas");
            interaction.ClearSelection();
            // used holds the ids of washed cats, so the bath, the shower and the scratching post
            // each get a different cat.
            var used = new HashSet<string>();
            var bath = room.items.FirstOrDefault(i => i.def == "bath");
            // The bath runs first, then the shower. A missing item is skipped, and the loop stops
            // once no unwashed cat is left.
            foreach (var (item, page) in new (ItemInstance, string)[] {
                (bath, "p4-banera"),
                (shower, "p6-ducha") })
            {
                if (item == null) continue;
                // Each care step uses a cat that has not been washed yet.
                var washer = cats.FirstOrDefault(c => !used.Contains(c.id));
                if (washer == null) break;
                used.Add(washer.id);
                washer.hygiene = 0.2;
                var agent = game.Crowd.Get(washer.id);
                game.Crowd.DemoCare(washer.id, item.id);
                yield return Enter(washer, 3.6f);
                var careAct = item.def == "shower" ? "Shower" : "Bath";
                // This polls for up to 600 Capture steps for the care act to start. If it never
                // starts, the shot is still taken.
                for (int t = 0; t < 600 && agent.act != careAct; t++) yield return Capture();
                yield return Frames(60);
                yield return Still(page);
                // This allows up to 400 further steps for the shake-dry act before the second shot
                // of the same page.
                for (int t = 0; t < 400 && agent.act != "ShakeDry"; t++) yield return Capture();
                yield return Frames(15);
                yield return Still(page + "-sacude");
                Log($"{item.def}: act seen {careAct}, hygiene now {washer.hygiene:0.00}, water uses {st.waterUses}");
                yield return Frames(30);
            }
            var restPost = room.items.FirstOrDefault(i => i.def == "scratching_post");
            var scratcher = cats.FirstOrDefault(c => !used.Contains(c.id));
            if (restPost != null && scratcher != null)
            {
                scratcher.fun = 0.2;
                var ba = game.Crowd.Get(scratcher.id);
                game.Crowd.DemoCare(scratcher.id, restPost.id);
                yield return Enter(scratcher, 3.6f);
                // This waits up to 600 steps for play to start, then up to 300 for it to end, so
                // the logged fun reflects the finished play.
                for (int t = 0; t < 600 && ba.playing == null; t++) yield return Capture();
                yield return Frames(40);
                yield return Still("p8-rascador");
                for (int t = 0; t < 300 && ba.playing != null; t++) yield return Capture();
                Log($"post: fun now {scratcher.fun:0.00}");
            }
            game.Rig.follow = null;
            // This prefers a module on level -1 and falls back to the first module. The target is
            // the centre of its column: with x = 2 and cellWidth 4, x is (2 + 0.5) * 4 = 10.
            var lowest = st.modules.FirstOrDefault(m => m.level == -1) ?? st.modules.First();
            game.Rig.target = new Vector3((lowest.x + 0.5f) * rules.plot.cellWidth, 0f, 0f);
            game.Rig.distance = 6;
            game.Rig.pitch = 6;
            yield return Frames(60);
            yield return Still("p9-borde-suelo");
            // This prefers a cat with no room that is not on an expedition.
            var bookCat = st.cats.FirstOrDefault(c => c.moduleId == null && c.expedition == null) ?? st.cats.First();
            game.Hud.DemoBook(-1, "", null, null);
            game.Hud.BookGoToPage(Album.PageOf(rules, bookCat.def));
            yield return Frames(70);
            // Find the cat's card on the page by clicking over it, as the player would.
            var album = game.Hud.Album3D;
            bool hit = false;
            if (album != null)
            {
                // Scans a 32 by 24 grid of cell centres over 12%–88% of the width and 8%–92% of
                // the height, stopping at the first click that selects the cat. The first column
                // lands at 0.12 + 0.76 * 0.5 / 32 ≈ 0.132, and the last at ≈ 0.868.
                for (int v = 0; v < 24 && !hit; v++)
                    for (int u = 0; u < 32 && !hit; u++)
                    {
                        album.Click(new Vector2(
                            0.12f + 0.76f * (u + 0.5f) / 32f,
                            0.08f + 0.84f * (v + 0.5f) / 24f));
                        hit = game.Hud.BookSelected == bookCat.def;
                    }
            }
            Log("book bubble on its card: " + hit);
            yield return Frames(40);
            yield return Still("p10-libro-bocadillo");
            game.Hud.Window = HudWindow.None;
            // Falls back to the room's other fun item when no item is literally
            // "scratching_post".
            ItemInstance station = room.items.FirstOrDefault(i => i.def == "scratching_post")
                ?? Wellbeing.FunItem(rules, room);
            // When neither a scratching post nor another fun item exists, both item shots are
            // skipped.
            if (station != null)
            {
                game.Rig.follow = null;
                game.Rig.target = game.View.ItemTransform(station.id).position + Vector3.up * 0.8f;
                game.Rig.distance = 6;
                game.Rig.pitch = 14;
                interaction.DemoBubble(station.id);
                yield return Frames(50);
                yield return Still("p11-burbuja-mueble");
                Log("turn: " + backend.RotateItem(station.id).message);
                // The bubble is opened again after the rotation, so the second shot shows the
                // item's new angle.
                interaction.DemoBubble(station.id); // the new angle, same box
                yield return Frames(30);
                yield return Still("p12-mueble-girado");
                interaction.CloseItemBubble();
            }
            var endCat = cats.FirstOrDefault(c => c.moduleId == room.id) ?? cats.First();
            interaction.SelectCat(endCat.id);
            var glowItem = Wellbeing.FunItem(rules, room);
            // The glow is set only when the room has a fun item, and it is cleared after the shot.
            if (glowItem != null) interaction.DemoGlow(glowItem.id);
            yield return Enter(endCat, 5f);
            yield return Frames(40);
            yield return Still("p13-borde-gato-estacion-brilla");
            interaction.DemoGlow(null);
            interaction.ClearSelection();
            // This moves the clock to hour 22 of the current game day. At 50 hours, floor(50 / 24)
            // * 24 + 22 = 70; at 47 hours it gives 46, which is earlier.
            st.gameHours = System.Math.Floor(st.gameHours / 24) * 24 + 22;
            game.Rig.follow = null;
            interaction.FocusHouse();
            yield return Frames(240);
            // Agents are grouped by the bed they occupy, so Count is the number of beds in use.
            // The guard avoids calling Max on an empty list, which would throw.
            var inBeds = game.Crowd.Agents.Where(x => x.onBed != null).GroupBy(x => x.onBed).ToList();
            Log($"beds in use: {inBeds.Count}, most cats on one bed: {(inBeds.Count > 0 ? inBeds.Max(x => x.Count()) : 0)}");
            yield return Still("p14-noche-camas");
            interaction.FocusHouse();
            yield return Frames(40);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// The camera follows the cat at the distance; the selection is left as it is.
        /// </summary>
        private IEnumerator Enter(CatInstance cat, float distance)
        {
            var agent = game.Crowd.Get(cat.id);
            // A cat with no agent leaves the camera where it is.
            if (agent == null) yield break;
            // distance is assigned after FocusCat, so the caller's value is the one in effect for
            // the single Capture below.
            game.Rig.FocusCat(agent.go.transform);
            game.Rig.distance = distance;
            yield return Capture();
        }
    }
}
