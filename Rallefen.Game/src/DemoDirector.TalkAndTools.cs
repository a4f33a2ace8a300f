/*
 * Two coroutines drive scripted demo runs over a populated house, pausing with Frames and marking
 * named Still points between scene changes. Both wait two frames, turn on free build, buy every
 * module of the sample layout and furnish the ones that succeed, add cookies and call FillHouse,
 * then set capturing before stepping through their scenes. At the end each clears capturing and
 * calls Application.Quit. RunTalk stages speech bubbles, conversations, cat needs, petting,
 * breeding and a rising complaint chorus; RunTools equips each profession's tool levels one to
 * five on a single cat at a time. Both share the game's backend, state, crowd and camera rig.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        IEnumerator RunTalk()
        {
            var backend = game.Backend;
            var interaction = game.Interaction;
            var S = game.State;
            var R = game.Rules;
            yield return null;
            yield return null;
            backend.DebugSetFreeBuild(true);
            int placed = 0;
            foreach (var (def, row, col) in GameBootstrap.SampleLayout)
            {
                var b = backend.BuyModule(def, row, col);
                // placed only advances on a successful purchase, so furnishing indexes run 0, 1,
                // 2… over the bought modules with no gaps left by failed buys.
                if (b.ok) game.Furnish(PlotLogic.Module(S, b.id), placed++);
            }
            backend.DebugAddCookies(20000.0);
            FillHouse(int.MaxValue);
            var art = Resources.Load<CatArt>("Cats/CatArt");
            // If the CatArt asset is missing, numbers stays empty and the loop below leaves every
            // cat's def unchanged.
            var numbers = art != null ? art.cats.Select(e => e.number).ToList() : new System.Collections.Generic.List<int>();
            // First throws unless the layout contains a level-0 "large" module; this room is used
            // later for the close-up conversation.
            var room = S.modules.First(m => m.def == "large" && m.level == 0);
            int bi = 0;
            foreach (var c in S.cats.Where(c => c.moduleId != null))
                if (numbers.Count > 0)
                {
                    // Stepping the index by 7 spreads the picks across the art list: with 10
                    // numbers the cats get entries 0, 7, 4, 1, 8, 5… The First below throws if the
                    // rules have no cat with the chosen number.
                    var number = numbers[bi++ * 7 % numbers.Count];
                    c.def = R.cats.First(d => d.number == number).id;
                }
            game.AssignIdleCats();
            S.friends.Clear();
            int f = 0;
            foreach (var c in S.cats.Where(c => c.moduleId != null))
            {
                // Cycles through housed cats in groups of nine: with 12 housed cats, cats 0 and 9
                // miss a meal, cat 3 misses a drink and cat 6 is tired.
                if (f % 9 == 0) c.missedMeals = 1;
                else if (f % 9 == 3) c.missedDrinks = 1;
                else if (f % 9 == 6) c.tired = true;
                f++;
            }
            capturing = true;
            game.timeScale = 60f;
            interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(150);
            Log($"talk: {game.Bubbles.Data.glyphs.Length} glyphs, {game.Bubbles.Data.conversations.Length} conversations; shown at the house zoom {game.Bubbles.Shown}");
            yield return Still("108-burbujas-casa");
            interaction.SelectModule(room.id);
            interaction.FocusRoom();
            yield return Frames(60);
            var talkers = S.cats.Where(c => c.moduleId != null).ToList();
            // Up to four cats from the chosen room have their crowd agents taken off work, and the
            // pairs below only talk when enough of them exist.
            var four = talkers.Where(c => c.moduleId == room.id).Take(4).ToList();
            foreach (var c in four) game.Crowd.Get(c.id).working = false;
            if (four.Count >= 2)
                game.Bubbles.Converse(four[0].id, four[1].id, 2);
            yield return Frames(40);
            yield return Still("109-conversacion");
            yield return Frames(75);
            yield return Still("110-conversacion-respuesta");
            if (four.Count >= 4)
                game.Bubbles.Converse(four[2].id, four[3].id, 19);
            yield return Frames(120);

            // Indexing assumes at least two housed cats. With exactly two, the petted cat falls
            // back to talkers[0], so the hungry cat is also the one petted.
            var hungry = talkers[0];
            hungry.missedMeals = 1;
            var sleepy = talkers[1];
            sleepy.tired = true;
            var petted = talkers.Count > 2 ? talkers[2] : talkers[0];
            game.Hud.Toast(backend.PetCat(petted.id).message, null);
            game.Crowd.Purr(petted.id);
            yield return Frames(45);
            yield return Still("111-estados");
            // The forced hunger and tiredness are undone right after the still, so they do not
            // carry into the breeding and complaint scenes.
            hungry.missedMeals = 0;
            sleepy.tired = false;
            yield return Frames(60);

            Bag.Add(S, "grilled_fish", 4);
            var mother = S.cats.FirstOrDefault(c => c.moduleId != null && c.sex == Sex.Female);
            var father = S.cats.FirstOrDefault(c => c.moduleId != null && c.sex == Sex.Male);
            // The whole breeding scene is skipped unless at least one housed female and one housed
            // male exist.
            if (mother != null && father != null)
            {
                backend.DebugNextBreed(false);
                Log("breed: " + backend.Breed(mother.id, father.id).message);
                // Both waits are capped (300 and 400 captures) so the run moves on even if the
                // breeding scene never stages or never stops playing.
                for (int i = 0; !BreedingScene.Staged && i < 300; i++) yield return Capture();
                yield return Frames(55);
                yield return Still("112-cria-burbujas");
                for (int i = 0; BreedingScene.Playing && i < 400; i++) yield return Capture();
                yield return Frames(10);
                yield return Still("113-cria-embarazada-burbuja");
            }
            yield return Frames(60);

            // At most eight housed cats form the complaining group, and each is made to stare
            // before the chorus starts.
            var complainers = S.cats.Where(c => c.moduleId != null).Select(c => c.id).Take(8).ToList();
            foreach (var id in complainers) game.Crowd.Stare(id, 24f);
            yield return Frames(30);
            // Each chorus passes a different word list, going from asking to annoyed to rage
            // across the following stills.
            game.Bubbles.Chorus(complainers, new[] { "ASK", "FOOD", "YOU" }, Bubbles.Kind.Complaint, 3f, 0.08f);
            yield return Frames(60);
            yield return Still("114-reclamo-pide");
            yield return Frames(45);
            game.Bubbles.Chorus(complainers, new[] { "ANNOY", "FOOD", "YOU" }, Bubbles.Kind.Complaint, 3f, 0.08f);
            yield return Frames(60);
            yield return Still("115-reclamo-molesto");
            yield return Frames(45);
            game.Bubbles.Chorus(complainers, new[] { "RAGE", "DEMAND", "FOOD", "YOU" }, Bubbles.Kind.Complaint, 3f, 0.08f);
            foreach (var id in complainers)
            {
                var look = game.Crowd.Look(id);
                // Only looks that have an Animator with a "Complain" state on layer 0 are
                // switched. The random normalized start time of 0 to 0.08 keeps the cats from
                // moving in lockstep.
                if (look?.Animator != null && look.Animator.HasState(0, Animator.StringToHash("Complain")))
                {
                    look.Animator.Play("Complain", 0, Random.Range(0f, 0.08f));
                    look.PlayFace(game.Crowd.Art?.FaceOf("Cat_Complain"));
                }
            }
            yield return Frames(9);
            foreach (var id in complainers) game.Bubbles.PlaySound(id, "complain", 0.8f);
            yield return Frames(46);
            yield return Still("116-reclamo-enojado");
            yield return Frames(50);
            for (int i = 0; i < 2; i++)
            {
                game.Bubbles.Chorus(complainers, new[] { "CROWD", "FOOD", "YOU" }, Bubbles.Kind.Complaint, 1.1f, 0.05f);
                yield return Frames(38);
            }
            game.Bubbles.Chorus(complainers, new[] { "RAGE", "DEMAND", "FOOD", "YOU" }, Bubbles.Kind.Complaint, 2.4f, 0.05f);
            yield return Frames(20);
            yield return Still("117-reclamo-protesta");
            yield return Frames(60);
            game.Hud.Toast("Comida para todos", null);
            foreach (var id in complainers)
                game.Bubbles.SayPool(id, "fed_after_fourth_wall_complaint", Bubbles.Kind.Talk, Random.Range(0f, 0.3f));
            yield return Frames(30);
            yield return Still("118-reclamo-alimentados");
            // Staring is cleared for the same ids that started it before the final frames and
            // quit.
            foreach (var id in complainers) game.Crowd.StopStaring(id);
            yield return Frames(90);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        IEnumerator RunTools()
        {
            var backend = game.Backend;
            var S = game.State;
            yield return null;
            yield return null;
            backend.DebugSetFreeBuild(true);
            int placed = 0;
            foreach (var (def, row, col) in GameBootstrap.SampleLayout)
            {
                var b = backend.BuyModule(def, row, col);
                if (b.ok) game.Furnish(PlotLogic.Module(S, b.id), placed++);
            }
            // Unlike RunTalk, free build is switched off after furnishing, so equipping tools goes
            // through the normal rules.
            backend.DebugSetFreeBuild(false);
            backend.DebugAddCookies(20000.0);
            FillHouse(int.MaxValue);
            game.AssignIdleCats();
            S.friends.Clear();
            // Every cat has its tired and stressed flags and rest timer cleared before the tool
            // scenes.
            foreach (var c in S.cats)
            {
                c.tired = false;
                c.stressed = false;
                c.restUntil = 0;
            }
            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(40);

            var professions = new[] { Profession.Worker, Profession.Cook, Profession.Builder, Profession.Cleaner, Profession.Explorer };
            foreach (var p in professions)
            {
                // Takes the first cat of the profession whose crowd agent has a GameObject. The
                // null-conditional covers cats without an agent, and professions with no match are
                // logged and skipped.
                var cat = S.cats.FirstOrDefault(c => ProfessionOf(c) == p && game.Crowd.Get(c.id)?.go != null);
                if (cat == null)
                {
                    Log($"no 3D {p} cat");
                    continue;
                }
                var agent = game.Crowd.Get(cat.id);
                // DemoSolo stays set to this cat for its whole sequence and is reset to null after
                // the last profession.
                game.Crowd.DemoSolo = cat.id;
                game.Interaction.ClearSelection();
                game.Rig.FocusCat(agent.go.transform);
                game.Rig.distance = 3.4f;
                game.Rig.pitch = 12f;
                game.Rig.yaw = 0f;
                // Each level adds one tool of that level to the bag and then equips it, clearing
                // stressed first each time. Level 1 gets a longer camera look (3.2) and wait (80
                // frames) than the later levels (1.6 and 45).
                for (int level = 1; level <= 5; level++)
                {
                    string tool = Bag.ToolKey(p, level);
                    Bag.Add(S, tool, 1);
                    cat.stressed = false;
                    game.Hud.Toast(backend.EquipTool(cat.id, tool).message, null);
                    game.Crowd.DemoLookAtCamera(cat.id, level == 1 ? 3.2f : 1.6f);
                    yield return Frames(level == 1 ? 80 : 45);
                    // Only the first and last levels are marked: for a profession whose enum value
                    // is 2, level 5 is named "t35-" plus the lowercase profession name plus
                    // "-nivel-5".
                    if (level == 1 || level == 5)
                        yield return Still($"t{(int)p + 1}{level}-{p.ToString().ToLowerInvariant()}-nivel-{level}");
                }
                yield return Frames(70);
                // The suffix 6 follows levels 1 to 5, so the working still sorts after that
                // profession's tool stills.
                yield return Still($"t{(int)p + 1}6-{p.ToString().ToLowerInvariant()}-trabajando");
                // The tools array is indexed by the profession's enum value, the same value used
                // in the still names.
                Log($"{p}: {cat.id}, tool shown {agent.look?.HasTool == true}, level {cat.tools[(int)p]}");
            }
            game.Crowd.DemoSolo = null;
            // Clearing follow releases the camera from the last cat before it returns to the house
            // view.
            game.Rig.follow = null;
            game.Interaction.FocusHouse();
            yield return Frames(30);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }
    }
}
