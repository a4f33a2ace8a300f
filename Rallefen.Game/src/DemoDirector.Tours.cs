/*
 * Two coroutines script a recorded demo of the sample house. Each buys and furnishes every layout
 * entry with free building on, then funds the house, fills it, assigns idle cats and clears
 * friends. After that they move the camera and wait on agent or station states before taking named
 * stills. RoutineTour follows single cats through jobs and needs, then cuts services to provoke
 * scared reactions. StationLevelsTour sets every module to room levels 1 to 3 and frames each
 * profession's station. Both set capturing only after setup and clear it just before quitting the
 * application.
 */
using System;
using System.Collections;
using System.Linq;

using Rallefen.Core;

using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector
    {
        /// <summary>
        /// Builds the sample house, then follows one cat per job and per daily need
        /// (litter box, nap, water, meal) and ends with a power cut scare.
        /// </summary>
        IEnumerator RoutineTour()
        {
            var backend = game.Backend;
            var S = game.State;
            // Two empty yields let two frames pass before any building starts.
            yield return null;
            yield return null;

            // Free build is switched on only around the layout purchases and switched off right
            // after them.
            backend.DebugSetFreeBuild(true);
            int furnished = 0;
            foreach (var (type, x, z) in GameBootstrap.SampleLayout)
            {
                var bought = backend.BuyModule(type, x, z);
                // Only successful purchases are furnished, and the counter advances only for
                // those. If the second entry fails, the third entry is furnished with index 1.
                if (bought.ok)
                {
                    game.Furnish(PlotLogic.Module(S, bought.id), furnished++);
                }
            }
            backend.DebugSetFreeBuild(false);
            backend.DebugAddCookies(20000d);
            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            foreach (var cat in S.cats)
            {
                cat.tired = false;
                cat.stressed = false;
                cat.restUntil = 0d;
            }
            foreach (var cat in S.cats)
            {
                var profession = ProfessionOf(cat);
                if (profession.HasValue)
                {
                    // Math.Max raises a tool count of 0 to 1 and leaves higher counts alone. Each
                    // cat with a profession ends up holding at least one tool for it, and cats
                    // without one are skipped.
                    cat.tools[(int)profession.Value] = Math.Max(1, cat.tools[(int)profession.Value]);
                }
            }
            backend.DebugAddCookies(0d);
            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(90);

            // The still name comes from the enum value plus one and the lowercase name. A
            // profession Crafter with value 2 would give r3-crafter-en-su-estacion.
            foreach (var p in new[] { Profession.Baker, Profession.Crafter })
            {
                var worker = FindCat(c => HasProfession(c, p));
                if (worker == null)
                {
                    // A profession with no matching cat is logged and skipped, and the tour
                    // carries on.
                    Log($"no {p}");
                    continue;
                }
                yield return FollowCat(worker, 120, $"r{(int)p + 1}-{p.ToString().ToLowerInvariant()}-en-su-estacion", 0f);
                LogCat(worker, p.ToString());
            }

            // The cook gets one follow and two 130-frame waits, producing three stills in order:
            // chop, stir and serve.
            var cook = FindCat(IsCook);
            if (cook != null)
            {
                yield return FollowCat(cook, 100, "r31-cocinero-pica", 0f);
                LogCat(cook, "Cook chop");
                yield return Frames(130);
                yield return Still("r32-cocinero-cocina");
                LogCat(cook, "Cook stir");
                yield return Frames(130);
                yield return Still("r33-cocinero-sirve");
                LogCat(cook, "Cook serve");
            }

            var recycler = FindCat(IsRecycler);
            if (recycler != null)
            {
                // The null-conditional skips clearing when the recycler has no work station.
                WorkStation(recycler)?.queue.Clear();
                backend.DebugAddCookies(0d);
                yield return FollowCat(recycler, 150, "r41-reciclador-barre", 0f);
                // The agent is fetched once and read again after 150 more frames, so the second
                // log shows how the same agent's room and act have changed. Reads stay null-safe
                // throughout.
                var agent = game.Crowd.Get(recycler.id);
                Log($"recycler: room {agent?.room}, working {agent?.working}, act {agent?.act ?? "-"}, sweep {agent?.sweep}");
                yield return Frames(150);
                yield return Still("r42-reciclador-otra-sala");
                Log("recycler later: room " + agent?.room + ", act " + (agent?.act ?? "-"));
            }

            var explorer = FindCat(IsExplorer);
            if (explorer != null)
            {
                var agent = game.Crowd.Get(explorer.id);
                yield return FollowCat(explorer, 40, null, 0f);
                // The message is logged whether or not the expedition starts.
                Log("expedition: " + backend.StartExpedition(explorer.id, 1, new string[0]).message);
                yield return Frames(45);
                yield return Still("r51-explorador-empaca");
                // Waits at most 900 frames for leaving to reach 4, and stops early if there is no
                // agent. A status line is logged on frames 0, 90 and so on up to 810, which is at
                // most ten lines.
                for (int i = 0; i < 900 && agent != null && agent.leaving < 4; i++)
                {
                    if (i % 90 == 0)
                    {
                        Log($"explorer: leaving {agent.leaving}, wait {agent.wait:F1}, path {agent.pathIndex}/{agent.path.Count}, gaze {agent.gaze:F1}, room {agent.room}");
                    }
                    yield return Capture();
                }
                Log($"explorer: leaving {agent?.leaving}, room {agent?.room}, at {agent?.go.transform.position:F1}");
                // Following stops once the explorer has gone, and the camera moves to the lobby
                // room if one exists.
                game.Rig.follow = null;
                var lobby = Navigation.Lobby(S);
                if (lobby != null)
                {
                    game.Interaction.SelectModule(lobby.id);
                    game.Interaction.FocusRoom();
                }
                yield return Frames(45);
                yield return Still("r52-explorador-salio");
                game.Interaction.ClearSelection();
            }

            // The list of home cats is taken once, before the litter box and nap demos start. The
            // potty and nap picks come from this same snapshot, using different predicates.
            var homeCats = S.cats.Where(IsAtHome).ToList();
            var potty = homeCats.FirstOrDefault(IsPottyCandidate);
            if (potty != null)
            {
                game.Crowd.DemoPotty(potty.id, null);
                var agent = game.Crowd.Get(potty.id);
                yield return FollowCat(potty, 20, null, 0f);
                // Waits up to 300 frames for the act to become Poop. The still is taken after the
                // wait even if that act never appears.
                for (int i = 0; i < 300 && agent.act != "Poop"; i++)
                {
                    yield return Capture();
                }
                yield return Frames(30);
                yield return Still("r61-arenero");
                Log("litter box: act " + (agent.act ?? "-"));
            }

            var napper = homeCats.FirstOrDefault(IsNapCandidate);
            if (napper != null)
            {
                game.Crowd.DemoNap(napper.id);
                var agent = game.Crowd.Get(napper.id);
                yield return FollowCat(napper, 20, null, 0f);
                // Waits up to 300 frames for napping to become true before the still.
                for (int i = 0; i < 300 && !agent.napping; i++)
                {
                    yield return Capture();
                }
                yield return Frames(60);
                yield return Still("r62-siesta");
                Log($"nap: napping {agent.napping}");
            }

            var lobbyId = Navigation.Lobby(S)?.id;
            // lobbyId is null when there is no lobby. A cat in the lobby is preferred, with a
            // hungry cat as the fallback.
            var eater = FindCat(c => IsInRoom(c, lobbyId)) ?? FindCat(IsHungry);
            if (eater != null)
            {
                // The same cat is sent for water first and then a meal. Each step waits up to 300
                // frames for Drink or Eat before its still.
                game.Crowd.DemoMealBreak(eater.id, "water");
                var agent = game.Crowd.Get(eater.id);
                yield return FollowCat(eater, 20, null, 0f);
                for (int i = 0; i < 300 && agent.act != "Drink"; i++)
                {
                    yield return Capture();
                }
                yield return Frames(40);
                yield return Still("r63-bebe");
                Log("drink: act " + (agent.act ?? "-"));
                game.Crowd.DemoMealBreak(eater.id, "meal");
                for (int i = 0; i < 300 && agent.act != "Eat"; i++)
                {
                    yield return Capture();
                }
                yield return Frames(40);
                yield return Still("r64-come");
                Log("eat: act " + (agent.act ?? "-"));
            }

            game.Rig.follow = null;
            game.Interaction.FocusHouse();
            yield return Frames(40);

            // Services stay off for 20 frames before the still. The count of agents in the Scared
            // act is logged, and services come back on after 60 more frames.
            S.servicesOn = false;
            yield return Frames(20);
            yield return Still("r71-susto-sin-luz");
            int scared = game.Crowd.Agents.Count(a => a.act == "Scared");
            Log($"scared: {scared}");
            yield return Frames(60);
            S.servicesOn = true;
            yield return Frames(40);

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Builds the sample house and shows every job station at room levels 1 to 3,
        /// waiting for each station to leave its idle state before taking the still.
        /// </summary>
        IEnumerator StationLevelsTour()
        {
            var backend = game.Backend;
            var S = game.State;
            yield return null;
            yield return null;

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
            // All recipes and 50 materials are added so stations have what they need at every
            // level.
            backend.DebugLearnAllRecipes();
            backend.DebugAddMaterials(50);
            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            PrepareCats();
            capturing = true;
            // Time runs 60 times faster here, so stations move out of Idle within the wait loops
            // below.
            game.timeScale = 60f;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();

            var professions = new[]
            {
                Profession.Baker, Profession.Cook, Profession.Crafter, Profession.Recycler, Profession.Explorer,
            };
            // styles[level - 1] maps level 1, 2 and 3 to vieja, madera and tecno, and names the
            // house still, for example s20-casa-madera at level 2.
            var styles = new[] { "vieja", "madera", "tecno" };
            for (int level = 1; level <= 3; level++)
            {
                foreach (var module in S.modules)
                {
                    // Every module gets the same room level. PrepareCats and ForceRebuild then run
                    // again so cats and the view match that level.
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
                    // The search runs first with true and falls back to false only if no module
                    // matched. It takes the first matching item in the first matching module, in
                    // S.modules order.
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

                    if (p == Profession.Explorer)
                    {
                        // An expedition is started only for a cat working at this station that has
                        // none running. Other professions skip this step.
                        var explorer = S.cats.FirstOrDefault(c => WorksAt(c, station));
                        if (explorer != null && explorer.expedition == null)
                        {
                            Log("expedition: " + backend.StartExpedition(explorer.id, 1, new string[0]).message);
                        }
                    }

                    game.Interaction.SelectStation(station.id);
                    var anchor = game.View.ItemTransform(station.id);
                    game.Rig.follow = null;
                    // Following is cleared so the rig holds a fixed shot: 0.7 above the station,
                    // distance 4.2, pitch 14 and yaw 0.
                    game.Rig.target = anchor.position + Vector3.up * 0.7f;
                    game.Rig.distance = 4.2f;
                    game.Rig.pitch = 14f;
                    game.Rig.yaw = 0f;
                    yield return Frames(30);

                    // Waits up to 120 frames while the station reports Idle. A null state ends the
                    // wait at once and is logged as primitive.
                    for (int i = 0; i < 120 && game.View.StationState(station.id) == "Idle"; i++)
                    {
                        yield return Capture();
                    }
                    yield return Frames(60);
                    // The log label uses level minus one, so room level 1 prints as L0.
                    Log($"L{level - 1} {p}: {game.View.StationState(station.id) ?? "primitive"}, room level {room.roomLevel}");
                    // At level 2, a profession with value 1 named Cook would give s22-cook-madera.
                    yield return Still($"s{level}{(int)p + 1}-{p.ToString().ToLowerInvariant()}-{styles[level - 1]}");
                }
            }

            // Selection is cleared and the whole house is focused before the last frames, then
            // capturing stops and the application quits.
            game.Interaction.ClearSelection();
            game.Interaction.FocusHouse();
            yield return Frames(30);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }
    }
}
