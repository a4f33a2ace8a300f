using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// Session bootstrap: a single object with the rules loaded and the core state ready before
    /// the first frame draws.
    public sealed class GameBootstrap : MonoBehaviour
    {
        public bool paused;
        public bool demo;

        /// Seconds of simulated play per real second.
        public float timeScale = 1f;

        RulesData rules;
        IRandom rng;
        float autosave = 30f;
        readonly List<string> events = new List<string>();
        readonly List<string> awayEvents = new List<string>();
        /// <summary>
        /// Set only while a save is being caught up; Update shows it with the away events once no
        /// menu is open, then clears both.
        /// </summary>
        string awayNotice;
        bool saveUnreadable;

        /// <summary>
        /// Null whenever no visit is in progress; ReturnHome puts it back into the backend and
        /// clears it.
        /// </summary>
        GameState home;  // your own house while visiting a friend
        /// <summary>
        /// Keyed by friend id, so a second visit to the same friend shows the house built on the
        /// first one, with no rebuilding.
        /// </summary>
        readonly Dictionary<string, GameState> friendHouses = new Dictionary<string, GameState>();

        public IGameBackend Backend { get; private set; }

        public RulesData Rules => Backend.Rules;
        public GameState State => Backend.State;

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

        public static string SavePath => Path.Combine(Application.persistentDataPath, "rallefen-save.json");

        void Awake()
        {
            Application.targetFrameRate = 120;
            Application.runInBackground = true;

            string[] args = Environment.GetCommandLineArgs();
            demo = args.Contains("-rallefenDemo");
            // The demo never persists settings, so screenshot runs leave the player's preferences
            // untouched.
            GameSettings.Persist = !demo;

            rules = RulesLoader.Parse(Resources.Load<TextAsset>("Rules/rules").text,
                                      Resources.Load<TextAsset>("Rules/cats").text);
            // A fixed seed makes every demo run produce the same house and cats.
            rng = demo ? new SystemRandom(20261004) : new SystemRandom();

            GameState save = null;
            if (!demo && !args.Contains("-freshStart") && File.Exists(SavePath))
            {
                // An unreadable save is logged and replaced by a new game rather than stopping
                // startup.
                try { save = LocalBackend.Deserialize(File.ReadAllText(SavePath)); }
                catch (Exception ex) { Debug.LogWarning("Rallefen: the save could not be read, starting a new game. " + ex.Message); saveUnreadable = true; }
            }
            Backend = new LocalBackend(rules, save ?? LocalBackend.NewGame(rules, rng), rng);
            // Only a restored save is caught up to the current time; a new game has no time away.
            if (save != null) awayNotice = ((LocalBackend)Backend).CatchUp(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), awayEvents);

            Camera cam = Camera.main;
            if (cam == null)
            {
                cam = new GameObject("Main Camera").AddComponent<Camera>();
                cam.tag = "MainCamera";
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Palette.Sky;
            cam.fieldOfView = 40f;  // telephoto: we look at the house, not through it
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 600f;
            Rig = cam.GetComponent<CameraRig>();
            if (Rig == null) Rig = cam.gameObject.AddComponent<CameraRig>();

            View = new GameObject("House").AddComponent<HouseView>();
            View.Init(this);

            Crowd = new GameObject("Cats").AddComponent<CatCrowd>();
            Hud = gameObject.AddComponent<Hud>();
            Hud.Init(this);
            Interaction = gameObject.AddComponent<Interaction>();
            Interaction.Init(this);

            // The crowd is initialised after the HUD and interaction components exist.
            Crowd.Init(this);
            SceneLook.Apply(Camera.main);
            GameSettings.Load();
            Bubbles = gameObject.AddComponent<Bubbles>();
            Bubbles.Init(this);
            Audio = gameObject.AddComponent<CatAudio>();
            Audio.Init(this);
            Music = gameObject.AddComponent<MusicPlayer>();
            Music.Init(demo);
            Packs = gameObject.AddComponent<PackOpening>();
            Packs.Init(this);
            Tutorial = gameObject.AddComponent<Tutorial>();
            Tutorial.Init(this);
            Backend.Bred += result => BreedingScene.Play(this, result);
            Backend.KittenBorn += kitten => KittenBirth.Play(this, kitten);
            new GameObject("Mafia").AddComponent<MafiaView>().Init(this);
            Street = new GameObject("Street").AddComponent<StreetView>();
            Street.Init(this);
            Interaction.FocusHouse();
            Rig.SnapNow();
            // The intro is the welcome; a first run starts on its own screen.
            if (!demo) Hud.StartIntro(GameSettings.AgeAsked ? MenuScreen.Perfil : MenuScreen.FirstRun);
            if (demo) gameObject.AddComponent<DemoDirector>().Init(this, args);
        }

        // ---- friends ----

        /// Friend row currently being visited, if any. The real house is never replaced: the
        /// backend swaps its state, edits are disabled and leaving restores it.
        public string VisitingFriend { get; private set; }

        public void Visit(string friendId)
        {
            // Visits do not nest: a second call while away would overwrite home with the friend's
            // state.
            if (VisitingFriend != null) return;
            FriendState f = Friends.Friend(State, friendId);
            if (f == null) return;
            home = State;
            LocalBackend local = (LocalBackend)Backend;
            // A neighbour's house is the same game with its own difficulty: higher level, more
            // rooms open and more cats. The house is kept for later visits.
            GameState theirs;
            if (!friendHouses.TryGetValue(friendId, out theirs))
            {
                // The seed comes from the friend id and level, so one friend's house is the same
                // within a session. String hash codes are not guaranteed stable across runtimes,
                // so a house can differ between runs.
                var rng = new SystemRandom(friendId.GetHashCode() * 31 + f.level);
                theirs = LocalBackend.NewGame(rules, rng);
                // The new state must be in the backend before building, because BuyModule,
                // OpenPack and SummonCat all act on the current state.
                local.ReplaceState(theirs);
                local.DebugSetFreeBuild(true);
                // Level 0 gets six rooms and each level adds one, up to the whole sample layout of
                // 21 rooms.
                int rooms = Math.Min(SampleLayout.Length, 6 + f.level);
                for (int i = 0; i < rooms; i++)
                {
                    (string def, int x, int w) = SampleLayout[i];
                    OpResult r = local.BuyModule(def, x, w);
                    // Adding the level to the seed shifts which station each room starts its cycle
                    // on.
                    if (r.ok) Furnish(PlotLogic.Module(theirs, r.id), i + f.level);
                }
                // Cats until the house is full.
                for (int guard = 0; Collection.InHouse(theirs) < PlotLogic.TotalCatCapacity(rules, theirs) && guard < 300; guard++)
                {
                    OpResult op = local.OpenPack();
                    if (op.ok && op.id != null) local.SummonCat(op.id);
                }
                // And they dress it up, a little differently each time.
                string[] styles = { "stripes", "dots", "panels", "brick", "wood", "plain" };
                string[] colors = { "#f1e3c6", "#c9dbe8", "#e8c9d6", "#cfe3c4", "#d9d2c3" };
                for (int i = 0; i < theirs.modules.Count; i++)
                {
                    theirs.modules[i].wallStyle = styles[(i + f.level) % styles.Length];
                    // Stepping by 3 through five colours, with the level as offset, gives
                    // neighbouring rooms different colours.
                    theirs.modules[i].wallColor = colors[(i * 3 + f.level) % colors.Length];
                }
                local.DebugSetFreeBuild(false);
                friendHouses[friendId] = theirs;
            }
            else local.ReplaceState(theirs);
            VisitingFriend = f.name;
            Hud.Window = HudWindow.None;
            Interaction.ClearSelection();
            Interaction.SetMode(Mode.Play);
            View.ForceRebuild();
            Interaction.FocusHouse();
        }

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
            // The backend is not ticked during a visit, so neither house moves forward while you
            // are away.
            if (!paused && VisitingFriend == null)
            {
                events.Clear();
                // The backend takes hours: one real second at timeScale 1 is 1/3600 of an hour.
                Backend.Tick(Time.deltaTime * timeScale / 3600.0, events);
                foreach (string e in events) Hud.Toast(e);
            }
            if (awayNotice != null && !Hud.MenuOpen)
            {
                Hud.Toast(awayNotice);
                foreach (string e in awayEvents) Hud.Toast(e);
                awayNotice = null;
                awayEvents.Clear();
            }
            // No autosave during a visit, which would write the friend's house to your save path.
            if (!demo && VisitingFriend == null)
            {
                // Counted in unscaled time, so the 30-second interval does not depend on
                // Time.timeScale.
                autosave -= Time.unscaledDeltaTime;
                if (autosave <= 0f) { autosave = 30f; Save(); }
            }
        }

        void OnApplicationFocus(bool focused)
        {
            // No reason to render 120 frames a second over a game nobody is looking at, and the
            // machine gets quiet and cool in the background.
            Application.targetFrameRate = demo ? 120 : GameSettings.FrameRate(focused);
        }

        void OnApplicationQuit()
        {
            // Closing while visiting a friend would save their house as yours.
            if (VisitingFriend != null) ReturnHome();
            if (!demo) Save();
        }

        public void Save()
        {
            // An unreadable save on disk is copied aside before the new house is first saved over it.
            if (saveUnreadable)
            {
                try { File.Copy(SavePath, Path.Combine(Application.persistentDataPath, "rallefen-save-ilegible-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"), true); saveUnreadable = false; }
                catch (Exception ex) { Debug.LogWarning("Rallefen: the unreadable save could not be copied aside. " + ex.Message); return; }
            }
            try { ((LocalBackend)Backend).Save(SavePath); }
            catch (Exception ex) { Debug.LogWarning("Rallefen: could not save. " + ex.Message); }
        }

        public void NewGame()
        {
            // The session rng is reused, so in the demo a new game continues the seeded sequence.
            GameState fresh = LocalBackend.NewGame(rules, rng);
            ((LocalBackend)Backend).ReplaceState(fresh);
            Interaction.ClearSelection();
            Interaction.SelectModule(null);
            View.ForceRebuild();
            Interaction.FocusHouse();
        }

        // ---- the sample house: a vertical building, walls to the sides, no ceilings ----
        //
        // Rooms on six floors from -2 to 3, with one elevator shaft running through all of them.

        public static readonly (string defId, int x, int w)[] SampleLayout = new[]
        {
            // level 0
            ("stairs", 1, 0), ("large", 2, 0), ("elevator", 4, 0), ("long", 5, 0),
            // level 1
            ("small", 0, 1), ("hall", 2, 1), ("elevator", 4, 1), ("large", 5, 1), ("small", 7, 1),
            // level 2
            ("elevator", 4, 2), ("large", 5, 2), ("small", 7, 2),
            // level 3
            ("small", 3, 3), ("elevator", 4, 3), ("small", 5, 3),
            // level -1
            ("long", 0, -1), ("small", 3, -1), ("elevator", 4, -1), ("large", 5, -1),
            // level -2
            ("long", 1, -2), ("elevator", 4, -2),
        };

        static readonly string[] StationCycle =
        {
            "worker_desk", "kitchen", "builder_bench", "recycler", "worker_desk", "explorer_table",
        };

        /// Build the sample layout into the current house and furnish every room of it.
        public void BuildSampleHouse()
        {
            // Free build is put back to its earlier value afterwards, not just switched off.
            bool wasFree = State.freeBuild;
            Backend.DebugSetFreeBuild(true);
            int n = 0;
            foreach ((string def, int x, int w) in SampleLayout)
            {
                OpResult r = Backend.BuyModule(def, x, w);
                // n counts only rooms that were bought, so failed purchases do not skip a seed.
                if (r.ok) Furnish(PlotLogic.Module(State, r.id), n++);
            }
            Backend.DebugSetFreeBuild(wasFree);
        }

        /// Dress a module up for demos and first visits: stations first, beds and infrastructure
        /// tucked away at the edges, tasteful items at the rear.
        public void Furnish(ModuleInstance m, int seed)
        {
            // Connector modules are left empty.
            if (m == null || Navigation.IsConnector(Rules, m)) return;
            var g = DecorLogic.Grid(Rules, m);
            // Work stations: as many as the room holds, spread across the station cycle.
            int stations = Math.Min(PlotLogic.StationSlots(Rules, m), 1 + m.width);
            for (int i = 0; i < stations; i++)
                TryPlace(m, StationCycle[(seed + i) % StationCycle.Length], g, true);

            // Infrastructure: one of each per four cats, a bath per eight.
            int capacity = PlotLogic.CatCapacity(Rules, m);
            // Rounded up, so a room for 5 cats gets 2 beds, and even one cat gets a bed.
            for (int i = 0; i < (capacity + 3) / 4; i++) TryPlace(m, "cat_bed", g, false);
            for (int i = 0; i < (capacity + 3) / 4; i++) TryPlace(m, "litter_box", g, false);
            for (int i = 0; i < (capacity + 7) / 8; i++) TryPlace(m, "bath", g, false);
            for (int i = 0; i < (capacity + 3) / 4; i++) TryPlace(m, "scratching_post", g, false);

            // A bit of taste at the back wall and a lamp or two.
            Backend.PlaceItem(m.id, "painting", g.W / 2 - 1, 4);
            Backend.PlaceItem(m.id, "lamp", 2, 3);
            Backend.PlaceItem(m.id, "lamp", g.W - 3, 3);
        }

        bool TryPlace(ModuleInstance m, string defId, DecorLogic.GridSize g, bool back)
        {
            ItemDef d = Rules.Item(defId);
            for (int rowPass = 0; rowPass < g.D; rowPass++)
            {
                // For back placement, the first row tried is the deepest one the item still fits
                // in, and later passes move forward.
                int z = back ? g.D - d.d - rowPass : rowPass;
                if (z < 0 || z >= g.D) continue;
                // Two cells at each side are kept clear.
                for (int x = 2; x < g.W - 2; x++)
                {
                    if (DecorLogic.CanPlace(Rules, State, m, d, x, z).ok &&
                        Backend.PlaceItem(m.id, defId, x, z).ok) return true;
                }
            }
            return false;
        }

        /// Give every unstaffed station a cat from its own room when one is free.
        public void AssignIdleCats()
        {
            foreach (ModuleInstance m in State.modules)
            {
                // Copied into a list before assigning, so the module's item list is not enumerated
                // while the backend changes state.
                foreach (ItemInstance station in m.items.Where(i => Rules.Item(i.def)?.kind == ItemKind.Station).ToList())
                {
                    // A station that already has a cat is left alone, whichever room that cat is
                    // in.
                    if (State.cats.Any(c => c.stationId == station.id)) continue;
                    CatInstance cat = State.cats.FirstOrDefault(c => c.moduleId == m.id && c.stationId == null);
                    if (cat != null) Backend.AssignCatToStation(cat.id, station.id);
                }
            }
        }
    }
}
