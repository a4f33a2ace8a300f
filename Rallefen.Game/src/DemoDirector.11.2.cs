/*
 * Two coroutines script screenshot sessions over the shared game object. Both first buy and
 * furnish the sample layout with free building on, then turn it off, add cookies, fill the house
 * and assign idle cats. After that, capturing stays true until just before the app quits. Run goes
 * through several scenes in turn: stations, the cook, the recycler, an expedition, personal needs
 * and a power cut. RunStyles steps every module through room levels 1 to 3 and frames one station
 * per work profession at each level. Each step waits a fixed number of yielded frames, or polls
 * agent or station state with a frame cap, so a state that never arrives cannot hang the session.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    /// <summary>
    /// Scripted demo sessions for the screenshot set: builds a sample house, fills it,
    /// shows the cats at their stations, on an outing and with their needs, captures
    /// frames, and quits.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        private IEnumerator Run()
        {
            IGameBackend backend = game.Backend;
            GameState state = game.State;
            Rules rules = game.Rules;

            yield return null;
            yield return null;

            // The sample lot.
            backend.DebugSetFreeBuild(true);
            // z only increases when a purchase succeeds, so furnished modules get consecutive
            // indices even if some layout entries fail to buy.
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
            // Clearing friends here comes after the cats are assigned but before any capture, so
            // no shot shows them.
            state.friends.Clear();     // no characters to cluster around
            foreach (var cat in state.cats)
            {
                // Resetting tired, stressed and restUntil lets every cat start in a working state,
                // not resting, when the shots begin.
                cat.tired = false;
                cat.stressed = false;
                cat.restUntil = 0;
            }
            foreach (var cat in state.cats)
            {
                Profession? work = rules.WorkProfession(cat);
                // Raises the tool count for the cat's work profession to at least 1: a count of 0
                // becomes 1, while 3 stays 3. Cats without a work profession are left untouched.
                if (work != null) cat.tools[(int)work] = Math.Max(1, cat.tools[(int)work]);
            }
            backend.DebugAddCookies(0);

            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(90);

            // --- r20: from the bin, every station ---
            Profession[] trades = { Profession.Cook, Profession.Nurse };
            foreach (Profession p in trades)
            {
                // Picks the first active, non-exiled cat of each trade. If there is none, the
                // trade is logged and skipped, so the rest of the session still runs.
                CatInstance? c = state.cats.FirstOrDefault(x => rules.Profession(x) == p && !x.inactive && !x.exile);
                if (c == null) { Log($"no {p}"); continue; }
                // The file prefix is the profession's numeric value plus one, followed by its
                // lower-cased name.
                yield return CameraToBin(c, 120, $"r{(int)p + 1}-{p.ToString().ToLowerInvariant()}-en-su-estacion");
                Report(c, p.ToString());
            }

            // --- r30: the cook at work ---
            CatInstance? chef = state.cats.FirstOrDefault(c => rules.Profession(c) == Profession.Cook);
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
            CatInstance? recycle = state.cats.FirstOrDefault(c => rules.Profession(c) == Profession.Recycler);
            if (recycle != null)
            {
                // Clears the queue of the recycler's station, if it has one, before the camera
                // moves to the cat.
                StationOf(recycle)?.queue.Clear();
                backend.DebugAddCookies(0);
                yield return CameraToBin(recycle, 150, "r41-reciclador-barre");
                // The agent reference is kept, so the second log after 150 frames reads the same
                // agent's current room and act.
                CatCrowd.Agent? ra = game.Crowd.Get(recycle.id);
                Log($"recycler: room {ra?.room}, working {ra?.working}, act {ra?.act ?? "-"}, sweep {ra?.sweep}");
                yield return Frames(150);
                yield return Still("r42-reciclador-otra-sala");
                Log($"recycler later: room {ra?.room}, act {ra?.act ?? "-"}");
            }

            // --- r50: expedition ---
            CatInstance? explorer = state.cats.FirstOrDefault(c => rules.Profession(c) == Profession.Explorer);
            if (explorer != null)
            {
                CatCrowd.Agent? a = game.Crowd.Get(explorer.id);
                yield return CameraToBin(explorer, 40);
                Log($"expedition: {backend.StartExpedition(explorer.id, 1, new string[0]).message}");
                yield return Frames(45);
                yield return Still("r51-explorador-empaca");
                // Captures for at most 900 frames, ending early once leaving reaches 4 or if the
                // explorer has no agent. With f % 90 this logs at most 10 progress lines.
                for (int f = 0; f < 900 && a != null && a.leaving < 4; f++)
                {
                    if (f % 90 == 0)
                        Log($"explorer: leaving {a.leaving}, wait {a.wait:F1}, path {a.pathIndex}/{a.path.Count}, gaze {a.gaze:F1}, room {a.room}");
                    yield return Capture();
                }
                Log($"explorer: leaving {a?.leaving}, room {a?.room}, at {a?.go.transform.position:F1}");
                // Stops following the departed explorer and frames the lobby room instead, if one
                // exists, for the "left" shot.
                game.Rig.follow = null;
                ModuleInstance? lobby = Navigation.Lobby(state);
                if (lobby != null) { game.Interaction.SelectModule(lobby.id); game.Interaction.FocusRoom(); }
                yield return Frames(45);
                yield return Still("r52-explorador-salio");
                game.Interaction.ClearSelection();
            }

            // --- r60: every personal need, one demonstration each ---
            List<CatInstance> homebodies = state.cats.Where(CatCrowd.CanRest).ToList();
            // The potty cat must have progress above 1.
            CatInstance? potty = homebodies.FirstOrDefault(c => !c.inactive && !c.exile && c.progress > 1);
            if (potty != null)
            {
                game.Crowd.DemoPotty(potty.id);
                CatCrowd.Agent? a = game.Crowd.Get(potty.id);
                yield return CameraToBin(potty, 20);
                // Polls each frame, up to 300 frames, until the agent's act becomes "Poop", then
                // waits 30 more frames before the still.
                for (int f = 0; f < 300 && a!.act != "Poop"; f++) yield return Capture();
                yield return Frames(30);
                yield return Still("r61-arenero");
                Log($"litter box: act {a!.act ?? "-"}");
            }
            // Excluding the potty cat makes sure the nap is shown by a different cat.
            CatInstance? sleepy = homebodies.FirstOrDefault(c => c != potty && !c.inactive && !c.exile);
            if (sleepy != null)
            {
                game.Crowd.DemoNap(sleepy.id);
                CatCrowd.Agent? a = game.Crowd.Get(sleepy.id);
                yield return CameraToBin(sleepy, 20);
                for (int f = 0; f < 300 && !a!.napping; f++) yield return Capture();
                yield return Frames(60);
                yield return Still("r62-siesta");
                Log($"nap: napping {a!.napping}");
            }
            var lobbyId = Navigation.Lobby(state)?.id;
            // Prefers a cat with progress strictly between 2 and 6. If none qualifies, it falls
            // back to the first active, non-exiled cat.
            CatInstance? thirsty = state.cats.FirstOrDefault(c => !c.inactive && !c.exile
                                      && c.progress > 2 && c.progress < 6)
                                   ?? state.cats.FirstOrDefault(c => !c.inactive && !c.exile);
            if (thirsty != null)
            {
                game.Crowd.DemoMealBreak(thirsty.id, "water");
                CatCrowd.Agent? a = game.Crowd.Get(thirsty.id);
                yield return CameraToBin(thirsty, 20);
                for (int f = 0; f < 300 && a!.act != "Drink"; f++) yield return Capture();
                yield return Frames(40);
                yield return Still("r63-bebe");
                Log($"drink: act {a!.act ?? "-"}");
                // The same cat and agent are reused, so the meal shot follows the drink shot. Each
                // wait is capped at 300 frames.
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
            // Counts every crowd agent whose act is "Scared" at the moment after the still.
            int scared = game.Crowd.Agents.Count(x => x.act == "Scared");
            Log($"scared: {scared}");
            yield return Frames(60);
            state.servicesOn = true;
            yield return Frames(40);
            Log($"end: frames {frame}");
            capturing = false;
            Application.Quit();
        }

        private IEnumerator RunStyles()
        {
            IGameBackend backend = game.Backend;
            GameState state = game.State;
            Rules rules = game.Rules;

            yield return null;
            yield return null;

            backend.DebugSetFreeBuild(true);
            int z = 0;
            foreach ((string kind, int gx, int gz) in GameBootstrap.SampleLayout)
            {
                OpResult bought = backend.BuyModule(kind, gx, gz);
                if (bought.ok) game.Furnish(PlotLogic.Module(state, bought.id)!, z++);
            }
            backend.DebugSetFreeBuild(false);
            backend.DebugAddCookies(20000);
            // Unlike Run, this also learns all recipes and adds materials before filling the
            // house.
            backend.DebugLearnAllRecipes();
            backend.DebugAddMaterials(50);
            FillHouse(int.MaxValue);
            game.AssignIdleCats();
            state.friends.Clear();
            Refresh();
            capturing = true;
            // The game runs at 60 times speed here, so station states change within the frame
            // budgets below.
            game.timeScale = 60f;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();

            string[] styleNames = { "vieja", "madera", "tecno" };
            for (int lvl = 1; lvl <= 3; lvl++)
            {
                // Every module is set to the same level, then the view is force-rebuilt, so all
                // stations show that level's style together.
                foreach (ModuleInstance m in state.modules) m.roomLevel = lvl;
                Refresh();
                game.View.ForceRebuild();
                game.Hud.Toast($"Nivel de habitación {lvl}: estaciones {styleNames[lvl - 1]}");
                game.Interaction.FocusHouse();

                yield return Frames(60);
                yield return Still($"s{lvl}0-casa-{styleNames[lvl - 1]}");
                Profession[] work = { Profession.Cook, Profession.Artist, Profession.Nurse,
                                      Profession.Recycler, Profession.Explorer };
                foreach (Profession p in work)
                {
                    ModuleInstance? host = null;
                    ItemInstance? station = null;
                    foreach (bool pass in new[] { true, false })
                    {
                        foreach (ModuleInstance m in state.modules)
                        {
                            // A candidate item must pass FitsStation, map to profession p, and
                            // already have a non-null station state in the view. The first match
                            // across modules wins, and its module becomes host.
                            station = m.items.FirstOrDefault(i => FitsStation(i) &&
                                                                 rules.WorkProfession(i.kind) == p &&
                                                                 game.View.StationState(i.id) != null &&
                                                                 pass);
                            if (station != null) { host = m; break; }
                        }
                        if (station != null) break;
                    }
                    // Professions without a matching station are logged and skipped for this
                    // level.
                    if (station == null) { Log($"no {p} station with a cat"); continue; }

                    if (p == Profession.Explorer)
                    {
                        // The explorer's station only works while it is out, so start an outing.
                        CatInstance? cat = state.cats.FirstOrDefault(c => rules.Profession(c) == p);
                        // An outing is only started when the cat is not already on one. This
                        // matters from level 2 on, when the cat may still be away.
                        if (cat != null && cat.expedition == null)
                            Log($"expedition: {backend.StartExpedition(cat.id, 1, new string[0]).message}");
                    }
                    game.Interaction.SelectStation(station.id);
                    Transform stationXf = game.View.ItemTransform(station.id);
                    game.Rig.follow = null;
                    // Places the camera target 0.7 units above the station, 4.2 units away, at
                    // pitch 14 and yaw 0, with follow cleared so the target is used.
                    game.Rig.target = stationXf.position + Vector3.up * 0.7f;
                    game.Rig.distance = 4.2f;
                    game.Rig.pitch = 14f;
                    game.Rig.yaw = 0f;
                    yield return Frames(30);
                    // Waits at most 120 captured frames for the station to leave "Idle", then 60
                    // more before the still.
                    for (int f = 0; f < 120 && game.View.StationState(station.id) == "Idle"; f++)
                        yield return Capture();
                    yield return Frames(60);
                    // The log labels levels from zero (level 1 logs L0) and prints "primitive"
                    // when the view reports no station state.
                    Log($"L{lvl - 1} {p}: {game.View.StationState(station.id) ?? "primitive"}, room level {host!.roomLevel}");
                    // For example, level 2 with Nurse produces "s2" followed by Nurse's numeric
                    // value plus one, "-nurse-madera".
                    yield return Still($"s{lvl}{(int)p + 1}-{p.ToString().ToLowerInvariant()}-{styleNames[lvl - 1]}");
                    host = null;
                }
            }
            game.Interaction.ClearSelection();
            game.Interaction.FocusHouse();
            yield return Frames(30);
            Log($"end: frames {frame}");
            capturing = false;
            Application.Quit();
        }
    }
}
