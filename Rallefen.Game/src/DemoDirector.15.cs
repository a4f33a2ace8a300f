/*
 * The Run coroutine steps through the game's backend, interaction, state and rules in a fixed
 * order: layout purchase under free build, cookies and FillHouse, art ids for idle cats, focus on
 * the first room, then one breeding per art variant. It sets capturing before the breeding loop
 * and clears it before quitting. Between steps it hands control to the Frames, Capture and Still
 * helpers. DoorTag and DirtTag are bare components holding one string each.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    // Scripted demo run: places the sample layout in free build, fills the house, gives the idle cats their art,
    // then breeds one pair per breed variant while capturing, and quits.
    public sealed partial class DemoDirector : MonoBehaviour
    {
        IEnumerator Run()
        {
            var backend = game.Backend;
            var interaction = game.Interaction;
            var state = game.State;
            var rules = game.Rules;
            // In a Unity coroutine each null yield resumes on the next frame, so backend work
            // starts two frames after Run begins.
            yield return null;
            yield return null;

            backend.DebugSetFreeBuild(true);
            var placed = 0;
            foreach (var (moduleId, x, z) in GameBootstrap.SampleLayout)
            {
                var op = backend.BuyModule(moduleId, x, z);
                // placed advances only on a successful purchase, so if the second buy fails the
                // third module is furnished with index 1.
                if (op.ok) game.Furnish(PlotLogic.Module(state, op.id), placed++);
            }
            backend.DebugAddCookies(20000);
            FillHouse();

            var art = Resources.Load<CatArt>("Cats/CatArt");
            // With no CatArt asset this list is empty and the loop below changes no cat.
            var artIds = art == null ? new List<int>() : art.cats.Select(e => e.id).ToList();  // art cats keep the image's id
            // First throws if the state holds no Room module.
            var room = state.modules.First(m => m.type == ModuleIds.Room);
            var slot = 0;
            foreach (var cat in state.cats.Where(c => c.phase == CatPhase.Idle))
            {
                if (artIds.Count > 0)
                {
                    // Stepping by 7 spreads the picks; with 10 ids, slots 0 to 3 take indices 0,
                    // 7, 4 and 1.
                    var artId = artIds[slot++ * 7 % artIds.Count];
                    // The stored id equals artId, so this lookup throws if no rule def has that
                    // id.
                    cat.def = rules.cats.First(d => d.id == artId).id;
                }
            }
            game.AssignIdleCats();
            state.friends.Clear();
            capturing = true;
            game.timeScale = 1f;
            interaction.SelectModule(room.id);
            interaction.FocusRoom();
            game.Rig.SnapNow();
            yield return Frames(30);

            var male = state.cats.FirstOrDefault(c => c.sex == CatSex.Male);
            var female = state.cats.FirstOrDefault(c => c.sex == CatSex.Female);
            // Variants run in ascending order value.
            var variants = art == null ? new List<CatArt.BreedVariant>() : art.breedVariants.OrderBy(v => v.order).ToList();
            Log("variants: " + string.Join(", ", variants.Select(v => v.name)));
            var vi = 0;
            foreach (var variant in variants)
            {
                // Without both a male and a female the first variant breaks out, so nothing is
                // bred.
                if (male != null && female != null)
                {
                    // Section 13.5: no clock and no whims between breeds.
                    var fresh = new[] { male, female };
                    // Both parents are reset before every variant so each breed starts from the
                    // same state.
                    foreach (var c in fresh)
                    {
                        c.pregnancy = null;
                        c.lastBredAt = -1000; c.breedAgainAt = -1000;
                        c.tired = false; c.stressed = false; c.missedMeals = 0;
                    }
                    state.safeBreeding = variant.safe;
                    BreedingScene.NextVariant = variant.name;
                    backend.DebugNextBreed(false);
                    var op = backend.Breed(male.id, female.id);
                    game.Hud.Toast((variant.safe ? "Versión segura: " : "Variante: ") + variant.name);
                    Log("variant " + variant.name + ": " + op.ok);
                    // The scene holds the result until it has played.
                    for (var wait = 0; wait < 300 && !BreedingScene.Staged; wait++) yield return Capture();
                    yield return Frames(80);
                    // For a safe variant named Azul as the first one, the still is named
                    // v01-segura-azul.
                    yield return Still(string.Format("v{0:00}-{1}-{2}", ++vi, variant.safe ? "segura" : "cria", variant.name.ToLowerInvariant()));
                    for (var wait = 0; wait < 600 && BreedingScene.Playing; wait++) yield return Capture();
                    yield return Frames(20);
                }
                else
                {
                    break;
                }
            }
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }
    }

    public sealed class DoorTag : MonoBehaviour
    {
        public string key;
    }

    public sealed class DirtTag : MonoBehaviour
    {
        public string spotId;
    }
}
