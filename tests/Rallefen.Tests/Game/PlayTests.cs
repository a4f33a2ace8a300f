using System;
using System.IO;
using System.Linq;
using Rallefen.Core;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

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
            // A pair from the book, summoned into one room of a house with space for the kitten.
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
    }
}
