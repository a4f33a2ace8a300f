/*
 * Drives the menu screens with simulated input and reads back game.Hud.Menu, GameSettings,
 * PlayerPrefs and the save file. Playing.Boot and ToHouse start a game. Key1 presses a key and
 * runs frames so the HUD can react, Type and KeyCap find GUI items by kind and position, and Press
 * or Click act on labelled controls. GameSettings and PlayerPrefs outlive a single test, so tests
 * that change sound, display or keys reset them in a finally block. A boot given an existing data
 * directory sees the files and settings an earlier boot left there.
 */
using System;
using System.IO;
using System.Linq;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Rallefen.Tests.Game
{
    /// <summary>The paper screens: intro, age gate, title, options, credits, new game, pause and account.</summary>
    [Collection("Game")]
    public class MenuTests
    {
        /// <summary>
        /// Each key press is followed by frames, two by default, so the HUD handles it before the
        /// next assert.
        /// </summary>
        static void Key1(Key key, int frames = 2) { Host.PressKey(key); Host.RunFrames(frames); }

        /// <summary>Escape peels off the selection first; the pause opens once nothing is left.</summary>
        static void EscapeToPause(GameBootstrap game)
        {
            // At most three presses, stopping as soon as the pause screen shows; if it never does,
            // the assert fails rather than the loop running on.
            for (int i = 0; i < 3 && game.Hud.Menu != MenuScreen.Pause; i++) Key1(Key.Escape);
            Assert.Equal(MenuScreen.Pause, game.Hud.Menu);
        }

        /// <summary>Clicks a text field (the n-th on screen) and types into it.</summary>
        static void Type(int field, string text)
        {
            // Text and password fields count together, in the order the GUI lists them, so field 0
            // is the first of either kind.
            Host.ClickGui(Host.Gui.Where(i => i.Kind == "TextField" || i.Kind == "PasswordField").ElementAt(field));
            // The frames between the click and the typing let the field take focus first.
            Host.RunFrames(2);
            Host.TypeText(text);
            Host.RunFrames(2);
        }

        /// <summary>The key cap drawn in the row of this action's name on the controls tab.</summary>
        static GuiItem KeyCap(string action)
        {
            // The last label with this text is used; its key cap is the first toggle to its right
            // whose vertical centre lies within 20 px, which puts it on the same row.
            GuiItem name = Host.Gui.Last(i => i.Kind == "Label" && i.Text == action);
            return Host.Gui.First(i => i.Kind == "Toggle" && i.Rect.x > name.Rect.x && Math.Abs(i.Rect.center.y - name.Rect.center.y) < 20);
        }

        [Fact]
        public void TheIntroIsSkippedWithSpace()
        {
            Host.Reset();
            Host.SetScreenSize(1920, 1080);
            // A fresh data directory, so no save or earlier settings affect the start.
            Host.DataPath = Playing.NewDataDir();
            // Marking the age as already asked, for an adult, keeps the age gate out of the way.
            PlayerPrefs.SetInt("gk.age.asked", 1);
            PlayerPrefs.SetInt("gk.age.adult", 1);
            GameBootstrap game = Host.Start<GameBootstrap>();
            Assert.True(Host.RunUntil(() => game.Hud != null && game.Hud.Menu == MenuScreen.Intro, 600));
            Host.RunFrames(5);
            Assert.Equal(MenuScreen.Intro, game.Hud.Menu);               // the splashes last longer than this
            // Space skips the splashes straight to the Account screen.
            Key1(Key.Space, 3);
            Assert.Equal(MenuScreen.Account, game.Hud.Menu);
        }

        [Fact]
        public void TheAgeGateTakesABirthDateAndGoesOn()
        {
            GameBootstrap game = Playing.Boot(ageAsked: false);
            Assert.Equal(MenuScreen.AgeGate, game.Hud.Menu);
            // Day, month, then year go into the three fields; 30 years back from this year makes
            // an adult.
            Type(0, "15");
            Type(1, "6");
            Type(2, (DateTime.Today.Year - 30).ToString());
            Playing.Press("Continuar");
            Assert.True(GameSettings.AgeAsked);
            Assert.True(GameSettings.Adult);
            // The answer persists under gk.age.asked, which is what lets a later start skip the
            // gate.
            Assert.Equal(1, PlayerPrefs.GetInt("gk.age.asked"));
            Assert.Equal(MenuScreen.Account, game.Hud.Menu);
        }

        [Fact]
        public void WhoTurnsEighteenTomorrowIsStillAMinor()
        {
            GameBootstrap game = Playing.Boot(ageAsked: false);
            // Someone born on this date turns 18 tomorrow, so counted today they are 17; the gate
            // must mark them a minor and switch safe breeding on.
            DateTime born = DateTime.Today.AddDays(1).AddYears(-18);
            Type(0, born.Day.ToString());
            Type(1, born.Month.ToString());
            Type(2, born.Year.ToString());
            Playing.Press("Continuar");
            Assert.False(GameSettings.Adult);
            Assert.True(game.State.safeBreeding);
        }

        [Fact]
        public void TheAgeGateRefusesADateThatDoesNotExist()
        {
            GameBootstrap game = Playing.Boot(ageAsked: false);
            // 31 February does not exist, so the gate shows its error and keeps Continuar
            // disabled.
            Type(0, "31");
            Type(1, "02");
            Type(2, "1990");
            Assert.True(Playing.Shows("Revisa la fecha."));
            Assert.False(Host.Gui.Last(i => i.Text == "Continuar").Enabled);
            Assert.Equal(MenuScreen.AgeGate, game.Hud.Menu);
        }

        [Fact]
        public void TheTitleStartsAHouseWithTheTutorial()
        {
            GameBootstrap game = Playing.Boot();
            // From the Account screen, Volver leads to the title.
            Playing.Click("Volver");
            Assert.Equal(MenuScreen.Title, game.Hud.Menu);
            Assert.False(Playing.Shows("Nueva partida"));                  // no save yet
            Playing.Press("Empezar");
            Assert.Equal(MenuScreen.None, game.Hud.Menu);
            Assert.True(game.Tutorial.Active);
        }

        [Fact]
        public void ANewPlayerWhoLingersOnTheTitleStillGetsTheTutorial()
        {
            GameBootstrap game = Playing.Boot();
            Playing.Click("Volver");
            Host.FrameStep = 0.5f;                                          // past the 30 s autosave
            // 64 frames of 0.5 s cover 32 s of game time, past the autosave, before the step
            // returns to 1/60 s.
            Host.RunFrames(64);
            Host.FrameStep = 1f / 60f;
            Playing.Press("Empezar");
            // An autosave made while on the title does not count as an earlier game, so the
            // tutorial still starts.
            Assert.True(game.Tutorial.Active);
        }

        [Fact]
        public void TheCreditsOpenFromTheTitleAndGoBack()
        {
            GameBootstrap game = Playing.Boot();
            Playing.Click("Volver");
            Playing.Press("Créditos");
            Assert.Equal(MenuScreen.Credits, game.Hud.Menu);
            Assert.True(Playing.Shows("Estudio Ejemplo"));
            Playing.Press("Volver");
            Assert.Equal(MenuScreen.Title, game.Hud.Menu);
        }

        [Fact]
        public void AnUnreadableSaveLeadsToTheTitleWhereANewGameReplacesIt()
        {
            string dir = Playing.NewDataDir();
            Playing.Boot(dir);                                            // a first run in this folder
            // The first run's save is overwritten with text that does not parse as a house.
            File.WriteAllText(GameBootstrap.SavePath, "{ no es una partida");
            GameBootstrap game = Playing.Boot(dir);
            Assert.Equal(MenuScreen.Account, game.Hud.Menu);              // not taken as a house of its own
            Playing.Click("Volver");
            // The title offers Continuar because a save file exists, and Nueva partida first asks
            // for confirmation.
            Assert.True(Playing.Shows("Continuar"));
            Playing.Press("Nueva partida");
            Assert.Equal(MenuScreen.ConfirmNew, game.Hud.Menu);
            Playing.Press("Volver");
            Assert.Equal(MenuScreen.Title, game.Hud.Menu);
            Playing.Press("Nueva partida");
            Playing.Press("Empezar de cero");
            Assert.Equal(MenuScreen.None, game.Hud.Menu);
            Assert.True(game.Tutorial.Active);
            // The new house has been saved over the unreadable file and now deserializes.
            Assert.NotNull(Rallefen.Core.LocalBackend.Deserialize(File.ReadAllText(GameBootstrap.SavePath)));
        }

        [Fact]
        public void AnUnreadableSaveIsCopiedAsideBeforeTheHouseGoneOnWithIsSavedOverIt()
        {
            string dir = Playing.NewDataDir();
            Playing.Boot(dir);
            File.WriteAllText(GameBootstrap.SavePath, "{ no es una partida");
            Playing.Boot(dir);
            Playing.Click("Volver");
            // Continuing from the title, then saving with the F1 window's Guardar button.
            Playing.Click("Continuar");
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("Guardar");
            // The unreadable text was copied unchanged into exactly one
            // rallefen-save-ilegible-*.json file in the data directory, and the save path now
            // holds a readable house.
            Assert.Equal("{ no es una partida", File.ReadAllText(Directory.GetFiles(dir, "rallefen-save-ilegible-*.json").Single()));
            Assert.NotNull(Rallefen.Core.LocalBackend.Deserialize(File.ReadAllText(GameBootstrap.SavePath)));
        }

        [Fact]
        public void EscapePausesAndTheGameGoesOnOrQuitsSaving()
        {
            GameBootstrap game = Playing.ToHouse();
            Key1(Key.Escape);
            Assert.Null(game.Interaction.SelectedModuleId);              // the lobby's selection goes first
            Key1(Key.Escape);
            Assert.Equal(MenuScreen.Pause, game.Hud.Menu);
            double hours = game.State.gameHours;
            Host.RunFrames(60);
            // Game hours stay frozen across 60 frames while the pause menu is open.
            Assert.Equal(hours, game.State.gameHours);                    // the house waits under the menu
            Playing.Press("Seguir jugando");
            Assert.Equal(MenuScreen.None, game.Hud.Menu);
            // With nothing selected now, one Escape opens the pause.
            Key1(Key.Escape);
            Playing.Press("Wiki");
            Assert.True(Playing.Shows("Pronto"));                          // the rules carry no wiki link yet
            Assert.Empty(Host.OpenedUrls);
            Playing.Press("Salir del juego");
            // Quitting sets HasQuit and leaves a save file behind.
            Assert.True(Host.HasQuit);
            Assert.True(File.Exists(GameBootstrap.SavePath));
        }

        [Fact]
        public void TheAccountScreenChecksTheNameAndPinBeforeSigningIn()
        {
            GameBootstrap game = Playing.Boot();
            Assert.Equal(MenuScreen.Account, game.Hud.Menu);
            Playing.Press("Crear cuenta");
            Assert.True(Playing.Shows("Crear la cuenta"));
            // "ab" is one letter short of the 3 to 16 that the user name needs.
            Type(0, "ab");
            Type(1, "12x3");
            Playing.Press("Crear la cuenta");
            Assert.True(Playing.Shows("El usuario necesita de 3 a 16 letras o números"));
            // Appending "c" makes "abc", a valid name, so the PIN check is the next to fail.
            Type(0, "c");
            Playing.Press("Crear la cuenta");
            Assert.True(Playing.Shows("El PIN son 4 números"));           // "12x3" was kept as "123"
            // Neither attempt signed in.
            Assert.False(game.Online.SignedIn);
            Playing.Press("Volver");
            Assert.Equal(MenuScreen.Title, game.Hud.Menu);
        }

        [Fact]
        public void TheSoundTabSetsTheVolumeAndMutes()
        {
            try
            {
                GameBootstrap game = Playing.Boot();
                Playing.Click("Volver");
                Playing.Press("Opciones");
                Assert.Equal(MenuScreen.Options, game.Hud.Menu);
                Playing.Press("Sonido");
                GuiItem general = Host.Gui.Last(i => i.Text == "General");
                // The percent readout on the General row, matched by a vertical centre within 5 px
                // of the label.
                GuiItem percent = Host.Gui.First(i => i.Text != null && i.Text.EndsWith(" %") && Math.Abs(i.Rect.center.y - general.Rect.center.y) < 5);
                // A click 26 px left of that readout, on the General row, puts the master volume
                // above 0.95, as the asserts check.
                Host.ClickGui(new Vector2(percent.Rect.x - 26f, general.Rect.center.y));
                Host.RunFrames(3);
                Assert.True(GameSettings.Master > 0.95f, "master at " + GameSettings.Master);
                // The value is applied to the audio listener and stored under gk.vol.master.
                Assert.Equal(GameSettings.Master, AudioListener.volume);
                Assert.Equal(GameSettings.Master, PlayerPrefs.GetFloat("gk.vol.master"));
                Playing.Click("Silenciar todo");
                Assert.True(GameSettings.Mute);
                // Mute drives the listener volume to 0.
                Assert.Equal(0f, AudioListener.volume);
                Key1(Key.Escape);
                // Escape closes the options and returns to the title they were opened from.
                Assert.Equal(MenuScreen.Title, game.Hud.Menu);
            }
            finally { GameSettings.ResetSound(); }
        }

        [Fact]
        public void TheDisplayTabSetsTheFrameRateAndShadowsAndResets()
        {
            try
            {
                GameBootstrap game = Playing.ToHouse();
                EscapeToPause(game);
                Playing.Press("Opciones");
                Playing.Press("Pantalla y efectos");
                Playing.Press("60");
                // Picking 60 sets both the stored limit and Application.targetFrameRate.
                Assert.Equal(60, GameSettings.FpsLimit);
                Assert.Equal(60, Application.targetFrameRate);
                Playing.Click("Sombras");
                Assert.False(GameSettings.Shadows);
                // GetInt defaults to 1 here, so only a stored 0 makes this pass.
                Assert.Equal(0, PlayerPrefs.GetInt("gk.fx.shadows", 1));
                Playing.Press("Restablecer");
                // Restablecer restores 120 fps and turns shadows back on.
                Assert.Equal(120, GameSettings.FpsLimit);
                Assert.True(GameSettings.Shadows);
                Key1(Key.Escape);
                Assert.Equal(MenuScreen.Pause, game.Hud.Menu);              // opened from pause, back to pause
            }
            finally { GameSettings.ResetDisplay(); }
        }

        [Fact]
        public void AKeyReboundInControlsDrivesItsJob()
        {
            try
            {
                GameBootstrap game = Playing.ToHouse();
                Playing.Click("Saltar tutorial");
                EscapeToPause(game);
                Playing.Press("Opciones");
                Playing.Press("Controles");
                // Clicking the key cap in the Construir row starts a key capture.
                Host.ClickGui(KeyCap("Construir"));
                Host.RunFrames(2);
                Assert.True(Playing.Shows("Pulsa una tecla"));
                Key1(Key.K);
                Assert.Equal(Key.K, GameSettings.KeyOf(GameAction.Build));
                // The new binding persists as the key's name under gk.key.Build.
                Assert.Equal("K", PlayerPrefs.GetString("gk.key.Build"));
                Key1(Key.Escape);
                // The first Escape leaves the options for the pause, and the second closes the
                // pause.
                Key1(Key.Escape);
                Assert.Equal(MenuScreen.None, game.Hud.Menu);
                // B, the old Build key, no longer changes the mode; K does.
                Key1(Key.B);
                Assert.Equal(Mode.Play, game.Interaction.Mode);
                Key1(Key.K);
                Assert.Equal(Mode.Build, game.Interaction.Mode);
            }
            finally { GameSettings.ResetKeys(); }
        }

        [Fact]
        public void RebindingOntoATakenKeySwapsAndEscapeOnlyCancelsTheCapture()
        {
            try
            {
                GameBootstrap game = Playing.Boot();
                Playing.Click("Volver");
                Playing.Press("Opciones");
                Playing.Press("Controles");
                Host.ClickGui(KeyCap("Construir"));
                Host.RunFrames(2);
                Key1(Key.Escape);
                Assert.Equal(MenuScreen.Options, game.Hud.Menu);            // the capture ends, the screen stays
                Assert.Equal(Key.B, GameSettings.KeyOf(GameAction.Build));
                Host.ClickGui(KeyCap("Construir"));
                Host.RunFrames(2);
                // V already belongs to Decorar, so taking it swaps the keys: Build gets V, Decorar
                // gets Build's old B, and a notice says so.
                Key1(Key.V);
                Assert.Equal(Key.V, GameSettings.KeyOf(GameAction.Build));
                Assert.Equal(Key.B, GameSettings.KeyOf(GameAction.Decor));
                Assert.True(Playing.Shows("«Decorar» pasa a B"));
            }
            finally { GameSettings.ResetKeys(); }
        }

        [Fact]
        public void TheGameTabSwitchesAutomaticWork()
        {
            GameBootstrap game = Playing.ToHouse();
            EscapeToPause(game);
            Playing.Press("Opciones");
            Playing.Press("Juego");
            bool auto = game.State.autoAssign;
            Playing.Click("Trabajo automático");
            // The click flips autoAssign in the game state, whichever way it started.
            Assert.Equal(!auto, game.State.autoAssign);
        }

        [Fact]
        public void TheContentTabLetsAnAdultSwitchTheCheekyScenes()
        {
            GameBootstrap game = Playing.ToHouse();
            EscapeToPause(game);
            Playing.Press("Opciones");
            Playing.Press("Contenido");
            bool safe = game.State.safeBreeding;
            Playing.Click("Escenas de cría pícaras");
            // Likewise, the click flips safeBreeding from its starting value.
            Assert.Equal(!safe, game.State.safeBreeding);
        }

        [Fact]
        public void SettingsAreSavedAndAppliedOnTheNextStart()
        {
            try
            {
                string dir = Playing.NewDataDir();
                // The first run in a fresh directory sets 30 fps and mute, and these are written
                // to PlayerPrefs.
                Playing.Boot(dir);
                Playing.Click("Volver");
                Playing.Press("Opciones");
                Playing.Press("Pantalla y efectos");
                Playing.Press("30");
                Playing.Press("Sonido");
                Playing.Click("Silenciar todo");
                // A new process starts from the built-in values.
                GameSettings.FpsLimit = 120; GameSettings.Mute = false; GameSettings.Apply();
                // The second boot in the same directory reads them back and applies them to
                // Application and AudioListener.
                Playing.Boot(dir);
                Assert.Equal(30, GameSettings.FpsLimit);
                Assert.Equal(30, Application.targetFrameRate);
                Assert.True(GameSettings.Mute);
                Assert.Equal(0f, AudioListener.volume);
            }
            finally { GameSettings.ResetSound(); GameSettings.ResetDisplay(); }
        }

        [Fact]
        public void TheDebugWindowOpensWithF1AndItsButtonsWork()
        {
            GameBootstrap game = Playing.ToHouse();
            Playing.Click("Saltar tutorial");
            Key1(Key.F1);
            Assert.True(Playing.Shows("Debug del greybox"));
            double cookies = game.State.cookies;
            // The button adds exactly 1000 cookies.
            Playing.Press("+1.000 cookies");
            Assert.Equal(cookies + 1000, game.State.cookies);
            // ×60 sets game.timeScale to 60, and Pausa sets game.paused.
            Playing.Press("×60");
            Assert.Equal(60f, game.timeScale);
            Playing.Press("Pausa");
            Assert.True(game.paused);
            // Adding cats stops once the house is full, so the test only checks that the list is
            // not empty.
            Playing.Press("+100 gatos (hasta llenar)");
            Assert.NotEmpty(game.State.cats);
            // The age check reset clears AgeAsked, sends the HUD to the age gate and closes the
            // debug window.
            Playing.Press("Repetir la verificación de edad (pruebas)");
            Assert.Equal(MenuScreen.AgeGate, game.Hud.Menu);
            Assert.False(GameSettings.AgeAsked);
            Assert.False(Playing.Shows("Debug del greybox"));
        }
    }
}
