// A stand-in of the Unity engine for running the game here (not Unity itself): the host entry,
// which is not Unity API. A start program or a test uses it to set the scene up, run frames, feed
// input and read what the GUI drew.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Runs the stand-in's player loop. Typical use:
    /// <code>
    /// Host.SetScreenSize(1920, 1080);
    /// Host.DataPath = "/tmp/run1";                      // saves and preferences
    /// Host.Start&lt;GameBootstrap&gt;();                      // scene: one object with that behaviour
    /// Host.RunFrames(120);
    /// var play = Host.Gui.First(i =&gt; i.Kind == "Button" &amp;&amp; i.Text == "Jugar");
    /// Host.ClickGui(play);                              // down now, up on the next frame
    /// Host.RunFrames(2);
    /// Host.RunUntilQuit(10000);
    /// </code>
    /// Input fed between frames takes effect at the start of the next frame. Screen points have
    /// (0,0) at the bottom left (as the Input System's); GUI points at the top left (as Gui's rects).
    /// </summary>
    public static class Host
    {
        static bool started;

        /// <summary>Seconds each frame advances when Time.captureFramerate is not set (default 1/60).</summary>
        public static float FrameStep { get { return Time.frameStep; } set { Time.frameStep = value; } }
        /// <summary>Application.persistentDataPath (saves, PlayerPrefs.json).</summary>
        public static string DataPath { get { return Application.persistentDataPath; } set { Application.SetPersistentDataPath(value); } }
        /// <summary>The screen's size in pixels (default 1920 x 1080); the safe area becomes the whole screen.</summary>
        public static void SetScreenSize(int width, int height) { Screen.SetSize(width, height); }

        /// <summary>Frames run so far (Time.frameCount).</summary>
        public static int Frame => PlayerLoop.frame;
        /// <summary>True once Application.Quit went through (after OnApplicationQuit).</summary>
        public static bool HasQuit => PlayerLoop.hasQuit;

        /// <summary>Starts the loop: runs the [RuntimeInitializeOnLoadMethod] methods of the given
        /// assemblies (else of the loaded ones that use the engine) made for before the scene,
        /// builds the scene, then runs those made for after it.</summary>
        public static void Start(Action buildScene = null, params Assembly[] scripts)
        {
            if (started) Reset();
            started = true;
            var assemblies = scripts != null && scripts.Length > 0 ? scripts : ScriptAssemblies();
            PlayerLoop.RunInitializers(assemblies, true);
            buildScene?.Invoke();
            PlayerLoop.RunInitializers(assemblies, false);
        }
        /// <summary>Starts with a scene of one game object holding a T.</summary>
        public static T Start<T>() where T : MonoBehaviour
        {
            T made = null;
            Start(() => made = new GameObject(typeof(T).Name).AddComponent<T>(), typeof(T).Assembly);
            return made;
        }
        static Assembly[] ScriptAssemblies()
        {
            var engine = typeof(Host).Assembly.GetName().Name;
            var seen = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            foreach (var root in new[] { Assembly.GetEntryAssembly() }.Concat(seen.ToArray()).Where(a => a != null))
                foreach (var r in root.GetReferencedAssemblies())
                    try { if (!seen.Any(a => a.GetName().Name == r.Name)) seen.Add(Assembly.Load(r)); } catch (Exception) { }
            return seen.Where(a => a.GetReferencedAssemblies().Any(r => r.Name == engine)).ToArray();
        }

        /// <summary>Clears the scene, time, input and GUI state, and starts Random from its fixed seed, as a
        /// new player does (between tests).</summary>
        public static void Reset()
        {
            PlayerLoop.Reset();
            Time.Reset();
            Random.InitState(0x5EED);
            InputRuntime.Reset();
            GUI.lastFrame = new GuiItem[0];
            GUIUtility.hotControl = 0; GUI.keyboardFocus = 0;
            Application.openedUrls.Clear();
            started = false;
        }

        public static void RunFrame() { PlayerLoop.Frame(); }
        public static void RunFrames(int count) { for (int i = 0; i < count && !HasQuit; i++) PlayerLoop.Frame(); }
        /// <summary>Runs until Application.Quit has ended the loop or maxFrames ran; true if it quit.</summary>
        public static bool RunUntilQuit(int maxFrames = int.MaxValue)
        {
            for (int i = 0; i < maxFrames && !HasQuit; i++) PlayerLoop.Frame();
            return HasQuit;
        }
        /// <summary>Runs frames until the condition holds (checked before each frame) or maxFrames
        /// ran; true if it held.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames && !HasQuit; i++) { if (condition()) return true; PlayerLoop.Frame(); }
            return condition();
        }
        public static void Pause(bool paused) { PlayerLoop.SendPause(paused); }

        // Keyboard.
        public static void KeyDown(Key key) { InputRuntime.KeyEvent(key, true); }
        public static void KeyUp(Key key) { InputRuntime.KeyEvent(key, false); }
        /// <summary>Down on the next frame, up on the one after.</summary>
        public static void PressKey(Key key) { InputRuntime.KeyEvent(key, true); InputRuntime.KeyEvent(key, false, 1); }
        /// <summary>Typed characters, for text fields (and Keyboard.onTextInput); '\b' is a backspace.</summary>
        public static void TypeText(string text) { foreach (char c in text) InputRuntime.TextEvent(c); }

        // Mouse, in screen points (origin bottom left).
        public static void MoveMouse(Vector2 screenPoint) { InputRuntime.MoveMouse(screenPoint); }
        public static void MouseDown(int button = 0) { InputRuntime.MouseButton(button, true); }
        public static void MouseUp(int button = 0) { InputRuntime.MouseButton(button, false); }
        /// <summary>Moves there and presses on the next frame, releases on the one after.</summary>
        public static void Click(Vector2 screenPoint, int button = 0)
        {
            InputRuntime.MoveMouse(screenPoint);
            InputRuntime.MouseButton(button, true);
            InputRuntime.MouseButton(button, false, 1);
        }
        /// <summary>Clicks a point given in GUI coordinates (origin top left).</summary>
        public static void ClickGui(Vector2 guiPoint, int button = 0) { Click(GuiToScreen(guiPoint), button); }
        /// <summary>Clicks the middle of something the GUI drew.</summary>
        public static void ClickGui(GuiItem item, int button = 0) { ClickGui(item.Rect.center, button); }
        /// <summary>Wheel notches: positive scrolls up (away from the user).</summary>
        public static void Scroll(float notches) { InputRuntime.Scroll(new Vector2(0f, notches)); }
        public static Vector2 GuiToScreen(Vector2 guiPoint) { return new Vector2(guiPoint.x, Screen.height - guiPoint.y); }

        /// <summary>What the GUI drew in the last frame, in drawing order.</summary>
        public static IReadOnlyList<GuiItem> Gui => GUI.lastFrame;

        /// <summary>URLs the game asked to open.</summary>
        public static IReadOnlyList<string> OpenedUrls => Application.openedUrls;
    }
}
