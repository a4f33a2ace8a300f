/*
 * Scripts a breeding and decoration demo as one coroutine: it builds and fills the sample house,
 * breeds a pair in the large ground-floor room, jumps game time to the birth, runs a second breed
 * in the cellar with safe breeding on, then restyles walls and floors. Screenshots come from Still
 * calls between steps, while the Capture loops wait on BreedingScene's Playing and Staged flags.
 * It ends by writing the serialized state to state.json in dir and quitting.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        // ---- breeding, kitten and wallpaper scenario ----

        IEnumerator RunBreeding()
        {
            var backend = game.Backend;
            var ix = game.Interaction;
            var S = game.State;
            var R = game.Rules;
            // Two empty yields let two frames pass before anything is built.
            yield return null;
            yield return null;

            // the sample house, furnished and full
            backend.DebugSetFreeBuild(true);
            int furnished = 0;
            foreach (var (def, x, y) in GameBootstrap.SampleLayout)
            {
                var built = backend.BuyModule(def, x, y);
                // The furnish index counts successful builds only, so if the third layout entry
                // fails, the fourth module gets index 2.
                if (built.ok) game.Furnish(PlotLogic.Module(S, built.id), furnished++);
            }
            backend.DebugAddCookies(20000.0);
            FillHouse(int.MaxValue);
            game.AssignIdleCats();
            backend.DebugSetFreeBuild(false);
            Bag.Add(S, "grilled_fish", 10);
            // The capturing flag stays set until the final log, bracketing the whole scenario.
            capturing = true;
            game.timeScale = 60f;

            // First throws when no module matches, so the scenario depends on the sample layout
            // having a large and a long room on level 0.
            var home = S.modules.First(m => m.def == "large" && m.level == 0);
            var next = S.modules.First(m => m.def == "long" && m.level == 0);
            var mother = S.cats.First(c => c.moduleId == home.id && c.sex == Sex.Female);
            // The father is any cat of the home room not of the mother's sex, taking the one with
            // the highest catalog number from the rules.
            var father = S.cats.Where(c => c.moduleId == home.id && c.sex != mother.sex)
                .OrderByDescending(c => R.Cat(c.def).number).First();
            // The kitten is born in its mother's room when it has space, so retiring another cat
            // of the home room frees its place.
            var retiree = S.cats.First(c => c.moduleId == home.id && c != mother && c != father);
            backend.RetireCat(retiree.id);
            ix.SelectCat(mother.id);
            ix.SelectModule(home.id);
            ix.FocusRoom();
            game.Rig.SnapNow();
            yield return Frames(20);

            game.Hud.OpenBreeding(mother.id);
            yield return Frames(40);
            yield return Still("50-cria-ventana");
            game.Hud.Window = HudWindow.None;
            game.Crowd.DemoMealBreak(mother.id, "meal");
            game.Crowd.DemoMealBreak(father.id, "water");
            yield return Frames(40);

            // DebugNextBreed is passed false here and true before the cellar breed, the one whose
            // stills show no kitten.
            backend.DebugNextBreed(false);
            var result = backend.Breed(mother.id, father.id);
            Log($"breed: {result.ok} {result.message}");
            ix.ClearSelection();
            ix.SelectModule(home.id);
            ix.FocusRoom();
            // Each wait loop has a cap, so the script moves on even if the flag never changes:
            // here up to 10 captured frames for the scene to start playing.
            for (int i = 0; !BreedingScene.Playing && i < 10; i++) yield return Capture();
            yield return Frames(50);
            yield return Still("51-cria-encuentro");
            // Up to 300 captured frames for the scene to reach its staged pose.
            for (int i = 0; !BreedingScene.Staged && i < 300; i++) yield return Capture();
            yield return Frames(75);
            yield return Still("52-cria-escena");

            // The null-conditional yields null for a cat without a crowd entry, so the log prints
            // an empty clip instead of throwing.
            string Clip(string catId) => game.Crowd.Get(catId)?.act;
            for (int i = 0; i < 3; i++)
            {
                Log($"breeding clips: mother {Clip(mother.id)}, father {Clip(father.id)}");
                yield return Frames(40);
            }
            // Up to 400 captured frames for the scene to finish playing.
            for (int i = 0; BreedingScene.Playing && i < 400; i++) yield return Capture();
            ix.SelectCat(mother.id);
            ix.FocusCat();
            yield return Frames(110);
            yield return Still("54a-embarazada");

            // skip ahead to the birth
            ix.SelectModule(home.id);
            ix.FocusRoom();
            yield return Frames(20);
            var events = new List<string>();
            // Friends are cleared before the jump and dirt after it.
            S.friends.Clear();
            // The tick length is the hours left until bornAt plus 0.001, so the birth time is just
            // passed: with bornAt 130 and gameHours 100 it ticks 30.001 hours. Without a pregnancy
            // it ticks zero.
            backend.Tick(mother.pregnancy != null ? mother.pregnancy.bornAt - S.gameHours + 0.001 : 0.0, events);
            S.dirt.Clear();
            // At most one event, the first that mentions "gatito", is shown as a toast.
            foreach (var line in events.Where(e => e.Contains("gatito")).Take(1))
                game.Hud.Toast(line, null);
            // The kitten is the first cat whose growingUntil lies after the current game hour.
            var kitten = S.cats.FirstOrDefault(c => c.growingUntil > game.State.gameHours);
            Log("kitten: " + (kitten != null ? R.Cat(kitten.def).name + " in " + kitten.moduleId : "none"));
            yield return Frames(16);
            yield return Still("54-gatito");
            // The panel still is taken only when a kitten exists and has a module.
            if (kitten != null && kitten.moduleId != null)
            {
                ix.SelectCat(kitten.id);
                yield return Frames(40);
                yield return Still("55-gatito-panel");
            }

            // safe breeding in the cellar: no kitten, a warning instead
            ix.ClearSelection();
            // The message returned by SetSafeBreeding is shown directly as a toast.
            game.Hud.Toast(backend.SetSafeBreeding(true).message, null);
            var room2 = S.modules.First(m => m.def == "long" && m.level == -1);
            // The long jump above may have let a pair of this room breed by chance, so the two
            // are taken among the cats still free to breed.
            var mother2 = S.cats.First(c => c.moduleId == room2.id && c.sex == Sex.Female && Breeding.Blocker(R, S, c) == null);
            var father2 = S.cats.First(c => c.moduleId == room2.id && c.sex == Sex.Male && Breeding.Blocker(R, S, c) == null);
            backend.DebugNextBreed(true);
            // NextVariant is set before Breed so this scene plays the "Curtain" variant.
            BreedingScene.NextVariant = "Curtain";
            Log("breed 2: " + backend.Breed(mother2.id, father2.id).message);
            ix.SelectModule(room2.id);
            ix.FocusRoom();
            for (int i = 0; !BreedingScene.Staged && i < 300; i++) yield return Capture();
            yield return Frames(75);
            yield return Still("53-cria-segura");
            yield return Frames(75);
            yield return Still("53b-cria-sin-gatito");
            for (int i = 0; BreedingScene.Playing && i < 400; i++) yield return Capture();
            yield return Frames(20);
            yield return Still("53c-cria-fallo-aviso");

            // wallpapers and floors
            var upper = S.modules.First(m => m.def == "large" && m.level == 1);
            ix.SelectModule(upper.id);
            ix.FocusRoom();
            ix.SetMode(Mode.Decor);
            // The style is set before the paint colour, and the same order is used for brick.
            backend.SetWallStyle(upper.id, "stripes");
            backend.PaintWalls(upper.id, "#c9dbe8");
            yield return Frames(45);
            yield return Still("56-papel-rayas");
            backend.SetWallStyle(upper.id, "brick");
            backend.PaintWalls(upper.id, "#b8695a");
            yield return Frames(40);
            yield return Still("57-papel-ladrillo");
            game.Hud.DemoShop(4);
            yield return Frames(30);
            // Both pack purchases report through their result message, whether they succeed or
            // not.
            game.Hud.Toast(backend.BuyWallpaperPack("halloween").message, null);
            game.Hud.Toast(backend.BuyWallpaperPack("christmas").message, null);
            yield return Frames(30);
            yield return Still("58-tienda-papel");
            game.Hud.Window = HudWindow.None;
            backend.SetWallStyle(upper.id, "halloween");
            yield return Frames(45);
            yield return Still("59-papel-halloween");
            backend.SetWallStyle(home.id, "christmas");
            backend.SetFloorStyle(home.id, "herringbone");
            backend.SetFloorStyle(next.id, "terracotta");
            backend.SetFloorStyle(upper.id, "carpet");
            backend.SetWallStyle(next.id, "wood");
            backend.SetWallStyle(room2.id, "panels");
            backend.PaintWalls(room2.id, "#cfe3c4");
            backend.SetFloorStyle(room2.id, "stone");
            // The top room falls back from a large room on level 2 to a small room on level 1, and
            // is skipped if neither exists.
            var top = S.modules.FirstOrDefault(m => m.def == "large" && m.level == 2)
                ?? S.modules.FirstOrDefault(m => m.def == "small" && m.level == 1);
            if (top != null) backend.SetWallStyle(top.id, "floral");
            ix.SetMode(Mode.Play);
            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(70);
            yield return Still("60-casa-papeles");

            Log($"end: frames {frame}, kittens {S.kittensBorn}");
            capturing = false;
            // The state is written before Quit. Quit has no effect inside the Unity editor, so the
            // file is the run's lasting output.
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(S));
            Application.Quit();
        }
    }
}
