using System;
using System.IO;
using System.Linq;
using Rallefen.Core;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Step = Rallefen.Game.Tutorial.Step;

namespace Rallefen.Tests.Game
{
    /// <summary>The tutorial, the day, saving and loading, visits and the cut-scenes, played as a player does.</summary>
    [Collection("Game")]
    public class PlayTests
    {
        [Fact]
        public void SkippingTheTutorialLeavesTheGiftsInTheBookAndTheBag()
        {
            GameBootstrap game = Playing.ToHouse();
            Assert.True(Playing.Shows("Primeros pasos · 1 de 23"));
            Playing.Click("Saltar tutorial");
            Assert.False(game.Tutorial.Active);
            Assert.Equal(5, game.State.cats.Count(c => c.moduleId == null));  // waiting in the book
            Assert.Equal(1, Bag.Count(game.State, "kitchen"));
            Assert.False(Playing.Shows("Primeros pasos"));
        }

        [Fact]
        public void TheHouseIsSavedOnQuitAndLoadedOnTheNextStart()
        {
            string data = Playing.NewDataDir();
            GameBootstrap game = Playing.Boot(data);
            Playing.Click("Volver"); Playing.Click("Empezar"); Host.RunFrames(30);
            Playing.Click("Saltar tutorial");
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("+1.000 cookies");
            Host.PressKey(Key.F1); Host.RunFrames(2);
            double cookies = game.State.cookies;
            for (int i = 0; i < 4 && game.Hud.Menu != MenuScreen.Pause; i++) { Host.PressKey(Key.Escape); Host.RunFrames(2); }   // with nothing left to close: pause
            Assert.Equal(MenuScreen.Pause, game.Hud.Menu);
            Playing.Click("Salir del juego");
            Assert.True(Host.HasQuit);

            game = Playing.Boot(data);
            Assert.True(game.HouseLoaded);
            Assert.Equal(-1, game.State.tutorial);
            Assert.Equal(cookies, game.State.cookies, 0);
        }

        [Fact]
        public void TimeAwayIsCaughtUpOnTheNextStart()
        {
            string data = Playing.NewDataDir();
            GameBootstrap game = Playing.Boot(data);
            Playing.Click("Volver"); Playing.Click("Empezar"); Host.RunFrames(30);
            Playing.Click("Saltar tutorial");
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("Guardar");
            double hours = game.State.gameHours;
            // The player comes back three hours later.
            string path = GameBootstrap.SavePath;
            GameState saved = LocalBackend.Deserialize(File.ReadAllText(path));
            saved.savedAtUnix -= 3 * 3600;
            File.WriteAllText(path, LocalBackend.Serialize(saved));

            game = Playing.Boot(data);
            Assert.InRange(game.State.gameHours - hours, 2.9, 3.2);
            Assert.True(Playing.Shows("12:00"));                             // the clock shows the hours gone by
        }

        [Fact]
        public void TheDayRunsOnTheClockAndTheSkyFollowsIt()
        {
            GameBootstrap game = Playing.ToHouse();
            Playing.Click("Saltar tutorial");
            Color morning = RenderSettings.ambientSkyColor;
            Assert.True(Playing.Shows("09:00"));
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("×3600");
            Host.RunUntil(() => game.State.gameHours % 24 >= 19, 2000);   // evening
            Playing.Click("×1");
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Assert.False(Playing.Shows("09:00"));
            Assert.NotEqual(morning, RenderSettings.ambientSkyColor);
        }

        [Fact]
        public void AFriendsHouseIsVisitedAndEscBringsThePlayerHome()
        {
            GameBootstrap game = Playing.ToHouse();
            Playing.Click("Saltar tutorial");
            GameState home = game.State;
            Host.PressKey(Key.G); Host.RunFrames(2);
            Assert.Equal(HudWindow.Friends, game.Hud.Window);
            // The house disc of a friend's card says so when the pointer rests on it.
            foreach (GuiItem disc in Host.Gui.Where(i => i.Text == "?").ToList())
            {
                Host.MoveMouse(Host.GuiToScreen(disc.Rect.center)); Host.RunFrames(2);
                if (Playing.Shows("Visitar su casa")) { Host.ClickGui(disc); Host.RunFrames(2); break; }
            }
            Assert.NotNull(game.VisitingFriend);
            Assert.NotSame(home, game.State);
            Host.PressKey(Key.Escape); Host.RunFrames(2);
            Assert.Null(game.VisitingFriend);
            Assert.Same(home, game.State);
        }

