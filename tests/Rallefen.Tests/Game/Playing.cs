using System;
using System.IO;
using System.Linq;
using Rallefen.Game;
using UnityEngine;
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

        public static bool Shows(string text) => Host.Gui.Any(i => i.Text != null && i.Text.Contains(text));
    }
}
