using System;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Rallefen.Game
{
    /// <summary>Wires the C# house: builds the world, connects the core to
    /// the view, and hosts the interaction, background sim and demo runner.</summary>
    public sealed class GameBootstrap : MonoBehaviour
    {
        public IGameBackend Backend { get; private set; }
        public RulesData Rules { get { return Backend.Rules; } }
        public GameState State { get { return Backend.State; } }

        public HouseView View { get; private set; }
        public CatCrowd Crowd { get; private set; }
        public CameraRig Rig { get; private set; }
        public Interaction Interaction { get; private set; }
        public Hud Hud { get; private set; }
        public Bubbles Bubbles { get; private set; }
        public CatAudio Audio { get; private set; }
        public PackOpening Packs { get; private set; }
        public StreetView Street { get; private set; }
        public MusicPlayer Music { get; private set; }
        public Tutorial Tutorial { get; private set; }
        public OnlineAccount Online { get; private set; }
        public DayCycle Cycle { get; private set; }
        public bool HouseLoaded { get; private set; }
        public float timeScale = 1f;
        public bool paused;
        public bool demo;

        private RulesData rules;
        private IRandom rng;
        private float autosave = 30f;
        private readonly List<string> events = new List<string>();
        private readonly List<string> awayEvents = new List<string>();
        private string awayNotice;
        private bool saveUnreadable;

        public static string SavePath
        {
            get { return System.IO.Path.Combine(Application.persistentDataPath, "rallefen-save.json"); }
        }

        /// <summary>The rooms' trim objects (HouseView) are named starting with this.</summary>
        public const string TrimPrefix = "Molduras";

        /// <summary>Which quality step the game opens on. `-demoQuality &lt;name&gt;`
        /// picks any step by name; otherwise a mobile build opens on `Mobile`
        /// when the list has it, and everything else on the last row.</summary>
        private static int StartQuality(string[] args)
        {
            string[] names = UnityEngine.QualitySettings.names;
            int asked = Array.IndexOf(args, "-demoQuality");
            if (asked >= 0 && asked + 1 < args.Length)
            {
                // Quality names match without regard to case; an unknown name falls back to the
                // default choice.
                int found = Array.FindIndex(names, n => string.Equals(n, args[asked + 1], StringComparison.OrdinalIgnoreCase));
                if (found >= 0) return found;
                Debug.LogWarning("[RallefenDemo] unknown quality " + args[asked + 1]);
            }
            int top = names.Length - 1;
            int mobile = Array.IndexOf(names, "Mobile");
            return Application.isMobilePlatform && mobile >= 0 ? mobile : top;
        }

        void Awake()
        {
            Application.targetFrameRate = Application.isMobilePlatform ? 60 : 120;
            if (Application.isMobilePlatform)
            {
                // Handheld: keep the screen awake and allow both landscape
                // orientations, never portrait.
                Screen.sleepTimeout = SleepTimeout.NeverSleep;
                Screen.autorotateToPortrait = false;
                Screen.autorotateToPortraitUpsideDown = false;
                Screen.autorotateToLandscapeLeft = true;
                Screen.autorotateToLandscapeRight = true;
                Screen.orientation = ScreenOrientation.AutoRotation;
            }
            Application.runInBackground = true; // keep living when the window is not focused
            var args = Environment.GetCommandLineArgs();
            QualitySettings.SetQualityLevel(StartQuality(args), true);
            demo = args.Contains("-rallefenDemo");
            GameSettings.Persist = !demo; // the captures never read nor write the player's settings
            var cam = Camera.main;
            if (cam == null)
            {
                cam = new GameObject("Main Camera").AddComponent<Camera>();
                cam.tag = "MainCamera";
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = LoadingCream;
            loadingLogo = Resources.Load<Texture2D>("HUD/logo"); // early, so the first painted frame is the logo
            StartCoroutine(Boot(args));
        }

        bool ready;
        float loadProgress;
        /// <summary>The cream behind the loading screen.</summary>
        private static readonly Color LoadingCream = new Color(1f, 0.973f, 0.925f);
        Texture2D loadingLogo;

        /// <summary>The big art libraries, loaded on a coroutine so the boot screen
        /// can show progress while they load.</summary>
        private static readonly string[] StartLibraries = { "Cats/CatArt", "Kit/KitArt", "Environment/EnvironmentArt", "Stations/StationArt", "Album/AlbumArt", "Talk/TalkArt", "PackOpening/PackArt" };
        UnityEngine.Object[] startArt;

        System.Collections.IEnumerator Boot(string[] args)
        {
            yield return null; // paint the first screen now, not after the asset load
            int cap = Array.IndexOf(args, "-captureLoading");
            if (cap >= 0 && cap + 1 < args.Length) ScreenCapture.CaptureScreenshot(args[cap + 1]);
            var loads = StartLibraries.Select(p => Resources.LoadAsync(p)).ToArray();
            while (loads.Any(l => !l.isDone))
            {
                // Loading is shown as at most 90%. With 7 libraries, 3 done and 4 at half, the bar
                // shows (3 + 2) / 7 × 0.9 ≈ 64%.
                loadProgress = loads.Average(l => l.progress) * 0.9f;
                yield return null;
            }
            // The loaded libraries stay referenced from this field for the life of the bootstrap.
            startArt = loads.Select(l => l.asset).ToArray();
            // 95% is set only after every load finished, which also switches the label text.
            loadProgress = 0.95f;
            yield return null; // one frame showing 95%

            Init(args);
            ready = true;
        }

        void OnGUI()
        {
            if (!ready)
            {
                // Loading screen: cream background, the logo and a progress bar.
                float s = Screen.height / 1080f;
                GUI.color = LoadingCream;
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                if (loadingLogo != null)
                {
                    // Height follows the texture's own aspect so the logo is not stretched.
                    float lw = 620f * s, lh = lw * loadingLogo.height / loadingLogo.width;
                    GUI.DrawTexture(new Rect((Screen.width - lw) * 0.5f, Screen.height * 0.36f - lh * 0.5f, lw, lh), loadingLogo, ScaleMode.ScaleToFit);
                }
                var rect = new Rect(Screen.width * 0.5f - 300 * s, Screen.height * 0.64f, 600 * s, 20 * s);
                var ink = new Color(0.36f, 0.27f, 0.2f); // Palette.Ink
                GUI.color = new Color(ink.r, ink.g, ink.b, 0.18f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.56f, 0.69f);
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * loadProgress, rect.height), Texture2D.whiteTexture);
                GUI.color = ink;
                var label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(32 * s) };
                GUI.Label(new Rect(0, rect.yMax + 14 * s, Screen.width, 60 * s),
                    loadProgress < 0.95f ? "Cargando la mansión…" : "Preparando a los gatos…", label);
                GUI.color = Color.white;
                return;
            }
            // Touch debug overlay, drawn only on Repaint so each frame paints it once.
            if (!TouchInput.ShowTouches || Event.current.type != EventType.Repaint) return;
            GUI.depth = -1000; // above every window
            var finger = TouchInput.Position;
            // Input positions count from the bottom and IMGUI from the top, so y is flipped.
            var finger2 = new Vector2(finger.x, Screen.height - finger.y);
            float r = Screen.height / 30f;
            GUI.color = new Color(1f, 0.2f, 0.2f, 0.8f);
            // Red marks where IMGUI sees the touch and green the flipped finger; if they disagree,
            // the two coordinate systems differ.
            GUI.DrawTexture(new Rect(TouchInput.RawGui.x - r * 0.6f, TouchInput.RawGui.y - r * 0.6f, r * 1.2f, r * 1.2f), Texture2D.whiteTexture);
            GUI.color = new Color(0.1f, 0.8f, 0.3f, 0.9f);
            GUI.DrawTexture(new Rect(finger2.x - r * 0.35f, finger2.y - r * 0.35f, r * 0.7f, r * 0.7f), Texture2D.whiteTexture);
            GUI.color = Color.black;
            GUI.Label(new Rect(10, Screen.height - 40, Screen.width, 30),
                string.Format("dedo {0:0},{1:0} · IMGUI {2:0},{3:0} · pantalla {4}×{5} · zona segura {6}",
                    finger2.x, finger2.y, TouchInput.RawGui.x, TouchInput.RawGui.y, Screen.width, Screen.height, Screen.safeArea));
            GUI.color = Color.white;
        }

        private const int TestStart = 20261017;

        void Init(string[] args)
        {
            rules = RulesLoader.Parse(
                Resources.Load<TextAsset>("Rules/rules").text,
                Resources.Load<TextAsset>("Rules/cats").text);
            // Demo runs use a fixed seed so captures repeat; normal play gets a fresh seed.
            rng = demo ? (IRandom)new SystemRandom(20261004) : new SystemRandom();
            // Runs before the save is read, so a save set aside here is never loaded.
            if (!demo) StartOfTheTest();

            GameState saved = null;
            if (!demo && !args.Contains("-freshStart") && System.IO.File.Exists(SavePath))
            {
                // An unreadable save falls back to a new game, and HouseLoaded stays false.
                try { saved = LocalBackend.Deserialize(System.IO.File.ReadAllText(SavePath)); }
                catch (Exception e)
                {
                    Debug.LogWarning("Rallefen: the save could not be read, starting a new game. " + e.Message);
                    saveUnreadable = true;
                }
            }
            HouseLoaded = saved != null;
            Backend = new LocalBackend(rules, saved ?? LocalBackend.NewGame(rules, rng), rng);
            // Catch-up only for a house read from disk; a new game has no time away.
            if (saved != null) awayNotice = ((LocalBackend)Backend).CatchUp(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), awayEvents);

            var cam = Camera.main;
            if (cam == null)
            {
                cam = new GameObject("Main Camera").AddComponent<Camera>();
                cam.tag = "MainCamera";
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            // The loading cream gives way to the sky once the world exists.
            cam.backgroundColor = Palette.Sky;
            cam.fieldOfView = 40f;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 600f;
            Rig = cam.GetComponent<CameraRig>();
            if (Rig == null) Rig = cam.gameObject.AddComponent<CameraRig>();

            // ── The world, in build order ──
            View = new GameObject("House").AddComponent<HouseView>(); View.Init(this);
            // The cats object exists before Hud and Interaction initialise, while its own Init
            // runs after theirs.
            Crowd = new GameObject("Cats").AddComponent<CatCrowd>();
            Hud = gameObject.AddComponent<Hud>(); Hud.Init(this);
            Interaction = gameObject.AddComponent<Interaction>(); Interaction.Init(this);
            Crowd.Init(this);
            // The scene look goes on before the day cycle and the settings.
            SceneLook.Apply(Camera.main);
            // The day cycle exists only for the non-classic look; Cycle stays null otherwise.
            if (!SceneLook.Classic)
            {
                Cycle = gameObject.AddComponent<DayCycle>();
                Cycle.Init(this, args);
            }
            GameSettings.Load();
            Bubbles = gameObject.AddComponent<Bubbles>(); Bubbles.Init(this);
            Audio = gameObject.AddComponent<CatAudio>(); Audio.Init(this);
            Music = gameObject.AddComponent<MusicPlayer>(); Music.Init(demo);
            Packs = gameObject.AddComponent<PackOpening>(); Packs.Init(this);
            Tutorial = gameObject.AddComponent<Tutorial>(); Tutorial.Init(this);
            Backend.Bred += result => BreedingScene.Play(this, result);
            Backend.KittenBorn += kitten => KittenBirth.Play(this, kitten);
            new GameObject("Mafia").AddComponent<MafiaView>().Init(this);
            Street = new GameObject("Street").AddComponent<StreetView>(); Street.Init(this);
            Online = gameObject.AddComponent<OnlineAccount>(); Online.Init(this, args);

            // the camera opens on the house
            Interaction.FocusHouse();
            // Snap so the first frame already shows the house, with no camera glide.
            Rig.SnapNow();
            if (!demo) Hud.StartIntro(MenuScreen.None);

            // The demo director comes last, after every screen and the camera are in place.
            if (demo) gameObject.AddComponent<DemoDirector>().Init(this, args);
        }

        /// <summary>Another player's house, shown in its own right. The friend's
        /// state is handed to the same backend, so every screen of the game
        /// describes the friend's house; returning home restores the player's
        /// own state exactly as it was.</summary>
        public string VisitingFriend { get; private set; }

        private GameState home;
        private readonly Dictionary<string, GameState> friendHouses = new Dictionary<string, GameState>();

        /// <summary>Visits a friend's house. Neighbours are handed to the online
        /// account; any other friend gets a house built once from their record
        /// and kept for later visits.</summary>
        public void Visit(string friendId)
        {
            // Visits never nest: a second visit would overwrite home with the friend's state and
            // lose the player's house.
            if (VisitingFriend != null) return;
            FriendState friend = Friends.Friend(State, friendId);
            if (friend == null) return;
            // Neighbours are not built locally; the online account shows them, and VisitHouse
            // takes a house already decoded.
            if (friend.neighbour) { Online?.VisitNeighbour(friend); return; }

            // Taken before any ReplaceState. ReturnHome puts exactly this object back, so it must
            // still be the player's state and not a friend's.
            home = State;
            var host = (LocalBackend)Backend;

            // Build the friend's house once, from their record; afterwards the
            // same house is shown again.
            GameState built;
            if (!friendHouses.TryGetValue(friendId, out built))
            {
                // The same id and level give the same seed, and the built house is cached in
                // friendHouses, so later visits show it unchanged.
                var fr = new SystemRandom(friendId.GetHashCode() * 31 + friend.level); // their house, not ours
                built = LocalBackend.NewGame(rules, fr);
                // The friend's house must be the backend's state before anything is bought or
                // opened, because BuyModule, OpenPack and SummonCat act on whatever state is
                // current; the player's own state is held in home until ReturnHome.
                host.ReplaceState(built);
                host.DebugSetFreeBuild(true);

                // Their module row: the first few of the layout, sized a little
                // by how accomplished they are.
                int rows = Math.Min(SampleLayout.Length, 6 + friend.level);
                for (int i = 0; i < rows; i++)
                {
                    var spec = SampleLayout[i];
                    var made = host.BuyModule(spec.Item1, spec.Item2, spec.Item3);
                    // Offsetting the furnishing seed by level rotates the station cycle, so
                    // friends of different levels get different stations.
                    if (made.ok) Furnish(PlotLogic.Module(built, made.id), i + friend.level);
                }
                // Their cats: packs opened until their house is full. The
                // player's collection is never touched.
                for (int i = 0; Collection.InHouse(built) < PlotLogic.TotalCatCapacity(rules, built) && i < 300; i++)
                {
                    var pack = host.OpenPack();
                    if (pack.ok && pack.id != null) host.SummonCat(pack.id);
                }
                string[] walls = { "stripes", "dots", "panels", "brick", "wood", "plain" };
                string[] paints = { "#f1e3c6", "#c9dbe8", "#e8c9d6", "#cfe3c4", "#d9d2c3" };
                for (int i = 0; i < built.modules.Count; i++)
                {
                    // Walls rotate by (i + level) % 6 and paint by (i*3 + level) % 5; level 2,
                    // module 1 gives "brick" and "#f1e3c6". This relies on level being zero or
                    // more.
                    built.modules[i].wallStyle = walls[(i + friend.level) % walls.Length];
                    built.modules[i].wallColor = paints[(i * 3 + friend.level) % paints.Length];
                }
                // Free build is only on while the house is being assembled; the visited house is
                // shown with it off.
                host.DebugSetFreeBuild(false);
                friendHouses[friendId] = built;
            }
            else host.ReplaceState(built);
            VisitingFriend = friend.name;
            Hud.Window = HudWindow.None;
            Interaction.ClearSelection();
            Interaction.SetMode(Mode.Play);
            View.ForceRebuild();
            Interaction.FocusHouse();
        }

        /// <summary>Shows a neighbour's house, already decoded from the server.
        /// Same rule as <see cref="Visit"/>: their house is shown in its own
        /// right and returning home restores the player's own.</summary>
        public void VisitHouse(string name, GameState house)
        {
            if (VisitingFriend != null || house == null) return;
            home = State;
            var host = (LocalBackend)Backend;
            host.ReplaceState(house);
            VisitingFriend = name;
            Hud.Window = HudWindow.None;
            Interaction.ClearSelection();
            Interaction.SetMode(Mode.Play);
            View.ForceRebuild();
            Interaction.FocusHouse();
        }

        /// <summary>Back to the player's own house, by value.</summary>
        public void ReturnHome()
        {
            if (VisitingFriend == null) return;
            ((LocalBackend)Backend).ReplaceState(home);
            VisitingFriend = null;
            home = null;
            Interaction.ClearSelection();
            View.ForceRebuild();
            Interaction.FocusHouse();
        }

        void Update()
        {
            if (!ready) return; // the loading screen holds until the world is built
            // While visiting nothing ticks, so neither the friend's house nor the player's
            // held-aside house advances.
            if (!paused && VisitingFriend == null)
            {
                events.Clear();
                // While a menu is open the colony waits.
                if (!Hud.MenuOpen)
                    Backend.Tick(Time.deltaTime * timeScale / 3600.0, events); // the sim runs in hours
                foreach (var e in events) Hud.Toast(e, null);
            }
            // The away summary waits until no menu is open and is shown once.
            if (awayNotice != null && !Hud.MenuOpen)
            {
                Hud.Toast(awayNotice, null);
                foreach (var e in awayEvents) Hud.Toast(e, null);
                awayNotice = null;
                awayEvents.Clear();
            }
            // No autosave while visiting, so a friend's house is never written to the player's
            // save; nor while a menu is open, where nothing ticks and a house not yet opened from
            // the title would be saved as the player's own. Unscaled time keeps the 30 second
            // rhythm regardless of Time.timeScale.
            if (!demo && VisitingFriend == null && !Hud.MenuOpen)
            {
                autosave -= Time.unscaledDeltaTime;
                if (autosave <= 0) { autosave = 30f; Save(); }
            }
        }

        void OnApplicationFocus(bool focused)
        {
            // Mobile and demo keep fixed rates; on desktop the rate follows whether the window has
            // focus.
            Application.targetFrameRate = Application.isMobilePlatform ? 60 : (demo ? 120 : GameSettings.FrameRate(focused));
        }

        void OnApplicationPause(bool paused)
        {
            // Only on going to the background, and never while loading or in a demo.
            if (!paused || demo || !ready) return;
            // Return home before saving so the file gets the player's house and never the visited
            // one.
            if (VisitingFriend != null) ReturnHome();
            Save();
            if (Online != null) Online.SaveNow(null);
        }

        void OnApplicationQuit()
        {
            // Same rule as on pause: the saved state must be the player's own.
            if (ready && VisitingFriend != null) ReturnHome();
            if (ready && !demo) Save();
        }

        public void Save()
        {
            // Save can be called before Init has built a backend.
            if (Backend == null) return;
            // An unreadable save on disk is copied aside before a house that is not the player's
            // own is first saved over it; a failed copy is tried again at the next save.
            if (saveUnreadable && !HouseLoaded)
            {
                var aside = System.IO.Path.Combine(Application.persistentDataPath,
                    "rallefen-save-ilegible-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                try { System.IO.File.Copy(SavePath, aside, true); saveUnreadable = false; }
                catch (Exception e) { Debug.LogWarning("Rallefen: the unreadable save could not be copied aside. " + e.Message); return; }
            }
            try { ((LocalBackend)Backend).Save(SavePath); }
            catch (Exception e) { Debug.LogWarning("Rallefen: could not save. " + e.Message); }
        }

        /// <summary>Replaces the player's house with a finished one, catches it
        /// up on the time it was away and saves it.</summary>
        public void LoadHouse(GameState state)
        {
            // Going home first matters: otherwise home would still hold the old house, and a later
            // ReturnHome would put it back over the one loaded here.
            if (VisitingFriend != null) ReturnHome(); // never replace a friend's house
            var host = (LocalBackend)Backend;
            host.ReplaceState(state);
            HouseLoaded = true;
            var away = new List<string>();
            var notice = host.CatchUp(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), away);
            // Only a catch-up that produced a notice replaces any pending away events.
            if (notice != null) { awayNotice = notice; awayEvents.Clear(); awayEvents.AddRange(away); }
            Interaction.ClearSelection();
            Interaction.SelectModule(null);
            View.ForceRebuild();
            Interaction.FocusHouse();
            Save();
        }

        /// <summary>Set aside a save from before the fresh-start test began.
        /// Runs once; the old file is copied aside before it is removed, and the
        /// stored online account is cleared.</summary>
        private void StartOfTheTest()
        {
            // The epoch is written only at the end, after the set-aside succeeded, so a failed
            // copy is retried on the next launch.
            if (PlayerPrefs.GetInt("gk.save.epoch", 0) >= TestStart) return;
            if (System.IO.File.Exists(SavePath))
            {
                var aside = System.IO.Path.Combine(Application.persistentDataPath,
                    "rallefen-save-antes-del-reinicio-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                // The delete comes after the copy in the same try, so a failed copy never removes
                // the original.
                try { System.IO.File.Copy(SavePath, aside, true); System.IO.File.Delete(SavePath); }
                catch (Exception e)
                {
                    Debug.LogWarning("Rallefen: the old house could not be set aside. " + e.Message);
                    return; // try again next launch rather than adopt it
                }
            }
            // The online version is always reset; email and token are removed only when an email
            // is stored.
            PlayerPrefs.SetInt("gk.online.version", 0);
            if (PlayerPrefs.HasKey("gk.online.email"))
            {
                PlayerPrefs.DeleteKey("gk.online.email");
                PlayerPrefs.DeleteKey("gk.online.token");
            }
            PlayerPrefs.SetInt("gk.save.epoch", TestStart);
            PlayerPrefs.Save();
        }

        /// <summary>The screen's own "Nueva casa": the player's real house is
        /// copied aside on the device first, so a fresh start is never a loss.</summary>
        public void StartFresh()
        {
            if (!demo && System.IO.File.Exists(SavePath))
            {
                var aside = System.IO.Path.Combine(Application.persistentDataPath,
                    "rallefen-save-antes-de-la-cuenta-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                // A failed copy is only logged; the fresh start still goes ahead.
                try { System.IO.File.Copy(SavePath, aside, true); }
                catch (Exception e) { Debug.LogWarning("Rallefen: the old house could not be copied aside. " + e.Message); }
            }
            NewGame();
            // Set after NewGame so the fresh house counts as the player's own.
            HouseLoaded = true; // a fresh start is also the player's own house: new saves are safe
            if (!demo) { Tutorial.Begin(); Save(); }
        }

        public void NewGame()
        {
            var fresh = LocalBackend.NewGame(rules, rng);
            ((LocalBackend)Backend).ReplaceState(fresh);
            Interaction.ClearSelection();
            Interaction.SelectModule(null);
            View.ForceRebuild();
            Interaction.FocusHouse();
        }

        // ── sample house, desktop demos only ─────────────────────────────────
        public static readonly (string, int, int)[] SampleLayout =
        {
            ("stairs", 1, 0),
            ("large", 2, 0), ("elevator", 4, 0), ("long", 5, 0),
            ("small", 0, 1), ("hall", 2, 1), ("elevator", 4, 1), ("large", 5, 1), ("small", 7, 1),
            ("elevator", 4, 2), ("large", 5, 2), ("small", 7, 2),
            ("small", 3, 3), ("elevator", 4, 3), ("small", 5, 3),
            ("long", 0, -1), ("small", 3, -1), ("elevator", 4, -1), ("large", 5, -1),
            ("long", 1, -2), ("elevator", 4, -2),
        };

        static readonly string[] StationCycle = { "worker_desk", "kitchen", "builder_bench", "recycler", "worker_desk", "explorer_table" };

        public void BuildSampleHouse()
        {
            // The previous free-build flag is restored afterwards rather than forced off.
            bool wasFree = State.freeBuild;
            Backend.DebugSetFreeBuild(true);
            int seed = 0;
            foreach (var spec in SampleLayout)
            {
                var made = Backend.BuyModule(spec.Item1, spec.Item2, spec.Item3);
                // seed advances only on a successful purchase, so failed buys do not skip a
                // station rotation.
                if (made.ok) { Furnish(PlotLogic.Module(State, made.id), seed++); }
            }
            Backend.DebugSetFreeBuild(wasFree);
        }

        public void Furnish(ModuleInstance m, int seed)
        {
            // Connector modules get no furniture.
            if (m == null || Navigation.IsConnector(Rules, m)) return;
            var g = DecorLogic.Grid(Rules, m);
            // A module of width 2 gets at most 3 stations, fewer if it has fewer slots.
            int stations = Math.Min(PlotLogic.StationSlots(Rules, m), 1 + m.width);
            for (int i = 0; i < stations; i++)
            {
                string id = StationCycle[(seed + i) % StationCycle.Length];
                TryPlace(m, id, g, true);
            }
            int beds = PlotLogic.CatCapacity(Rules, m);
            // (beds + 3) / 4 rounds up: 10 beds give 3 beds, 3 litter boxes, 3 posts and (10 + 7)
            // / 8 = 2 baths; zero beds give none.
            for (int i = 0; i < (beds + 3) / 4; i++)
            {
                TryPlace(m, "cat_bed", g, false);
            }
            for (int i = 0; i < (beds + 3) / 4; i++)
            {
                TryPlace(m, "litter_box", g, false);
            }
            for (int i = 0; i < (beds + 7) / 8; i++)
            {
                TryPlace(m, "bath", g, false); // one bath per eight cats
            }
            for (int i = 0; i < (beds + 3) / 4; i++)
            {
                TryPlace(m, "scratching_post", g, false);
            }
            // The painting and lamps ignore the result; if a spot is taken they are simply not
            // placed.
            Backend.PlaceItem(m.id, "painting", g.W / 2 - 1, 4, 0);
            Backend.PlaceItem(m.id, "lamp", 2, 3, 0);
            Backend.PlaceItem(m.id, "lamp", g.W - 3, 3, 0);
        }

        bool TryPlace(ModuleInstance m, string defId, DecorLogic.GridSize g, bool back)
        {
            var def = Rules.Item(defId);
            for (int band = 0; band < g.D; band++)
            {
                // Back-placed items fill the room from the back row forward;
                // the others from the front row back.
                int y = back ? g.D - def.d - band : band;
                if (y < 0 || y >= g.D) continue;
                // Two columns are left free at each side wall.
                for (int x = 2; x < g.W - 2; x++)
                {
                    if (!DecorLogic.CanPlace(Rules, State, m, def, x, y, 0).ok) continue;
                    if (Backend.PlaceItem(m.id, defId, x, y, 0).ok) return true;
                }
            }
            return false;
        }

        public void AssignIdleCats()
        {
            foreach (var m in State.modules)
                foreach (var station in m.items.Where(i => Rules.Item(i.def)?.kind == ItemKind.Station).ToList())
                {
                    // A station that already has a cat is left alone; only cats of the same module
                    // without a station are used.
                    if (State.cats.Any(c => c.stationId == station.id)) continue;
                    var cat = State.cats.FirstOrDefault(c => c.moduleId == m.id && c.stationId == null);
                    if (cat != null) Backend.AssignCatToStation(cat.id, station.id);
                }
        }
    }
}
