/*
 * Stages a scripted demo recording as one coroutine. It builds and furnishes the sample house
 * under free build, tops up cookies, fills the house and assigns cats. It then zeroes the random
 * breakdown, mischief and breeding chances so that only the events staged here happen. With
 * capturing on, it walks through numbered scenes: each one forces a situation through Breakdowns,
 * Wellbeing, Navigation or cat fields, waits in bounded loops for the agents to reach a given act,
 * and takes a still. Log lines record the state after each scene, and at the end the coroutine
 * turns capturing off and quits the application.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CatCrowd;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Records the first-playthrough story as proof: a cat's status bubble,
    /// the cable burning out in the dark room, the pipe bursting in the
    /// flooded one, a recycler fixing the mess, a cat chewing cable and pipe,
    /// another cat getting fat, a locked room, and the mail slot under guard.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// The scenes must run in this order, because later ones reuse the rooms and cats picked
        /// earlier (cable_room, kitchen, stuck and biter).
        /// </summary>
        private IEnumerator Run()
        {
            var game = this.game;
            var backend = game.Backend;
            var s = game.State;
            var rules = game.Rules;
            var ui = game.Interaction;

            yield return null;
            yield return null;

            // the sample house, furnished, first
            backend.DebugSetFreeBuild(true);
            // col advances only on a successful purchase, so furnish columns stay contiguous even
            // if a module fails to buy.
            int col = 0;
            foreach (var (kind, level, x) in GameBootstrap.SampleLayout)
            {
                var bought = backend.BuyModule(kind, level, x);
                if (bought.ok) game.Furnish(PlotLogic.Module(s, bought.id), col++);
            }

            backend.DebugAddCookies(20000);
            FillHouse(int.MaxValue);
            game.AssignIdleCats();
            // Friends are cleared and each cat's tired, stressed and restUntil values are reset,
            // so no cat starts the recording resting or flagged.
            s.friends.Clear();
            foreach (var c in s.cats)
            {
                c.tired = false;
                c.stressed = false;
                c.restUntil = 0;
            }

            // With these chances at zero, breakdowns, mischief and breeding come only from the
            // explicit calls below. Breeding is raised again to 0.03 per hour in scene 8.
            rules.economy.breakdownChancePerHour = 0;
            rules.economy.mischiefChancePerHour = 0;
            rules.breeding.chancePerHour = 0;

            backend.DebugSetFreeBuild(false);

            for (int i = 0; i < 3; i++) yield return null;

            // Set true here and false just before Application.Quit, so it covers every scene.
            capturing = true;
            ui.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(40);

            // Keeps only modules that some cat has as its moduleId. Later First() calls assume
            // this list is non-empty and throw InvalidOperationException when nothing matches.
            var rooms = s.modules.Where(m => s.cats.Any(c => c.moduleId == m.id)).ToList();

            // -- 0: a cat shows its status bubble ------------------------------
            var closeCat = s.cats.FirstOrDefault(c => !c.dead && !c.trapped);
            if (closeCat != null)
            {
                closeCat.hygiene = 0.25;
                closeCat.fun = 0.5;
                ui.SelectCat(closeCat.id);
                game.Rig.FocusCat(game.Crowd.Get(closeCat.id).go.transform);
                game.Rig.distance = 5;
                yield return Frames(60);
                yield return Still("q0-globo-estado");
                ui.ClearSelection();
                // Releasing follow detaches the camera from the cat, so the next scene can set its
                // own target.
                game.Rig.follow = null;
            }

            // -- 1: the cable burns out in the dark room ----------------------
            var cable_room = rooms.FirstOrDefault(m => m.kind == "living_room") ?? rooms.First();
            // The culprit argument is null here, whereas scene 5 passes the chewing cat's id.
            var ev = Breakdowns.Break(s, cable_room, "cable", null);
            yield return FocusLive(cable_room, "q1-cable-sala-oscura", 60);

            // -- 2: the kitchen pipe bursts, on film --------------------------
            var kitchen = rooms.FirstOrDefault(m => m.kind == "kitchen") ?? rooms.First(m => m != cable_room);
            var pipe = Breakdowns.Break(s, kitchen, "pipe", null);
            yield return FocusLive(kitchen, "q2-tuberia-inundacion", 60);
            Log("breakdowns: " + s.breakdowns.Count + ", dark " + Breakdowns.Dark(s, cable_room)
                + ", flooded " + Breakdowns.Flooded(s, kitchen));
            Log("cable prop: " + game.View.BreakdownDebug(ev.id));
            Log("pipe prop: " + game.View.BreakdownDebug(pipe.id));

            // one shot each, the bolt on the wall and the leak on the floor
            ui.ClearSelection();
            // Each breakdown is paired with its shot name. The camera aims half a unit along
            // Vector3.back from the breakdown spot, at distance 4 and pitch 8.
            foreach (var (bd, shot) in new[] { (ev, "q1b-chispas"), (pipe, "q2b-chorro-agua") })
            {
                game.Rig.follow = null;
                game.Rig.target = game.View.BreakdownSpot(bd) + Vector3.back * 0.5f;
                game.Rig.distance = 4f;
                game.Rig.pitch = 8f;
                yield return Frames(70);
                yield return Still(shot);
            }

            // Counted before Wellbeing.Step, from agents currently in the dark room.
            int working = game.Crowd.Agents.Count(a => a.room == cable_room.id);
            var soaked = s.cats.FirstOrDefault(c => c.moduleId == kitchen.id);
            // With no cat in the kitchen, both sides of the log read 0.00.
            double hygieneBefore = soaked != null ? soaked.hygiene : 0;
            // The log line treats this step as one game hour.
            Wellbeing.Step(rules, s, 1);
            Log($"working in the dark room: {working}; a cat in the flood: hygiene {hygieneBefore:0.00} -> {(soaked != null ? soaked.hygiene : 0):0.00} in an hour");

            // -- 3: the recycler comes, the fix goes in -----------------------
            var recycler = game.Crowd.Agents.FirstOrDefault(a => a.travelTo == cable_room.id);
            if (recycler != null)
            {
                recycler.wait = 0;
                game.Rig.FocusCat(recycler.go.transform);
                game.Rig.distance = 6f;
                // Stops after 1500 captures even if Repair is never reached, so the recording
                // cannot hang here.
                for (int i = 0; i < 1500 && recycler.act != "Repair"; i++) yield return Capture();
                yield return Frames(30);
                yield return Still("q3-reciclador-arregla");
                Log("recycler act: " + (recycler.act ?? "-") + ", room "
                    + (recycler.room == cable_room.id ? "the dark one" : recycler.room));
            }
            game.Rig.follow = null;
            // The pipe is repaired through the backend and filmed; the cable repair follows only
            // after the kitchen shot.
            Log("click: " + backend.RepairBreakdown(pipe.id).message);
            yield return FocusLive(kitchen, "q4-tuberia-arreglada", 40);
            Log("click: " + backend.RepairBreakdown(ev.id).message);

            // -- 5: a cat switches off the lights, then bursts a pipe ---------
            var stuck = s.cats.Where(c => !c.dead && !c.trapped).ToList();
            // Prefers a cat in the dark room, then one in the kitchen; without either, scenes 5
            // and 6 are skipped entirely.
            var biter = stuck.FirstOrDefault(c => c.moduleId == cable_room.id)
                        ?? stuck.FirstOrDefault(c => c.moduleId == kitchen.id);
            if (biter != null)
            {
                var where = PlotLogic.Module(s, biter.moduleId);
                Breakdowns.Break(s, where, "cable", biter.id);
                biter.lastMischief = "cable";
                biter.lastMischiefAt = s.gameHours;
                var agent = game.Crowd.Get(biter.id);
                agent.wait = 0;
                // Zeroing wait and clearing the path keeps the agent from finishing an earlier
                // wait or route before the staged mischief.
                agent.path.Clear();
                game.Rig.FocusCat(agent.go.transform);
                game.Rig.distance = 4.5f;

                for (int i = 0; i < 900 && agent.act != "BiteCable"; i++) yield return Capture();
                yield return Frames(14);
                yield return Still("q5-gato-muerde-cable");
                Log("mischief act: " + (agent.act ?? "-") + ", at "
                    + agent.go.transform.position.ToString("F2")
                    + $" | room {agent.room} home {biter.moduleId} wait {agent.wait:0.0} path {agent.path.Count}/{agent.pathIndex}"
                    + $" staged {agent.staged} held {agent.held} lift {agent.liftWait} travel {agent.travelTo ?? "-"} mischief {agent.mischief ?? "-"} seen {agent.seenMischief:0.00} last {biter.lastMischiefAt:0.00} now {s.gameHours:0.00} rest {biter.restUntil:0.00} nap {agent.napping} act {agent.act ?? "-"}");
                // Waits, at most 200 captures, for the bite act to end before the aftermath shot.
                for (int i = 0; i < 200 && agent.act == "BiteCable"; i++) yield return Capture();
                yield return Frames(20);
                yield return Still("q5b-cable-roto-chispas");
                Log("after the bite: at " + agent.go.transform.position.ToString("F2")
                    + ", dark " + Breakdowns.Dark(s, where));

                // clear the cable and let the same cat chew the pipe
                s.breakdowns.Clear();
                yield return Frames(40);
                Breakdowns.Break(s, where, "pipe", biter.id);
                biter.lastMischief = "pipe";
                // The 0.001-hour offset keeps this timestamp distinct from the cable one even if
                // gameHours has not advanced.
                biter.lastMischiefAt = s.gameHours + 0.001;
                agent.wait = 0;
                agent.path.Clear();

                // Three bounded waits follow: up to 900 captures to reach BreakPipe, up to 40 into
                // it for the mid-burst still, then up to 200 for it to end.
                for (int i = 0; i < 900 && agent.act != "BreakPipe"; i++) yield return Capture();
                for (int i = 0; i < 40 && agent.act == "BreakPipe"; i++) yield return Capture();
                yield return Still("q5c-tubo-revienta");
                for (int i = 0; i < 200 && agent.act == "BreakPipe"; i++) yield return Capture();
                yield return Frames(30);
                yield return Still("q5d-inundacion");
                Log("after the pipe: act " + (agent.act ?? "-") + ", flooded " + Breakdowns.Flooded(s, where));

                // -- 6: the cat wades through the flood -----------------------
                for (int i = 0; i < 400 && agent.look.Act != "Wade"; i++) yield return Capture();
                yield return Frames(10);
                yield return Still("q5e-gato-vadea");
                Log("wading: " + (agent.look.Act ?? "-"));
                // Only the first breakdown is repaired by click; the Clear below removes any
                // others.
                if (s.breakdowns.Count > 0) Log("click: " + backend.RepairBreakdown(s.breakdowns[0].id).message);
                yield return Frames(60);
                s.breakdowns.Clear();
            }

            // -- 7: another cat gets fat --------------------------------------
            var chubby = stuck.FirstOrDefault(c => c != biter);
            if (chubby != null)
            {
                // The cat stays fat until 24 game hours from now.
                chubby.fatUntil = s.gameHours + 24;
                var fagent = game.Crowd.Get(chubby.id);
                game.Rig.FocusCat(fagent.go.transform);
                game.Rig.distance = 3.5f;
                yield return Frames(60);
                yield return Still("q6-gato-gordo");
                Log("fat: " + fagent.fat);
            }
            game.Rig.follow = null;

            // -- 8: a locked room, and a cat pushing against the door ---------
            rules.breeding.chancePerHour = 0.03;
            // Prefers a one-wide room other than the two used above, then any one-wide room; First
            // throws if none exists.
            var small = rooms.Where(m => m.width == 1).FirstOrDefault(m => m != cable_room && m != kitchen)
                        ?? rooms.First(m => m.width == 1);
            // Checks the left (-1) and right (1) sides on every level the room spans. A door is
            // toggled only where a neighbour exists and the door is still open. Its x is small.x
            // on the left and small.x + width on the right, so for x 3 and width 1 the doors sit
            // at 3 and 4.
            foreach (int door_x in new[] { -1, 1 })
                for (int lvl = small.level; lvl < small.level + small.height; lvl++)
                    if (Navigation.DoorNeighbour(rules, s, small, door_x, lvl) == null
                        || Navigation.DoorClosed(s, small, door_x, lvl)) continue;
                    else backend.ToggleDoor(door_x < 0 ? small.x : small.x + small.width, lvl);

            Log("locked: " + Navigation.Locked(rules, s, small));
            yield return FocusLive(small, "q7-puerta-cerrada-candado", 60);

            CatCrowd.Agent pusher = null;
            // Polls up to 900 captures for an agent pushing a door inside the locked room.
            for (int i = 0; i < 900 && pusher == null; i++)
            {
                pusher = game.Crowd.Agents.FirstOrDefault(a => a.act == "PushDoor" && a.room == small.id);
                yield return Capture();
            }
            if (pusher != null)
            {
                game.Rig.FocusCat(pusher.go.transform);
                game.Rig.distance = 4f;
                yield return Frames(30);
                yield return Still("q7b-gato-empuja-puerta");
                game.Rig.follow = null;
            }
            Log("pushing the door: " + (pusher != null));

            // meanwhile the cats shut in may breed
            var locked_in = s.cats.Where(c => c.moduleId == small.id).ToList();
            Log($"in the locked room: {locked_in.Count(c => c.sex == Sex.Female)} female(s), {locked_in.Count(c => c.sex == Sex.Male)} male(s)");
            // A baseline of pregnant cats, so any change detects a new pregnancy.
            int foals_before = s.cats.Count(c => c.pregnancy != null);
            // Time runs 1200 times faster until the pregnancy count changes, the breeding scene
            // starts, or 600 captures pass, and is then reset to 1.
            game.timeScale = 1200f;
            for (int i = 0; i < 600; i++)
            {
                if (s.cats.Count(c => c.pregnancy != null) != foals_before || BreedingScene.Playing) break;
                yield return Capture();
            }
            game.timeScale = 1f;
            yield return Frames(90);
            yield return Still("q8-cria-encerrados");
            // The difference can be zero if no pregnancy started within the window.
            Log($"bred by chance: scene {BreedingScene.Playing}, pregnancies " + (s.cats.Count(c => c.pregnancy != null) - foals_before));
            // Waits out a running breeding scene, up to 900 captures, before the last scene.
            for (int i = 0; i < 900 && BreedingScene.Playing; i++) yield return Capture();

            // -- 9: the mail slot under guard ---------------------------------
            s.guards = 2;
            s.mafiaDeliveries++;
            game.Rig.follow = null;
            game.Rig.target = new Vector3(-3f, 1.2f, 3f);
            game.Rig.distance = 12;
            game.Rig.pitch = 14;
            game.Rig.yaw = -20;
            yield return Frames(170);
            yield return Still("q9-mafia-buzon-guardias");

            // Yaw is reset before refocusing on the house, since scene 9 left it at -20.
            game.Rig.yaw = 0;
            ui.FocusHouse();
            yield return Frames(40);
            Log("end: frames " + frame);
            capturing = false;
            // In the Unity editor Application.Quit is ignored, so the coroutine simply ends there.
            Application.Quit();
        }
    }
}