        [Fact]
        public void ABreedingPlaysItsSceneAndABirthShowsTheKitten()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("Construcción gratis: NO");                     // no meals or cookies asked
            Host.PressKey(Key.F1); Host.RunFrames(2);
            // A pair from the book, summoned into one room of a house with space for the kitten. The cats are
            // drawn by chance: packs (free now) are opened until there are both sexes.
            while (game.State.cats.Select(c => c.sex).Distinct().Count() < 2) game.Backend.OpenPack();
            var pair = (mother: game.State.cats.First(c => c.sex == Sex.Female), father: game.State.cats.First(c => c.sex == Sex.Male));
            game.Backend.SummonCat(pair.mother.id);
            game.Backend.SummonCat(pair.father.id);
            game.Backend.MoveCat(pair.father.id, pair.mother.moduleId);
            Host.RunFrames(30);
            game.Backend.DebugNextBreed(false);
            OpResult bred = game.Backend.Breed(pair.mother.id, pair.father.id);
            Assert.True(bred.ok, bred.message);
            Host.RunFrames(2);
            Assert.True(BreedingScene.Playing);
            Assert.True(Host.RunUntil(() => !BreedingScene.Playing, 3000), "the scene never ended");
            int cats = game.State.cats.Count;
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("×3600");
            Assert.True(Host.RunUntil(() => game.State.cats.Count > cats, 20000), "no kitten was born");
            Playing.Click("×1");
            CatInstance kitten = game.State.cats.Last();
            Assert.True(Host.RunUntil(() => game.Crowd.Get(kitten.id) != null && game.Crowd.Get(kitten.id).go.activeSelf, 600), $"the kitten never showed {kitten.id} {kitten.moduleId} {kitten.mother} {pair.mother.id} {game.Crowd.Get(kitten.id)?.go.activeSelf}");
        }

        [Fact]
        public void GoingToTheBackgroundDuringAVisitSavesThePlayersOwnHouse()
        {
            GameBootstrap game = Playing.ToHouse();
            Playing.Click("Saltar tutorial");
            GameState home = game.State;
            game.Visit(home.friends[0].id);
            Assert.NotNull(game.VisitingFriend);
            Host.Pause(true); Host.RunFrames(2);
            Assert.Null(game.VisitingFriend);
            GameState saved = LocalBackend.Deserialize(File.ReadAllText(GameBootstrap.SavePath));
            Assert.Equal(home.modules.Select(m => m.id), saved.modules.Select(m => m.id));
            Assert.Equal(home.cats.Count, saved.cats.Count);
        }

