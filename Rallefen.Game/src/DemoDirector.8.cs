/*
 * Runs a scripted demo as one coroutine: it first builds and furnishes the sample house under free
 * build, fills it with cats and picks the mother, father and a follower to retire. It then steps
 * through chapters in a fixed order, steering selection, camera, HUD and backend calls. Before
 * each named still it waits a set number of frames so the changes can show. The chapters cover a
 * successful breeding and birth, a failed breeding, then wall and floor styles. It ends by saving
 * the game state as JSON next to the stills and quitting.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>Scripted tour: drives the real game, one step at a time, and writes a still per chapter.</summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// Reads the game's backend, rules, interaction and state once; every later step works on
        /// these same objects, so changes made through the backend show up directly in s.
        /// </summary>
        private IEnumerator Run()
        {
            IGameBackend backend = game.Backend;
            Rules r = game.Rules;
            Interaction inter = game.Interaction;
            GameState s = game.State;
            // Yields twice, so the setup below runs two frames after the coroutine starts.
            yield return null;
            yield return null;

            // Free build is on only for the layout purchases, the cookie grant and house filling;
            // it is switched off again before any chapter runs.
            backend.DebugSetFreeBuild(true);
            int slot = 0;
            foreach ((string def, int x, int space) in GameBootstrap.SampleLayout)
            {
                OpResult built = backend.BuyModule(def, x, space);
                // slot advances only on a successful purchase, so furnishing slots stay
                // contiguous. For example, if the second of three layout entries fails, the third
                // module gets slot 1.
                if (built.ok) game.Furnish(PlotLogic.Module(s, built.id), slot++);
            }
            backend.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            backend.DebugSetFreeBuild(false);
            Bag.Add(s, "grilled_fish", 10);

            capturing = true;
            game.timeScale = 60f;
            // First throws if no module matches, so the tour depends on the sample layout
            // containing these rooms.
            ModuleInstance home = s.modules.First(m => m.def == "large" && m.level == 0);
            ModuleInstance next = s.modules.First(m => m.def == "long" && m.level == 0);
            var mother = s.cats.First(c => !r.Cat(c.def).kitten && c.gender == "female");
            // The father is the adult male with the largest hunger plus thirst. A cat at 0.3 + 0.5
            // = 0.8 is chosen over one at 0.6 + 0.1 = 0.7.
            CatInstance father = s.cats.Where(c => !r.Cat(c.def).kitten && c.gender == "male")
                .OrderByDescending(c => c.status.hunger + c.status.thirst).First();
            // Prefers a cat that already has the follower role, else the first adult neutral cat;
            // either way that cat is retired before filming starts.
            CatInstance follower = s.cats.FirstOrDefault(c => c.role == "follower")
                ?? s.cats.First(c => !r.Cat(c.def).kitten && c.gender == "neutral");
            backend.RetireCat(follower.id);

            // 1. Opening shot of the home room.
            inter.SelectCat(mother.id);
            inter.SelectModule(home.id);
            inter.FocusRoom();
            game.Rig.SnapNow();
            yield return Frames(20);

            // 2. The breeding decision screen.
            game.Hud.OpenBreeding(mother.id);
            yield return Frames(40);
            yield return Still("50-cria-ventana");

            // 3. A meal break, then the breeding scene in the home room.
            game.Hud.Window = HudWindow.None;
            game.Crowd.DemoMealBreak(mother.id, "meal");
            game.Crowd.DemoMealBreak(father.id, "water");
            yield return Frames(40);
            // The next-breed debug flag is set before each Breed call: false for this first pair,
            // true for the failure branch further down.
            backend.DebugNextBreed(false);
            OpResult b1 = backend.Breed(mother.id, father.id);
            Log("breed: " + b1.ok + " " + b1.message);
            inter.ClearSelection();
            inter.SelectModule(home.id);
            inter.FocusRoom();
            // Each wait loop is capped (10, 300, 400 captures) and stops early once the scene flag
            // changes, so the tour goes on even if the scene never starts or ends.
            for (int i = 0; i < 10 && !BreedingScene.Playing; i++) { yield return Capture(); }
            yield return Frames(50);
            yield return Still("51-cria-encuentro");
            for (int i = 0; i < 300 && !BreedingScene.Staged; i++) { yield return Capture(); }
            yield return Frames(75);
            yield return Still("52-cria-escena");

            // 4. Let the scene play out.
            for (int i = 0; i < 3; i++)
            {
                Log("breeding clips: mother " + r.Cat(mother.def).clips.Count(c => c.Contains("breeding")) +
                    ", father " + r.Cat(father.def).clips.Count(c => c.Contains("breeding")));
                yield return Frames(40);
            }
            for (int i = 0; i < 400 && BreedingScene.Playing; i++) { yield return Capture(); }

            // 5. The pregnant mother, then the birth.
            inter.SelectCat(mother.id);
            inter.FocusCat();
            yield return Frames(110);
            yield return Still("54a-embarazada");
            inter.SelectModule(home.id);
            inter.FocusRoom();
            yield return Frames(20);
            var news = new System.Collections.Generic.List<string>();
            s.friends.Clear();
            // Advances time to just past the due birth: with bornAt 130.0 and gameHours 100.0 the
            // tick is 30.001 hours. With no pregnancy the tick is 0, and any news raised during
            // the tick is collected into the list.
            backend.Tick(mother.pregnancy != null ? mother.pregnancy.bornAt - s.gameHours + 0.001 : 0, news);
            s.dirt.Clear();
            // Only the first news line that contains "gatito" is shown as a toast.
            foreach (string line in news.Where(e => e.Contains("gatito")).Take(1)) game.Hud.Toast(line);
            // The kitten shot needs a cat whose def is a kitten, that has been placed in a module
            // and is not male; it may be null.
            CatInstance kitten = s.cats.FirstOrDefault(c => r.Cat(c.def).kitten && c.moduleId != null && c.gender != "male");
            Log("kitten: " + (kitten != null ? r.Cat(kitten.def).name + " in " + kitten.moduleId : "none"));
            yield return Frames(16);
            yield return Still("54-gatito");
            // The panel still is skipped when no such kitten was found.
            if (kitten != null && kitten.moduleId != null)
            {
                inter.SelectCat(kitten.id);
                yield return Frames(40);
                yield return Still("55-gatito-panel");
            }
            inter.ClearSelection();
            game.Hud.Toast(backend.SetSafeBreeding(true).message);

            // Then the failure branch, staged in the front room.
            ModuleInstance room2 = s.modules.First(m => m.def == "long" && m.level == -1);
            // Both second parents must differ from the first pair; First throws if the house has
            // no other adult female or male.
            CatInstance parent1 = s.cats.First(c => !r.Cat(c.def).kitten && c.gender == "female" && c.id != mother.id);
            CatInstance parent2 = s.cats.First(c => !r.Cat(c.def).kitten && c.gender == "male" && c.id != father.id);
            backend.DebugNextBreed(true);
            // The variant is set before Breed, so the scene it starts uses the curtain variant.
            BreedingScene.NextVariant = "Curtain";
            Log("breed 2: " + backend.Breed(parent1.id, parent2.id).message);
            inter.SelectModule(room2.id);
            inter.FocusRoom();
            for (int i = 0; i < 300 && !BreedingScene.Staged; i++) { yield return Capture(); }
            yield return Frames(75);
            yield return Still("53-cria-segura");
            yield return Frames(75);
            yield return Still("53b-cria-sin-gatito");
            for (int i = 0; i < 400 && BreedingScene.Playing; i++) { yield return Capture(); }
            yield return Frames(20);
            yield return Still("53c-cria-fallo-aviso");

            // 6. The gallery: wallpapers in the Decor mode and the wallpaper shop.
            ModuleInstance gallery = s.modules.First(m => m.def == "large" && m.level == 1);
            inter.SelectModule(gallery.id);
            inter.FocusRoom();
            inter.SetMode(Mode.Decor);
            backend.SetWallStyle(gallery.id, "stripes");
            backend.PaintWalls(gallery.id, "#c9dbe8");
            yield return Frames(45);
            yield return Still("56-papel-rayas");
            backend.SetWallStyle(gallery.id, "brick");
            backend.PaintWalls(gallery.id, "#b8695a");
            yield return Frames(40);
            yield return Still("57-papel-ladrillo");
            game.Hud.DemoShop(4);
            yield return Frames(30);
            game.Hud.Toast(backend.BuyWallpaperPack("halloween").message);
            game.Hud.Toast(backend.BuyWallpaperPack("christmas").message);
            yield return Frames(30);
            yield return Still("58-tienda-papel");
            game.Hud.Window = HudWindow.None;
            backend.SetWallStyle(gallery.id, "halloween");
            yield return Frames(45);
            yield return Still("59-papel-halloween");

            // 7. Mixed: different floor and wallpaper in the rooms of the house.
            backend.SetWallStyle(home.id, "christmas");
            backend.SetFloorStyle(home.id, "herringbone");
            backend.SetFloorStyle(next.id, "terracotta");
            backend.SetFloorStyle(gallery.id, "carpet");
            backend.SetWallStyle(next.id, "wood");
            backend.SetWallStyle(room2.id, "panels");
            backend.PaintWalls(room2.id, "#cfe3c4");
            backend.SetFloorStyle(room2.id, "stone");
            // Uses the large room on level 2 if there is one, else a small room on level 1; if
            // neither exists, no floral wallpaper is applied.
            ModuleInstance small = s.modules.FirstOrDefault(m => m.def == "large" && m.level == 2)
                ?? s.modules.FirstOrDefault(m => m.def == "small" && m.level == 1);
            if (small != null) backend.SetWallStyle(small.id, "floral");
            // Leaves the Decor mode set for the gallery, so the whole-house shot is taken in Play
            // mode.
            inter.SetMode(Mode.Play);
            inter.ClearSelection();
            inter.FocusHouse();
            yield return Frames(70);
            yield return Still("60-casa-papeles");

            // 8. Wrap up: save the state and quit.
            Log("end: frames " + frame + ", kittens " + s.kittensBorn);
            capturing = false;
            // Capturing is turned off before the state is serialized; Application.Quit has no
            // effect when running inside the Unity Editor.
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(s));
            Application.Quit();
        }
    }
}
