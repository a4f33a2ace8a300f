/*
 * A scripted coroutine stages a demo house and records a sequence of named stills of it, then
 * quits the application. Setup runs first: free building is switched on, the sample layout is
 * bought and furnished, cookies are added, the house is filled and every cat's needs are reset. A
 * "bad" group of low-purr or low-body cats and their widest room then drive the shots: the
 * neighbourhood views, the need bars, bath and shower care, the scratching post, the album page,
 * item rotation, the station glow and a night scene. The frame helpers are only used once
 * capturing is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        private IEnumerator DemoFrames()
        {
            // Game services are cached in locals so every later step works on the same state,
            // rules and backend. Two empty frames pass before the first backend call.
            IGameBackend backend = game.Backend;
            GameState S = game.State;
            Rules R = game.Rules;
            Interaction interaction = game.Interaction;
            yield return null;
            yield return null;
            // Free build stays on through the layout purchase and the shower placement, and is
            // switched off again before any capture.
            backend.DebugSetFreeBuild(true);
            {
                // layPos only advances on a successful purchase, so furnished modules get
                // consecutive indices even when a buy fails.
                int layPos = 0;
                foreach ((string twin, int x, int y) in GameBootstrap.SampleLayout)
                {
                    OpResult bought = backend.BuyModule(twin, x, y);
                    if (bought.ok) game.Furnish(PlotLogic.Module(S, bought.id), layPos++);
                }
            }
            backend.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            // Friendships are cleared and every cat's tired, stressed and rest flags are reset,
            // with hygiene and fun at 0.9, so no cat starts a care action by itself. Later steps
            // lower these needs only on the cats they script.
            S.friends.Clear();
            foreach (CatInstance cat in S.cats)
            {
                cat.tired = false;
                cat.stressed = false;
                cat.restUntil = 0;
                cat.hygiene = 0.9;
                cat.fun = 0.9;
            }

            for (int t = 0; t < 3; t++)
            {
                yield return null;
            }

            // A cat counts as bad when purr or body is under 0.45. The room is the widest module
            // that houses one of them. If none is found, it falls back to the first module whose
            // def is "large", and First throws when there is no such module.
            List<CatInstance> bad = S.cats.Where(c => c.purr < 0.45 || c.body < 0.45).ToList();
            ModuleInstance room = bad.Select(c => PlotLogic.Module(S, c.moduleId)).Where(m => m != null).OrderByDescending(m => m.width).FirstOrDefault()
                ?? S.modules.First(m => m.def == "large");
            ItemInstance shower = PlaceSomewhere(room, "shower", DecorLogic.Grid(R, room));
            Log("shower: " + (shower != null ? "placed" : "no space"));
            backend.DebugSetFreeBuild(false);
            game.View.ForceRebuild();
            capturing = true;
            interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(60);
            yield return Still("p0-casa-barrio");
            Log($"environment: {UnityEngine.Resources.Load<EnvironmentArt>("Environment/EnvironmentArt")?.blocks.Count ?? 0} blocks");
            game.Rig.yaw = -28f;
            yield return Frames(70);
            yield return Still("p1-barrio-izquierda");
            game.Rig.yaw = 28f;
            yield return Frames(70);
            yield return Still("p2-barrio-derecha");
            game.Rig.yaw = 0f;

            // Prefers a cat with both purr and body under 0.45, for example 0.40 and 0.30.
            // Otherwise it takes the first bad cat.
            CatInstance sel = bad.FirstOrDefault(c => Math.Max(c.purr, c.body) < 0.45) ?? bad.First();
            sel.hygiene = 0.35;
            sel.fun = 0.7;
            interaction.SelectCat(sel.id);
            yield return FocusCat(sel, 5f);
            yield return Frames(60);
            yield return Still("p3-barritas");

            interaction.ClearSelection();
            HashSet<string> used = new HashSet<string>();
            ItemInstance bath = room.items.FirstOrDefault(i => i.def == "bath");
            // Each care item is paired with the still name it produces. A null bath or shower is
            // skipped.
            var acts = new[] { (bath, "p4-banera"), (shower, "p6-ducha") };
            for (int a = 0; a < acts.Length; a++)
            {
                (ItemInstance item, string twin) = acts[a];
                if (item == null) continue;
                // Each act takes a different bad cat that lives in the room and is not on an
                // expedition. The loop ends once none is left.
                CatInstance cat = bad.FirstOrDefault(c => !used.Contains(c.id) && c.moduleId == room.id && c.expedition == null);
                if (cat == null) break;
                used.Add(cat.id);
                cat.hygiene = 0.20;
                CatCrowd.Agent host = game.Crowd.Get(cat.id);
                game.Crowd.DemoCare(cat.id, item.id);
                yield return FocusCat(cat, 3.6f);
                string actName = item.def == "shower" ? "Shower" : "Bath";
                // Captures up to 600 frames while waiting for the crowd agent to enter the
                // expected act. The later loop waits up to 400 more for ShakeDry, so a stalled act
                // still lets the script move on.
                for (int t = 0; t < 600 && host.act != actName; t++)
                {
                    yield return Capture();
                }

                yield return Frames(60);
                yield return Still(twin);
                for (int t = 0; t < 400 && host.act != "ShakeDry"; t++)
                {
                    yield return Capture();
                }

                yield return Frames(15);
                yield return Still(twin + "-sacude");
                Log($"{item.def}: act seen {actName}, hygiene now {cat.hygiene:0.00}, water uses {S.waterUses}");
                yield return Frames(30);
            }

            ItemInstance post = room.items.FirstOrDefault(i => i.def == "scratching_post");
            CatInstance scratcher = bad.FirstOrDefault(c => c.moduleId == room.id && c.expedition == null);
            if (post != null && scratcher != null)
            {
                scratcher.fun = 0.20;
                CatCrowd.Agent host = game.Crowd.Get(scratcher.id);
                game.Crowd.DemoCare(scratcher.id, post.id);
                yield return FocusCat(scratcher, 3.6f);
                // A non-null playing value means the agent has started using the post. The second
                // loop waits up to 300 frames for it to stop before fun is logged.
                for (int t = 0; t < 600 && host.playing == null; t++)
                {
                    yield return Capture();
                }

                yield return Frames(40);
                yield return Still("p8-rascador");
                for (int t = 0; t < 300 && host.playing != null; t++)
                {
                    yield return Capture();
                }

                Log($"post: fun now {scratcher.fun:0.00}");
            }

            {
                game.Rig.follow = null;
                // Targets the centre of the basement column. With x = 2 and cellWidth = 4, target
                // x is (2 + 0.5) × 4 = 10. The first module is used when no module sits on level
                // -1.
                ModuleInstance basement = S.modules.FirstOrDefault(m => m.level == -1) ?? S.modules.First();
                game.Rig.target = new Vector3((basement.x + 0.5f) * R.plot.cellWidth, 0f, 0f);
                game.Rig.distance = 6f;
                game.Rig.pitch = 6f;
                yield return Frames(60);
                yield return Still("p9-borde-suelo");
                // Uses the first cat with no module and no expedition, falling back to any cat,
                // and opens the album on that cat's page.
                CatInstance first = S.cats.Where(c => c.moduleId == null && c.expedition == null).FirstOrDefault() ?? S.cats.First();
                game.Hud.DemoBook(-1, "", null, null);
                game.Hud.BookGoToPage(Album.PageOf(R, first.def));
                yield return Frames(70);
                Album3D open = game.Hud.Album3D;
                bool on = false;
                if (open != null)
                {
                    // Clicks a 32 × 24 grid over the middle of the album in normalised coordinates
                    // until the selection matches. The cell at col 0, row 0 is clicked at about
                    // (0.132, 0.0975).
                    for (int row = 0; row < 24 && !on; row++)
                    {
                        for (int col = 0; col < 32 && !on; col++)
                        {
                            open.Click(new Vector2(0.12f + 0.76f * (col + 0.5f) / 32f, 0.08f + 0.84f * (row + 0.5f) / 24f));
                            on = game.Hud.BookSelected == first.def;
                        }
                    }
                }

                Log("book bubble on its card: " + on);
                yield return Frames(40);
                yield return Still("p10-libro-bocadillo");
            }
            // Closes the album window so it does not cover the item shots.
            game.Hud.Window = HudWindow.None;

            // Falls back to any item with a def when the room has no scratching post.
            ItemInstance turnable = room.items.FirstOrDefault(i => i.def == "scratching_post") ?? room.items.FirstOrDefault(i => i.def != null);
            if (turnable != null)
            {
                game.Rig.follow = null;
                game.Rig.target = game.View.ItemTransform(turnable.id).position + Vector3.up * 0.8f;
                game.Rig.distance = 6f;
                game.Rig.pitch = 14f;
                interaction.DemoBubble(turnable.id);
                yield return Frames(50);
                yield return Still("p11-burbuja-mueble");
                Log("turn: " + backend.RotateItem(turnable.id).message);
                // The bubble is shown again after RotateItem so the second still reflects the
                // rotated item.
                interaction.DemoBubble(turnable.id);
                yield return Frames(30);
                yield return Still("p12-mueble-girado");
                interaction.CloseItemBubble();
            }

            {
                // Prefers a bad cat in the room with purr or body under 0.35, otherwise the first
                // bad cat.
                CatInstance leaver = bad.FirstOrDefault(c => (c.purr < 0.35 || c.body < 0.35) && c.moduleId == room.id) ?? bad.First();
                interaction.SelectCat(leaver.id);
                ItemInstance station = room.items.FirstOrDefault(i => i.def == "play_station");
                if (station != null) interaction.DemoGlow(station.id);
                yield return FocusCat(leaver, 5f);
                yield return Frames(40);
                yield return Still("p13-borde-gato-estacion-brilla");
                interaction.DemoGlow(null);
                interaction.ClearSelection();

                // Noche con casas llenas de camas: 22:00 del día en curso.
                S.gameHours = Math.Floor(S.gameHours / 24.0) * 24.0 + 22.0;
                game.Rig.follow = null;
                interaction.FocusHouse();
                yield return Frames(240);
                // Groups agents by the bed they lie on, then logs how many beds are in use and the
                // largest number of cats sharing one.
                List<IGrouping<string, CatCrowd.Agent>> beds = game.Crowd.Agents.Where(x => x.onBed != null).GroupBy(x => x.onBed).ToList();
                Log($"beds in use: {beds.Count}, most cats on one bed: {(beds.Count > 0 ? beds.Max(x => x.Count()) : 0)}");
                yield return Still("p14-noche-camas");
                interaction.FocusHouse();
                yield return Frames(40);
                Log($"end: frames {frame}");
            }

            // Capturing is turned off before Quit so no frame is captured during shutdown.
            capturing = false;
            Application.Quit();
        }
    }
}