        [Fact]
        public void TheTutorialIsPlayedFromAFreshHouseToItsLastStep()
        {
            GameBootstrap game = Playing.ToHouse();
            RulesData R = game.Rules;
            Assert.Equal(Step.Welcome, game.Tutorial.Current);
            CatInstance worker = null;
            var seen = new System.Collections.Generic.List<Step>();            // every step, in order
            for (Step step = game.Tutorial.Current; step != Step.Done; step = game.Tutorial.Current)
            {
                seen.Add(step);
                switch (step)
                {
                    case Step.Welcome: Playing.Press("Empezar"); break;
                    case Step.Gift1: case Step.Gift2: case Step.Gift3: case Step.Gift4: case Step.Gift5:
                        Assert.True(Host.RunUntil(() => game.Packs.Active, 300), $"no pack at {step}");
                        Host.PressKey(Key.Escape);                                 // skips the opening; the cat goes to the book
                        break;
                    case Step.Summon: worker = Summon(game); break;
                    case Step.AssignWorker: Drag(game, worker, Station(game, Profession.Worker)); break;
                    case Step.Exploit:
                        // A click on the desk only selects it: the boost comes from clicks on the cat working there.
                        for (int i = 0; i < 5 && game.Tutorial.Current == step; i++)
                            Playing.ClickOn(UnityEngine.Object.FindObjectsOfType<CatTag>().First(t => t.catId == worker.id));
                        break;
                    case Step.CollectJar:
                    {
                        ItemInstance jar = game.State.modules.SelectMany(m => m.items).First(i => i.def == "worker_desk");
                        Assert.True(Host.RunUntil(() => !game.Tutorial.Busy && jar.jar >= 1, 900), "the jar never filled");
                        Host.RunFrames(2);                                         // the step sees it full
                        for (int i = 0; i < 5 && jar.jar >= 1; i++) Playing.ClickWorld(Station(game, Profession.Worker));
                        break;
                    }
                    case Step.AssignRecycler: Drag(game, Summon(game), Station(game, Profession.Cleaner)); break;
                    case Step.CleanDirt:
                    {
                        Deselect(game);                                            // the lobby's panel closes
                        Host.MoveMouse(new Vector2(960f, 540f)); Host.RunFrame();  // a right drag tilts the view down over the floor
                        Host.MouseDown(1); Host.RunFrame();
                        Host.MoveMouse(new Vector2(960f, 290f)); Host.RunFrame();
                        Host.MouseUp(1); Host.RunFrame();
                        // Cats may leave new mess meanwhile: the piles are gone over again while any is left.
                        for (int round = 0; round < 3 && game.State.dirt.Any(); round++)
                        foreach (Vector3 pile in UnityEngine.Object.FindObjectsOfType<DirtTag>().Select(t => t.GetComponent<Collider>().bounds.center).ToList())
                        {
                            Center(pile);
                            // A cat at work there stays: it is carried aside (it walks back later) and the pile clicked at once.
                            if (!Host.RunUntil(() => CatsOver(pile).Length == 0, 120))
                                foreach (CatTag cat in CatsOver(pile))
                                {
                                    Vector2 from = Screen(cat.GetComponent<Collider>().bounds.center);
                                    Carry(from, new[] { 400f, -400f, 700f, -700f }.Select(dx => from + new Vector2(dx, 0f))
                                        .First(p => Physics.RaycastAll(Camera.main.ScreenPointToRay(p), 600f, Physics.AllLayers, QueryTriggerInteraction.Collide)
                                            .All(h => h.collider.GetComponent<ItemTag>() == null && h.collider.GetComponent<CatTag>() == null)));
                                }
                            Playing.ClickWorld(pile);
                            Deselect(game);
                        }
                        break;
                    }
                    case Step.Expand: case Step.SecondRoom:
                    {
                        Host.PressKey(Key.B); Host.RunFrames(2); Settle();
                        Vector3 spot = Enumerable.Range(-4, 10).SelectMany(l => Enumerable.Range(0, 12).Select(x => (x, l)))
                            .Where(c => PlotLogic.CanPlaceModule(R, game.State, R.Module("small"), c.x, c.l).check.ok)
                            .Select(c => new Vector3((c.x + .5f) * R.plot.cellWidth, (c.l + .5f) * R.plot.levelHeight, 0f))
                            .OrderBy(p => (Screen(p) - new Vector2(960f, 760f)).sqrMagnitude).First();
                        Center(spot);
                        Host.MoveMouse(Screen(spot)); Host.RunFrames(3);
                        Assert.True(game.Interaction.HoverOk, game.Interaction.HoverText);
                        Playing.ClickWorld(spot);
                        Host.PressKey(Key.B); Host.RunFrames(2);
                        break;
                    }
                    case Step.PlaceBench: case Step.PlaceKitchen: case Step.PlaceExplorer:
                    {
                        ItemDef piece = R.Item(step == Step.PlaceBench ? "builder_bench" : step == Step.PlaceKitchen ? "kitchen" : "explorer_table");
                        Host.PressKey(Key.I); Host.RunFrames(2);
                        Playing.Click(piece.name);
                        Playing.Click("Colocar");                                  // decor mode, in the room the step shows
                        Settle();
                        ModuleInstance room = PlotLogic.Module(game.State, game.Interaction.SelectedModuleId);
                        DecorLogic.Footprint(piece, 0, out int w, out int d);
                        Vector3 floor = Enumerable.Range(0, 40).SelectMany(gx => Enumerable.Range(0, 20).Select(gy => (gx, gy)))
                            .Where(g => DecorLogic.CanPlace(R, game.State, room, piece, g.gx, g.gy, 0, null).ok)
                            .Select(g => game.View.FloorOrigin(room) + new Vector3(g.gx + w * .5f, 0f, g.gy + d * .5f) * R.plot.gridSquare)
                            .OrderBy(p => (Screen(p) - new Vector2(960f, 540f)).sqrMagnitude).First();
                        Center(floor);
                        Host.MoveMouse(Screen(floor)); Host.RunFrames(3);
                        Assert.True(game.Interaction.HoverOk, game.Interaction.HoverText);
                        Playing.ClickWorld(floor);
                        Host.PressKey(Key.V); Host.RunFrames(2);
                        Drag(game, Summon(game), Station(game, piece.profession.Value));
                        break;
                    }
                    case Step.CraftTool:
                        Playing.ClickWorld(Station(game, Profession.Builder));
                        Playing.ClickBeside("Guantes nivel 1", "Fabricar");
                        break;
                    case Step.BuyFood:
                        Host.PressKey(Key.T); Host.RunFrames(2);
                        Playing.Click("Consumibles");
                        Playing.ClickBeside("Croquetas ×10", "Comprar");
                        Host.PressKey(Key.I); Host.RunFrames(2);
                        Playing.Click("Croquetas");
                        Playing.Click("Llenar los comederos");
                        Host.PressKey(Key.Escape); Host.RunFrames(2);
                        break;
                    case Step.CookBuff:
                        Playing.ClickWorld(Station(game, Profession.Cook));
                        Playing.ClickBeside("Pescado a la plancha", "Fabricar");           // it takes 2 fish from the bag
                        break;
                    case Step.Expedition:
                        Playing.ClickWorld(Station(game, Profession.Explorer));
                        Playing.Press("Nv 1");
                        Playing.Press("Salir de expedición");
                        break;
                    case Step.BuyPack:
                        Host.PressKey(Key.T); Host.RunFrames(2);
                        Playing.Click("Sobres");                                   // the shop opens on the tab left last
                        Playing.ClickBeside("1 sobre ", "Comprar");
                        Assert.True(Host.RunUntil(() => game.Packs.Active, 300), "the pack never opened");
                        Host.PressKey(Key.Escape);
                        break;
                }
                // The steps the tutorial fast-forwards (the gloves, the dish, the second room) wait on its cats: one that
                // rests, eats or is hurt on the way holds the work up for a few more of its lapses.
                Assert.True(Host.RunUntil(() => game.Tutorial.Current != step, 3600), $"the tutorial stayed at {step}");
                Settle();                                                          // on what the next step shows
            }
            Assert.Equal(Enum.GetValues<Step>().Where(s => s != Step.Done), seen);
            Assert.True(Playing.Shows("Primeros pasos · 23 de 23"));
            Playing.Press("¡A jugar!");
            Assert.False(game.Tutorial.Active);
            Assert.Equal(-1, game.State.tutorial);
            Assert.True(game.State.autoAssign && game.State.autoKibble);             // handed back to the player
            Assert.True(Playing.Shows("¡A jugar!"));                                 // the toast
            Assert.False(Playing.Shows("Primeros pasos"));
        }

