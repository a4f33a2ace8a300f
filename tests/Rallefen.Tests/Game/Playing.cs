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
    /// <summary>The game runs on one stand-in engine per process, so its tests take turns.</summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection { }

    /// <summary>Boots GameBootstrap on the stand-in as the player's scene does, in a data folder of its own.</summary>
    static class Playing
    {
        public static string NewDataDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rallefen-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts the game; with ageAsked the player answered the age gate on an earlier run.</summary>
        public static GameBootstrap Boot(string dataDir = null, bool ageAsked = true)
        {
            Host.Reset();
            Host.SetScreenSize(1920, 1080);
            Host.DataPath = dataDir ?? NewDataDir();
            if (ageAsked)
            {
                PlayerPrefs.SetInt("gk.age.asked", 1);
                PlayerPrefs.SetInt("gk.age.adult", 1);
                PlayerPrefs.Save();
            }
            GameBootstrap game = Host.Start<GameBootstrap>();
            Assert.True(Host.RunUntil(() => game.Hud != null && game.Hud.Menu != MenuScreen.Intro && game.Hud.Menu != MenuScreen.None, 3000)
                || (game.Hud != null && game.Hud.Menu == MenuScreen.None), "the start-up never reached a screen");
            return game;
        }

        /// <summary>Clicks the GUI control showing this text in the last frame, then lets two frames run.</summary>
        public static void Click(string text)
        {
            GuiItem item = Host.Gui.LastOrDefault(i => i.Text == text && i.Enabled);
            Assert.True(item != null, $"no \"{text}\" on screen: {string.Join(" | ", Host.Gui.Where(i => !string.IsNullOrEmpty(i.Text)).Select(i => i.Text))}");
            Host.ClickGui(item);
            Host.RunFrames(2);
        }

        /// <summary>Presses the button or toggle showing this text (labels of the same text are passed over).</summary>
        public static void Press(string text)
        {
            GuiItem item = Host.Gui.LastOrDefault(i => i.Text == text && i.Enabled && (i.Kind == "Button" || i.Kind == "Toggle"));
            Assert.True(item != null, $"no \"{text}\" button on screen");
            Host.ClickGui(item);
            Host.RunFrames(2);
        }

        /// <summary>Clicks the control with this text on the row of the label that holds the given words.</summary>
        public static void ClickBeside(string words, string text)
        {
            GuiItem row = Host.Gui.First(i => i.Text != null && i.Text.Contains(words));
            GuiItem item = Host.Gui.Where(i => i.Text == text && i.Enabled && Mathf.Abs(i.Rect.center.y - row.Rect.center.y) < 24f)
                .OrderBy(i => Mathf.Abs(i.Rect.center.y - row.Rect.center.y)).FirstOrDefault();
            Assert.True(item != null, $"no \"{text}\" to press beside \"{row.Text}\"");
            Host.ClickGui(item);
            Host.RunFrames(2);
        }

        public static bool Shows(string text) => Host.Gui.Any(i => i.Text != null && i.Text.Contains(text));

        /// <summary>Boots and goes on to the house as a new player does: account → "Volver" → title → "Empezar".</summary>
        public static GameBootstrap ToHouse()
        {
            GameBootstrap game = Boot();
            Click("Volver");
            Click("Empezar");
            Host.RunFrames(30);
            Assert.Equal(MenuScreen.None, game.Hud.Menu);
            return game;
        }

        /// <summary>Clicks a point of the world through the main camera, then lets three frames run.</summary>
        public static void ClickWorld(Vector3 point)
        {
            Vector3 s = Camera.main.WorldToScreenPoint(point);
            Host.Click(new Vector2(s.x, s.y));
            Host.RunFrames(3);
        }

        /// <summary>A house past the tutorial, built and furnished from the debug window (F1): "Casa de muestra".</summary>
        public static GameBootstrap ToSampleHouse()
        {
            GameBootstrap game = ToHouse();
            Click("Saltar tutorial");
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Click("Casa de muestra");
            Host.PressKey(Key.F1); Host.RunFrames(5);
            return game;
        }

        /// <summary>Clicks the middle of the collider on this object (or under it).</summary>
        public static void ClickOn(Component c) => ClickWorld((c.GetComponent<Collider>() ?? c.GetComponentInChildren<Collider>()).bounds.center);
    }
}
