using System.Collections;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Dev tool for screenshots and GIFs. Starts only with <c>-rallefenDemo</c>, so it cannot be
    /// switched on by accident in a shipped build.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        IEnumerator RunPatch10()
        {
            IGameBackend g = game.Backend;
            Interaction inter = game.Interaction;
            GameState s = game.State;
            RulesData rules = game.Rules;

            // Two frames for the scene to come up before building.
            yield return null;
            yield return null;

            g.DebugSetFreeBuild(true);
            int n = 0;
            foreach ((string def, int x, int w) in GameBootstrap.SampleLayout)
            {
                OpResult r = g.BuyModule(def, x, w);
                if (r.ok) game.Furnish(PlotLogic.Module(s, r.id), n++);
            }
            g.DebugAddCookies(20000);
            // Cookies are added before filling, so the packs that fill the house can be paid for.
            FillHouse(int.MaxValue);

            var art = Resources.Load<CatArt>("Cats/CatArt");
            System.Collections.Generic.List<int> breeds = art != null
                ? art.cats.Select(e => e.number).ToList() : new System.Collections.Generic.List<int>();

            // The room in the shot gets a spread of breeds from the art list.
            ModuleInstance room = s.modules.First(m => m.items.Count > 0);
            int pick = 0;
            foreach (CatInstance cat in s.cats.Where(c => c.moduleId == room.id))
            {
                if (breeds.Count > 0)
                {
                    // Stepping by 7 through the art list spreads the breeds; with 10 entries the
                    // picks are 0, 7, 4, 1 and so on.
                    int breed = breeds[pick++ * 7 % breeds.Count];
                    cat.def = rules.cats.First(d => d.number == breed).id;
                }
            }
            game.AssignIdleCats();
            s.friends.Clear();
            capturing = true;
            game.timeScale = 1f;
            inter.SelectModule(room.id);
            inter.FocusRoom();
            game.Rig.SnapNow();
            yield return Frames(30);
            CatInstance stressed = s.cats.FirstOrDefault(c => c.moduleId == room.id);
            // The second parent must be grown; with no such cat, no variants are bred.
            CatInstance joyful = s.cats.FirstOrDefault(c => c.moduleId == room.id && Breeding.Grown(s, c));
            System.Collections.Generic.List<CatArt.BreedVariant> variants = art != null
                ? art.breedVariants.ToList()
                : new System.Collections.Generic.List<CatArt.BreedVariant>();
            Log("variants: " + string.Join(", ", variants.Select(v => v.name)));
            int frames = 0;
            int shot = 0;

            // Every breed variant, bred by the same pair in turn and photographed.
            foreach (CatArt.BreedVariant v in variants)
            {
                if (stressed == null || joyful == null) break;
                foreach (CatInstance c in new[] { stressed, joyful })
                {
                    // Both parents have their breeding cooldowns and conditions reset, so every
                    // variant can be bred straight away.
                    c.pregnancy = null;
                    c.lastBredAt = -1000;
                    c.breedAgainAt = -1000;
                    c.tired = false;
                    c.stressed = false;
                    c.missedMeals = 0;
                }
                s.safeBreeding = v.safe;
                BreedingScene.NextVariant = v.name;
                g.DebugNextBreed(false);
                OpResult br = g.Breed(stressed.id, joyful.id);
                game.Hud.Toast((v.safe ? "Versión segura: " : "Variante: ") + v.name);
                Log("variant " + v.name + ": " + br.ok);
                // Wait for the scene rather than a guessed number of frames.
                for (frames = 0; !BreedingScene.Staged && frames < 300; frames++) yield return Capture();
                yield return Frames(80);
                // Numbered from 01 in variant order, so the stills sort the same way they were
                // bred.
                yield return Still(string.Format("v{0:00}-{1}-{2}", ++shot, v.safe ? "segura" : "cria", v.name.ToLowerInvariant()));
                for (frames = 0; BreedingScene.Playing && frames < 600; frames++) yield return Capture();
                yield return Frames(20);
            }

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }
    }
}