        static Vector2 Screen(Vector3 world) { Vector3 s = Camera.main.WorldToScreenPoint(world); return new Vector2(s.x, s.y); }

        /// <summary>Runs frames until the camera stops moving.</summary>
        static void Settle()
        {
            Vector3 last = new Vector3(float.NaN, 0f, 0f);
            Host.RunUntil(() => { Vector3 now = Camera.main.transform.position; bool still = (now - last).sqrMagnitude < 1e-6f; last = now; return still; }, 600);
        }

        /// <summary>Pans the view (WASD) until the point shows in the middle of the screen, above the trays and clear of the HUD.</summary>
        static void Center(Vector3 point)
        {
            Host.MoveMouse(new Vector2(960f, 640f)); Host.RunFrame();     // the keys pan only while the pointer is over the world
            Key[] keys = { Key.A, Key.D, Key.S, Key.W };
            bool[] held = new bool[4];
            Host.RunUntil(() =>
            {
                Vector2 at = Screen(point);
                bool[] want = { at.x < 760f, at.x > 1160f, at.y < 560f, at.y > 720f };
                for (int i = 0; i < 4; i++)
                    if (want[i] != held[i]) { if (want[i]) Host.KeyDown(keys[i]); else Host.KeyUp(keys[i]); held[i] = want[i]; }
                return !want.Any(w => w);
            }, 600);
            for (int i = 0; i < 4; i++) if (held[i]) Host.KeyUp(keys[i]);
            Settle();
        }

