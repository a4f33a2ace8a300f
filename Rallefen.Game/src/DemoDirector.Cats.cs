/*
 * Scripts a recorded cat showcase as one long coroutine. It builds the sample house for free, adds
 * cookies, fills it, maps cats to the available 3D models, and then moves the camera and selection
 * between scenes while saving named stills. The scenes cover holding and dropping a cat, two
 * breeding runs, a tired cat, a pregnancy through birth, and the bag screen. Most steps change
 * game.State directly, then wait on Frames, Capture or Still so the view can catch up. Loops that
 * poll BreedingScene or pregnancy state have frame limits, so a scene that never finishes only
 * shortens the wait.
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
        /// Sets capturing around the recorded part and calls Application.Quit at the end, so it is
        /// meant to run once per session.
        /// </summary>
        private IEnumerator RunCats()
        {
            var ctx = game.Backend;
            var intent = game.Interaction;
            var s = game.State;
            var r = game.Rules;

            // Waits two frames before touching the backend, so anything set up during the first
            // frames has run.
            yield return null;
            yield return null;

            ctx.DebugSetFreeBuild(true); // regalado: no mendiga cookies
            // Counts only modules that were actually built, so the furnishing index stays
            // consecutive even when a purchase fails.
            var n = 0;
            foreach (var (item, x, y) in GameBootstrap.SampleLayout)
            {
                var built = ctx.BuyModule(item, x, y);
                if (built.ok)
                {
                    game.Furnish(PlotLogic.Module(s, built.id), n++);
                }
            }
            ctx.DebugAddCookies(20000);
            FillHouse(int.MaxValue);

            var art = Resources.Load<CatArt>("Cats/CatArt");
            // When the art asset is missing the list is empty, and the loop below leaves every
            // cat's def unchanged.
            var models = art != null ? art.cats.Select(e => e.number).ToList() : new List<int>();
            Log("models linked: " + models.Count + ", kitten: " + (art != null && art.kitten != null) + ", clips: " + (art != null && art.controller != null) + ", breeding: " + (art != null ? string.Join("/", art.breedVariants.Select(v => (v.safe ? "safe " : "") + v.name)) : "none"));
            // First throws if the sample layout produced no level-0 "large" module, so the whole
            // run depends on the layout containing one.
            var room = s.modules.First(m => m.def == "large" && m.level == 0);
            var i = 0;
            foreach (var c in s.cats.Where(c => c.stationId != null))
            {
                if (models.Count > 0)
                {
                    // Steps through the model list with stride 7: with 5 models, i = 0,1,2,3 gives
                    // indices 0,2,4,1. The First below throws if a model number has no matching
                    // cat definition.
                    var n2 = models[(i++ * 7) % models.Count];
                    c.def = r.cats.First(d => d.number == n2).id;
                }
            }
            // Runs after the defs change, so idle cats are placed with their new definitions.
            game.AssignIdleCats();

            capturing = true;
            // Runs game time 60 times faster, so movement and pregnancies advance visibly within
            // the frame waits.
            game.timeScale = 60;
            intent.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(90);
            Log("modelled agents: " + game.Crowd.Modelled + " of " + s.cats.Count(c => c.moduleId != null));
            yield return Still("93-casa-gatos-3d");

            // La habitacion grande, de cerca, con los gatos del modelo
            intent.SelectModule(room.id);
            intent.FocusRoom();
            yield return Frames(110);
            yield return Still("87-gatos-3d");

            // The first cat with a job, in s.cats order.
            var star = s.cats.First(c => c.stationId != null);
            intent.SelectCat(star.id);
            intent.FocusCat();
            yield return Frames(70);
            yield return Still("88-gato-de-cerca");

            // Shows the pet result's message as a toast, and Purr plays the matching crowd
            // reaction on the same cat.
            game.Hud.Toast(ctx.PetCat(star.id).message, null);
            game.Crowd.Purr(star.id);
            yield return Frames(30);
            yield return Still("89-gato-acariciado");

            // Manos: agarrar, llevar y soltar
            intent.FocusRoom();
            // Takes the first cat without a station; First throws if every cat is working.
            var held = s.cats.First(c => c.stationId == null);
            intent.SelectCat(held.id);
            game.Crowd.BeginHold(held.id);
            // The hold point is 1.6 units above square (14, 6) of the big room.
            var lift = game.View.SquareCenter(room, 14, 6) + Vector3.up * 1.6f;
            for (var f = 0; f < 40; f++)
            {
                // Adds 0.4 units of height and sways x by up to 1.5 units. Sin(f * 0.2) repeats
                // about every 31 frames, so the 40 frames show a bit more than one swing.
                game.Crowd.HoldAt(held.id, lift + new Vector3(Mathf.Sin(f * 0.2f) * 1.5f, 0.4f, 0f));
                yield return Capture();
            }
            yield return Still("90-gato-agarrado");

            // Drops the cat at the same square it was held over, inside the big room.
            game.Crowd.Release(held.id, new Vector3(14, 6, 1), room.id);
            for (var f = 0; f < 70; f++)
            {
                yield return Capture();
                // Takes the falling still 40 frames into the drop while the loop keeps capturing
                // up to 70.
                if (f == 40) yield return Still("91-gato-cae");
            }

            intent.ClearSelection();

            Bag.Add(s, "grilled_fish", 8);
            // Both parents must be idle. If either is missing, this breeding scene is skipped, and
            // so is the later pregnancy section, since mother stays null.
            var female = s.cats.FirstOrDefault(c => c.stationId == null && c.sex == Sex.Female);
            var male = s.cats.FirstOrDefault(c => c.stationId == null && c.sex == Sex.Male);
            if (female != null && male != null)
            {
                // Retired cats sort before ones with a stationId, so an idle cat goes first.
                // First() throws if no other idle cat exists.
                var leaver = s.cats.Where(c => c != female && c != male && c.stationId == null).OrderBy(c => c.stationId != null ? 1 : 0).First();
                ctx.RetireCat(leaver.id); // libera un sitio: la camada entra entera
                // The debug flag and the scene variant are both set before Breed is called.
                ctx.DebugNextBreed(false);
                BreedingScene.NextVariant = "Basic";
                Log("breed: " + ctx.Breed(female.id, male.id).message);
                intent.SelectModule(room.id);
                intent.FocusRoom();
                // Waits at most 300 frames for the breeding scene to be staged, then 400 more at
                // most while it plays.
                for (var f = 0; f < 300 && !BreedingScene.Staged; f++) yield return Capture();
                yield return Frames(75);
                yield return Still("94-cria-animada");
                yield return Frames(95);
                yield return Still("104-cria-embarazada");
                for (var f = 0; f < 400 && BreedingScene.Playing; f++) yield return Capture();
                intent.SelectCat(female.id);
                intent.FocusCat();
                // Waits up to 60 frames for the female to be free before the close-up stare.
                for (var f = 0; f < 60 && BreedingScene.Busy(female.id); f++) yield return Capture();
                game.Crowd.Stare(female.id, 4.5f);
                yield return Frames(38);
                yield return Still("129-barriga-globo");
                yield return Frames(80);
                yield return Still("102-embarazada");
                yield return Frames(70);
                yield return Still("103-embarazada-camina");

                intent.ClearSelection();
                intent.FocusRoom();
            }

            // Rooms holding an idle cat sort last (9), rooms with a "cay" cat sort first (0), and
            // the rest sit between (1). The first room with both a working "cay" and a "mega"
            // cat of the other sex is used. If none has both, the default tuple leaves pa null
            // and this breed is skipped.
            var again = s.modules
                .OrderBy(m => s.cats.Any(c => c.moduleId == m.id && c.stationId == null) ? 9 : (s.cats.Any(c => c.moduleId == m.id && c.def == "cay") ? 0 : 1))
                .SelectMany(m => s.cats.Where(c => c.moduleId == m.id && c.def == "cay" && c.stationId != null)
                    .Select(pa => (pa, pm: s.cats.FirstOrDefault(c => c.moduleId == m.id && c.def == "mega" && c.sex != pa.sex))))
                .FirstOrDefault(p => p.pa != null && p.pm != null);
            if (again.pa != null)
            {
                // This run uses the other debug flag value and the "Miss" variant. The stills are
                // taken at fixed frame offsets after staging.
                ctx.DebugNextBreed(true);
                BreedingScene.NextVariant = "Miss";
                Log("breed 2: " + ctx.Breed(again.pa.id, again.pm.id).message);
                intent.SelectModule(again.pa.moduleId);
                intent.FocusRoom();
                for (var f = 0; f < 300 && !BreedingScene.Staged; f++) yield return Capture();
                yield return Frames(172);
                yield return Still("97-cria-sin-gatito");
                for (var f = 0; f < 400 && BreedingScene.Playing; f++) yield return Capture();
                yield return Frames(15);
                yield return Still("98-cria-fallo-aviso");
                intent.SelectModule(room.id);
                intent.FocusRoom();
            }

            // First throws unless at least one idle cat other than the breeding pair exists; with
            // null parents the inequality tests simply pass.
            var tired = s.cats.First(c => c.stationId == null && c != female && c != male);
            // The birth section only runs if the first breeding left the female with a pregnancy.
            var mother = female != null && female.pregnancy != null ? female : null;
            tired.tired = true;
            tired.missedMeals = 2;
            intent.SelectCat(tired.id);
            intent.FocusCat();
            yield return Frames(60);
            yield return Still("92-gato-cansado");

            intent.ClearSelection();
            if (mother != null)
            {
                intent.SelectCat(mother.id);
                intent.FocusCat();
                yield return Frames(30);
                // Empties the friends list before the three mood stills. Each pass advances time
                // with Tick(3) and names its still "130…", "131…", "132…".
                s.friends.Clear();

                for (var e = 0; e < 3; e++)
                {
                    ctx.Tick(3, null);
                    game.Crowd.Stare(mother.id, 2.5f);
                    yield return Frames(55);
                    yield return Still("13" + e + "-embarazada-humor-" + e);
                }

                var at = game.Crowd.Position(mother.id);
                game.Crowd.Stage(mother.id, at);
                // Flattens the camera's right vector onto the ground, so posing the mother to face
                // along it shows her side-on.
                var side = Vector3.ProjectOnPlane(game.Rig.Camera.transform.right, Vector3.up).normalized;
                game.Crowd.Pose(mother.id, at, Quaternion.LookRotation(side, Vector3.up));
                yield return Frames(25);
                yield return Still("133-embarazada-perfil");

                // Looks for a target in another room below level 5 that can hold cats.
                // If none exists or the visit is refused, the walking stills are skipped.
                var visitee = s.modules.FirstOrDefault(m => m.id != mother.moduleId && m.level < 5 && PlotLogic.CatCapacity(r, m) > 0);
                // The mother is unstaged before the visit attempt, whether or not a target room
                // exists.
                game.Crowd.Unstage(mother.id, mother.moduleId);
                if (visitee != null && game.Crowd.VisitRoom(mother.id, visitee.id))
                {
                    yield return Frames(40);
                    yield return Still("134-embarazada-caminando");
                    yield return Frames(30);
                    yield return Still("135-embarazada-caminando-2");
                }

                // Advances time to 0.025 hours before the birth time: bornAt 50 and gameHours 41
                // give Tick(8.975). The birth then plays live, with up to 600 frames of capture
                // until pregnancy clears.
                ctx.Tick(mother.pregnancy.bornAt - s.gameHours - 0.025, null);
                s.dirt.Clear();
                for (var f = 0; f < 600 && mother.pregnancy != null; f++) yield return Capture();
                // The newest idle cat in the mother's room is taken to be the newborn.
                Log("born: " + (s.cats.LastOrDefault(c => c.moduleId == mother.moduleId && c.stationId == null) is { } born ? r.Cat(born.def).name + " in " + born.moduleId : "none"));
                yield return Frames(30);
                yield return Still("105a-da-a-luz");
                yield return Frames(42);
                yield return Still("105-nace-junto-a-la-madre");
                yield return Frames(80);
                // Repeats the newborn lookup after the extra frames, so the kitten is selected
                // only if it is still idle in the mother's room.
                if (s.cats.LastOrDefault(c => c.moduleId == mother.moduleId && c.stationId == null) is { } kitten)
                {
                    intent.SelectCat(kitten.id);
                    intent.FocusCat();
                }
                yield return Frames(30);
                yield return Still("106-gatito-recien-nacido");
            }

            intent.ClearSelection();
            Bag.Add(s, "plank", 12);
            Bag.Add(s, "fish", 6);
            Bag.Add(s, "coffee", 3);
            Bag.Add(s, "tool_builder_2", 1);
            Bag.Add(s, "map", 2);
            // Opens the bag screen with grilled_fish as the item shown, after stocking the bag
            // with the other items.
            game.Hud.DemoBag(-1, "grilled_fish");
            yield return Frames(30);
            yield return Still("136-bolso-pantalla-completa");

            // Vuelta a la casa
            game.Hud.Window = HudWindow.None;
            intent.FocusHouse();
            yield return Frames(60);
            yield return Still("137-casa-hud-nueva");

            // Logs the total number of captured frames before capture stops and the application
            // quits.
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }
    }
}
