// A stand-in of the Unity engine for running the game here (not Unity itself): time, application,
// screen, logging, player preferences, quality settings and the attributes the game uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>Time moves by a fixed step each frame (1 / captureFramerate when that is set), so runs
    /// repeat exactly; the real-time clock follows the same unscaled steps.</summary>
    public static class Time
    {
        /// <summary>
        /// The host advances Time by calling Advance once per frame and can clear it with Reset.
        /// Application, Screen, PlayerPrefs and QualitySettings keep their state in static fields
        /// for the whole process. Debug writes each message to the console and passes it on to
        /// Application.logMessageReceived.
        /// </summary>
        internal static float frameStep = 1f / 60f;
        static double timeValue, unscaledValue;
        public static float time => (float)timeValue;
        public static double timeAsDouble => timeValue;
        public static float unscaledTime => (float)unscaledValue;
        public static double unscaledTimeAsDouble => unscaledValue;
        /// <summary>
        /// This follows the summed fixed steps rather than a wall clock, unlike Unity, whose value
        /// keeps counting through pauses and slow frames.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledValue;
        public static double realtimeSinceStartupAsDouble => unscaledValue;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static int captureFramerate { get; set; }

        internal static void Advance(int frame)
        {
            float step = captureFramerate > 0 ? 1f / captureFramerate : frameStep;
            frameCount = frame;
            unscaledDeltaTime = step;
            deltaTime = step * timeScale;
            unscaledValue += step;
            timeValue += deltaTime;
        }
        internal static void Reset() { timeValue = unscaledValue = 0; frameCount = 0; deltaTime = unscaledDeltaTime = 0f; timeScale = 1f; captureFramerate = 0; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        static string persistent;
        public static bool isMobilePlatform { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string version { get; internal set; } = "1.0";

        /// <summary>Where saves and preferences go: set by the host, else the RALLEFEN_DATA
        /// environment variable, else the `-dataPath &lt;dir&gt;` argument, else a folder in the
        /// user's local data.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (persistent == null)
                {
                    string env = Environment.GetEnvironmentVariable("RALLEFEN_DATA");
                    var args = Environment.GetCommandLineArgs();
                    int i = Array.IndexOf(args, "-dataPath");
                    persistent = !string.IsNullOrEmpty(env) ? env
                        : i >= 0 && i + 1 < args.Length ? args[i + 1]
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rallefen");
                }
                Directory.CreateDirectory(persistent);
                return persistent;
            }
        }
        internal static void SetPersistentDataPath(string path) { persistent = path; PlayerPrefs.Unload(); }

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static readonly List<string> openedUrls = new List<string>();

        /// <summary>
        /// This only sets a flag and returns, whereas Unity's Quit closes the player.
        /// </summary>
        public static void Quit() { PlayerLoop.quitRequested = true; }
        /// <summary>
        /// The URL is recorded and logged, and no browser is opened, unlike Unity.
        /// </summary>
        public static void OpenURL(string url) { openedUrls.Add(url); Debug.Log("[OpenURL] " + url); }

        internal static bool AllowQuit()
        {
            if (wantsToQuit == null) return true;
            foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return false;
            return true;
        }
        internal static void RaiseQuitting() { quitting?.Invoke(); }
        internal static void RaiseLog(string message, string trace, LogType type) { logMessageReceived?.Invoke(message, trace, type); }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    /// <summary>The screen: a fixed size that the host sets.</summary>
    public static class Screen
    {
        internal static int widthValue = 1920, heightValue = 1080;
        public static int width => widthValue;
        public static int height => heightValue;
        public static Rect safeArea { get { return safe ?? new Rect(0f, 0f, widthValue, heightValue); } internal set { safe = value; } }
        static Rect? safe;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        /// <summary>
        /// The new size takes effect at once, where Unity applies a resolution change at the end of
        /// the frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            SetSize(width, height);
            fullScreenMode = mode;
            fullScreen = mode != FullScreenMode.Windowed;
        }
        internal static void SetSize(int width, int height) { widthValue = Math.Max(1, width); heightValue = Math.Max(1, height); safe = null; }
    }

    /// <summary>Writes to the console.</summary>
    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            string line = type == LogType.Log ? text : type + ": " + text;
            if (type == LogType.Log) Console.Out.WriteLine(line); else Console.Error.WriteLine(line);
            // Listeners get an empty stack trace, unlike Unity, which passes the trace of the log
            // call.
            Application.RaiseLog(text, "", type);
        }
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }
    }

    /// <summary>Preferences kept in memory and written to PlayerPrefs.json under
    /// Application.persistentDataPath by Save (and on quit).</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JToken> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JToken> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, JToken>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties()) values[p.Name] = p.Value;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: " + e.Message); }
                return values;
            }
        }
        internal static void Unload() { values = null; }
        public static void SetInt(string key, int value) { Values[key] = new JValue(value); }
        public static void SetFloat(string key, float value) { Values[key] = new JValue(value); }
        public static void SetString(string key, string value) { Values[key] = new JValue(value ?? ""); }
        public static int GetInt(string key, int defaultValue = 0)
        {
            return Values.TryGetValue(key, out var v) && v.Type == JTokenType.Integer ? v.Value<int>() : defaultValue;
        }
        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Values.TryGetValue(key, out var v) && v.Type == JTokenType.Float ? v.Value<float>() : defaultValue;
        }
        public static string GetString(string key, string defaultValue = "")
        {
            return Values.TryGetValue(key, out var v) && v.Type == JTokenType.String ? v.Value<string>() : defaultValue;
        }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { Values.Remove(key); }
        public static void Save()
        {
            if (values == null) return;
            var o = new JObject();
            foreach (var p in values) o[p.Key] = p.Value;
            File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
        }
    }

    public static class QualitySettings
    {
        public static string[] names { get; internal set; } = { "Mobile", "PC" };
        static int level = -1;
        public static int GetQualityLevel() { return level < 0 ? names.Length - 1 : level; }
        /// <summary>
        /// The event gets the new level twice, where Unity passes the previous level first and then
        /// the new one.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = Mathf.Clamp(index, 0, names.Length - 1); activeQualityLevelChanged?.Invoke(level, level); }
        public static event Action<int, int> activeQualityLevelChanged;
        public static int vSyncCount { get; set; } = 1;
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }

    public struct LayerMask
    {
        /// <summary>
        /// The integer is dropped and the mask stays empty, unlike Unity, which keeps the value as
        /// its mask.
        /// </summary>
        public static implicit operator LayerMask(int i) { return new LayerMask(); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}