        /// <summary>The cats under the pointer at this point, nearest first: any of them takes a click there.</summary>
        static CatTag[] CatsOver(Vector3 point) => Physics.RaycastAll(Camera.main.ScreenPointToRay(Screen(point)), 600f, Physics.AllLayers, QueryTriggerInteraction.Collide)
            .OrderBy(h => h.distance).Select(h => h.collider.GetComponent<CatTag>()).Where(t => t != null).ToArray();

        /// <summary>A point of the first station of this profession in the house, where no cat (at work there) stands in front.</summary>
        static Vector3 Station(GameBootstrap game, Profession job)
        {
            Bounds b = UnityEngine.Object.FindObjectsOfType<ItemTag>().First(t => PlotLogic.FindItemModule(game.State, t.itemId, out ItemInstance i) != null
                && game.Rules.Item(i.def) is { kind: ItemKind.Station } d && d.profession == job).GetComponent<Collider>().bounds;
            return new[] { 0f, .6f, -.6f }.SelectMany(x => new[] { 0f, .6f, -.6f }.Select(y => b.center + Vector3.Scale(b.extents, new Vector3(x, y, 0f))))
                .Where(p => CatsOver(p).Length == 0).DefaultIfEmpty(b.center).First();
        }

        /// <summary>Opens the book (C) at the section of the cat waiting there, clicks its card and summons it.</summary>
        static CatInstance Summon(GameBootstrap game)
        {
            CatInstance cat = game.State.cats.First(c => c.moduleId == null);
            CatDef def = game.Rules.Cat(cat.def);
            Host.PressKey(Key.C); Host.RunFrames(2);
            Playing.Press(Packs.RarityLabel(def.rarity));
            Host.ClickGui(Host.Gui.First(i => i.Kind == "Toggle" && i.Text.StartsWith($"#{def.number:000}\n"))); Host.RunFrames(2);
            Playing.Click("Invocar a la casa");
            Host.PressKey(Key.Escape); Host.RunFrames(60);                 // the book closes; the cat comes in
            Assert.NotNull(cat.moduleId);
            return cat;
        }

        /// <summary>With the whole house in view (1), carries the cat onto the station to work there.</summary>
        static void Drag(GameBootstrap game, CatInstance cat, Vector3 station)
        {
            Host.PressKey(Key.Digit1); Host.RunFrames(2); Settle();
            Collider body = UnityEngine.Object.FindObjectsOfType<CatTag>().First(t => t.catId == cat.id).GetComponent<Collider>();
            Assert.True(Host.RunUntil(() => CatsOver(body.bounds.center)[0].catId == cat.id, 600), "another cat stays in front");
            Carry(Screen(body.bounds.center), Screen(station));
            Deselect(game);
        }

        /// <summary>Holds what is under the pointer, carries it slowly over the screen and lets go.</summary>
        static void Carry(Vector2 from, Vector2 to)
        {
            Host.MoveMouse(from); Host.RunFrame();
            Host.MouseDown(); Host.RunFrames(2);
            for (int i = 1; i <= 40; i++) { Host.MoveMouse(Vector2.Lerp(from, to, i / 40f)); Host.RunFrame(); }
            Host.RunFrames(10);
            Host.MouseUp(); Host.RunFrames(3);
        }

        /// <summary>Esc drops the selection and its panel, when there is one (with nothing left to close, Esc pauses).</summary>
        static void Deselect(GameBootstrap game)
        {
            if (game.Interaction.SelectedCatId == null && game.Interaction.SelectedModuleId == null && game.Interaction.SelectedStationId == null) return;
            Host.PressKey(Key.Escape); Host.RunFrames(2);
            Settle();
        }
    }
}
