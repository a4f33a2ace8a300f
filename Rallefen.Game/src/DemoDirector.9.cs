/*
 * Runs a scripted demo that sets up a furnished house and then drives the camera, the selection
 * and the cat crowd through a fixed series of scenes, yielding named stills along the way. The
 * scenes cover the house, a room, one cat being petted, then held and dropped, a successful and a
 * failed breeding, a tired cat, a pregnancy, a birth and the bag window. All steps read and change
 * the shared `game.State`, so later scenes depend on cats picked or changed earlier. Every wait on
 * a scene is a bounded loop, so the run carries on and reaches `Application.Quit` even when an
 * expected state never appears.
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
        private IEnumerator Run()
        {
            IGameBackend backend = game.Backend; Interaction inter = game.Interaction; GameState s = game.State; RulesData R = game.Rules;

            yield return null;
            yield return null;
            backend.DebugSetFreeBuild(true);
            // `idx` only counts modules that were actually bought, so the furnish indices stay
            // contiguous when a purchase fails.
            int idx = 0;
            foreach (var (defId, lx, ly) in GameBootstrap.SampleLayout)
            {
                var r = backend.BuyModule(defId, lx, ly);
                if (r.ok) game.Furnish(PlotLogic.Module(s, r.id), idx++);
            }
            backend.DebugAddCookies(20000);
            FillHouse();
            var art = Resources.Load<CatArt>("Cats/CatArt");
            // When the `CatArt` asset is missing, the list is empty and the model reassignment
            // below is skipped.
            var realNumbers = art != null ? art.cats.Select(e => e.number).ToList() : new List<int>();
            Log("models linked: " + realNumbers.Count + ", kitten: " + (art != null && art.kitten != null) + ", clips: " + (art != null && art.controller != null) + ", breeding: " + (art != null ? string.Join("/", art.breedVariants.Select(v => (v.safe ? "safe " : "") + v.name)) : "none"));
            // This requires the sample layout to contain a level-0 "large" module; `First` throws
            // otherwise.
            var room = s.modules.First(m => m.def == "large" && m.level == 0);
            int k = 0;
            foreach (var c in s.cats.Where(c => c.moduleId == null))
                if (realNumbers.Count > 0) { int number = realNumbers[k++ * 7 % realNumbers.Count]; c.def = R.cats.First(d => d.number == number).id; }
            game.AssignIdleCats();

            // Capturing is switched on only here, after setup, and runs at 60 times game speed
            // until the end.
            capturing = true;
            game.timeScale = 60f;
            inter.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(90);
            Log("modelled agents: " + game.Crowd.Modelled + " of " + s.cats.Count(c => c.moduleId != null));
            yield return Still("93-casa-gatos-3d");

            inter.SelectModule(room.id);
            inter.FocusRoom();
            yield return Frames(110);
            yield return Still("87-gatos-3d");

            // This picks the room's cat with the highest friendship; it throws if the room has no
            // cats.
            var star = s.cats.Where(c => c.moduleId == room.id).OrderByDescending(c => c.friendship).First();
            inter.SelectCat(star.id);
            inter.FocusCat();
            yield return Frames(70);
            yield return Still("88-gato-de-cerca");

            game.Hud.Toast(backend.PetCat(star.id).message);
            game.Crowd.Purr(star.id);
            yield return Frames(30);
            yield return Still("89-gato-acariciado");

            inter.FocusRoom();
            // A female is preferred, and any cat in the room is the fallback.
            var held = s.cats.FirstOrDefault(c => c.moduleId == room.id && c.gender == Gender.Female) ?? s.cats.First(c => c.moduleId == room.id);
            inter.SelectCat(held.id);
            game.Crowd.BeginHold(held.id);
            // The hold point sits 1.6 units above the room square at (14, 6). The loop sways it
            // sideways by `sin(i*0.2)*1.5`, so over 40 frames the angle reaches 7.8 radians, a
            // little more than one full swing.
            var heart = game.View.SquareCenter(room, 14, 6) + Vector3.up * 1.6f;
            for (int i = 0; i < 40; i++)
            {
                game.Crowd.HoldAt(held.id, heart + new Vector3(Mathf.Sin(i * 0.2f) * 1.5f, 0.4f, 0));
                yield return Capture();
            }
            yield return Still("90-gato-agarrado");
            game.Crowd.Release(held.id, new Vector3(14, 6, 1), room.id);
            // The "falling" still is taken after the 41st frame of the drop, while the cat is
            // still in the air.
            for (int i = 0; i < 70; i++) { yield return Capture(); if (i == 40) yield return Still("91-gato-cae"); }

            inter.ClearSelection();
            Bag.Add(s, "grilled_fish", 8);
            var female = s.cats.FirstOrDefault(c => c.gender == Gender.Female && c.lifeStage == LifeStage.Adult && !c.couple);
            var male = s.cats.FirstOrDefault(c => c.gender == Gender.Male && c.lifeStage == LifeStage.Adult && !c.couple);
            if (female != null && male != null)
            {
                // One other cat is retired, preferring one without a station since null
                // `stationId` sorts first. This needs at least three cats.
                var spare = s.cats.Where(c => c.id != female.id && c.id != male.id).OrderBy(c => c.stationId == null ? 0 : 1).First(); backend.RetireCat(spare.id);
                // The first breeding is set with `DebugNextBreed(false)` and the "Basic" variant;
                // the second, further down, uses `true` with "Miss".
                backend.DebugNextBreed(false); BreedingScene.NextVariant = "Basic";
                Log("breed: " + backend.Breed(female.id, male.id).message);
                inter.SelectModule(room.id); inter.FocusRoom();
                // This waits up to 300 captured frames for the breeding scene to be staged before
                // taking stills.
                for (int i = 0; i < 300 && !BreedingScene.Staged; i++) yield return Capture();
                yield return Frames(75);
                yield return Still("94-cria-animada");
                yield return Frames(95);
                yield return Still("104-cria-embarazada");
                for (int i = 0; i < 400 && BreedingScene.Playing; i++) yield return Capture();
                inter.SelectCat(female.id);
                inter.FocusCat();
                for (int i = 0; i < 60 && BreedingScene.Busy(female.id); i++) yield return Capture();
                game.Crowd.Stare(female.id, 4.5f);
                yield return Frames(38);
                yield return Still("129-barriga-globo");
                yield return Frames(80);
                yield return Still("102-embarazada");
                yield return Frames(70);
                yield return Still("103-embarazada-camina");
                inter.ClearSelection(); inter.FocusRoom();
            }

            // Modules are scanned in id order for the first one with an idle non-pregnant female
            // and an idle male. With no match, the default tuple leaves `Item1` null.
            var pair = s.modules.OrderBy(m => m.id).Select(m => (Idle(m.id).FirstOrDefault(c => c.gender == Gender.Female && c.pregnancy == null), Idle(m.id).FirstOrDefault(c => c.gender == Gender.Male)))
                                .FirstOrDefault(p => p.Item1 != null && p.Item2 != null);
            if (pair.Item1 != null)
            {
                backend.DebugNextBreed(true); BreedingScene.NextVariant = "Miss";
                Log("breed 2: " + backend.Breed(pair.Item1.id, pair.Item2.id).message);
                inter.SelectModule(pair.Item1.moduleId);
                inter.FocusRoom();
                for (int i = 0; i < 300 && !BreedingScene.Staged; i++) yield return Capture();
                yield return Frames(172);
                yield return Still("97-cria-sin-gatito");
                for (int i = 0; i < 400 && BreedingScene.Playing; i++) yield return Capture();
                yield return Frames(15);
                yield return Still("98-cria-fallo-aviso");
                inter.SelectModule(room.id);
                inter.FocusRoom();
            }

            var tired = s.cats.First(c => c.lifeStage == LifeStage.Adult);
            // `mother` is set only if the first breeding left the chosen female pregnant.
            var mother = female != null && female.pregnancy != null ? female : null;
            tired.tired = true; tired.missedMeals = 2;
            inter.SelectCat(tired.id);
            inter.FocusCat();
            yield return Frames(60);
            yield return Still("92-gato-cansado");
            inter.ClearSelection();
            if (mother != null)
            {
                inter.SelectCat(mother.id);
                inter.FocusCat();
                yield return Frames(30);
                s.friends.Clear();
                // Each pass advances the backend by 3 and yields stills named "130…", "131…" and
                // "132…". Friends are cleared just before this loop.
                for (int n = 0; n < 3; n++) { backend.Tick(3, null); game.Crowd.Stare(mother.id, 2.5f); yield return Frames(55); yield return Still("13" + n + "-embarazada-humor-" + n); }
                var pos = game.Crowd.Position(mother.id);
                game.Crowd.Stage(mother.id, pos);
                // The camera's right vector is flattened onto the ground so the posed cat faces
                // sideways to the view and shows its profile.
                var us = Vector3.ProjectOnPlane(game.Rig.Camera.transform.right, Vector3.up).normalized;
                game.Crowd.Pose(mother.id, pos, Quaternion.LookRotation(us, Vector3.up));
                yield return Frames(25);
                yield return Still("133-embarazada-perfil");
                game.Crowd.Unstage(mother.id, mother.moduleId);
                var other = s.modules.FirstOrDefault(m => m.def == "large" && m.id != mother.moduleId);
                // The walking stills are only taken if a second large module exists and the crowd
                // accepts the visit.
                if (other != null && game.Crowd.VisitRoom(mother.id, other.id))
                {
                    yield return Frames(40);
                    yield return Still("134-embarazada-caminando");
                    yield return Frames(30);
                    yield return Still("135-embarazada-caminando-2");
                }

                // This jumps to 1.5/60 game hours before `bornAt`, and the next loop then waits up
                // to 600 frames for the pregnancy to clear.
                backend.Tick(mother.pregnancy.bornAt - s.gameHours - 1.5 / 60.0, null);
                s.dirt.Clear();
                for (int i = 0; i < 600 && mother.pregnancy != null; i++) yield return Capture();
                // The newest cat with the "kitten" definition is taken as the newborn.
                Log("born: " + (s.cats.LastOrDefault(c => c.def == "kitten") is { } kitten ? R.Cat(kitten.def).name + " in " + kitten.moduleId : "none"));
                yield return Frames(30);
                yield return Still("105a-da-a-luz");
                yield return Frames(42);
                yield return Still("105-nace-junto-a-la-madre");
                yield return Frames(80);
                // The newborn is looked up again here, after the extra frames, and selected only
                // if one exists.
                if (s.cats.LastOrDefault(c => c.def == "kitten") is { } newborn) { inter.SelectCat(newborn.id); inter.FocusCat(); }
                yield return Frames(30);
                yield return Still("106-gatito-recien-nacido");
            }

            inter.ClearSelection();
            Bag.Add(s, "plank", 12); Bag.Add(s, "fish", 6); Bag.Add(s, "coffee", 3); Bag.Add(s, "tool_builder_2", 1); Bag.Add(s, "map", 2);
            game.Hud.DemoBag(-1, "grilled_fish");
            yield return Frames(30);
            yield return Still("136-bolso-pantalla-completa");
            game.Hud.Window = HudWindow.None; inter.FocusHouse();
            yield return Frames(60);
            yield return Still("137-casa-hud-nueva");

            Log("end: frames " + frame);
            // Capturing is switched off before the application quits.
            capturing = false;
            Application.Quit();
        }
    }
}
