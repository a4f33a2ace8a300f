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

        /// <summary>Clicks the collider on this object (or under it) at a point where the click takes it. Cats walk
        /// in front of one another and of the furniture: up to five seconds go by until such a point shows, else
        /// the middle is clicked.</summary>
        public static void ClickOn(Component c)
        {
            Collider body = c.GetComponent<Collider>() ?? c.GetComponentInChildren<Collider>();
            Vector2 at = default;
            if (!Host.RunUntil(() => Reaches(body, out at), 300)) at = Camera.main.WorldToScreenPoint(body.bounds.center);
            Host.Click(at);
            Host.RunFrames(3);
        }

        /// <summary>What a click in the world takes first, as Interaction goes through the ray's hits: a door, a sign,
        /// the fuse box, a cat, a dirt spot, a piece of the house, the room.</summary>
        static readonly Type[] Takes = { typeof(DoorTag), typeof(EnvTag), typeof(FuseTag), typeof(CatTag), typeof(DirtTag), typeof(ItemTag), typeof(ModuleTag) };

        static int Rank(Collider c) => Array.FindIndex(Takes, t => c.GetComponent(t) != null);

        /// <summary>A point of the screen where a click takes this collider: the nearest of its kind on the ray,
        /// with nothing there of a kind taken before it.</summary>
        public static bool Reaches(Collider body, out Vector2 at)
        {
            Bounds b = body.bounds;
            int rank = Rank(body);
            foreach (Vector3 p in new[] { 0f, .5f, -.5f }.SelectMany(x => new[] { 0f, .5f, -.5f }.Select(y => b.center + Vector3.Scale(b.extents, new Vector3(x, y, 0f)))))
            {
                Vector3 s = Camera.main.WorldToScreenPoint(p);
                at = new Vector2(s.x, s.y);
                RaycastHit[] hits = Physics.RaycastAll(Camera.main.ScreenPointToRay(at), 600f, Physics.AllLayers, QueryTriggerInteraction.Collide)
                    .Where(h => Rank(h.collider) >= 0 && Rank(h.collider) <= rank).OrderBy(h => h.distance).ToArray();
                if (s.z > 0f && hits.Length > 0 && hits[0].collider == body && hits.All(h => Rank(h.collider) == rank)) return true;
            }
            at = default;
            return false;
        }
    }
}
