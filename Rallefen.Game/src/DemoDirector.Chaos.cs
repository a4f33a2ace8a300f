/*
 * Runs a scripted demo tour as a coroutine: it builds a sample house, stages breakdowns, cat
 * mischief, a fat cat, a locked room with breeding and the mailbox guards, and yields through the
 * capture helpers (Frames, Capture, Still, Shot) to take named stills of each scene. It drives the
 * scenes by writing straight into the game state, the rules and the crowd agents, then polls each
 * frame, up to a fixed cap, until an agent reaches the expected act. The order of the steps
 * matters: free build stays on only while the layout is bought, random events are zeroed before
 * capturing starts, and capturing is switched off just before the application quits.
 */
using System.Collections;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        IEnumerator RunChaos()
        {
            var backend = game.Backend;
            var S = game.State;
            var R = game.Rules;
            var ix = game.Interaction;
            // Two empty frames pass before the backend is touched.
            yield return null;
            yield return null;
            // Free build is on only for the layout purchases and is switched back off once the
            // house has been set up.
            backend.DebugSetFreeBuild(true);
            var laid = 0;
            foreach (var (kind, x, level) in GameBootstrap.SampleLayout)
            {
                // Only purchases that succeed are furnished, and laid counts only those, so the
                // furnish indices stay consecutive: if the second of three modules fails, the
                // others get 0 and 1.
                var r = backend.BuyModule(kind, x, level);
                if (r.ok)
                    game.Furnish(PlotLogic.Module(S, r.id), laid++);
            }
            backend.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            // A calm start: nobody tired or stressed, and no breakdowns,
            // mischief or breeding by chance.
            foreach (var c in S.cats)
            {
                c.tired = false;
                c.stressed = false;
                c.restUntil = 0;
            }
            // A chained assignment zeroes both hourly chances at once.
            R.economy.breakdownChancePerHour = R.economy.mischiefChancePerHour = 0;
            R.breeding.chancePerHour = 0;
            backend.DebugSetFreeBuild(false);

            // Let the cats' first steps play out.
            for (var i = 0; i < 3; i++)
                yield return null;
            // Capturing starts only after the setup frames, and stays on until just before Quit.
            capturing = true;
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(40);

            // The picks below call First() on this list, so the layout needs at least two rooms
            // that are not stairs, lifts or the lobby, one of them one wide, or they throw.
            var rooms = S.modules.Where(m => !Navigation.IsConnector(R, m) && m.def != "lobby").ToList();

            // A cat's state globe, with low hygiene and fun.
            var globeCat = S.cats.FirstOrDefault(c => game.Crowd.Get(c.id) != null);
            // The globe scene is skipped when no cat has a crowd agent.
            if (globeCat != null)
            {
                globeCat.hygiene = 0.25;
                globeCat.fun = 0.5;
                ix.SelectCat(globeCat.id);
                game.Rig.FocusCat(game.Crowd.Get(globeCat.id).go.transform);
                game.Rig.distance = 5f;
                yield return Frames(60);
                yield return Still("q0-globo-estado");
                ix.ClearSelection();
                game.Rig.follow = null;
            }

            // ---- the breakdowns ----

            var darkRoom = rooms.FirstOrDefault(m => m.width > 1) ?? rooms.First();
            // No culprit id is passed here, whereas the mischief scenes below pass the biting
            // cat's id.
            var cable = Breakdowns.Break(S, darkRoom, "cable", null);
            yield return Shot(darkRoom, "q1-cable-sala-oscura", 60);

            // Prefers a wide room other than the dark one and otherwise takes any other room, so a
            // layout with just one eligible room throws here.
            var wetRoom = rooms.FirstOrDefault(m => m != darkRoom && m.width > 1) ??
                          rooms.First(m => m != darkRoom);
            var pipe = Breakdowns.Break(S, wetRoom, "pipe", null);
            yield return Shot(wetRoom, "q2-tuberia-inundacion", 60);
            Log($"breakdowns: {S.breakdowns.Count}, dark {Breakdowns.Dark(S, darkRoom)}, flooded {Breakdowns.Flooded(S, wetRoom)}");
            Log("cable prop: " + game.View.BreakdownDebug(cable.id));
            Log("pipe prop: " + game.View.BreakdownDebug(pipe.id));
            ix.ClearSelection();

            // Each breakdown up close.
            foreach (var (breakdown, name) in new[] { (cable, "q1b-chispas"), (pipe, "q2b-chorro-agua") })
            {
                game.Rig.follow = null;
                game.Rig.target = game.View.BreakdownSpot(breakdown) + Vector3.back * 0.5f;
                game.Rig.distance = 4f;
                game.Rig.pitch = 8f;
                yield return Frames(70);
                yield return Still(name);
            }

            // Counted before the one-hour wellbeing step, so the log compares the flooded cat's
            // hygiene before and after exactly one hour; with no cat in the wet room both values
            // log as 0.
            var inTheDark = game.Crowd.Agents.Count(a => a.room == darkRoom.id);
            var soaked = S.cats.FirstOrDefault(c => c.moduleId == wetRoom.id);
            var hygieneBefore = soaked != null ? soaked.hygiene : 0;
            Wellbeing.Step(R, S, 1);
            Log($"working in the dark room: {inTheDark}; a cat in the flood: hygiene {hygieneBefore:0.00} -> {(soaked != null ? soaked.hygiene : 0):0.00} in an hour");

            // A cat walks over to repair the cable.
            var recycler = game.Crowd.Agents.FirstOrDefault(a => a.room != darkRoom.id);
            if (recycler != null)
            {
                // Clearing wait lets the agent act at once; the loop below gives up after 1500
                // captures even if Repair never starts, and the still is taken anyway.
                recycler.wait = 0f;
                game.Rig.FocusCat(recycler.go.transform);
                game.Rig.distance = 6f;
                for (var i = 0; i < 1500 && recycler.act != "Repair"; i++)
                    yield return Capture();
                yield return Frames(30);
                yield return Still("q3-reciclador-arregla");
                Log("recycler act: " + (recycler.act ?? "-") + ", room " +
                    (recycler.room == darkRoom.id ? "the dark one" : recycler.room));
            }
            game.Rig.follow = null;
            // The pipe is repaired before its after-shot, while the cable is only repaired once
            // that shot is taken.
            Log("click: " + backend.RepairBreakdown(pipe.id).message);
            yield return Shot(wetRoom, "q4-tuberia-arreglada", 40);
            Log("click: " + backend.RepairBreakdown(cable.id).message);

            // ---- mischief: a cat bites a cable, then bursts a pipe ----

            var idle = S.cats.Where(c => c.moduleId != wetRoom.id).ToList();
            // Prefers a cat outside the dark room and falls back to one inside it; both come from
            // idle, which already excludes the wet room.
            var biter = idle.FirstOrDefault(c => c.moduleId != darkRoom.id) ??
                        idle.FirstOrDefault(c => c.moduleId == darkRoom.id);
            if (biter != null)
            {
                var biterRoom = PlotLogic.Module(S, biter.moduleId);
                // The cable breaks in the biter's own room, with the biter as culprit, and its
                // agent's wait and path are reset so it starts moving at once.
                Breakdowns.Break(S, biterRoom, "cable", biter.id);
                biter.lastMischief = "cable";
                biter.lastMischiefAt = S.gameHours;
                var agent = game.Crowd.Get(biter.id);
                agent.wait = 0f;
                agent.path.Clear();
                game.Rig.FocusCat(agent.go.transform);
                game.Rig.distance = 4.5f;
                for (var i = 0; i < 900 && agent.act != "BiteCable"; i++)
                    yield return Capture();
                yield return Frames(14);
                yield return Still("q5-gato-muerde-cable");
                Log("mischief act: " + (agent.act ?? "-") + ", at " + agent.go.transform.position.ToString("F2") +
                    $" | room {agent.room} home {biter.moduleId} wait {agent.wait:0.0} path {agent.path.Count}/{agent.pathIndex} staged {agent.staged} held {agent.held} lift {agent.liftWait} travel {agent.travelTo ?? "-"} mischief {agent.mischief ?? "-"} seen {agent.seenMischief:0.00} last {biter.lastMischiefAt:0.00} now {S.gameHours:0.00} rest {biter.restUntil:0.00} nap {agent.napping} act {agent.act ?? "-"}");
                for (var i = 0; i < 200 && agent.act == "BiteCable"; i++)
                    yield return Capture();
                yield return Frames(20);
                yield return Still("q5b-cable-roto-chispas");
                Log("after the bite: at " + agent.go.transform.position.ToString("F2") + ", dark " +
                    Breakdowns.Dark(S, biterRoom));
                // Clearing the list removes every breakdown, including the bitten cable, before
                // the pipe scene begins.
                S.breakdowns.Clear();
                yield return Frames(40);

                Breakdowns.Break(S, biterRoom, "pipe", biter.id);
                biter.lastMischief = "pipe";
                // The pipe stamp is set just after the current game hour rather than at it.
                biter.lastMischiefAt = S.gameHours + 0.001;
                agent.wait = 0f;
                agent.path.Clear();
                // Three waits: until BreakPipe starts, up to 40 more captures into it for the
                // burst still, then until it ends for the flood still.
                for (var i = 0; i < 900 && agent.act != "BreakPipe"; i++)
                    yield return Capture();
                for (var i = 0; i < 40 && agent.act == "BreakPipe"; i++)
                    yield return Capture();
                yield return Still("q5c-tubo-revienta");
                for (var i = 0; i < 200 && agent.act == "BreakPipe"; i++)
                    yield return Capture();
                yield return Frames(30);
                yield return Still("q5d-inundacion");
                Log("after the pipe: act " + (agent.act ?? "-") + ", flooded " + Breakdowns.Flooded(S, biterRoom));
                // The loop runs while the agent has no look or its act is not Wade, capped at 400
                // captures.
                for (var i = 0; i < 400 && agent.look?.Act != "Wade"; i++)
                    yield return Capture();
                yield return Frames(10);
                yield return Still("q5e-gato-vadea");
                Log("wading: " + (agent.look?.Act ?? "-"));
                // Only the first remaining breakdown is repaired; the list is then cleared
                // outright.
                if (S.breakdowns.Count > 0)
                    Log("click: " + backend.RepairBreakdown(S.breakdowns[0].id).message);
                yield return Frames(60);
                S.breakdowns.Clear();
            }

            // A fat cat.
            var fat = idle.FirstOrDefault(c => c != biter);
            if (fat != null)
            {
                // The fat cat comes from idle, so it is never in the wet room and is never the
                // biter; it stays fat for 24 game hours from now.
                fat.fatUntil = S.gameHours + 24;
                var agFat = game.Crowd.Get(fat.id);
                game.Rig.FocusCat(agFat.go.transform);
                game.Rig.distance = 3.5f;
                yield return Frames(60);
                yield return Still("q6-gato-gordo");
                Log("fat: " + agFat.fat);
            }
            game.Rig.follow = null;

            // ---- a locked room, and breeding ----

            R.breeding.chancePerHour = 0.03; // breeding by chance again, for the timelapse
            // Takes a one-wide room distinct from both breakdown rooms if there is one, or else
            // any one-wide room; with none at all, First throws.
            var small = rooms.Where(m => m.width == 1).FirstOrDefault(m => m != darkRoom && m != wetRoom) ??
                        rooms.First(m => m.width == 1);
            // The tour's house leaves its one-wide rooms empty: a pair moves in and gets there
            // before the doors close, and one more cat is sent after them to push at the door.
            var pool = S.cats.Where(c => c.moduleId != null && c.moduleId != small.id && c.expedition == null
                && game.Crowd.Get(c.id) != null).ToList();
            // At most one female and one male move in; whichever sex is missing from the pool is
            // dropped.
            var movers = new[] { pool.FirstOrDefault(c => c.sex == Sex.Female), pool.FirstOrDefault(c => c.sex == Sex.Male) }
                .Where(c => c != null).ToList();
            // The latecomer is the first pool cat that is not a mover, and it is sent only after
            // the doors close.
            var latecomer = pool.FirstOrDefault(c => !movers.Contains(c));
            foreach (var c in movers) backend.MoveCat(c.id, small.id);
            // A mover whose agent is missing reads as a null room, so the loop keeps waiting until
            // its 1500-capture cap.
            for (var i = 0; i < 1500 && movers.Any(c => game.Crowd.Get(c.id)?.room != small.id); i++)
                yield return Capture();
            // Each row of the room is checked on both sides, and a door is toggled only when a
            // neighbour exists and the door is still open, because toggling a closed one would
            // open it. The door x is the room's left edge or one past its right edge: x 4, width 1
            // gives 4 and 5.
            foreach (var side in new[] { -1, 1 })
                for (var y = small.level; y < small.level + small.height; y++)
                    if (Navigation.DoorNeighbour(R, S, small, side, y) != null &&
                        !Navigation.DoorClosed(S, small, side, y))
                        backend.ToggleDoor(side < 0 ? small.x : small.x + small.width, y);
            Log("locked: " + Navigation.Locked(R, S, small));
            if (latecomer != null) backend.MoveCat(latecomer.id, small.id);
            yield return Shot(small, "q7-puerta-cerrada-candado", 60);

            // A cat pushing at the locked door.
            CatCrowd.Agent pusher = null;
            // Polls once per captured frame for any agent heading to the locked room.
            for (var i = 0; i < 900 && pusher == null; i++)
            {
                pusher = game.Crowd.Agents.FirstOrDefault(a => a.travelTo == small.id);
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

            var lockedIn = S.cats.Where(c => c.moduleId == small.id).ToList();
            Log($"in the locked room: {lockedIn.Count(c => c.sex == Sex.Female)} female(s), {lockedIn.Count(c => c.sex == Sex.Male)} male(s)");
            var pregnancies = S.cats.Count(c => c.pregnancy != null);
            // Time runs 1200 times faster until the pregnancy count changes or the breeding scene
            // starts, capped at 600 captures, and is then reset to 1.
            game.timeScale = 1200f;
            for (var i = 0; i < 600 && S.cats.Count(c => c.pregnancy != null) == pregnancies && !BreedingScene.Playing; i++)
                yield return Capture();
            game.timeScale = 1f;
            yield return Frames(90);
            yield return Still("q8-cria-encerrados");
            Log($"bred by chance: scene {BreedingScene.Playing}, pregnancies {S.cats.Count(c => c.pregnancy != null) - pregnancies}");
            // Waits for the breeding scene to end before moving on.
            for (var i = 0; i < 900 && BreedingScene.Playing; i++)
                yield return Capture();

            // ---- the guards at the mailbox ----

            S.guards = 2;
            // Bumping the delivery count together with the guards sets up the mailbox scene; the
            // camera then looks from a fixed spot.
            S.mafiaDeliveries++;
            game.Rig.follow = null;
            game.Rig.target = new Vector3(-3f, 1.2f, 3f);
            game.Rig.distance = 12f;
            game.Rig.pitch = 14f;
            game.Rig.yaw = -20f;
            yield return Frames(170);
            yield return Still("q9-mafia-buzon-guardias");
            game.Rig.yaw = 0f;
            ix.FocusHouse();
            yield return Frames(40);
            // frame is logged so the total length of the run can be read off.
            Log("end: frames " + frame);
            capturing = false;
            // Capturing is off before the application quits.
            Application.Quit();
        }

    }
}
