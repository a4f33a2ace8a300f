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
        internal static float frameStep = 1f / 60f;
        static double timeValue, unscaledValue;
        public static float time => (float)timeValue;
        public static double timeAsDouble => timeValue;
        public static float unscaledTime => (float)unscaledValue;
        public static double unscaledTimeAsDouble => unscaledValue;
        public static float realtimeSinceStartup => (float)unscaledValue;
        public static double realtimeSinceStartupAsDouble => unscaledValue;
        public static float timeSinceLevelLoad => (float)timeValue;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedTime => (float)timeValue;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
        public static int captureFramerate { get; set; }
        public static float captureDeltaTime
        {
            get { return captureFramerate > 0 ? 1f / captureFramerate : 0f; }
            set { captureFramerate = value > 0f ? Mathf.RoundToInt(1f / value) : 0; }
        }
        public static bool inFixedTimeStep => false;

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

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum SystemLanguage { Spanish = 34, English = 10, Unknown = 42 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        static string persistent;
        public static bool isMobilePlatform { get; internal set; }
        public static RuntimePlatform platform => isMobilePlatform ? RuntimePlatform.Android : RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool isBatchMode => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string version { get; internal set; } = "1.0";
        public static string productName { get; internal set; } = "Rallefen";
        public static string companyName { get; internal set; } = "Rallefen";
        public static string identifier { get; internal set; } = "com.rallefen.game";
        public static string unityVersion => "stand-in";
        public static SystemLanguage systemLanguage => SystemLanguage.Spanish;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "rallefen-cache");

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
        public static event Action<bool> focusChanged;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static readonly List<string> openedUrls = new List<string>();

        public static void Quit() { PlayerLoop.quitRequested = true; }
        public static void Quit(int exitCode) { Quit(); }
        public static void OpenURL(string url) { openedUrls.Add(url); Debug.Log("[OpenURL] " + url); }

        internal static bool AllowQuit()
        {
            if (wantsToQuit == null) return true;
            foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return false;
            return true;
        }
        internal static void RaiseQuitting() { quitting?.Invoke(); }
        internal static void RaiseFocus(bool focus) { isFocused = focus; focusChanged?.Invoke(focus); }
        internal static void RaiseLog(string message, string trace, LogType type) { logMessageReceived?.Invoke(message, trace, type); }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    /// <summary>The screen: a fixed size that the host sets.</summary>
    public static class Screen
    {
        internal static int widthValue = 1920, heightValue = 1080;
        public static int width => widthValue;
        public static int height => heightValue;
        public static float dpi { get; internal set; } = 96f;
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
        public static Resolution currentResolution => new Resolution { width = widthValue, height = heightValue, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int width, int height, bool fullscreen) { SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed); }
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            SetSize(width, height);
            fullScreenMode = mode;
            fullScreen = mode != FullScreenMode.Windowed;
        }
        internal static void SetSize(int width, int height) { widthValue = Math.Max(1, width); heightValue = Math.Max(1, height); safe = null; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    /// <summary>Writes to the console; the host may keep the lines too.</summary>
    public static class Debug
    {
        public static bool isDebugBuild => true;
        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            string line = type == LogType.Log ? text : type + ": " + text;
            if (type == LogType.Log) Console.Out.WriteLine(line); else Console.Error.WriteLine(line);
            StandIn.Host.RecordLog(type, text);
            Application.RaiseLog(text, "", type);
        }
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }
        public static void LogException(Exception exception, Object context) { Write(LogType.Exception, exception); }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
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
        public static void DeleteAll() { Values.Clear(); }
        public static void Save()
        {
            if (values == null) return;
            var o = new JObject();
            foreach (var p in values) o[p.Key] = p.Value;
            File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
        }
    }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    public static class QualitySettings
    {
        public static string[] names { get; internal set; } = { "Mobile", "PC" };
        static int level = -1;
        public static int GetQualityLevel() { return level < 0 ? names.Length - 1 : level; }
        public static void SetQualityLevel(int index) { SetQualityLevel(index, true); }
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = Mathf.Clamp(index, 0, names.Length - 1); activeQualityLevelChanged?.Invoke(level, level); }
        public static event Action<int, int> activeQualityLevelChanged;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 50f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static int globalTextureMipmapLimit { get; set; }
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class SystemInfo
    {
        public static string deviceModel => "stand-in";
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string graphicsDeviceName => "stand-in";
        public static int systemMemorySize => 8192;
        public static int graphicsMemorySize => 1024;
        public static int processorCount => Environment.ProcessorCount;
        public static string deviceUniqueIdentifier => "stand-in-device";
        public static bool supportsComputeShaders => false;
    }

    public struct LayerMask
    {
        static readonly string[] layerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        int mask;
        public int value { get { return mask; } set { mask = value; } }
        public static implicit operator int(LayerMask m) { return m.mask; }
        public static implicit operator LayerMask(int i) { return new LayerMask { mask = i }; }
        public static int NameToLayer(string layerName) { int i = Array.IndexOf(layerNames, layerName); return string.IsNullOrEmpty(layerName) ? -1 : i; }
        public static string LayerToName(int layer) { return layer >= 0 && layer < layerNames.Length ? layerNames[layer] : ""; }
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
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
        public int order { get; set; }
    }
}
