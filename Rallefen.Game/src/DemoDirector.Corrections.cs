/*
 * Furnishes the sample house, fills it with calm cats, then stages four scripted scenes: a lift
 * ride, a stair climb, a door knocking a cat over, and a cat fight. Frames are captured
 * throughout, and named stills are taken at set moments; the app then quits. Each scene picks its
 * own cats through PickCat. The local predicates at the end exclude cats already cast, so a scene
 * that is skipped still affects who later scenes can pick. The scenes share the camera rig, the
 * crowd and the capturing flag.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Rallefen.Core;
namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        private IEnumerator RunCorrections() {
            IGameBackend backend = game.Backend;
            var S = game.State;
            RulesData rules = game.Rules;
            // Two frames pass before the backend is touched.
            yield return null;
            yield return null;

            // Free building is on only while the sample layout is bought and is switched off right
            // after, so later purchases are paid as usual.
            backend.DebugSetFreeBuild(true);
            int furnished = 0;
            foreach (var layoutEntry in GameBootstrap.SampleLayout) {
                string type = layoutEntry.Item1;
                int x = layoutEntry.Item2;
                int y = layoutEntry.Item3;
                OpResult opResult = backend.BuyModule(type, x, y);
                // The furnish index counts only successful buys. If the second buy fails, the
                // third module gets index 1.
                if (opResult.ok)
                    game.Furnish(PlotLogic.Module(S, opResult.id), furnished++);
            }
            backend.DebugSetFreeBuild(false);
            // The cookie grant, house fill and reset below give every cat a clean starting state:
            // no friends, not tired or stressed, and no rest timer.
            backend.DebugAddCookies(20000.0);
            FillHouse(30);
            S.friends.Clear();
            foreach (CatInstance catInstance in S.cats) {
                catInstance.tired = false;
                catInstance.stressed = false;
                catInstance.restUntil = 0.0;
            }
            // Stays true until the end of the run, where it is cleared before quitting.
            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(60);

            var crowd = game.Crowd;

            // lift ride
            ModuleInstance liftBottom = PlotLogic.ModuleAt(S, 5, 0);
            // The lift runs from cell column 5, row 0 up to row 2. The scene runs only if both
            // ends and a rider exist.
            ModuleInstance liftTop = PlotLogic.ModuleAt(S, 5, 2);
            CatInstance rider = PickCat((c) => true);
            if (rider != null && liftBottom != null && liftTop != null) {
                // The rider is placed at square (2, 4) of the bottom module, half a unit above it.
                crowd.DemoPlace(rider.id, liftBottom.id, game.View.SquareCenter(liftBottom, 2, 4) + Vector3.up * 0.5f, 0.2f);
                yield return Frames(10);
                Log("elevator ride: " + crowd.DemoTravel(rider.id, liftTop.id));
                // Runs at most 700 captured steps. On step 0 the camera follows the rider, and the
                // lift state is logged every 60 steps.
                for (int step = 0; step < 700; step++) {
                    if (step == 0) {
                        CatCrowd.Agent agent = crowd.Get(rider.id);
                        game.Rig.FocusCat(agent.go.transform);
                        game.Rig.distance = 6f;
                        game.Rig.pitch = 12f;
                        game.Rig.yaw = 0f;
                    }
                    if (step % 60 == 0)
                        Log("lift: " + crowd.LiftState(4) + " · cat: " + crowd.RideState(rider.id));
                    if (step == 150)
                        yield return Still("c11-ascensor-espera");
                    if (step == 330)
                        yield return Still("c12-ascensor-dentro");
                    yield return Capture();
                    // The arrival check only counts after step 60, so an empty travel target in
                    // the first steps does not end the ride early.
                    if (crowd.Get(rider.id)?.travelTo == null && step > 60)
                        break;
                }
                // Frames still pass and the arrival still is taken even if the loop ran out
                // without arriving.
                yield return Frames(30);
                yield return Still("c13-ascensor-llega");
                Log("after the ride: room " + crowd.RoomOf(rider.id) + " (wanted " + liftTop.id + ") · " + crowd.RideState(rider.id));
            }

            // stairs climbing
            ModuleInstance lobby = Navigation.Lobby(S);
            ModuleInstance stairsTop = PlotLogic.ModuleAt(S, 0, 1);
            CatInstance climber = PickCat(IsClimberCandidate);
            if (climber != null && lobby != null && stairsTop != null) {
                crowd.DemoPlace(climber.id, lobby.id, game.View.SquareCenter(lobby, 3, 4) + Vector3.up * 0.5f, 0.2f);
                yield return Frames(10);
                Log("stairs: " + crowd.DemoTravel(climber.id, stairsTop.id));
                // Same pattern as the lift: up to 600 steps, logging every 30, one still at step
                // 200, and an end once travel clears after step 60.
                for (int step = 0; step < 600; step++) {
                    if (step == 0) {
                        CatCrowd.Agent agent = crowd.Get(climber.id);
                        game.Rig.FocusCat(agent.go.transform);
                        game.Rig.distance = 6f;
                        game.Rig.pitch = 10f;
                        game.Rig.yaw = 0f;
                    }
                    if (step % 30 == 0)
                        Log("stairs: " + crowd.RideState(climber.id));
                    if (step == 200)
                        yield return Still("c21-escalera");
                    yield return Capture();
                    if (crowd.Get(climber.id)?.travelTo == null && step > 60)
                        break;
                }
                yield return Still("c22-escalera-arriba");
                Log("after the stairs: room " + crowd.RoomOf(climber.id) + " (wanted " + stairsTop.id + ")");
            }

            // door knocking a cat over
            ModuleInstance doorModule = PlotLogic.ModuleAt(S, 1, 0);
            CatInstance walker = PickCat(IsDoorWalker);
            CatInstance victim = PickCat(IsDoorVictim);
            if (walker != null && victim != null && lobby != null && doorModule != null) {
                // Forces a knock for this scene. The chance is put back to 0.75 at the end, but
                // only if the scene ran.
                crowd.knockChance = 1f;
                // Door x is the door module's column times the cell width; with a width of 4 and
                // column 1 that gives 4. The victim then stands 0.55 past it at mid depth, and the
                // camera aims at the door itself.
                float doorX = doorModule.x * rules.plot.cellWidth;
                crowd.DemoPlace(walker.id, lobby.id, game.View.SquareCenter(lobby, 10, 5) + Vector3.up * 0.5f, 0.3f);
                crowd.DemoPlace(victim.id, doorModule.id, new Vector3(doorX + 0.55f, 0.5f, rules.plot.cellDepth * 0.5f), 12f);
                game.Interaction.ClearSelection();
                game.Rig.follow = null;
                game.Rig.target = new Vector3(doorX, 1.2f, rules.plot.cellDepth * 0.5f);
                game.Rig.distance = 7f;
                game.Rig.pitch = 14f;
                game.Rig.yaw = 0f;
                yield return Frames(30);
                // The walker heads for the module at column 2, row 0, or for the door module if
                // that cell is empty.
                Log("door: " + crowd.DemoTravel(walker.id, PlotLogic.ModuleAt(S, 2, 0)?.id ?? doorModule.id));
                bool knocked = false;
                for (int step = 0; step < 240; step++) {
                    CatCrowd.Agent victimAgent = crowd.Get(victim.id);
                    // Only the first frame that shows the victim flying takes the knock still. The
                    // flag keeps later flying frames from repeating it.
                    if (!knocked && victimAgent != null && victimAgent.flying) {
                        knocked = true;
                        Log("door: knocked over");
                        yield return Still("c31-puerta-golpe");
                    }
                    yield return Capture();
                }
                yield return Still("c32-puerta-mareado");
                if (!knocked)
                    Log("door: no knock");
                crowd.knockChance = 0.75f;
            }

            // cat fight
            CatInstance attacker = PickCat(IsFightStarter);
            CatInstance defender = PickCat(IsFightTarget);
            ModuleInstance arena = PlotLogic.ModuleAt(S, 2, 0);
            if (attacker != null && defender != null && arena != null) {
                // Attacker and defender start two squares apart, at (14, 5) and (16, 5) of the
                // arena module.
                crowd.DemoPlace(attacker.id, arena.id, game.View.SquareCenter(arena, 14, 5) + Vector3.up * 0.5f, 0.5f);
                crowd.DemoPlace(defender.id, arena.id, game.View.SquareCenter(arena, 16, 5) + Vector3.up * 0.5f, 0.5f);
                yield return Frames(5);
                crowd.DemoFight(attacker.id, defender.id);
            } else {
                // Without a full cast or arena, the crowd is asked to start a fight on its own.
                crowd.DemoFightSoon();
            }
            yield return Frames(3);
            // Read three frames later. With no fight by then, the close-up and both fight stills
            // are skipped.
            Vector3? fightAt = crowd.FightAt;
            Log("fight: " + (fightAt.HasValue ? fightAt.Value.ToString("F1") : "none"));
            if (fightAt.HasValue) {
                game.Interaction.ClearSelection();
                game.Rig.follow = null;
                game.Rig.target = fightAt.Value + Vector3.up * 0.5f;
                game.Rig.distance = 5f;
                game.Rig.pitch = 14f;
                game.Rig.yaw = 0f;
                yield return Frames(60);
                yield return Still("c41-pelea");
                // Captures until no fights remain, with a cap of 200 steps.
                for (int step = 0; step < 200 && crowd.Fights > 0; step++)
                    yield return Capture();
                yield return Frames(30);
                yield return Still("c42-pelea-ganador");
            }

            game.Interaction.FocusHouse();
            yield return Frames(30);
            Log("end: frames " + frame);
            capturing = false;
            // Application.Quit has no effect inside the Unity editor.
            Application.Quit();

            // Each role leaves out the cats already cast, so every role gets a different cat.
            bool IsClimberCandidate(CatInstance c) => c != rider;
            // These locals are read when PickCat runs, so each sees the earlier picks as already
            // assigned. A null earlier pick excludes no cat.
            bool IsDoorWalker(CatInstance c) => c != rider && c != climber;
            bool IsDoorVictim(CatInstance c) => c != rider && c != climber && c != walker;
            bool IsFightStarter(CatInstance c) => c != rider && c != climber && c != walker && c != victim;
            bool IsFightTarget(CatInstance c) => c != rider && c != climber && c != walker && c != victim && c != attacker;
        }

        /// <summary>
        /// The first cat in the house, not away or pregnant and with a 3D look, that passes the
        /// filter; null when none does.
        /// </summary>
        private CatInstance PickCat(Func<CatInstance, bool> when) =>
            game.State.cats.FirstOrDefault(c => c.moduleId != null && c.expedition == null && c.pregnancy == null
                                               && game.Crowd.Get(c.id)?.look != null && when(c));
    }
}
