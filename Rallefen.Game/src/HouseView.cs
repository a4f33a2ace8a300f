/*
 * Builds and animates the 3D house view from the game state that GameBootstrap holds. Init lays
 * out the surrounding environment and a hidden build grid, then subscribes to the backend's
 * Changed event, which only marks the view dirty. LateUpdate compares a text signature of modules
 * and items; when it differs, it destroys the whole structure, clears every per-item cache and
 * rebuilds them, then resyncs dirt and litter marks. Every frame after that, it drives doors,
 * lifts, props, stations, robots, the gate, the fuse box, powered lighting and breakdown effects
 * from the caches the rebuild filled. Kit, station and environment art come from Resources, and
 * each piece falls back to plain boxes when its art is absent.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rallefen.Game
{
    /// <summary>Draws the whole house from the game state: plots, bedrock, open rooms, dirt, doors.
    /// Rebuilds only when the construction signature changes.</summary>
    public sealed class HouseView : MonoBehaviour
    {
        /// <summary>
        /// Dirt spot id → its drawn object. SyncDirt adds objects for new spots and destroys those
        /// whose spot has left the state. These objects sit under the separate dirt root, so a
        /// structure rebuild does not destroy them.
        /// </summary>
        private readonly Dictionary<string, GameObject> dirtObjects = new();
        /// <summary>Full-litter marks, one per litter box that needs emptying.</summary>
        private readonly Dictionary<string, GameObject> litterMarks = new();
        /// <summary>
        /// Module id → root transform of that module's built objects. It is cleared and refilled on
        /// each rebuild. Breakdowns, room lamps, door locks and the trim count look up a room's
        /// objects through it.
        /// </summary>
        private readonly Dictionary<string, Transform> moduleRoots = new();
        /// <summary>
        /// Item id → the object built for that item. BuildItem fills it, ItemTransform reads it,
        /// and AnimateStations rescales plain boxes through it while they are hyper.
        /// </summary>
        private readonly Dictionary<string, GameObject> itemObjects = new();
        /// <summary>
        /// Ids of plain-box items whose scale is being pulsed. Keeping an id here for one more
        /// frame after hyper ends lets AnimateStations put the box back to its normal size.
        /// </summary>
        private readonly HashSet<string> pulsing = new();
        /// <summary>
        /// Station item id → its model's animator state. BuildStationModel fills it and StepStation
        /// advances it every frame.
        /// </summary>
        private readonly Dictionary<string, StationAnim> stationAnims = new();
        /// <summary>
        /// Only doors whose kit piece has an animator are added. PassDoor, AnimateKit, ClosedDoors,
        /// AnimateDoorLocks and RattleDoor all search this list, so a door without an animator is
        /// invisible to them.
        /// </summary>
        private readonly List<KitAnim> doors = new();      // animated room doors
        /// <summary>
        /// Each entry's column ties it to that column's cabin in cabinOfColumn and to any called
        /// lift in liftOpen.
        /// </summary>
        private readonly List<KitAnim> shaftDoors = new(); // doors at elevator shafts
        /// <summary>
        /// Only kit portals with an animator. AnimateKit plays their Activate clip and uses each
        /// entry's until time as a cool-down.
        /// </summary>
        private readonly List<KitAnim> portalAnims = new();
        /// <summary>
        /// Dispensers and other water props. They switch between Drink and Idle, depending on
        /// whether a cat stands just in front of them.
        /// </summary>
        private readonly List<KitAnim> waterAnims = new();
        /// <summary>
        /// Props with a safe. AnimateKit opens them for as long as the current attack is a theft.
        /// </summary>
        private readonly List<KitAnim> safeAnims = new();
        // Litter boxes and whether they are hooded
        private readonly List<(KitAnim box, bool hooded)> litterAnims = new();
        /// <summary>
        /// Scratching posts. The busy flag makes one arrival play one Hit.
        /// </summary>
        private readonly List<KitAnim> postAnims = new();
        // Wall clocks: hour hand and its rest pose, minute hand and its rest pose
        private readonly List<(Transform hand, Quaternion hBase, Transform minutes, Quaternion mBase)> clocks = new();
        // Each placed prop's KitAnim, so moods can play one-shots on it
        private readonly Dictionary<string, KitAnim> itemAnims = new();
        // Station model root and half depth by itemId — where a cat stands to work
        private readonly Dictionary<string, (Transform root, float depth)> stands = new();
        /// <summary>
        /// Item id → the fill and food kind currently drawn in a feeder. AnimateFeeders eases this
        /// value toward the real level. Rebuilds do not clear it, so a rebuilt bowl carries on from
        /// where it was drawn.
        /// </summary>
        private readonly Dictionary<string, (float fill, bool food)> shownFeed = new();
        /// <summary>
        /// One entry per prop with capacity, holding the renderers for dry food, wet food and their
        /// extra pieces. Any of these renderers is null when the model has no node of that name,
        /// and AnimateFeeders skips the nulls.
        /// </summary>
        private readonly List<(ItemInstance item, SkinnedMeshRenderer kibble, SkinnedMeshRenderer wet, Renderer bits, Renderer tail)> feeders = new();
        /// <summary>
        /// Column → its kit cabin transform. Box cabins are not entered here. Shaft doors use it to
        /// open where the cabin stands when no lift height has been called.
        /// </summary>
        private readonly Dictionary<int, Transform> cabinOfColumn = new();
        /// <summary>
        /// Per cabin: its transform; its bottom and top heights (stop, top); a drift phase of
        /// column × 0.37; its column; and an offset added to called lift heights. The offset is 1.3
        /// for the box cabin, which is centred 1.3 above the floor, and 0 for kit cabins, which
        /// rest on it.
        /// </summary>
        private readonly List<(Transform t, float stop, float top, float phase, int column, float yOffset)> cabins = new();
        private readonly Dictionary<int, float> liftY = new(); // column → driven cabin height
        private readonly Dictionary<int, int> liftOpen = new(); // column → floor whose doors are open
        /// <summary>
        /// Robot transform, the two opposite floor corners it wanders between, and a phase taken
        /// from its item id's hash so that robots do not move in step.
        /// </summary>
        private readonly List<(Transform t, Vector3 a, Vector3 b, float phase)> robots = new();
        /// <summary>
        /// Set by the backend's Changed event and by ForceRebuild. LateUpdate clears it before
        /// anything else, so the signature check and the dirt and litter syncs run once per change,
        /// not every frame.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Coin transform, start and end points, and start time. The start time can lie in the
        /// future; this staggers the coins of one pop.
        /// </summary>
        private readonly List<(Transform t, Vector3 from, Vector3 to, float start)> coinPops = new();
        /// <summary>
        /// Index of the material slot that holds the fuse-light material in the kit fuse box. It
        /// stays -1 for the box fallback, which then swaps the light renderer's single material.
        /// </summary>
        private int fuseSlot = -1;
        /// <summary>
        /// Breakdown id → holder object. An id present here means its prop is already built. An id
        /// absent from the state's breakdowns makes AnimateBreakdowns call Mended for it.
        /// </summary>
        private readonly Dictionary<string, GameObject> breakdownProps = new();
        /// <summary>
        /// Breakdown props with an animator. The map also holds wrench kits under "wrench " + cat
        /// id, so that their Open → Opened handoff runs in the same loop.
        /// </summary>
        private readonly Dictionary<string, KitAnim> breakdownAnims = new();
        /// <summary>
        /// Breakdown id → its flood prop's animator state. Mended uses it to play Drain.
        /// </summary>
        private readonly Dictionary<string, KitAnim> floodAnims = new();
        /// <summary>
        /// Entries are removed when the breakdown strikes, is mended, disappears from the state or
        /// the structure rebuilds.
        /// </summary>
        private readonly Dictionary<string, float> strikeWait = new();   // when a breakdown started waiting for its culprit, per id
        private readonly List<(Transform root, float began)> floodRise = new();   // puddles rising
        /// <summary>
        /// Filled lazily by AnimateBreakdowns the first time it sees each room after a rebuild.
        /// </summary>
        private readonly Dictionary<string, List<Light>> roomLights = new();    // module id → lamps of that room
        /// <summary>
        /// Closed door key → holder of its two lock props. An entry whose key is no longer closed
        /// plays Unlock and is destroyed.
        /// </summary>
        private readonly Dictionary<string, GameObject> doorLocks = new();      // closed door key → its locks
        /// <summary>
        /// Cat id → that cat's open wrench kit and its animator state. A cat has at most one,
        /// because OpenWrenchKit closes the previous one first.
        /// </summary>
        private readonly Dictionary<string, (GameObject node, KitAnim anim)> wrenchKits = new();
        /// <summary>
        /// Board note transform, its original scale and the pop's start time. StepNotePops puts the
        /// original scale back when the pop ends.
        /// </summary>
        private readonly List<(Transform root, Vector3 scale, float began)> notePops = new();
        private readonly Dictionary<string, CookiePile> cookiePiles = new(); // baker station item id → its desk cookies
        /// <summary>
        /// Once a breakdown has waited this long, AnimateBreakdowns breaks it whether or not the
        /// culprit has arrived.
        /// </summary>
        private const float StrikeTimeout = 60f; // a wait for the culprit that has gone on too long
        /// <summary>
        /// How long a flood struck in view takes to grow from flat to full height. Its height
        /// follows k(2−k), so at 1.25 s k is 0.5 and the height is 0.75 of full.
        /// </summary>
        private const float FloodRiseSeconds = 2.5f;
        /// <summary>
        /// Height above the room's floor origin at which BreakdownSpot places a breakdown on the
        /// back wall.
        /// </summary>
        private const float WorkHeight = 0.45f;
        /// <summary>
        /// WallCenter sets wall items this far in front of the back wall plane, at Depth − 0.06.
        /// </summary>
        private const float DoorHalfThickness = 0.06f;
        /// <summary>
        /// Multiplies a station light node's x scale to give the light's intensity, so a node
        /// scaled 1 lights at 1.5.
        /// </summary>
        private const float StationLightGain = 1.5f;
        /// <summary>
        /// A station's lights turn on only while the camera is closer than this to the station's
        /// animator.
        /// </summary>
        private const float StationLightDistance = 16f;
        /// <summary>
        /// Stair layout in room-local units. BuildStairs runs twelve 0.4-long steps from StairX0
        /// and so ends exactly at StairX1 (1.6 + 4.8 = 6.4). The landings sit outside that span and
        /// the gallery runs from GalleryZ0 to the back wall. AnimateKit reuses StairZ0 as the depth
        /// reach of its door check.
        /// </summary>
        public const float StairX0 = 1.6f;
        public const float StairX1 = 6.4f;
        public const float StairZ0 = 1.4f;
        public const float StairZ1 = 3.4f;
        public const float GalleryZ0 = 3.8f;
        /// <summary>
        /// Depth of the elevator shaft's centre. Cabins, shaft doors, the glass shaft and the shaft
        /// hole in the floor are all centred on it.
        /// </summary>
        public const float ShaftZ = 4.3f;
        /// <summary>
        /// A cookie pile always has five stacks; CookiePile.Show fills them middle-first.
        /// </summary>
        private const int PileStacks = 5;
        private const float CookieThickness = 0.022f;
        private const float CookieWidth = 0.09f;
        /// <summary>
        /// Lights that follow power. Peak is full intensity; ambient marks room bounce lights,
        /// which follow DayCycle.Rooms as well as power.
        /// </summary>
        private readonly List<(Light light, float peak, bool ambient)> poweredLights = new();
        /// <summary>
        /// Emissive material copies and their original emission. StepPoweredLook scales each copy's
        /// emission from its original, so repeated dimming never compounds.
        /// </summary>
        private readonly List<(Material material, Color emission)> poweredGlow = new();
        private readonly List<Light> streetLanterns = new();
        private readonly List<(Material material, Color emission)> neighbourWindows = new();
        /// <summary>
        /// Forces StepPoweredLook to reapply every light and glow after CachePoweredLook has
        /// collected new objects, even when the power and day factors are unchanged.
        /// </summary>
        private bool powerLookDirty = true;
        // Last rendered power state; -1 makes the first paint apply.
        private float lastPower = -1;
        /// <summary>
        /// Last applied glow, room, lantern and window factors. The matching branch in
        /// StepPoweredLook runs only when its factor moves away from these.
        /// </summary>
        private float lastGlow = -1;
        private float lastRooms = -1;
        private float lastLanterns = -1;
        private float lastWindows = -1;
        /// <summary>
        /// Merged trim meshes are created at runtime. Destroying their GameObjects does not free
        /// them, so the rebuild destroys them explicitly.
        /// </summary>
        private readonly List<Mesh> trimMeshes = new();

        private GameBootstrap game;
        /// <summary>
        /// Signature of the last built structure. A null value never equals a fresh signature, so
        /// it forces a rebuild.
        /// </summary>
        private string signature;
        /// <summary>
        /// Invoked after each rebuild, once the new objects exist, so that listeners can look up
        /// items, rooms and doors again.
        /// </summary>
        public System.Action StructureRebuilt;

        /// <summary>
        /// Fuse box objects are created lazily by Fuse once a lobby exists. They are parented to
        /// this view rather than the structure, so rebuilds keep them.
        /// </summary>
        private GameObject fuse;
        private Renderer fuseLight;
        private KitAnim fuseAnim;

        /// <summary>
        /// Shared across views and created once. FloodMaterial builds floodMaterial, and
        /// SeeThroughWater builds the two water copies from the GreyboxGhost material.
        /// </summary>
        private static Material floodMaterial;
        private static Material waterSurface;
        private static Material waterRipple;
        /// <summary>
        /// Cookie materials, taken from the kit's cookie jar by CookieMaterials or else solid
        /// colours. They are filled once, the first time any pile is built.
        /// </summary>
        private Material biscuit;
        private Material chips;

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseColourId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        /// <summary>
        /// (source, purpose) → copy. Each copy is also stored under (copy, purpose), pointing to
        /// itself. A renderer that already holds the copy therefore gets the same copy back instead
        /// of a copy of a copy, which lets UseCopies run again over the same objects harmlessly.
        /// </summary>
        private static readonly Dictionary<(Material, string), Material> lookCopies = new();
        /// <summary>
        /// Material → the emission it had before any dimming. Copies inherit their source's entry,
        /// so the original emission is never mistaken for a dimmed value read back from a copy.
        /// </summary>
        private static readonly Dictionary<Material, Color> lookEmission = new();

        /// <summary>
        /// Floor prop def id → kit model name. PropModel checks this map before the item def's own
        /// model, and uses an entry only when the kit has that model.
        /// </summary>
        private static readonly Dictionary<string, string> PropModels = new()
        {
            ["litter_box"] = "Prop_LitterBox",
            ["litter_box_hooded"] = "Prop_LitterBox_Hooded",
            ["litter_box_modern"] = "Prop_LitterBox_Modern",
            ["table"] = "Prop_DiningTable",
            ["water_dispenser"] = "Prop_WaterDispenser",
            ["safe"] = "Prop_Safe",
            ["cat_bed"] = "Prop_CatBed",
            ["bath"] = "Prop_Bath",
            ["shower"] = "Prop_Shower",
            ["scratching_post"] = "Prop_ScratchingPost",
            ["armchair"] = "Prop_Armchair",
            ["plant"] = "Prop_Plant",
            ["vase"] = "Prop_Vase",
        };
        // Props that get an animator even without water or a safe.
        private static readonly HashSet<string> LoopingProps = new()
        {
            "bath", "shower", "scratching_post", "plant", "vase",
            "litter_box_hooded", "litter_box_modern",
        };

        // defId → model name, for props that hang on the wall rather than standing on the floor
        private static readonly Dictionary<string, string> WallProps = new()
        {
            ["first_aid_kit"] = "Prop_FirstAidKit",
            ["painting"] = "Prop_Painting",
            ["lamp"] = "Prop_WallLamp",
            ["clock"] = "Prop_Clock",
        };

        /// <summary>Colours for linking portals; an unlinked portal is neutral grey.</summary>
        private static readonly Color[] PairColours =
        {
            Palette.Hex("#9b6bff"), Palette.Hex("#3fd0c9"), Palette.Hex("#ff9f43"), Palette.Hex("#ff6b9b"),
        };

        private RulesData R => game.Rules;
        private GameState S => game.State;
        public float? DemoHour { get; set; }

        /// <summary>Point lights cap the frame budget; the demo turns them off.</summary>
        public bool DemoHidePointLights;

        /// <summary>
        /// World layout: a room cell spans CellW along x, a level spans LevelH along y, rooms reach
        /// Depth along z, and each cell is divided into grid squares of side Sq.
        /// </summary>
        public float CellW => R.plot.cellWidth;
        public float LevelH => R.plot.levelHeight;
        public float Depth => R.plot.cellDepth;
        public float Sq => R.plot.gridSquare;

        /// <summary>
        /// Must run before the first LateUpdate, since every later step reads game and the root
        /// transforms. The roots are made first because BuildEnvironment and BuildGridOverlay
        /// parent their objects under them.
        /// </summary>
        public void Init(GameBootstrap g)
        {
            game = g;
            environment = new GameObject("Environment").transform;
            environment.SetParent(transform, false);
            structure = new GameObject("Structure").transform;
            structure.SetParent(transform, false);
            dirtRoot = new GameObject("Dirt").transform;
            dirtRoot.SetParent(transform, false);
            BuildEnvironment();
            BuildGridOverlay();
            // The handler only raises the flag; the actual work waits for LateUpdate, so several
            // changes in one frame cost a single rebuild check.
            game.Backend.Changed += () => dirty = true;
        }

        private Transform environment;
        private Transform structure;
        private Transform dirtRoot;
        private Transform gridOverlay;

        /// <summary>
        /// Clearing the signature makes the next LateUpdate rebuild even when modules and items are
        /// unchanged.
        /// </summary>
        public void ForceRebuild() { signature = null; dirty = true; }

        private void LateUpdate()
        {
            if (dirty)
            {
                // Cleared before rebuilding, so a change raised during the rebuild is picked up on
                // the next frame.
                dirty = false;
                var sig = Signature();
                if (sig != signature)
                {
                    signature = sig;
                    RebuildStructure();
                    StructureRebuilt?.Invoke();
                }
                // Dirt and full litter boxes are not part of the signature, so they resync on
                // every change, whether or not the structure was rebuilt.
                SyncDirt();
                SyncLitterMarks();
            }
            // These steps run every frame and read only the caches the last rebuild filled.
            AnimateStations();
            AnimateCabins();
            AnimateKit();
            StepCoinPops();
            AnimateRobots();
            AnimateGate();
            Fuse();
            StepPoweredLook();
            AnimateBreakdowns();
        }

        // ----- geometry ------------------------------------------------------

        public Vector3 FloorOrigin(ModuleInstance m) => new(m.x * CellW, m.level * LevelH, 0);
        /// <summary>
        /// Top of the room minus 0.2. A two-level room with LevelH 4 gets a ceiling at 7.8 above
        /// its floor.
        /// </summary>
        public float CeilingHeight(ModuleInstance m) => m.height * LevelH - 0.2f;
        /// <summary>
        /// Centre of one grid square, in room-local grid coordinates. With Sq 0.5, square (2, 1)
        /// lies 1.25 along x and 0.75 into the room.
        /// </summary>
        public Vector3 SquareCenter(ModuleInstance m, int gx, int gy) =>
            FloorOrigin(m) + new Vector3((gx + 0.5f) * Sq, 0, (gy + 0.5f) * Sq);
        /// <summary>
        /// Centre of an fw × fd footprint whose corner square is (gx, gy). A 2 × 1 footprint at (1,
        /// 3) with Sq 0.5 is centred 1.0 along x and 1.75 deep.
        /// </summary>
        public Vector3 FootprintCenter(ModuleInstance m, int gx, int gy, int fw, int fd) =>
            FloorOrigin(m) + new Vector3((gx + fw * 0.5f) * Sq, 0, (gy + fd * 0.5f) * Sq);
        /// <summary>
        /// For wall items, gy counts squares up the back wall, so the footprint's second size is a
        /// height. Depth is fixed just in front of the wall.
        /// </summary>
        public Vector3 WallCenter(ModuleInstance m, int gx, int gy, int fw, int fh) =>
            FloorOrigin(m) + new Vector3((gx + fw * 0.5f) * Sq, (gy + fh * 0.5f) * Sq, Depth - DoorHalfThickness);
        public Vector3 RoomCenter(ModuleInstance m) =>
            FloorOrigin(m) + new Vector3(m.width * CellW * 0.5f, m.height * LevelH * 0.5f, Depth * 0.5f);

        /// <summary>
        /// Spans the whole plot width and depth, from the floor of the lowest level to the top of
        /// the highest level. RebuildStructure frames the camera on it.
        /// </summary>
        public Bounds HouseBounds()
        {
            var width = R.plot.width * CellW;
            var bounds = new Bounds(new Vector3(width * 0.5f, 0, Depth * 0.5f), Vector3.zero);
            bounds.Encapsulate(new Vector3(0, R.plot.minLevel * LevelH, 0));
            bounds.Encapsulate(new Vector3(width, (R.plot.maxLevel + 1) * LevelH, Depth));
            return bounds;
        }

        /// <summary>Ordering sculptures in the street, once the neighbourhood has landed.</summary>
        public Transform EnvMailbox { get; private set; }
        /// <summary>
        /// Both are set in BuildNeighbourhood when the street art has those nodes, and stay null
        /// otherwise.
        /// </summary>
        public Transform EnvOrderBoard { get; private set; }
        /// <summary>Where the cat walks out for a stroll, once the kit has its street scene.</summary>
        public Bounds? Road { get; private set; }

        /// <summary>The neighbourhood's land under a world point, or the flat yard when there is none.</summary>
        public float GroundY(float x, float z) =>
            envArt != null && envArt.Ground(x, z, out var ground) ? ground : 0f;
        /// <summary>
        /// Null when no environment art is found. GroundY then returns 0 everywhere.
        /// </summary>
        private EnvironmentArt envArt;
        /// <summary>
        /// The street gate, its shut rotation and how far open it is, from 0 to 1.
        /// </summary>
        private Transform gate;
        private Quaternion gateShut;
        private float gateOpen;

        /// <summary>
        /// With street art it copies the art and adds only bedrock and the plot outline. Without
        /// it, it lays grass yards on each side, earth down to the lowest level, bedrock and a
        /// hill.
        /// </summary>
        private void BuildEnvironment()
        {
            var width = R.plot.width * CellW;
            var bottom = R.plot.minLevel * LevelH; // below here: earth and bedrock, never void
            var topAir = (R.plot.maxLevel + 1) * LevelH;
            // The yards and earth reach this far beyond each side of the plot.
            const float overhang = 36f;

            envArt = Resources.Load<EnvironmentArt>("Environment/EnvironmentArt");
            // The art counts only if at least one of its blocks is non-null.
            if (envArt != null && envArt.blocks.Exists(b => b != null))
            {
                BuildNeighbourhood();
                // Keep the rock underneath the street scene.
                Palette.Box("Bedrock", environment, new Vector3(width * 0.5f, bottom - 1.2f, Depth * 0.5f),
                    new Vector3(width + overhang * 2 + 8f, 2f, Depth), Palette.Outline, false);
                // Returning here skips the yard, earth and hill boxes, which the street scene
                // replaces.
                PlotOutline(width, bottom, topAir);
                return;
            }

            // Left and right yards
            Palette.Box("Yard left", environment, new Vector3(-overhang * 0.5f, -0.1f, Depth * 0.5f),
                new Vector3(overhang, 0.2f, Depth), Palette.Grass, false);
            Palette.Box("Yard right", environment, new Vector3(width + overhang * 0.5f, -0.1f, Depth * 0.5f),
                new Vector3(overhang, 0.2f, Depth), Palette.Grass, false);
            // Earth and bedrock below the ground line
            var drop = -bottom;
            Palette.Box("Earth left", environment, new Vector3(-overhang * 0.5f, bottom * 0.5f - 0.1f, Depth * 0.5f),
                new Vector3(overhang, drop - 0.2f, Depth), Palette.EarthDark, false);
            Palette.Box("Earth right", environment, new Vector3(width + overhang * 0.5f, bottom * 0.5f - 0.1f, Depth * 0.5f),
                new Vector3(overhang, drop - 0.2f, Depth), Palette.EarthDark, false);
            Palette.Box("Bedrock", environment, new Vector3(width * 0.5f, bottom - 1.2f, Depth * 0.5f),
                new Vector3(width + overhang * 2 + 8f, 2f, Depth), Palette.Outline, false);
            // A low hill far behind so the background is not bare geometry
            Palette.Box("Hill", environment, new Vector3(width * 0.5f, 0.5f, Depth + 12.8f),
                new Vector3(width + overhang * 2 + 8f, 1f, 24f), Palette.Grass, false);
            PlotOutline(width, bottom, topAir);
        }

        /// <summary>Plot boundaries: thin bars along the edges of the buildable area.</summary>
        private void PlotOutline(float plotW, float bottom, float top)
        {
            const float thickness = 0.12f;
            const float behind = -0.15f;
            Palette.Box("Limit left", environment, new Vector3(0, (bottom + top) * 0.5f, behind),
                new Vector3(thickness, top - bottom, thickness), Palette.Outline, false);
            Palette.Box("Limit right", environment, new Vector3(plotW, (bottom + top) * 0.5f, behind),
                new Vector3(thickness, top - bottom, thickness), Palette.Outline, false);
            Palette.Box("Limit top", environment, new Vector3(plotW * 0.5f, top, behind),
                new Vector3(plotW, thickness, thickness), Palette.Outline, false);
            Palette.Box("Limit bottom", environment, new Vector3(plotW * 0.5f, bottom, behind),
                new Vector3(plotW, thickness, thickness), Palette.Outline, false);
        }

        /// <summary>The kit's street scene, taken as it is: walkway, road, walls and trees.</summary>
        private void BuildNeighbourhood()
        {
            foreach (var block in envArt.blocks)
            {
                if (block == null) continue;
                var copy = Object.Instantiate(block, environment, false);
                copy.name = block.name;
                copy.transform.localPosition = Vector3.zero;
                // Colliders from the art are dropped so that they cannot catch taps; the
                // sculptures get their own boxes below.
                foreach (var col in copy.GetComponentsInChildren<Collider>()) Object.Destroy(col);
                WarmSkyline(copy);
                foreach (var node in copy.GetComponentsInChildren<Transform>(true))
                    if (node.name.StartsWith("Light_Lantern"))
                    {
                        // CachePoweredLook finds lantern lights by this exact name to put them on
                        // the lantern schedule, so changing it disconnects them.
                        var light = new GameObject("Luz de farola").AddComponent<Light>();
                        light.transform.SetParent(node, false);
                        light.type = LightType.Point;
                        light.color = new Color(1f, 0.85f, 0.58f);
                        light.range = 6f;
                        light.intensity = 1f;
                        light.shadows = LightShadows.None;
                    }
                    else if ((node.name == "Env_OrderBoard" || node.name == "Env_Mailbox")
                        && node.GetComponentInChildren<Renderer>() is { } part)
                    {
                        // A hit box around the sculpture so taps on it open its screen.
                        var box = node.gameObject.AddComponent<BoxCollider>();
                        var b = part.bounds;
                        box.center = node.InverseTransformPoint(b.center);
                        var s = node.InverseTransformVector(b.size);
                        box.size = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                        // EnvTag.kind tells the tap handling which screen the sculpture opens.
                        node.gameObject.AddComponent<EnvTag>().kind =
                            node.name == "Env_OrderBoard" ? "orders" : "mailbox";
                        if (node.name == "Env_Mailbox") EnvMailbox = node; else EnvOrderBoard = node;
                    }
                    else if (node.name == "Env_Gate")
                    {
                        // The world rotation at build time is the shut pose; AnimateGate turns the
                        // gate relative to it.
                        gate = node; gateShut = node.rotation;
                    }
                // Where the cat may walk: the road.
                foreach (var renderer in copy.GetComponentsInChildren<Renderer>())
                    if (System.Linq.Enumerable.Any(renderer.sharedMaterials,
                        mat => mat != null && mat.name.StartsWith("M_Env_Road")))
                    {
                        var b = renderer.bounds;
                        if (Road.HasValue)
                        {
                            var road = Road.Value;
                            road.Encapsulate(b);
                            Road = road;
                        }
                        else Road = b;
                    }
            }
        }

        /// <summary>The gate swings open when a cat stands at it, and settles shut again behind her.</summary>
        private void AnimateGate()
        {
            if (gate == null || game.Crowd == null) return;
            // The probe point is one unit to the right of the gate's pivot.
            var near = game.Crowd.AnyCatNear(gate.position + Vector3.right * 1f, 1.6f, 1.5f, 1.6f);
            gateOpen = Mathf.MoveTowards(gateOpen, near ? 1 : 0, Time.deltaTime * 1.5f);
            gate.rotation = Quaternion.AngleAxis(-100f * Mathf.SmoothStep(0, 1, gateOpen), Vector3.up) * gateShut;
        }

        /// <summary>
        /// Vertical bars sit on each inner cell boundary and horizontal bars on each inner level
        /// boundary. A plot 5 cells wide gets bars at x = 1 to 4 cells. The grid starts hidden;
        /// ShowBuildGrid toggles it.
        /// </summary>
        private void BuildGridOverlay()
        {
            gridOverlay = new GameObject("Build grid").transform;
            gridOverlay.SetParent(transform, false);
            var width = R.plot.width * CellW;
            var bottom = R.plot.minLevel * LevelH;
            var top = (R.plot.maxLevel + 1) * LevelH;
            var grey = new Color(1, 1, 1, 1);
            for (var x = 1; x < R.plot.width; x++)
                Palette.Box("Grid x" + x, gridOverlay, new Vector3(x * CellW, (bottom + top) * 0.5f, -0.2f),
                    new Vector3(0.05f, top - bottom, 0.05f), grey, false);
            for (var l = R.plot.minLevel + 1; l <= R.plot.maxLevel; l++)
                Palette.Box("Grid l" + l, gridOverlay, new Vector3(width * 0.5f, l * LevelH, -0.2f),
                    new Vector3(width, 0.05f, 0.05f), grey, false);
            gridOverlay.gameObject.SetActive(false);
        }

        public void ShowBuildGrid(bool on)
        {
            if (gridOverlay != null) gridOverlay.gameObject.SetActive(on);
        }

        // ----- structure -----------------------------------------------------

        private string Signature()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var m in S.modules)
            {
                sb.Append(m.id).Append(m.x).Append(',').Append(m.level)
                  .Append(m.wallColor).Append(m.roomLevel)
                  .Append(m.buildHoursLeft > 0 ? 'B' : 'D')
                  .Append(m.upgradeHoursLeft > 0 ? 'U' : '-')
                  .Append(m.wallStyle).Append(',').Append(m.floorStyle).Append('|');
                foreach (var it in m.items)
                    sb.Append(it.id).Append(it.gx).Append(',').Append(it.gy).Append(it.rot)
                      .Append(it.skin).Append(it.link).Append(StationLevels.Look(it.level)).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every cache that the Build methods add to is cleared before building, so entries always
        /// point at the new objects. Unity's Destroy takes effect at the end of the frame, so the
        /// old children linger until then.
        /// </summary>
        private void RebuildStructure()
        {
            foreach (Transform child in structure) Destroy(child.gameObject);
            moduleRoots.Clear();
            // Breakdown holders, locks and flood props hang under module roots that are being
            // destroyed, so their maps are emptied. AnimateBreakdowns rebuilds the breakdowns on
            // the next frame.
            ForgetBreakdowns();
            itemObjects.Clear();
            cookiePiles.Clear();
            foreach (var m in trimMeshes) if (m != null) Destroy(m);
            trimMeshes.Clear();
            stationAnims.Clear();
            doors.Clear(); shaftDoors.Clear(); portalAnims.Clear(); waterAnims.Clear();
            safeAnims.Clear(); litterAnims.Clear(); postAnims.Clear(); clocks.Clear();
            itemAnims.Clear();
            feeders.Clear();
            cabinOfColumn.Clear(); cabins.Clear(); robots.Clear();

            // Unbuilt open cells: ruins or earth
            for (var x = 0; x < R.plot.width; x++)
                for (var l = R.plot.minLevel; l <= 0; l++)
                    switch (PlotLogic.Cell(R, S, x, l))
                    {
                        case CellState.Ruin: BuildRuin(x); break;
                        case CellState.Earth: BuildEarth(x, l); break;
                    }
            // Cabins are built after all modules. CachePoweredLook runs last so that it collects
            // the lights and glowing materials of everything just built.
            foreach (var m in S.modules) BuildModule(m);
            BuildCabins();
            CachePoweredLook();
            SceneLook.FrameHouse(game.Rig, HouseBounds());
        }

        /// <summary>Empty plots in the lot: the ruins of houses that stood there.</summary>
        private void BuildRuin(int x)
        {
            var root = new GameObject("Ruin " + x).transform;
            root.SetParent(structure, false);
            var rnd = new System.Random(x * 7919 + 13);
            // A uniform value between a and b from the seeded generator. Each call advances the
            // sequence, so the order of calls fixes the shapes.
            float Jitter(double a, double b) => (float)(a + rnd.NextDouble() * (b - a));
            var ox = x * CellW;
            // Sinking floor slab
            Palette.Box("Broken floor", root, new Vector3(ox + CellW * 0.5f, -0.1f, Depth * 0.5f),
                new Vector3(CellW * Jitter(0.7, 0.95), 0.2f, Depth * Jitter(0.6, 0.9)), Palette.RuinDark, false);
            // Broken wall stump
            var wallH = Jitter(0.8, 2.6);
            Palette.Box("Broken wall", root, new Vector3(ox + Jitter(1.5, 6.5), wallH * 0.5f, Depth - 0.1f),
                new Vector3(Jitter(1.5, 4), wallH, 0.25f), Palette.Ruin, false);
            // A leaning pillar
            Palette.Box("Broken pillar", root, new Vector3(ox + (rnd.NextDouble() < 0.5 ? 0.3f : CellW - 0.3f),
                    Jitter(0.6, 2.4) * 0.5f, Depth * Jitter(0.3, 0.9)),
                new Vector3(0.35f, Jitter(0.6, 2.4), 0.35f), Palette.Ruin, false);
            // Scattered rubble
            var count = rnd.Next(3, 7);
            for (var i = 0; i < count; i++)
            {
                var size = Jitter(0.25, 0.9);
                var rubble = Palette.Box("Rubble", root,
                    new Vector3(ox + Jitter(0.5, CellW - 0.5), size * 0.4f, Jitter(0.4, Depth - 0.4)),
                    new Vector3(size, size * 0.7f, size * Jitter(0.6, 1.2)),
                    i % 2 == 0 ? Palette.Ruin : Palette.RuinDark, false);
                rubble.transform.localRotation = Quaternion.Euler(Jitter(-15, 15), Jitter(0, 90), Jitter(-15, 15));
            }
        }

        /// <summary>An open cell inside the plot: a block of earth, shaded in a checker pattern.</summary>
        private void BuildEarth(int x, int level)
        {
            var dugHere = (x + level) % 2 == 0;
            var wall = dugHere ? Palette.Earth : Color.Lerp(Palette.Earth, Palette.EarthDark, 0.35f);
            var below = PlotLogic.Cell(R, S, x, level + 1);
            // The cell checked is one level higher. When it is built or a ruin, the earth stops
            // 0.2 short of its floor line and leaves room for that slab.
            var notch = below == CellState.Built || below == CellState.Ruin ? 0.2f : 0.01f;
            // The lowest level reaches 0.19 below its floor line to meet the bedrock; other levels
            // start 0.01 above it.
            var bottom = level * LevelH + (level == R.plot.minLevel ? -0.19f : 0.01f);
            var top = (level + 1) * LevelH - notch;
            Palette.Box("Earth " + x + "," + level, structure,
                new Vector3(x * CellW + CellW * 0.5f, (bottom + top) * 0.5f, (Depth + 0.03f) * 0.5f),
                new Vector3(CellW - 0.02f, top - bottom, Depth - 0.03f), wall, false);
        }

        /// <summary>
        /// Builds one room under its own root: a construction site, a connector (stairs or lift) or
        /// an ordinary room with walls, trim, lamps and items.
        /// </summary>
        private void BuildModule(ModuleInstance m)
        {
            R.Module(m.def);
            var root = new GameObject("Module " + m.id + " (" + m.def + ")").transform;
            root.SetParent(structure, false);
            moduleRoots[m.id] = root;
            root.gameObject.AddComponent<ModuleTag>().moduleId = m.id;
            var width = m.width * CellW;
            var height = m.height * LevelH;
            var origin = FloorOrigin(m);
            // Hit box: taps land on the room even between items, and placement raycasts hit it
            var hit = root.gameObject.AddComponent<BoxCollider>();
            hit.isTrigger = true;
            hit.center = origin + new Vector3(width * 0.5f, height * 0.5f, Depth * 0.5f);
            hit.size = new Vector3(width, height, Depth);

            // Under construction: scaffolding until hoursLeft runs out
            if (m.buildHoursLeft > 0)
            {
                Palette.Box("Site floor", root, origin + new Vector3(width * 0.5f, -0.1f, Depth * 0.5f),
                    new Vector3(width, 0.2f, Depth), Palette.Slab, false);
                var wood = new Color(0.85f, 0.55f, 0.2f);
                // Posts are spaced at least 2 apart, or a quarter of the width if that is larger.
                // A 16-wide site gets posts at 0.2, 4.2, 8.2 and 12.2, plus a pair at the right
                // edge.
                for (float px = 0.2f; px < width - 0.2f; px += Mathf.Max(2f, width / 4f))
                    for (var i = 0; i < 2; i++)
                        Palette.Box("Post", root, origin + new Vector3(px, height * 0.5f, i == 0 ? 0.3f : Depth - 0.3f),
                            new Vector3(0.15f, height, 0.15f), wood, false);
                for (var i = 0; i < 2; i++)
                    Palette.Box("Post", root, origin + new Vector3(width - 0.2f, height * 0.5f, i == 0 ? 0.3f : Depth - 0.3f),
                        new Vector3(0.15f, height, 0.15f), wood, false);
                for (float py = 1.3f; py < height; py += 1.3f)
                    Palette.Box("Plank", root, origin + new Vector3(width * 0.5f, py, 0.3f),
                        new Vector3(width, 0.12f, 0.5f), wood, false);
                // Glowing marker so taps land on the site
                var marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The marker's collider is removed so that the room's trigger stays the hit
                // target.
                Destroy(marker.GetComponent<Collider>());
                marker.name = "Site";
                marker.transform.SetParent(root, false);
                marker.transform.localPosition = origin + new Vector3(width * 0.5f, height * 0.5f, Depth * 0.5f);
                marker.transform.localScale = new Vector3(width - 0.2f, height - 0.2f, Depth - 0.2f);
                marker.GetComponent<Renderer>().sharedMaterial = Palette.Scaffold();
                return;
            }

            // Lobby and stairs (a connector per def; stacked ones join their faces)
            var type = Navigation.Connector(R, m);
            // Ordinary rooms get a warm bounce light unless the classic look is on.
            if (type == null && !SceneLook.Classic) RoomBounce(root, m);
            // With the kit, the shell is made of kit pieces; without it, the room is assembled
            // from boxes.
            if (Kit != null)
            {
                BuildShell(root, m, origin, type == "elevator");
                if (type == "stairs")
                {
                    // Basement stairs use the concrete piece, others the wooden one.
                    Piece(root, m.level < 0 ? "Stairs_Concrete" : "Stairs_Wood", origin);
                    Lamp(root, origin + new Vector3(width * 0.5f, LevelH - 0.5f, Depth * 0.55f));
                    Lamp(root, origin + new Vector3(width * 0.5f, height - 0.4f, Depth * 0.55f));
                    // Connectors return here, so they get no level trim, upgrade scaffold,
                    // per-cell lamps or items.
                    return;
                }
                if (type == "elevator")
                {
                    ElevatorKit(root, m, origin);
                    Lamp(root, origin + new Vector3(width * 0.5f, height - 0.4f, Depth * 0.4f));
                    return;
                }
            }
            else
            {
                if (type == "stairs") { BuildStairs(root, m, origin, width, height); return; }
                if (type == "elevator") { BuildElevator(root, m, origin, width, height); return; }

                // The box path colours its walls from the room's wall colour; ApplyWallpaper then
                // replaces them with the chosen pattern.
                var tint = Palette.Hex(m.wallColor);
                // Floor
                Palette.Box("Floor", root, origin + new Vector3(width * 0.5f, -0.1f, Depth * 0.5f),
                    new Vector3(width, 0.2f, Depth),
                    Palette.FloorMaterial(m.floorStyle ?? Palette.DefaultFloor(m), new Vector2(width, Depth)), false);
                // Back wall, then one side wall per side
                Palette.Box("Back wall", root, origin + new Vector3(width * 0.5f, height * 0.5f, Depth + 0.1f),
                    new Vector3(width, height, 0.2f), tint, false);
                SideWall(root, m, -1, origin, height, tint);
                SideWall(root, m, 1, origin, height, tint);
                Roof(root, m, origin, width, height);
                ApplyWallpaper(root, m);
            }
            // A room level above one: a thin trim, silver at two, gold from three.
            if (m.roomLevel > 1)
                Palette.Box("Level trim", root, origin + new Vector3(width * 0.5f, 0.035f, 0.14f),
                    new Vector3(width - 0.24f, 0.06f, 0.24f),
                    m.roomLevel >= 3 ? Palette.Hex("#e8b923") : Palette.Hex("#c0c6cc"), false);

            // Being renovated: scaffold posts with planks (the room still runs)
            if (m.upgradeHoursLeft > 0)
            {
                var wood = new Color(0.85f, 0.55f, 0.2f);
                // Posts start at 0.3 and step by at least 2.5, or a third of the width; an 8-wide
                // room gets posts at 0.3, 2.8, 5.3 and 7.8.
                for (float px = 0.3f; px <= width; px += Mathf.Max(2.5f, width / 3f))
                    Palette.Box("Upgrade post", root, origin + new Vector3(px, height * 0.5f, 0.15f),
                        new Vector3(0.12f, height, 0.12f), wood, false);
                Palette.Box("Upgrade plank", root, origin + new Vector3(width * 0.5f, height - 0.6f, 0.15f),
                    new Vector3(width, 0.1f, 0.3f), wood, false);
            }

            // Lamp per cell
            for (var i = 0; i < m.width * m.height; i++)
            {
                var cx = i % m.width;
                var row = i / m.width;
                Lamp(root, origin + new Vector3((cx + 0.5f) * CellW, (row + 1) * LevelH - 0.4f, Depth * 0.55f));
            }

            // Items come after the lamps so that every lamp a room owns exists before the lighting
            // caches are built.
            foreach (var it in m.items) BuildItem(root, m, it);
            // Four corner posts; bit 0 of i picks the left or right side, and bit 1 the front or
            // back.
            if (m.upgradeHoursLeft > 0)
                for (var i = 0; i < 4; i++)
                    Palette.Box("Upgrade post", root, origin + new Vector3((i & 1) == 0 ? 0.2f : width - 0.2f, 0.9f,
                            (i & 2) == 0 ? 0.3f : Depth - 0.3f),
                        new Vector3(0.15f, 1.8f, 0.15f), Palette.Hex("#d98c33"), false);
        }

        // ----- kit art -------------------------------------------------------

        private KitArt Kit
        {
            get
            {
                if (kitTried) return kit;
                kitTried = true;
                kit = Resources.Load<KitArt>("Kit/KitArt");
                // And confirm it really holds this kit.
                if (kit != null && kit.Find("Module_Floor") == null) kit = null;
                return kit;
            }
        }
        private KitArt kit;
        private bool kitTried;
        private StationArt stationArt;
        private bool stationArtTried;

        /// <summary>Instantiates a kit piece under a parent at a local position, facing the camera.
        /// When an anim is given and the piece has a controller, its animator and clip lengths are filled in.</summary>
        private GameObject Piece(Transform parent, string name, Vector3 at, KitAnim anim = null, float yaw = 180f)
        {
            var piece = Kit?.Find(name);
            if (piece == null) return null;
            var holder = new GameObject(name).transform;
            holder.SetParent(parent, false);
            holder.localPosition = at;
            holder.localRotation = Quaternion.Euler(0, yaw, 0);
            var go = Instantiate(piece.model, holder, false);
            // The art's colliders are dropped; callers add their own hit boxes.
            foreach (var col in go.GetComponentsInChildren<Collider>()) Destroy(col);
            // A KitAnim gets an animator only when the piece has a controller; callers test
            // anim.animator to learn whether the piece can be animated.
            if (anim != null && piece.controller != null)
            {
                var animator = go.GetComponentInChildren<Animator>();
                if (animator == null) animator = go.AddComponent<Animator>();
                animator.runtimeAnimatorController = piece.controller;
                animator.applyRootMotion = false;
                // Off-screen pieces keep their state but skip transform updates.
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                anim.animator = animator;
                foreach (var clip in piece.controller.animationClips) anim.lengths[clip.name] = clip.length;
            }
            return holder.gameObject;
        }

        /// <summary>Replaces every material whose name starts with the given name.</summary>
        private static void SwapMaterial(GameObject go, string name, Material to)
        {
            if (go == null || to == null) return;
            foreach (var renderer in go.GetComponentsInChildren<Renderer>())
            {
                var mats = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].name.StartsWith(name)) { mats[i] = to; changed = true; }
                if (changed) renderer.sharedMaterials = mats;
            }
        }

        /// <summary>Paint only the shell wall faces, never props, windows or other shared materials.</summary>
        private static void PaintWalls(GameObject go, Material wallpaper)
        {
            if (go == null || wallpaper == null) return;
            foreach (var renderer in go.GetComponentsInChildren<Renderer>())
                if (renderer.name.StartsWith("Wall")) renderer.sharedMaterial = wallpaper;
        }

        /// <summary>The pattern and tint the painter chose, ready for <c>Palette.Wall</c>.</summary>
        private (string pattern, Color tint) WallLook(ModuleInstance m)
        {
            var chosen = R.wallpapers.Find(wp => wp.id == m.wallStyle);
            return (chosen == null || chosen.pattern == "plain" ? "plaster" : chosen.pattern, Palette.Hex(m.wallColor));
        }

        /// <summary>Walls, floor, columns and roof, assembled from the kit's shell pieces. A back wall
        /// row with windows is built as plain wall spans around the holes.</summary>
        private void BuildShell(Transform root, ModuleInstance m, Vector3 o, bool elevator)
        {
            var (pattern, tint) = WallLook(m);
            var wall = Palette.Wall(pattern, tint, Vector2.one);
            var floorStyle = m.floorStyle ?? Palette.DefaultFloor(m);
            // Despite the name, this checks the cell one level lower. When both cells are lift
            // cells, the floor gets a shaft opening.
            var holeAbove = elevator
                && Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level - 1));
            for (var i = 0; i < m.width; i++)
            {
                if (holeAbove)
                    HoledFloor(root, o + new Vector3(i * CellW, 0, 0), floorStyle);
                else
                    SwapMaterial(Piece(root, "Module_Floor", o + new Vector3(i * CellW, 0, 0)),
                        "M_Module_Slab", Palette.FloorMaterial(floorStyle, Vector2.one));
            }
            for (var i = 0; i < m.height; i++)
            {
                var rowY = o.y + i * LevelH;
                var ch = m.level + i;   // this row's level
                // Windows whose holes overlap this row turn the row into plain wall spans built
                // around them.
                var windows = WindowHoles(m, i);
                if (windows.Count == 0)
                    for (var j = 0; j < m.width; j++)
                        PaintWalls(Piece(root, "Module_BackWall", new Vector3(o.x + j * CellW, rowY, 0)), wall);
                else
                    HoledWall(root, m, o.x, rowY, windows, pattern, tint); // the kit has no wall with a hole
                // The lobby's bottom row counts as having a doorway on its left, which is its
                // front door.
                var entrance = m.def == "lobby" && ch == m.level;
                var leftDoor = PlotLogic.HasDoor(R, S, m, -1, ch) || entrance;
                var rightDoor = PlotLogic.HasDoor(R, S, m, 1, ch);
                PaintWalls(Piece(root, leftDoor ? "Module_SideWall_Door" : "Module_SideWall", new Vector3(o.x + 0.05f, rowY, 0)), wall);
                PaintWalls(Piece(root, rightDoor ? "Module_SideWall_Door" : "Module_SideWall", new Vector3(o.x + m.width * CellW - 0.05f, rowY, 0)), wall);
                // A column at every cell edge; the last one only when nothing stands to the right.
                for (var j = 0; j <= m.width; j++)
                    if (j < m.width || PlotLogic.ModuleAt(S, m.x + m.width, ch) == null)
                        Piece(root, "Module_Column", new Vector3(o.x + j * CellW, rowY, 0));
                // Only the right-hand doorway gets a door from this room; on the left, only the
                // lobby entrance does.
                if (rightDoor) Door(root, m, o.x + m.width * CellW, rowY, Navigation.DoorKey(m, 1, ch));
                if (entrance) Door(root, m, o.x, rowY, null); // the front door never locks
            }
            // A cell with nothing above gets a roof piece.
            for (var j = 0; j < m.width; j++)
                if (PlotLogic.ModuleAt(S, m.x + j, m.level + m.height) == null)
                    Piece(root, "Module_Roof", new Vector3(o.x + j * CellW, o.y + (m.height - 1) * LevelH, 0));
            BuildTrim(root, m, o);
        }

        /// <summary>One animated room door at a doorway; keyed doors get a collider for taps.</summary>
        private void Door(Transform root, ModuleInstance m, float x, float y, string key)
        {
            // A basement door is heavy metal; otherwise simple/elegant/modern by room level.
            var piece = m.level < 0 ? "Door_Metal"
                : m.roomLevel >= 3 ? "Door_Modern"
                : m.roomLevel == 2 ? "Door_Elegant"
                : "Door_Simple";
            // The KitAnim both records where the door stands and receives the animator from Piece.
            var holder = new KitAnim { at = new Vector3(x, y, Depth * 0.5f), doorKey = key };
            var go = Piece(root, piece, holder.at, holder);
            // Only animated doors are tracked, and only those can open for passers.
            if (go != null && holder.animator != null) { holder.holder = go.transform; doors.Add(holder); }
            // A keyed door gets a collider and a DoorTag so that taps can close or open it. The
            // front door has no key, so it gets neither.
            if (go != null && key != null)
            {
                var col = go.AddComponent<BoxCollider>();
                col.center = new Vector3(0, 1.1f, 0);
                col.size = new Vector3(0.6f, 2.2f, 1.6f);
                go.AddComponent<DoorTag>().key = key;
            }
        }

        /// <summary>Where a locked door hangs a plate.</summary>
        public IEnumerable<(string key, Vector3 at)> ClosedDoors()
        {
            foreach (var d in doors)
                if (d.doorKey != null && S.closedDoors.Contains(d.doorKey))
                    yield return (d.doorKey, d.at + Vector3.up * 2.3f);
        }

        /// <summary>The floor of an elevator cell with its shaft hole: strips around the hole.</summary>
        private void HoledFloor(Transform root, Vector3 o, string style)
        {
            void Strip(float x0, float x1, float z0, float z1)
                => Palette.Box("Floor", root, o + new Vector3((x0 + x1) * 0.5f, -0.1f, (z0 + z1) * 0.5f),
                    new Vector3(x1 - x0, 0.2f, z1 - z0), Palette.FloorMaterial(style, new Vector2(x1 - x0, z1 - z0)), false);
            Strip(0, 3.05f, 0, Depth);                 // full-depth flank
            Strip(4.95f, CellW, 0, Depth);
            Strip(3.05f, 4.95f, 0, 3.35f);             // front beside the hole
            Strip(3.05f, 4.95f, 5.25f, Depth);         // back beside the hole
        }

        /// <summary>The kit's lift pieces alternate style by column.</summary>
        private static string ElevatorStyle(int x) => (x & 1) == 0 ? "Classic" : "Modern";

        private void ElevatorKit(Transform root, ModuleInstance m, Vector3 o)
        {
            var style = ElevatorStyle(m.x);
            var below = Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level - 1));
            var above = Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level + 1));
            // The shaft door at this level; column links it to its cabin.
            var door = new KitAnim
            {
                at = new Vector3(o.x + CellW * 0.5f, o.y, ShaftZ),
                column = m.x,
            };
            if (Piece(root, "Elevator_" + style + "_Floor", o, door) != null)
                if (door.animator != null) shaftDoors.Add(door); // the cabin at this level drives it open
            // A bottom floor has a pit, and the top one carries the machine.
            if (!below) Piece(root, "Elevator_" + style + "_Pit", o);
            if (!above) Piece(root, "Elevator_" + style + "_Machine", o);
        }

        /// <summary>Where each row of a back wall opens for a kit window, in world space and slightly
        /// oversized.</summary>
        private List<Rect> WindowHoles(ModuleInstance m, int row)
        {
            var holes = new List<Rect>();
            var rowY = (m.level + row) * LevelH;          // wall space is level-absolute
            var rowTop = rowY + LevelH;
            foreach (var it in m.items)
            {
                var def = R.Item(it.def);
                if (def == null || def.placement != Placement.Wall || WindowModel(def.id) == null) continue;
                var c = WallCenter(m, it.gx, it.gy, def.w, def.d);
                var hole = new Rect(c.x - def.w * Sq * 0.5f - 0.03f, c.y - def.d * Sq * 0.5f - 0.03f,
                    def.w * Sq + 0.06f, def.d * Sq + 0.06f);
                if (hole.yMax > rowY && hole.yMin < rowTop) holes.Add(hole);
            }
            return holes;
        }

        /// <summary>A back wall with open holes: the spans outside the holes are plain wall.</summary>
        private void HoledWall(Transform root, ModuleInstance m, float x0, float rowY,
            List<Rect> holes, string pattern, Color tint)
        {
            var x1 = x0 + m.width * CellW;
            var y0 = rowY - 0.01f;
            var y1 = rowY + LevelH - 0.01f;
            // X cut lines: every edge of a hole, clamped to the wall.
            var cuts = new List<float> { x0, x1 };
            foreach (var hole in holes)
            {
                cuts.Add(Mathf.Clamp(hole.xMin, x0, x1));
                cuts.Add(Mathf.Clamp(hole.xMax, x0, x1));
            }
            // Sorted, deduplicated cut lines; each neighbouring pair bounds one strip.
            cuts = cuts.Distinct().OrderBy(v => v).ToList();
            for (var c = 0; c + 1 < cuts.Count; c++)
            {
                var a = cuts[c];
                var b = cuts[c + 1];
                // Strips narrower than 0.01 are skipped rather than drawn as slivers.
                if (b - a < 0.01f) continue;
                // Holes in this span, reduced to their vertical extent
                var spans = holes.Where(hole => hole.xMin < b - 0.001f && hole.xMax > a + 0.001f)
                    .Select(hole => (lo: Mathf.Max(hole.yMin, y0), hi: Mathf.Min(hole.yMax, y1)))
                    .Where(s => s.hi > s.lo).OrderBy(s => s.lo).ToList();
                var yCut = y0;
                foreach (var (lo, hi) in spans)
                {
                    if (lo > yCut + 0.01f)
                        WallSpan(a, b, yCut, lo);   // wall under the window
                    // yCut tracks the top of the covered height, so overlapping holes merge
                    // instead of leaving a gap between them.
                    yCut = Mathf.Max(yCut, hi);
                }
                if (y1 > yCut + 0.01f)
                    WallSpan(a, b, yCut, y1);       // wall over the window
            }
            // The wallpaper is tiled to each span's own size, so the pattern keeps its scale
            // across spans of different sizes.
            void WallSpan(float xa, float xb, float ya, float yb)
            {
                Palette.Box("Back wall", root, new Vector3((xa + xb) * 0.5f, (ya + yb) * 0.5f, Depth + 0.1f),
                    new Vector3(xb - xa, yb - ya, 0.2f), Palette.Wall(pattern, tint, new Vector2(xb - xa, yb - ya)), false);
            }
        }

        /// <summary>Kit model for a floor item, or null when the kit does not carry one.</summary>
        private string PropModel(string defId)
        {
            if (defId == "table" && Kit?.Find("Prop_Feeder") != null) return "Prop_Feeder";
            if (defId != null && PropModels.TryGetValue(defId, out var mapped) && Kit?.Find(mapped) != null) return mapped;
            var def = R.Item(defId);
            return def == null || def.placement == Placement.Wall || def.model == null || Kit?.Find(def.model) == null
                ? null : def.model;
        }

        /// <summary>
        /// The same lookup as PropModel, for wall items only and with no feeder override.
        /// </summary>
        private string WallProp(string defId)
        {
            if (defId != null && WallProps.TryGetValue(defId, out var mapped) && Kit?.Find(mapped) != null) return mapped;
            var def = R.Item(defId);
            return def == null || def.placement != Placement.Wall || def.model == null || Kit?.Find(def.model) == null
                ? null : def.model;
        }

        /// <summary>
        /// Searches inactive children too, and returns the first node with exactly that name.
        /// </summary>
        private static Transform FindNode(GameObject go, string name)
        {
            if (go == null) return null;
            return go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        /// <summary>Where a station's cat stands: one step in front of the model, facing it.</summary>
        public bool StationStand(string itemId, out Vector3 at, out Vector3 facing, out Vector3 right)
        {
            at = facing = right = Vector3.zero;
            if (itemId == null || !stands.TryGetValue(itemId, out var s) || s.root == null) return false;
            var dir = s.root.forward; dir.y = 0;
            if (dir.sqrMagnitude < 1e-4f) return false;
            dir.Normalize();
            at = s.root.position + dir * (s.depth + 0.25f);   // one step in front of the model
            facing = -dir;
            right = Vector3.Cross(dir, Vector3.up);
            return true;
        }

        /// <summary>Drives a shaft's cabin to a height and opens that floor's doors.</summary>
        public void SetLift(int column, float y, int openFloor)
        {
            liftY[column] = y;
            liftOpen[column] = openFloor;
        }

        /// <summary>Finds the animated door a crossing passes through and swings it the walker's way.</summary>
        public bool PassDoor(Vector3 from, Vector3 to, out Vector3 doorAt, out float swing, out bool opened)
        {
            doorAt = Vector3.zero; swing = 1f; opened = false;
            // The doorway this crossing passes through: same wall plane, same floor band.
            KitAnim door = null;
            var best = float.MaxValue;
            foreach (var d in doors)
            {
                if (d.animator == null) continue;
                if ((from.x - d.at.x) * (to.x - d.at.x) > 0) continue;
                if (Mathf.Abs(from.y - 0.5f - d.at.y) > 0.6f) continue;
                var gap = Mathf.Abs((from.z + to.z) * 0.5f - d.at.z);
                if (gap > 1.2f || gap >= best) continue;
                door = d;
                best = gap;
            }
            if (door == null) return false;
            doorAt = door.at;
            // A closed door is mirrored so it swings away from the walker.
            if (door.state == "Idle")
            {
                door.mirror = to.x > from.x ? 1f : -1f;
                if (door.holder != null)
                {
                    var s = door.holder.localScale;
                    door.holder.localScale = new Vector3(Mathf.Abs(s.x) * door.mirror, s.y, s.z);
                }
                opened = true;
            }
            // AnimateKit treats the door as busy for 0.7 s after this.
            door.passAt = Time.time;
            swing = door.mirror;
            return true;
        }

        /// <summary>Puts one kit prop under a parent (or the house) by its kit name, playing its idle clip.</summary>
        public GameObject SpawnKitProp(string name, Transform parent, Vector3 at)
        {
            var anim = new KitAnim();
            // With a parent the position is local to it; without, it is a world position.
            var target = parent != null ? parent : transform;
            var go = Piece(target, name, parent != null ? at : transform.InverseTransformPoint(at), anim);
            if (go == null) return null;
            if (parent != null) go.transform.localScale = Vector3.one / Mathf.Max(0.01f, parent.lossyScale.x);
            if (anim.animator != null && anim.lengths.Count > 0)
            {
                string idle = null;
                foreach (var key in anim.lengths.Keys) if (key.EndsWith("Idle")) idle = key;
                if (idle != null) anim.animator.Play(idle.Substring(idle.LastIndexOf('_') + 1), 0, 0);
            }
            return go;
        }

        /// <summary>A few coins popping up and settling where a cat earned them.</summary>
        public void CoinPop(Vector3 at, int count = 4)
        {
            for (var i = 0; i < count; i++)
            {
                var go = SpawnKitProp("Prop_Coin", null, at);
                if (go == null) return; // no coin art
                var jitter = UnityEngine.Random.insideUnitCircle * 0.5f;
                // Each coin lands up to 0.5 sideways and 0.9 to 1.3 higher, and starts 0.05 s
                // after the previous one.
                coinPops.Add((go.transform, at, at + new Vector3(jitter.x, 0.9f + UnityEngine.Random.value * 0.4f,
                    jitter.y * 0.3f), Time.time + i * 0.05f));
            }
        }

        /// <summary>Drives the pops: up and over, a spin, then gone.</summary>
        private void StepCoinPops()
        {
            for (var i = coinPops.Count - 1; i >= 0; i--)
            {
                var (t, from, to, start) = coinPops[i];
                var k = (Time.time - start) / 0.55f;
                if (t == null || k >= 1f)
                {
                    if (t != null) Destroy(t.gameObject);
                    coinPops.RemoveAt(i);
                    continue;
                }
                // Before its start time, a coin stays hidden at zero scale.
                if (k < 0f) { t.localScale = Vector3.zero; continue; }
                var arc = Vector3.Lerp(from, to, 1f - (1f - k) * (1f - k)) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.25f;
                t.position = arc;
                t.localScale = Vector3.one * (1.6f * Mathf.Sin(Mathf.Min(1f, k * 1.3f) * Mathf.PI * 0.5f) * (1f - k * 0.6f));
                t.Rotate(0, 720f * Time.deltaTime, 0);
            }
        }

        /// <summary>Cat poop is visibly distinct from the ordinary tuna-can mess.</summary>
        public static bool IsPoop(DirtSpot spot) =>
            spot.attack || Mathf.Abs(spot.id.GetHashCode()) % 20 < 12;

        /// <summary>
        /// Buckets 12–16 give a single can and 17–19 the multiple-can prop. Returns null without a
        /// kit or without that piece, and SyncDirt then draws a plain disc.
        /// </summary>
        private string DirtProp(DirtSpot spot)
        {
            if (Kit == null) return null;
            // Most messes are the cans the cat knocks off the counter; some are poop.
            var hash = Mathf.Abs(spot.id.GetHashCode()) % 20;
            var name = IsPoop(spot) ? "Prop_Poop"
                : hash < 17 ? "Prop_TunaCan" : "Prop_TunaCans";
            return Kit.Find(name) == null ? null : name;
        }

        /// <summary>Scenery model for a window item by def id (window_large → Window_Large).</summary>
        private string WindowModel(string defId)
        {
            if (defId == null || !defId.StartsWith("window_") || Kit == null) return null;
            var name = "Window_" + char.ToUpperInvariant(defId[7]) + defId.Substring(8);
            return Kit.Find(name) == null ? null : name;
        }

        /// <summary>Plays kit doors and props from where the cats are: doors open for passers, shaft
        /// doors where the cabin stops, dispensers while a cat drinks, litter boxes and posts in use,
        /// clocks from the game hour and portals when a cat steps in.</summary>
        private void AnimateKit()
        {
            var now = Time.time;
            foreach (var d in doors)
            {
                // A door is wanted for 0.7 s after a pass, or while it is already moving and a cat
                // is near its doorway.
                var busy = now - d.passAt < 0.7f
                    || d.state != "Idle" && game.Crowd != null
                       && game.Crowd.AnyCatNear(d.at + Vector3.up * 0.5f, 1.6f, 1.3f, StairZ0);
                // A closed door holds shut, whatever cats happen to be nearby.
                if (d.doorKey != null && S.closedDoors.Contains(d.doorKey)) busy = false;
                StepDoor(d, busy, now);
            }
            // The cabin opens its shaft doors where it stops
            foreach (var d in shaftDoors)
            {
                bool open;
                // A called lift takes precedence. Its open floor is converted to a height and
                // compared with this door's level within half a unit.
                if (liftOpen.TryGetValue(d.column, out var floor))
                    open = floor != int.MinValue && Mathf.Abs(floor * LevelH - d.at.y) < 0.5f;
                else
                    open = cabinOfColumn.TryGetValue(d.column, out var car) && car != null
                           && Mathf.Abs(car.position.y - d.at.y) < 0.35f;
                StepDoor(d, open, now);
            }
            AnimateFeeders();
            foreach (var d in waterAnims)
            {
                // The probe is 0.7 toward −z from the dispenser, where a drinking cat stands.
                var drinking = game.Crowd != null && game.Crowd.AnyCatNear(
                    d.at + Vector3.up * 0.5f + Vector3.back * 0.7f, 0.8f, 1.2f, 0.7f);
                var want = drinking ? "Drink" : "Idle";
                if (d.animator != null && d.state != want && d.lengths.ContainsKey(want))
                {
                    d.animator.CrossFadeInFixedTime(want, 0.2f);
                    d.state = want;
                }
            }
            // The safe stays open for the whole of a theft attack.
            foreach (var d in safeAnims) StepDoor(d, (S.attack?.kind == "theft"), now);
            // Hooded boxes play Enter/Exit; open ones play Clean when the cat leaves.
            foreach (var (box, hooded) in litterAnims)
            {
                if (box.animator == null) continue;
                var busy = game.Crowd != null && game.Crowd.AnyCatNear(box.at + Vector3.up * 0.2f, 0.35f, 0.5f, 0.3f);
                if (busy != box.busy)
                {
                    box.busy = busy;
                    if (hooded) Play(box, busy ? "Enter" : "Exit", "Idle", now);
                    else if (!busy) Play(box, "Clean", "Idle", now);
                }
                else if (box.state != "Idle" && now >= box.until)
                {
                    box.animator.CrossFadeInFixedTime("Idle", 0.15f);
                    box.state = "Idle";
                }
            }
            // A one-shot that has finished hands the item on to the state it was asked to rest in.
            foreach (var d in itemAnims.Values)
            {
                if (d.then == null || d.animator == null) continue;
                if (now < d.until) continue;
                if (d.lengths.ContainsKey(d.then))
                {
                    d.animator.CrossFadeInFixedTime(d.then, 0.2f);
                    d.state = d.then;
                }
                d.then = null;
            }
            // Scratching posts flick when someone arrives at them, and settle down after.
            foreach (var post in postAnims)
            {
                if (post.animator == null) continue;
                var using_ = game.Crowd != null
                    && game.Crowd.AnyCatNear(post.at + Vector3.up * 0.3f, 0.8f, 0.6f, 0.8f);
                if (using_ && !post.busy) Play(post, "Hit", "Idle", now);
                else if (post.state != "Idle" && now >= post.until)
                {
                    post.animator.CrossFadeInFixedTime("Idle", 0.2f);
                    post.state = "Idle";
                }
                post.busy = using_;   // one trip = one flick, not a flick every frame
            }
            // Wall clocks follow the game hour
            var hours = S.gameHours % 24d;
            var hour = (float)(hours % 1d) * 360f;
            var minute = (float)(hours % 12d) / 12f * 360f;
            foreach (var (hand, hBase, minutes, mBase) in clocks)
            {
                if (hand == null || minutes == null) continue;
                hand.rotation = Quaternion.AngleAxis(minute, Vector3.back) * hBase;
                minutes.rotation = Quaternion.AngleAxis(hour, Vector3.back) * mBase;
            }
            // Portals play their burst when a cat is at them.
            foreach (var p in portalAnims)
            {
                if (p.animator == null || now < p.until) continue;
                if (game.Crowd != null
                    && game.Crowd.AnyCatNear(p.at + Vector3.up * 0.5f, 0.9f, 1.2f, 0.9f)
                    && p.lengths.TryGetValue("Activate", out var actLen))
                {
                    p.animator.Play("Activate", 0, 0);
                    p.until = now + actLen + 1.5f;
                }
            }
        }

        /// <summary>Eases each feeder's shown fill toward the servings it holds, showing dry or wet food.</summary>
        private void AnimateFeeders()
        {
            foreach (var (item, kib, wet, bits, tail) in feeders)
            {
                var have = Pantry.CapacityOf(R, item);
                var fill = have > 0 ? Mathf.Clamp01((float)item.servings / have) : 0f;
                var kind = item.food == null || item.food == "kibble";
                (float fill, bool food) shown = shownFeed.TryGetValue(item.id, out var last) ? last : (fill, item.food == null || kind);
                if (item.food == null) kind = shown.food;
                var newFill = Mathf.MoveTowards(shown.fill, fill, Time.deltaTime * 0.5f);
                shownFeed[item.id] = (newFill, kind);
                var holds = newFill > 0.003f;
                if (kib != null)
                {
                    // Blend shape 0 takes the fill as a weight from 0 to 100.
                    kib.enabled = holds && kind;
                    if (kib.sharedMesh != null && kib.sharedMesh.blendShapeCount > 0)
                        kib.SetBlendShapeWeight(0, newFill * 100f);
                }
                if (wet != null)
                {
                    wet.enabled = holds && !kind;
                    if (wet.sharedMesh != null && wet.sharedMesh.blendShapeCount > 0)
                        wet.SetBlendShapeWeight(0, newFill * 100f);
                }
                // Loose morsels over the dry bowl when it is near-full
                if (bits != null) bits.enabled = holds && kind && newFill > 0.7f;
                // The wet food's extra piece when it is near-full
                if (tail != null) tail.enabled = holds && !kind && newFill > 0.7f;
            }
        }

        /// <summary>
        /// Doors run Idle → Open → Opened → Close → Idle. A door stays wanted for 0.8 s after the
        /// last near frame, so short gaps do not close it. While a clip runs, until blocks every
        /// change. Once Open has ended, the door either settles into Opened or, if no longer
        /// wanted, closes straight away.
        /// </summary>
        private static void StepDoor(KitAnim d, bool near, float now)
        {
            if (d.animator == null) return;
            if (near) d.lastNear = now;
            var wanted = now - d.lastNear < 0.8f;

            // Actions own the clip until they end; posture reconciles after that.
            if (now < d.until) return;

            if (wanted && (d.state == "Idle" || d.state == "Close")) { Play(d, "Open", "Opened", now); return; }
            if (!wanted && (d.state == "Opened" || d.state == "Open")) { Play(d, "Close", "Idle", now); return; }

            // Settle into the resting pose
            if (d.state == "Open") { d.state = "Opened"; d.animator.Play("Opened", 0, 0); return; }
            if (d.state == "Close") { d.state = "Idle"; d.animator.Play("Idle", 0, 0); return; }
            // A rattle ends here: after its time, a Locked door fades back to Idle.
            if (d.state == "Locked") { d.state = "Idle"; d.animator.CrossFadeInFixedTime("Idle", 0.15f); }
        }

        /// <summary>
        /// Without that clip nothing changes, and state and until keep their old values.
        /// </summary>
        private static void Play(KitAnim d, string clip, string then, float now)
        {
            if (!d.lengths.TryGetValue(clip, out var len)) return;
            d.animator.Play(clip, 0, 0);
            d.state = clip;
            d.until = now + len;
        }

        /// <summary>Sends one placed piece's state machine to a clip by name, then on to the given
        /// resting state; without that clip it goes straight to the resting state.</summary>
        public void PlayItem(string itemId, string clip, string then)
        {
            if (itemId == null || !itemAnims.TryGetValue(itemId, out var d) || d.animator == null) return;
            if (!d.lengths.ContainsKey(clip))
            {
                if (then != null && d.lengths.ContainsKey(then))
                {
                    d.animator.CrossFadeInFixedTime(then, 0.2f);
                    d.state = then;
                }
                return;
            }
            Play(d, clip, then, Time.time);
            d.then = then;
        }

        /// <summary>Where the front door stands, in room-local grid squares.</summary>
        public Vector2Int FrontDoorSquare(ModuleInstance lobby)
        {
            var grid = DecorLogic.Grid(R, lobby);
            return new Vector2Int(0, Mathf.Clamp(Mathf.FloorToInt(Depth * 0.5f / Sq), 0, grid.D - 1));
        }

        /// <summary>A side wall, one segment per row; a row with a doorway gets pillars and a lintel.
        /// Wallpaper finds these pieces by name when it restyles the room.</summary>
        private void SideWall(Transform root, ModuleInstance m, int side, Vector3 o, float h, Color color)
        {
            for (var ch = m.level; ch < m.level + m.height; ch++)
            {
                // The lobby's front door counts as a doorway.
                var doorway = PlotLogic.HasDoor(R, S, m, side, ch) || (side < 0 && m.def == "lobby" && ch == m.level);
                // The wall sits 0.1 outside the room's edge, so the 0.2-thick box is centred on
                // the edge's outside face.
                var x = side < 0 ? o.x - 0.1f : o.x + m.width * CellW + 0.1f;
                var rowY = o.y + (ch - m.level) * LevelH;   // one segment per row
                var segH = LevelH;
                if (!doorway)
                {
                    Palette.Box("Side wall", root, new Vector3(x, rowY + segH * 0.5f, Depth * 0.5f),
                        new Vector3(0.2f, segH, Depth), color, false);
                    continue;
                }
                // Doorway: pillars beside the opening, a lintel over it.
                var grid = DecorLogic.Grid(R, m);
                var z0 = Depth * 0.5f - 0.55f;
                var z1 = Depth * 0.5f + 0.55f;
                var lintelH = 1.5f;
                Palette.Box("Side wall front", root, new Vector3(x, rowY + segH * 0.5f, z0 * 0.5f),
                    new Vector3(0.2f, segH, z0), color, false);
                Palette.Box("Side wall back", root, new Vector3(x, rowY + segH * 0.5f, (z1 + Depth) * 0.5f),
                    new Vector3(0.2f, segH, Depth - z1), color, false);
                Palette.Box("Lintel", root, new Vector3(x, rowY + (lintelH + segH) * 0.5f, (z0 + z1) * 0.5f),
                    new Vector3(0.2f, segH - lintelH, z1 - z0), color, false);
            }
        }

        /// <summary>Recolour and repattern each wall face, found by name; the floor is left alone.</summary>
        private void ApplyWallpaper(Transform root, ModuleInstance m)
        {
            var chosen = R.wallpapers.Find(wp => wp.id == m.wallStyle);
            var pattern = chosen == null || chosen.pattern == "plain" ? "plaster" : chosen.pattern;
            var tint = Palette.Hex(m.wallColor);
            foreach (Transform wall in root)
            {
                bool back = wall.name == "Back wall", side = wall.name.StartsWith("Side wall");
                if (!back && !side && wall.name != "Lintel") continue;
                var s = wall.localScale;
                var tile = back ? new Vector2(s.x, s.y) : new Vector2(s.z, s.y);
                wall.GetComponent<Renderer>().sharedMaterial = Palette.Wall(pattern, tint, tile);
            }
        }

        /// <summary>Closed slab unless every cell above has a building module.</summary>
        private void Roof(Transform root, ModuleInstance m, Vector3 o, float w, float h)
        {
            var open = true;
            for (var x = m.x; x < m.x + m.width; x++)
                if (PlotLogic.ModuleAt(S, x, m.level + m.height) == null) open = false;
            if (!open)
                Palette.Box("Roof", root, o + new Vector3(w * 0.5f, h + 0.1f, Depth * 0.5f),
                    new Vector3(w, 0.2f, Depth), Palette.Slab, false);
        }

        /// <summary>
        /// The name "Lamp" is matched by AnimateBreakdowns for dimming and excluded by
        /// CachePoweredRoot, so these lamps follow breakdowns and power only through
        /// AnimateBreakdowns.
        /// </summary>
        private void Lamp(Transform root, Vector3 local)
        {
            var lamp = new GameObject("Lamp").AddComponent<Light>();
            lamp.transform.SetParent(root, false);
            lamp.transform.localPosition = local;
            lamp.type = LightType.Point;
            lamp.color = Palette.Hex("#ffd9a8");
            lamp.intensity = 2.6f;
            lamp.range = 7.5f;
            lamp.shadows = LightShadows.None;
        }

        /// <summary>
        /// Box fallback for stairs. Each of the twelve step boxes reaches down to the floor, and
        /// each is one twelfth of a level taller than the one before; the climb ends at the landing
        /// height.
        /// </summary>
        private void BuildStairs(Transform root, ModuleInstance m, Vector3 o, float w, float h)
        {
            var tint = Palette.Hex(m.wallColor);
            var floorTop = LevelH;
            Palette.Box("Floor", root, o + new Vector3(w * 0.5f, -0.1f, Depth * 0.5f), new Vector3(w, 0.2f, Depth),
                Palette.FloorMaterial(m.floorStyle ?? Palette.DefaultFloor(m), new Vector2(w, Depth)), false);
            Palette.Box("Back wall", root, o + new Vector3(w * 0.5f, h * 0.5f, Depth + 0.1f), new Vector3(w, h, 0.2f), tint, false);
            SideWall(root, m, -1, o, h, tint);
            SideWall(root, m, 1, o, h, tint);
            // Upper landings and a gallery along the back
            Palette.Box("Landing left", root, o + new Vector3(0.8f, floorTop - 0.1f, Depth * 0.5f),
                new Vector3(StairX0, 0.2f, Depth), Palette.FloorMaterial("wood", new Vector2(StairX0, Depth)), false);
            Palette.Box("Landing right", root, o + new Vector3((StairX1 + w) * 0.5f, floorTop - 0.1f, Depth * 0.5f),
                new Vector3(w - StairX1, 0.2f, Depth), Palette.FloorMaterial("wood", new Vector2(w - StairX1, Depth)), false);
            Palette.Box("Gallery", root, o + new Vector3(w * 0.5f, floorTop - 0.1f, (GalleryZ0 + Depth) * 0.5f),
                new Vector3(w, 0.2f, Depth - GalleryZ0), Palette.FloorMaterial("wood", new Vector2(w, Depth - GalleryZ0)), false);
            Palette.Box("Rail", root, o + new Vector3(w * 0.5f, floorTop + 0.55f, GalleryZ0),
                new Vector3(4.8f, 0.06f, 0.06f), Palette.Stair, false);
            // Steps from the lower floor up to the landing
            var stepLength = 0.4f;
            var stepH = floorTop / 12f;
            for (var i = 0; i < 12; i++)
                Palette.Box("Step", root, o + new Vector3(StairX0 + (i + 0.5f) * stepLength, (i + 1) * stepH * 0.5f, 2.4f),
                    new Vector3(stepLength + 0.02f, (i + 1) * stepH, 2f), Palette.Stair, false);
            Roof(root, m, o, w, h);
            Lamp(root, o + new Vector3(w * 0.5f, floorTop - 0.5f, Depth * 0.55f));
            Lamp(root, o + new Vector3(w * 0.5f, h - 0.4f, Depth * 0.55f));
        }

        /// <summary>
        /// Box fallback for a lift cell: a glass shaft and rails, with a pit only at the bottom
        /// cell of a column and a machine only at the top cell.
        /// </summary>
        private void BuildElevator(Transform root, ModuleInstance m, Vector3 o, float w, float h)
        {
            var tint = Palette.Hex(m.wallColor);
            var below = Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level - 1));
            var above = Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level + 1));
            Palette.Box("Floor", root, o + new Vector3(w * 0.5f, -0.1f, Depth * 0.5f), new Vector3(w, 0.2f, Depth),
                Palette.FloorMaterial(m.floorStyle ?? Palette.DefaultFloor(m), new Vector2(w, Depth)), false);
            Palette.Box("Back wall", root, o + new Vector3(w * 0.5f, h * 0.5f, Depth + 0.1f), new Vector3(w, h, 0.2f), tint, false);
            SideWall(root, m, -1, o, h, tint);
            SideWall(root, m, 1, o, h, tint);
            // Full-height glass shaft
            var shaft = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(shaft.GetComponent<Collider>());
            shaft.name = "Shaft";
            shaft.transform.SetParent(root, false);
            shaft.transform.localPosition = o + new Vector3(w * 0.5f, h * 0.5f, ShaftZ);
            shaft.transform.localScale = new Vector3(2.6f, h, 2.6f);
            shaft.GetComponent<Renderer>().sharedMaterial = Palette.Glass();
            // Guide rails each side
            foreach (var sx in new[] { -1.3f, 1.3f })
                Palette.Box("Rail", root, o + new Vector3(w * 0.5f + sx, h * 0.5f, ShaftZ - 1.3f),
                    new Vector3(0.12f, h, 0.12f), Palette.Outline, false);
            // Pit at the bottom of a column, machine overhead at the top
            if (!below)
                Palette.Box("Pit", root, o + new Vector3(w * 0.5f, 0.02f, ShaftZ),
                    new Vector3(2.6f, 0.06f, 2.6f), Palette.Outline, false);
            if (!above)
                Palette.Box("Machine", root, o + new Vector3(w * 0.5f, h - 0.25f, ShaftZ),
                    new Vector3(2.6f, 0.4f, 2.6f), Palette.Outline, false);
            Roof(root, m, o, w, h);
            Lamp(root, o + new Vector3(w * 0.5f, h - 0.4f, Depth * 0.4f));
        }

        // ----- housework robots ----------------------------------------------

        /// <summary>Wanders the cleaning robots between their corners.</summary>
        private void AnimateRobots()
        {
            foreach (var (t, a, b, ph) in robots)
            {
                if (t == null) continue;
                var s = Time.time * 0.08f + ph;
                var u = 0.5f + 0.5f * Mathf.Sin(s * 2.1f);
                var v = 0.5f + 0.5f * Mathf.Sin(s * 3.3f + 1.3f);
                var p = new Vector3(Mathf.Lerp(a.x, b.x, u), a.y, Mathf.Lerp(a.z, b.z, v));
                var dir = p - t.position;
                t.position = p;
                if (dir.sqrMagnitude > 1e-6f) t.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0, dir.z), Vector3.up);
            }
        }

        // ----- lifts ---------------------------------------------------------

        /// <summary>One cabin per elevator column, placed at the column's bottom cell.</summary>
        private void BuildCabins()
        {
            foreach (var m in S.modules)
            {
                if (!Navigation.IsElevator(R, m) || m.buildHoursLeft > 0) continue;
                // Only the bottom cell of a column carries the car.
                var below = PlotLogic.ModuleAt(S, m.x, m.level - 1);
                if (Navigation.IsElevator(R, below) && below.buildHoursLeft <= 0) continue;
                var top = m.level;
                var aboveCell = PlotLogic.ModuleAt(S, m.x, top + 1);
                while (Navigation.IsElevator(R, aboveCell) && aboveCell.buildHoursLeft <= 0)
                {
                    top++;
                    aboveCell = PlotLogic.ModuleAt(S, m.x, top + 1);
                }
                var cabin = Kit != null
                    ? Piece(structure, "Elevator_" + ElevatorStyle(m.x) + "_Cabin",
                        new Vector3((m.x + 0.5f) * CellW, m.level * LevelH, ShaftZ))
                    : null;
                // A kit cabin rests on its floor line; the box cabin is centred 1.3 above it,
                // which is why its heights carry 1.3.
                if (cabin != null)
                {
                    cabins.Add((cabin.transform, m.level * LevelH, top * LevelH, m.x * 0.37f, m.x, 0f));
                    cabinOfColumn[m.x] = cabin.transform;
                }
                else
                {
                    var go = Palette.Box("Cabin", structure,
                        new Vector3((m.x + 0.5f) * CellW, m.level * LevelH + 1.3f, ShaftZ),
                        new Vector3(2.2f, 2.6f, 2.2f), Palette.Cabin, false);
                    cabins.Add((go.transform, m.level * LevelH + 1.3f, top * LevelH + 1.3f,
                        m.x * 0.37f, m.x, 1.3f));
                }
            }
        }

        /// <summary>In-home fuse box: red while the power is cut, green otherwise.</summary>
        private void Fuse()
        {
            var lobby = Navigation.Lobby(S);
            if (lobby == null) return;
            if (fuse == null)
            {
                fuseAnim = new KitAnim();
                fuse = Piece(transform, "Prop_FuseBox", Vector3.zero, fuseAnim);
                if (fuse != null)
                {
                    var col = fuse.AddComponent<BoxCollider>();
                    col.center = new Vector3(0, 0, 0.12f);
                    col.size = new Vector3(0.6f, 0.92f, 0.3f);
                    fuse.AddComponent<FuseTag>();
                    // The lamp is whichever material slot carries the fuse-light material.
                    foreach (var renderer in fuse.GetComponentsInChildren<Renderer>(true))
                    {
                        var mats = renderer.sharedMaterials;
                        for (var i = 0; i < mats.Length; i++)
                            if (mats[i] != null && mats[i].name.StartsWith("M_Prop_FuseLight"))
                            {
                                fuseLight = renderer;
                                fuseSlot = i;
                            }
                    }
                }
                else
                {
                    fuseAnim = null;
                    fuse = Palette.Box("Fuse box", transform, Vector3.zero,
                        new Vector3(0.6f, 0.8f, 0.2f), Palette.Hex("#8a8f96"), true);
                    fuse.AddComponent<FuseTag>();
                    fuseLight = Palette.Box("Fuse light", fuse.transform, new Vector3(0, 0.32f, -0.6f),
                        new Vector3(0.3f, 0.15f, 0.5f), Color.green, false).GetComponent<Renderer>();
                }
            }
            fuse.transform.position = FloorOrigin(lobby)
                + new Vector3(CellW - 0.6f, 2.2f, fuseAnim != null ? Depth : Depth - 0.15f);
            var mat = Palette.Solid(S.powerCut ? Palette.Hex("#ff3b3b") : Palette.Hex("#3bd16f"));
            if (fuseLight != null && fuseSlot >= 0)
            {
                // Swap only the fuse-light slot, so every other material keeps its look.
                var mats = fuseLight.sharedMaterials;
                // The array is written back only when the slot needs a different material.
                if (mats[fuseSlot] != mat) { mats[fuseSlot] = mat; fuseLight.sharedMaterials = mats; } // sharedMaterials' getter returns a copy
            }
            else if (fuseLight != null) fuseLight.sharedMaterial = mat;
            if (fuseAnim?.animator != null)
            {
                var want = S.powerCut ? "Blackout" : "Idle";
                if (fuseAnim.state != want && fuseAnim.lengths.ContainsKey(want))
                {
                    fuseAnim.animator.CrossFadeInFixedTime(want, 0.2f);
                    fuseAnim.state = want;
                }
            }
        }

        /// <summary>
        /// Linked pairs cycle through the four pair colours.
        /// </summary>
        private Color PortalColour(ItemInstance item)
        {
            var index = PortalPairIndex(item);
            if (index >= 0) return PairColours[index % PairColours.Length];
            return Palette.Hex("#8f8a99"); // unlinked: neutral grey
        }

        /// <summary>A stable index for a linked portal pair, or -1 when the portal is unlinked.</summary>
        private int PortalPairIndex(ItemInstance item)
        {
            if (item.link == null) return -1;
            var pairs = S.modules.SelectMany(mm => mm.items)
                .Where(i => i.link != null && R.Item(i.def) is { } d && d.kind == ItemKind.Portal)
                .Select(i => string.CompareOrdinal(i.id, i.link) < 0 ? i.id : i.link)
                .Distinct()
                .OrderBy(id => id.Length)
                .ThenBy(id => id, System.StringComparer.Ordinal)
                .ToList();
            var key = string.CompareOrdinal(item.id, item.link) < 0 ? item.id : item.link;
            return Mathf.Max(0, pairs.IndexOf(key));
        }

        /// <summary>Cabins follow a called lift height, or else drift up and down their column while services run.</summary>
        private void AnimateCabins()
        {
            foreach (var (t, stop, top, phase, column, yOffset) in cabins)
            {
                if (t == null || top <= stop) continue;
                var p = t.position;
                if (liftY.TryGetValue(column, out var y))
                    t.position = new Vector3(p.x, y + yOffset, p.z);
                else
                {
                    var k = S.servicesOn ? Mathf.SmoothStep(0f, 1f, Mathf.PingPong(Time.time * 0.18f + phase, 1f)) : 0f;
                    t.position = new Vector3(p.x, Mathf.Lerp(stop, top, k), p.z);
                }
            }
        }

        // ----- items ---------------------------------------------------------

        private void BuildItem(Transform root, ModuleInstance m, ItemInstance item)
        {
            var def = R.Item(item.def);
            if (def == null) return;
            DecorLogic.Footprint(def, item.rot, out var fw, out var fd);
            var color = Palette.Hex(def.color);
            GameObject go;

            // Plain box, with a lighter top and desk cookies for stations.
            GameObject Box()
            {
                var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                var box = Palette.Box(def.name, root, at + Vector3.up * def.h * 0.5f,
                    new Vector3(fw * Sq * 0.92f, def.h, fd * Sq * 0.92f), color, true);
                if (def.kind == ItemKind.Station)
                {
                    Palette.Box("Top", box.transform, new Vector3(0, 0.55f, 0), new Vector3(1.02f, 0.1f, 1.02f),
                        Color.Lerp(color, Color.white, 0.55f), false);
                    if (def.profession == Profession.Worker) BuildCookiePile(root, box, item, m.id, null);
                }
                return box;
            }

            switch (def.placement)
            {
                case Placement.Wall:
                {
                    // Windows replace their Background renderers' texture with the chosen scenery,
                    // or "bg_garden" when none is chosen.
                    if (WindowModel(def.id) != null)
                    {
                        var at = WallCenter(m, item.gx, item.gy, fw, fd);
                        go = Piece(root, WindowModel(def.id), new Vector3(at.x, at.y, Depth));
                        var scenery = Kit.SceneryTexture(item.skin ?? "bg_garden");
                        foreach (var r in go.GetComponentsInChildren<Renderer>())
                            if (r.name.StartsWith("Background") && scenery != null)
                                UseCopies(r, mat => TextureCopy(mat, scenery));
                        go.AddComponent<BoxCollider>().size = new Vector3(fw * Sq, fd * Sq, 0.5f);
                    }
                    else if (WallProp(def.id) != null)
                    {
                        var at = WallCenter(m, item.gx, item.gy, fw, fd);
                        var anim = new KitAnim { at = at };
                        go = Piece(root, WallProp(def.id), new Vector3(at.x, at.y, Depth), anim);
                        var hit = go.AddComponent<BoxCollider>();
                        hit.center = new Vector3(0, 0, 0.12f);
                        hit.size = new Vector3(fw * Sq, fd * Sq, 0.25f);
                        // The lamp light hangs on the model's Light_Lamp node when there is one.
                        // Its name is matched by AnimateBreakdowns for dimming.
                        if (def.id == "lamp")
                        {
                            var node = FindNode(go, "Light_Lamp");
                            var light = new GameObject("Wall lamp light").AddComponent<Light>();
                            light.transform.SetParent(node != null ? node : go.transform, false);
                            if (node == null) light.transform.localPosition = new Vector3(0, 0.2f, 0.2f);
                            light.type = LightType.Point;
                            light.color = Palette.Hex("#ffd98a");
                            light.intensity = 1.6f;
                            light.range = 3.5f;
                            light.shadows = LightShadows.None;
                        }
                        // A clock is animated only when both hand nodes are found; their rotations
                        // at build time are the rest poses.
                        if (def.id == "clock")
                        {
                            var hourHand = FindNode(go, "Hand_Hour");
                            var minuteHand = FindNode(go, "Hand_Minute");
                            if (hourHand != null && minuteHand != null)
                                clocks.Add((hourHand, hourHand.rotation, minuteHand, minuteHand.rotation));
                        }
                    }
                    else
                        go = Palette.Box(def.name, root, WallCenter(m, item.gx, item.gy, fw, fd),
                            new Vector3(fw * Sq * 0.9f, fd * Sq * 0.9f, 0.1f), color, true);
                    break;
                }
                case Placement.Tabletop:
                {
                    // Stands on its host item
                    var hostH = 0f;
                    foreach (var other in m.items)
                        if (other.id == item.hostId) hostH = R.Item(other.def)?.h ?? 0f;
                    var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                    go = Palette.Box(def.name, root, at + Vector3.up * (hostH + def.h * 0.5f),
                        new Vector3(fw * Sq * 0.6f, def.h, fd * Sq * 0.6f), color, true);
                    break;
                }
                case Placement.Floor:
                {
                    // Items with a dirt factor below 1 are robot docks. The robot's animator
                    // starts Clean at a random point so that robots are not in step.
                    if (def.dirtFactor < 1d && Kit?.Find("Prop_RobotDock") != null && Kit.Find("Prop_CleaningRobot") != null)
                    {
                        var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        go = Piece(root, "Prop_RobotDock", at, new KitAnim { at = at }, 180f + item.rot * 90f);
                        var hit = go.AddComponent<BoxCollider>();
                        hit.center = new Vector3(0, 0.15f, 0);
                        hit.size = new Vector3(fw * Sq, 0.3f, fd * Sq);
                        var floor = FloorOrigin(m);
                        var robotAnim = new KitAnim { at = at };
                        var robot = Piece(root, "Prop_CleaningRobot", at, robotAnim, 0f);
                        robot.name = "Robot";
                        if (robotAnim.animator != null && robotAnim.lengths.ContainsKey("Clean"))
                            robotAnim.animator.Play("Clean", 0, UnityEngine.Random.value);
                        // Robots wander the room's floor inset by 0.8 from every edge.
                        robots.Add((robot.transform, floor + new Vector3(0.8f, 0, 0.8f),
                            floor + new Vector3(m.width * CellW - 0.8f, 0, Depth - 0.8f), item.id.GetHashCode() * 0.001f));
                    }
                    else if (def.dirtFactor < 1d)
                    {
                        var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        go = Palette.Box(def.name, root, at + Vector3.up * 0.06f,
                            new Vector3(fw * Sq * 0.9f, 0.04f, fd * Sq * 0.9f), Palette.Outline, true);
                        var robot = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        Destroy(robot.GetComponent<Collider>());
                        robot.name = "Robot";
                        robot.transform.SetParent(root, false);
                        robot.transform.localScale = new Vector3(0.8f, 0.1f, 0.8f);
                        robot.GetComponent<Renderer>().sharedMaterial = Palette.Solid(color);
                        Palette.Box("Robot light", robot.transform, new Vector3(0, 1.1f, 0.35f),
                            new Vector3(0.25f, 0.6f, 0.15f), Palette.Hex("#58e07a"), false);
                        var floor = FloorOrigin(m);
                        robots.Add((robot.transform, floor + new Vector3(0.8f, 0.1f, 0.8f),
                            floor + new Vector3(m.width * CellW - 0.8f, 0.1f, Depth - 0.8f), item.id.GetHashCode() * 0.001f));
                    }
                    else if (def.kind == ItemKind.Portal && Kit != null && Kit.Find("Portal_Arcane") != null)
                    {
                        var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        var pair = PortalPairIndex(item);
                        var anim = new KitAnim { at = at };
                        go = Piece(root, pair % 2 == 1 ? "Portal_Tech" : "Portal_Arcane", at, anim);
                        var tint = PortalColour(item);
                        foreach (var r in go.GetComponentsInChildren<Renderer>())
                            if (r.name.StartsWith("Vortex") || r.name.StartsWith("Holo") || r.name.StartsWith("Flash"))
                                UseCopies(r, mat => TintCopy(mat, tint));
                        var hit = go.AddComponent<BoxCollider>();
                        hit.center = new Vector3(0, 1f, 0);
                        hit.size = new Vector3(fw * Sq, 2f, fd * Sq);
                        var node = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.StartsWith("Light_Portal"));
                        var light = new GameObject("Portal light").AddComponent<Light>();
                        light.transform.SetParent(node != null ? node : go.transform, false);
                        if (node == null) light.transform.localPosition = new Vector3(0, 1.2f, 0);
                        light.type = LightType.Point;
                        light.color = tint;
                        // Unlinked portals glow dimly at 0.6, linked ones at 4.
                        light.intensity = item.link == null ? 0.6f : 4f;
                        light.range = 4f;
                        light.shadows = LightShadows.None;
                        if (anim.animator != null) portalAnims.Add(anim);
                    }
                    else if (def.kind == ItemKind.Portal)
                    {
                        var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        color = PortalColour(item);
                        Palette.Box("Portal base", root, at + Vector3.up * 0.05f,
                            new Vector3(fw * Sq, 0.1f, fd * Sq), Palette.Outline, false);
                        go = Palette.Box(def.name, root, at + Vector3.up * (def.h * 0.5f + 0.1f),
                            new Vector3(fw * Sq * 0.9f, def.h, 0.16f), color, true);
                        Palette.Box("Portal glow", go.transform, new Vector3(0, 0, -0.6f),
                            new Vector3(0.78f, 0.84f, 0.4f), Color.Lerp(color, Color.white, 0.6f), false);
                        var light = new GameObject("Portal light").AddComponent<Light>();
                        light.transform.SetParent(root, false);
                        light.transform.localPosition = at + new Vector3(0, 1.2f, -0.4f);
                        light.type = LightType.Point;
                        light.color = color;
                        light.intensity = item.link == null ? 0.6f : 4f;
                        light.range = 4f;
                        light.shadows = LightShadows.None;
                    }
                    else if (def.kind == ItemKind.Station && def.profession.HasValue
                        && StationLook(def.profession.Value, item.level) != null)
                    {
                        var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        go = BuildStationModel(root, StationLook(def.profession.Value, item.level), def.profession.Value,
                            at, fw, fd, item, out _);
                        if (def.profession == Profession.Worker)
                            BuildCookiePile(root, go, item, m.id, StationLook(Profession.Worker, item.level));
                    }
                    else if (PropModel(def.id) != null)
                    {
                        var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        // Only water, safe and looping props get an animator state; other props
                        // are built static.
                        var anim = def.water || def.safeKeeps > 0 || LoopingProps.Contains(def.id)
                            ? new KitAnim { at = at } : null;
                        go = Piece(root, PropModel(def.id), at, anim, 180f + item.rot * 90f);
                        if (anim != null && anim.animator != null)
                        {
                            itemAnims[item.id] = anim;
                            if (def.water) waterAnims.Add(anim);
                            else if (def.safeKeeps > 0) safeAnims.Add(anim);
                            else if (def.id.StartsWith("litter_box_")) litterAnims.Add((anim, def.id == "litter_box_hooded"));
                            else if (def.id == "scratching_post") postAnims.Add(anim);
                        }
                        // Any prop with capacity is treated as a feeder; the renderer names choose
                        // which parts show dry or wet food.
                        if (def.capacity > 0)
                        {
                            var skinned = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                            var all = go.GetComponentsInChildren<Renderer>(true);
                            feeders.Add((item,
                                skinned.FirstOrDefault(r => r.name == "Food"),
                                skinned.FirstOrDefault(r => r.name == "FoodCooked"),
                                all.FirstOrDefault(r => r.name.StartsWith("FoodBits")),
                                all.FirstOrDefault(r => r.name.StartsWith("FoodCookedTail"))));
                        }
                        var hit = go.AddComponent<BoxCollider>();
                        hit.center = new Vector3(0, def.h * 0.5f, 0);
                        hit.size = new Vector3(def.w * Sq, def.h, def.d * Sq);
                    }
                    else go = Box();
                    break;
                }
                // Ceiling items hang down from the ceiling height; rugs lie flat on the floor.
                case Placement.Rug:
                case Placement.Ceiling:
                {
                    var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                    var hanging = def.placement == Placement.Ceiling;
                    if (hanging) at += Vector3.up * CeilingHeight(m);
                    var model = def.model == null || Kit?.Find(def.model) == null ? null : def.model;
                    if (model != null)
                    {
                        go = Piece(root, model, at, null, 180f + item.rot * 90f);
                        var hit = go.AddComponent<BoxCollider>();
                        hit.center = new Vector3(0, hanging ? -def.h * 0.5f : 0.02f, 0);
                        hit.size = new Vector3(def.w * Sq, hanging ? def.h : 0.04f, def.d * Sq);
                    }
                    else
                        go = Palette.Box(def.name, root,
                            hanging ? at + Vector3.down * def.h * 0.5f : at + Vector3.up * 0.015f,
                            new Vector3(fw * Sq * 0.92f, hanging ? def.h : 0.03f, fd * Sq * 0.92f), color, true);
                    // Every hanging item also gets a small light at its bottom.
                    if (hanging && go != null)
                    {
                        var light = new GameObject("Hanging lamp light").AddComponent<Light>();
                        light.transform.SetParent(go.transform, false);
                        light.transform.localPosition = new Vector3(0, -def.h, 0);
                        light.type = LightType.Point;
                        light.color = Palette.Hex("#ffd98a");
                        light.intensity = 1.2f;
                        light.range = 4f;
                        light.shadows = LightShadows.None;
                    }
                    break;
                }
                default:
                    go = Box();
                    break;
            }

            var tag = go.AddComponent<ItemTag>();
            tag.moduleId = m.id;
            tag.itemId = item.id;
            itemObjects[item.id] = go;
        }

        // ----- stations ------------------------------------------------------

        private StationArt.Entry StationLook(Profession p, int stationLevel)
        {
            if (!stationArtTried)
            {
                stationArtTried = true;
                stationArt = Resources.Load<StationArt>("Stations/StationArt");
            }
            return stationArt != null ? stationArt.Find(p, StationLevels.Look(stationLevel) + 1) : null;
        }

        /// <summary>World-space bounds of one renderer's drawn mesh; skinned meshes are baked in their
        /// current pose first.</summary>
        private static Bounds DrawnBounds(Renderer r)
        {
            if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
            {
                var posed = new Mesh();
                smr.BakeMesh(posed);
                var b = GeometryUtility.CalculateBounds(posed.vertices, smr.transform.localToWorldMatrix);
                Object.Destroy(posed);
                return b;
            }
            return r.bounds;
        }

        /// <summary>Fits a station model into its footprint, turns it, and wires up its animator and lights.</summary>
        private GameObject BuildStationModel(Transform root, StationArt.Entry look, Profession profession,
            Vector3 centre, int fw, int fd, ItemInstance item, out float top)
        {
            var go = new GameObject("Station " + look.model.name);
            go.transform.SetParent(root, false);
            go.transform.position = centre;

            var inst = Object.Instantiate(look.model, go.transform, false);
            inst.name = look.model.name;
            foreach (var col in inst.GetComponentsInChildren<Collider>()) Object.Destroy(col);

            var drawn = inst.GetComponentsInChildren<Renderer>();
            var box = new Bounds(centre, Vector3.zero);
            var any = false;
            foreach (var r in drawn)
            {
                var b = DrawnBounds(r);
                if (b.size.sqrMagnitude < 1e-6f) continue;
                if (!any) { box = b; any = true; } else box.Encapsulate(b);
            }
            // An odd number of quarter turns swaps the footprint's sides, so the model is fitted
            // against the swapped spans.
            var rotSteps = (item.rot & 1) == 1; // a quarter turn swaps the footprint sides
            var spanX = (rotSteps ? fd : fw) * Sq * 0.98f;
            var spanZ = (rotSteps ? fw : fd) * Sq * 0.98f;
            var scale = Mathf.Min(1f, spanX / Mathf.Max(0.01f, box.size.x), spanZ / Mathf.Max(0.01f, box.size.z));
            var pos = box.center - centre;
            inst.transform.localScale = Vector3.one * scale;
            // The offset is computed unrotated and applied inside the rotated holder, so the
            // centring survives the turn.
            inst.transform.localPosition = new Vector3(-pos.x * scale,
                -(box.min.y - centre.y) * scale, -pos.z * scale);
            go.transform.rotation = Quaternion.Euler(0, 180f + item.rot * 90f, 0);
            top = box.size.y * scale;
            stands[item.id] = (go.transform, box.size.z * scale * 0.5f);
            var hit = go.AddComponent<BoxCollider>();
            hit.size = new Vector3(box.size.x * scale, top, box.size.z * scale);
            hit.center = new Vector3(0, top * 0.5f, 0);

            // Clip lengths are stored without the prefix before the first underscore
            var animator = inst.GetComponentInChildren<Animator>() ?? inst.AddComponent<Animator>();
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            animator.runtimeAnimatorController = look.controller;
            animator.speed = look.speed;
            var anim = new StationAnim
            {
                animator = animator, look = look, profession = profession, scale = go.transform.localScale,
                nextOneShot = Time.time + UnityEngine.Random.Range(3f, 8f),
            };
            if (look.controller != null)
                foreach (var clip in look.controller.animationClips)
                {
                    var us = clip.name.IndexOf('_');
                    anim.lengths[us >= 0 ? clip.name.Substring(us + 1) : clip.name] = clip.length;
                }

            // A point light on each Light_ node, off until the station lights step turns it on.
            foreach (var node in inst.GetComponentsInChildren<Transform>(true))
                if (node.name.StartsWith("Light_"))
                {
                    StationArt.LightInfo matched = null;
                    foreach (var l in look.lights) if (l.name == node.name) matched = l;
                    var light = new GameObject("Station light").AddComponent<Light>();
                    light.transform.SetParent(node, false);
                    light.type = LightType.Point;
                    light.color = matched != null ? matched.color : new Color(1f, 0.85f, 0.6f);
                    light.range = (matched != null ? matched.range : 2f) * scale;
                    light.shadows = LightShadows.None; // many stations per house: stay cheap
                    light.intensity = 0;
                    light.enabled = false;
                    anim.lights.Add((node, light));
                }

            stationAnims[item.id] = anim;
            return go;
        }

        /// <summary>Whether a cat assigned to this station is working at it right now.</summary>
        private bool StationWorking(ItemInstance item, Profession p)
        {
            foreach (var c in S.cats)
            {
                if (c.stationId != item.id) continue;
                if (p == Profession.Explorer && c.expedition != null) return true;
                var a = game.Crowd != null ? game.Crowd.Get(c.id) : null;
                if (a == null || !a.working) continue;
                if (p == Profession.Builder && a.siteId != null) continue; // a builder out at a site is not at the station
                if (p == Profession.Worker || item.queue.Count > 0) return true;
                if (p == Profession.Builder
                    && S.modules.Exists(mm => mm.buildHoursLeft > 0 || mm.upgradeHoursLeft > 0)) return true;
            }
            return false;
        }

        /// <summary>Station lights follow their node's scale, only while services run and the camera is near.</summary>
        private void StepStationLights(StationAnim s)
        {
            if (s.lights.Count == 0) return;
            var cam = game.Rig != null ? game.Rig.Camera : null;
            var close = cam != null && s.animator != null
                && Vector3.Distance(cam.transform.position, s.animator.transform.position) < StationLightDistance;
            foreach (var (node, light) in s.lights)
            {
                if (light == null || node == null) continue;
                var level = S.servicesOn && close ? Mathf.Max(0f, node.localScale.x) : 0f;
                light.enabled = level > 0.02f && !DemoHidePointLights;
                light.intensity = level * StationLightGain;
            }
        }

        /// <summary>Picks the looping idle vs working clip; bakers get random one-shots on top.</summary>
        private void StepStation(ItemInstance item, StationAnim s)
        {
            StepStationLights(s);
            if (s.animator == null || s.look.controller == null) return;
            var hyper = item.hyperSeconds > 0;
            s.animator.speed = s.look.speed * (hyper ? 1.8f : 1f);
            var now = Time.time;
            if (now < s.oneShotUntil) return;
            var working = hyper || StationWorking(item, s.profession);
            if (working && s.state == "Idle" && s.lengths.ContainsKey("PotOn"))
            {
                PlayOnce(s, "PotOn");
                return;
            }
            if (working && now >= s.nextOneShot && s.profession == Profession.Worker)
            {
                s.nextOneShot = now + UnityEngine.Random.Range(7f, 14f);
                var pick = UnityEngine.Random.value < 0.5f ? "Spark" : "PrintCookie";
                if (PlayOnce(s, pick)) return;
            }
            var want = working ? "Work" : "Idle";
            if (s.state != want && s.lengths.ContainsKey(want))
            {
                s.animator.CrossFadeInFixedTime(want, 0.25f, 0, 0f);
                s.state = want;
            }
        }

        /// <summary>
        /// The one-shot lasts its clip length divided by the animator's speed, so a 2 s clip at
        /// 1.8× blocks for about 1.1 s.
        /// </summary>
        private bool PlayOnce(StationAnim s, string state)
        {
            if (!s.lengths.TryGetValue(state, out var len)) return false;
            s.animator.Play(state, 0, 0);
            s.state = state;
            s.oneShotUntil = Time.time + len / Mathf.Max(0.01f, s.animator.speed);
            return true;
        }

        /// <summary>State of a station model, for the demo harness and tests (null: no model here).</summary>
        public string StationState(string itemId)
        {
            return stationAnims.TryGetValue(itemId, out var a) ? a.state : null;
        }

        /// <summary>Updates desk cookie piles and station animations; plain boxes pulse while hyper.</summary>
        private void AnimateStations()
        {
            if (S == null) return;
            foreach (var m in S.modules)
                foreach (var it in m.items)
                {
                    if (cookiePiles.TryGetValue(it.id, out var pile))
                        pile.Show(Mathf.Clamp01((float)(it.jar / StationLevels.JarCapacity(R, S, it))));
                    if (stationAnims.TryGetValue(it.id, out var anim)) { StepStation(it, anim); continue; }
                    var hyper = it.hyperSeconds > 0;
                    if (!hyper && !pulsing.Contains(it.id)) continue;
                    if (!itemObjects.TryGetValue(it.id, out var go) || go == null) continue;
                    var def = R.Item(it.def);
                    DecorLogic.Footprint(def, it.rot, out var fw, out var fd);
                    var lifted = hyper ? 1f + 0.06f * Mathf.Sin(Time.time * 18f) : 1f;
                    // The scale is written in full from the def, so the frame after hyper ends
                    // puts the box back to its built size.
                    go.transform.localScale = new Vector3(fw * Sq * 0.92f * lifted, def.h * lifted, fd * Sq * 0.92f * lifted);
                    if (hyper) pulsing.Add(it.id); else pulsing.Remove(it.id);
                }
        }

        // ----- dirt and litter ----------------------------------------------

        private void SyncDirt()
        {
            var alive = new HashSet<string>();
            foreach (var spot in S.dirt)
            {
                alive.Add(spot.id);
                if (dirtObjects.ContainsKey(spot.id)) continue;
                var m = PlotLogic.Module(S, spot.moduleId);
                if (m == null) continue;
                GameObject go;
                var prop = DirtProp(spot);
                if (prop != null)
                {
                    // A kit dirt prop is turned by 0, 1, 2 or 3 quarter turns from its id's hash,
                    // so neighbouring messes differ.
                    go = Piece(dirtRoot, prop, SquareCenter(m, spot.gx, spot.gy), new KitAnim(),
                        180f + Mathf.Abs(spot.id.GetHashCode() % 4) * 90f);
                    go.name = "Dirt " + spot.id;
                    var hit = go.AddComponent<BoxCollider>();
                    hit.center = new Vector3(0, 0.2f, 0);
                    hit.size = new Vector3(0.5f, 0.4f, 0.5f);
                }
                else
                {
                    go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    go.name = "Dirt " + spot.id;
                    go.transform.SetParent(dirtRoot, false);
                    go.transform.position = SquareCenter(m, spot.gx, spot.gy) + Vector3.up * 0.02f;
                    go.transform.localScale = new Vector3(0.45f, 0.01f, 0.45f);
                    go.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Dirt);
                }
                go.AddComponent<DirtTag>().spotId = spot.id;
                dirtObjects[spot.id] = go;
            }
            var gone = new List<string>();
            foreach (var pair in dirtObjects)
                if (!alive.Contains(pair.Key)) gone.Add(pair.Key);
            foreach (var id in gone)
            {
                Destroy(dirtObjects[id]);
                dirtObjects.Remove(id);
            }
        }

        /// <summary>A dirt disc over every full litter box; it goes once the box is emptied.</summary>
        private void SyncLitterMarks()
        {
            var alive = new HashSet<string>();
            foreach (var m in S.modules)
                foreach (var it in m.items)
                {
                    if (!Litter.IsFull(R, it)) continue;
                    var at = ItemTransform(it.id);
                    if (at == null) continue;
                    alive.Add(it.id);
                    if (!litterMarks.TryGetValue(it.id, out var mark))
                    {
                        mark = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        mark.name = "Full litter " + it.id;
                        mark.transform.SetParent(dirtRoot, false);
                        mark.transform.localScale = new Vector3(0.45f, 0.05f, 0.45f);
                        mark.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Dirt);
                        var tag = mark.AddComponent<ItemTag>();
                        tag.moduleId = m.id;
                        tag.itemId = it.id;
                        litterMarks[it.id] = mark;
                    }
                    mark.transform.position = at.position + Vector3.up * (R.Item(it.def).h + 0.12f);
                }
            foreach (var id in litterMarks.Keys.Where(id => !alive.Contains(id)).ToList())
            {
                Destroy(litterMarks[id]);
                litterMarks.Remove(id);
            }
        }

        public Transform ItemTransform(string itemId)
        {
            return itemObjects.TryGetValue(itemId, out var go) && go != null ? go.transform : null;
        }

        // ----- breakdowns ----------------------------------------------------

        /// <summary>Where a breakdown shows on the back wall of its room.</summary>
        public Vector3 BreakdownSpot(Breakdown b)
        {
            var m = PlotLogic.Module(S, b.moduleId);
            if (m == null) return Vector3.zero;
            var origin = FloorOrigin(m);
            var width = m.width * CellW;
            return origin + new Vector3(width * 0.5f + (b.kind == "cable" ? -1.6f : 1.6f), WorkHeight, Depth);
        }

        public bool HasDoorLock => Kit?.Find("Prop_DoorLock") != null;

        /// <summary>
        /// Nothing is destroyed here, since these objects were under the module roots that the
        /// rebuild destroys.
        /// </summary>
        private void ForgetBreakdowns()
        {
            breakdownProps.Clear();
            breakdownAnims.Clear();
            floodAnims.Clear();
            strikeWait.Clear();
            floodRise.Clear();
            roomLights.Clear();
            doorLocks.Clear();
            wrenchKits.Clear();
        }

        /// <summary>A pair of locks on each closed door; they unlock and go when the door reopens.</summary>
        private void AnimateDoorLocks()
        {
            if (!HasDoorLock) return;
            var closed = new HashSet<string>();
            foreach (var d in doors)
            {
                if (d.doorKey == null || !S.closedDoors.Contains(d.doorKey)) continue;
                closed.Add(d.doorKey);
                if (doorLocks.TryGetValue(d.doorKey, out var existing) && existing != null) continue;
                var holder = new GameObject("Door lock " + d.doorKey);
                holder.transform.SetParent(structure, false);
                foreach (var side in new[] { -1, 1 })
                {
                    var at = new Vector3(d.at.x + side * 0.06f, d.at.y + 0.75f, d.at.z - 0.4f);
                    var anim = new KitAnim { at = at };
                    Piece(holder.transform, "Prop_DoorLock", at, anim, side < 0 ? -90f : 90f);
                    if (anim.animator != null && anim.lengths.ContainsKey("Lock")) anim.animator.Play("Lock", 0, 0);
                }
                doorLocks[d.doorKey] = holder;
            }
            foreach (var key in doorLocks.Keys.Where(k => !closed.Contains(k)).ToList())
            {
                var holder = doorLocks[key];
                doorLocks.Remove(key);
                if (holder == null) continue;
                var unlocking = false;
                foreach (var animator in holder.GetComponentsInChildren<Animator>())
                    if (animator.HasState(0, Animator.StringToHash("Unlock")))
                    {
                        animator.Play("Unlock", 0, 0);
                        unlocking = true;
                    }
                Destroy(holder, unlocking ? 0.6f : 0f);
            }
        }

        /// <summary>
        /// Builds props for new breakdowns, strikes or mends them, hands finished one-shots on,
        /// grows floods and dims room lamps.
        /// </summary>
        private void AnimateBreakdowns()
        {
            if (S == null) return;
            AnimateDoorLocks();
            StepNotePops();
            var now = Time.time;
            foreach (var b in S.breakdowns)
            {
                if (breakdownProps.ContainsKey(b.id)) continue;
                var m = PlotLogic.Module(S, b.moduleId);
                if (m != null && moduleRoots.TryGetValue(m.id, out var root) && root != null)
                    breakdownProps[b.id] = BuildBreakdown(root, m, b);
            }
            // A breakdown waiting for its culprit breaks when the wait runs out or no one is coming.
            foreach (var id in strikeWait.Keys.ToList())
            {
                var b = S.breakdowns.Find(x => x.id == id);
                if (b == null) strikeWait.Remove(id);
                else if (now - strikeWait[id] > StrikeTimeout || game.Crowd == null || !game.Crowd.ComingToBreak(b.cause, b.kind))
                    Strike(b);
            }
            foreach (var id in breakdownProps.Keys.Where(k => !S.breakdowns.Exists(b => b.id == k)).ToList())
                Mended(id);
            foreach (var anim in breakdownAnims.Values)
            {
                if (anim.then == null || anim.animator == null || now < anim.until) continue;
                anim.animator.CrossFadeInFixedTime(anim.then, 0.1f);
                anim.state = anim.then;
                anim.then = null;
            }
            // The list runs backwards so that finished or destroyed entries can be removed in
            // place.
            for (var i = floodRise.Count - 1; i >= 0; i--)
            {
                var (t, began) = floodRise[i];
                var k = Mathf.Clamp01((now - began) / FloodRiseSeconds);
                if (t != null) t.localScale = new Vector3(t.localScale.x, Mathf.Max(0.02f, k * (2f - k)), t.localScale.z);
                if (t == null || k >= 1f) floodRise.RemoveAt(i);
            }
            // Room lamps dim in a dark room, during a power cut or without services.
            foreach (var m in S.modules)
            {
                if (!moduleRoots.TryGetValue(m.id, out var root) || root == null) continue;
                if (!roomLights.TryGetValue(m.id, out var lights))
                    roomLights[m.id] = lights = root.GetComponentsInChildren<Light>(true)
                        .Where(l => l.name == "Lamp" || l.name == "Wall lamp light").ToList();
                // && binds tighter than ||. A power cut or services off always darkens the room; a
                // dark breakdown darkens it only when its cable fault is not still waiting for the
                // culprit.
                var dark = Breakdowns.Dark(S, m) && !StrikeWaiting(m.id, "cable") || S.powerCut || !S.servicesOn;
                foreach (var light in lights)
                {
                    if (light == null) continue;
                    // Dark rooms keep main lamps at 0.3 and turn wall lamps off; lit rooms use 2.6
                    // and 1.6.
                    var want = dark ? (light.name == "Lamp" ? 0.3f : 0f) : (light.name == "Lamp" ? 2.6f : 1.6f);
                    if (!Mathf.Approximately(light.intensity, want)) light.intensity = want;
                }
            }
        }

        /// <summary>
        /// All over an empty set is true, so a room with no breakdown of that kind counts as
        /// waiting.
        /// </summary>
        private bool StrikeWaiting(string moduleId, string kind)
        {
            return S.breakdowns.Where(b => b.moduleId == moduleId && b.kind == kind)
                .All(b => strikeWait.ContainsKey(b.id));
        }

        /// <summary>
        /// Without a kit prop, particle effects and a flat flood are used. A prop without an
        /// animator shows its broken state by toggling nodes. An animated prop either waits Intact
        /// for its culprit or breaks at once.
        /// </summary>
        private GameObject BuildBreakdown(Transform root, ModuleInstance m, Breakdown b)
        {
            var holder = new GameObject("Breakdown " + b.kind);
            holder.transform.SetParent(root, false);
            var spot = BreakdownSpot(b);
            var at = new Vector3(spot.x, FloorOrigin(m).y, Depth);
            var anim = new KitAnim { at = at };
            var prop = Piece(holder.transform, b.kind == "cable" ? "Prop_CableBroken" : "Prop_PipeLeak", at, anim);
            if (prop == null)
            {
                if (b.kind == "cable") BreakdownEffects.Sparks(holder.transform, spot);
                else BreakdownEffects.Leak(holder.transform, spot);
                if (b.kind == "pipe") BuildFlood(holder.transform, m, b, false);
                return holder;
            }
            if (anim.animator == null)
            {
                if (b.kind == "cable")
                {
                    var cable = FindNode(prop, "Cable");
                    var broken = FindNode(prop, "Broken");
                    if (cable != null) cable.gameObject.SetActive(false);
                    if (broken != null) broken.gameObject.SetActive(true);
                }
                if (b.kind == "pipe") BuildFlood(holder.transform, m, b, false);
                return holder;
            }
            breakdownAnims[b.id] = anim;
            // While the culprit is on the way, the prop stays intact until it strikes.
            if (b.cause != null && game.Crowd != null && game.Crowd.ComingToBreak(b.cause, b.kind) && anim.lengths.ContainsKey("Intact"))
            {
                anim.animator.Play("Intact", 0, 0);
                anim.state = "Intact";
                strikeWait[b.id] = Time.time;
            }
            else Break(b, anim, holder.transform, m, false);
            return holder;
        }

        /// <summary>The culprit has struck: the waiting breakdown of that kind in that room breaks now.</summary>
        public void StrikeBreakdown(string moduleId, string kind)
        {
            var b = S?.breakdowns.Find(x => x.moduleId == moduleId && x.kind == kind && strikeWait.ContainsKey(x.id));
            if (b != null) Strike(b);
        }

        private void Strike(Breakdown b)
        {
            strikeWait.Remove(b.id);
            var m = PlotLogic.Module(S, b.moduleId);
            if (m == null || !breakdownAnims.TryGetValue(b.id, out var anim)
                || !breakdownProps.TryGetValue(b.id, out var holder) || holder == null) return;
            Break(b, anim, holder.transform, m, true);
        }

        /// <summary>
        /// Pipes play Burst, then Idle; other kinds go straight to Idle. A pipe also gets a flood,
        /// which rises from flat when the break happens in view.
        /// </summary>
        private void Break(Breakdown b, KitAnim anim, Transform holder, ModuleInstance m, bool rise)
        {
            if (b.kind == "pipe" && anim.lengths.TryGetValue("Burst", out var len))
            {
                anim.animator.Play("Burst", 0, 0);
                anim.state = "Burst";
                anim.until = Time.time + len;
                anim.then = "Idle";
            }
            else
            {
                anim.animator.Play("Idle", 0, 0);
                anim.state = "Idle";
            }
            if (b.kind == "pipe") BuildFlood(holder, m, b, rise);
        }

        /// <summary>
        /// The kit flood is stretched by the room's width in cells. The quad fallback covers the
        /// floor inset by 0.125 on each side.
        /// </summary>
        private void BuildFlood(Transform holder, ModuleInstance m, Breakdown b, bool rise)
        {
            var origin = FloorOrigin(m);
            var width = m.width * CellW;
            var at = origin + new Vector3(width * 0.5f, 0, Depth * 0.5f);
            var anim = new KitAnim { at = at };
            var flood = Piece(holder, "Prop_Flood", at, anim);
            if (flood != null)
            {
                flood.transform.localScale = new Vector3(m.width, rise ? 0.02f : 1f, 1f);
                SeeThroughWater(flood);
                if (anim.animator != null) floodAnims[b.id] = anim;
                if (rise) floodRise.Add((flood.transform, Time.time));
                return;
            }
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(quad.GetComponent<Collider>());
            quad.name = "Flood";
            quad.transform.SetParent(holder, false);
            quad.transform.localPosition = at + Vector3.up * 0.03f;
            quad.transform.localRotation = Quaternion.Euler(90f, 0, 0);
            quad.transform.localScale = new Vector3(width - 0.25f, Depth - 0.25f, 1f);
            quad.GetComponent<Renderer>().sharedMaterial = FloodMaterial();
        }

        /// <summary>
        /// A mended prop lingers so that Intact (1.2 s) or Drain can play before it is destroyed;
        /// without those clips it goes at once.
        /// </summary>
        private void Mended(string id)
        {
            var holder = breakdownProps[id];
            breakdownProps.Remove(id);
            strikeWait.Remove(id);
            var linger = 0f;
            if (breakdownAnims.TryGetValue(id, out var anim))
            {
                breakdownAnims.Remove(id);
                if (anim.animator != null && anim.lengths.ContainsKey("Intact"))
                {
                    anim.animator.CrossFadeInFixedTime("Intact", 0.15f);
                    linger = 1.2f;
                }
            }
            if (floodAnims.TryGetValue(id, out var flood))
            {
                floodAnims.Remove(id);
                if (flood.animator != null && flood.lengths.TryGetValue("Drain", out var drain))
                {
                    flood.animator.Play("Drain", 0, 0);
                    linger = Mathf.Max(linger, drain);
                }
            }
            if (holder == null) return;
            if (linger > 0f)
            {
                Destroy(holder, linger + 0.1f);
                return;
            }
            Destroy(holder);
        }

        /// <summary>Opens a wrench kit on the floor beside a repairing cat.</summary>
        public void OpenWrenchKit(string catId, string moduleId, Vector3 catAt)
        {
            CloseWrenchKit(catId);
            var m = PlotLogic.Module(S, moduleId);
            if (m == null || structure == null) return;
            var local = structure.InverseTransformPoint(catAt);
            var at = new Vector3(local.x + 0.5f, FloorOrigin(m).y, local.z - 0.15f);
            var anim = new KitAnim { at = at };
            var go = Piece(structure, "Prop_WrenchKit", at, anim);
            if (go == null) return;
            if (anim.animator != null && anim.lengths.TryGetValue("Open", out var len))
            {
                anim.animator.Play("Open", 0, 0);
                anim.state = "Open";
                anim.until = Time.time + len;
                anim.then = "Opened";
                breakdownAnims["wrench " + catId] = anim;
            }
            wrenchKits[catId] = (go, anim);
        }

        /// <summary>
        /// Removing the breakdownAnims entry stops the Open → Opened handoff from touching a kit
        /// that is closing.
        /// </summary>
        public void CloseWrenchKit(string catId)
        {
            if (!wrenchKits.TryGetValue(catId, out var kitEntry)) return;
            wrenchKits.Remove(catId);
            breakdownAnims.Remove("wrench " + catId);
            if (kitEntry.node == null) return;
            if (kitEntry.anim.animator != null && kitEntry.anim.lengths.TryGetValue("Close", out var len))
            {
                kitEntry.anim.animator.Play("Close", 0, 0);
                Destroy(kitEntry.node, len + 0.1f);
                return;
            }
            Destroy(kitEntry.node);
        }

        /// <summary>Rattles a locked door for a while when a cat tries it.</summary>
        public void RattleDoor(ModuleInstance m, int side, float seconds)
        {
            if (m == null) return;
            var key = Navigation.DoorKey(m, side, m.level);
            var door = doors.Find(x => x.doorKey == key);
            if (door == null || door.animator == null || !door.lengths.ContainsKey("Locked")
                || door.state != "Idle" && door.state != "Locked") return;
            door.animator.Play("Locked", 0, 0);
            door.state = "Locked";
            door.until = Time.time + seconds;
        }

        /// <summary>A one-line description of a breakdown prop's animation state, for debugging.</summary>
        public string BreakdownDebug(string id)
        {
            if (!breakdownProps.TryGetValue(id, out var holder) || holder == null) return "no prop";
            if (!breakdownAnims.TryGetValue(id, out var anim) || anim.animator == null) return "no animator";
            var animator = anim.animator;
            var info = animator.GetCurrentAnimatorStateInfo(0);
            var playing = anim.lengths.Keys.FirstOrDefault(k => info.IsName(k)) ?? "?";
            string NodeScale(string node)
            {
                var t = FindNode(holder, node);
                return t == null ? "-" : t.localScale.x.ToString("0.00");
            }
            return string.Format("state {0} (asked {1}), enabled {2}, controller {3}, Cable {4}, Broken {5}, Water {6}, Jet {7}",
                playing, anim.state, animator.isActiveAndEnabled,
                animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none",
                NodeScale("Cable"), NodeScale("Broken"), NodeScale("Water"), NodeScale("Jet"));
        }

        public bool HasKitPiece(string name) => Kit?.Find(name) != null;

        /// <summary>The paper notes on the order board pop, and a few coins jump out.</summary>
        public void PopBoardNotes()
        {
            if (EnvOrderBoard == null) return;
            foreach (var r in EnvOrderBoard.GetComponentsInChildren<Renderer>())
                if (r.sharedMaterials.Any(mat => mat != null && mat.name.StartsWith("M_Env_Paper"))
                    && r.transform != EnvOrderBoard)
                    notePops.Add((r.transform, r.transform.localScale, Time.time));
            CoinPop(EnvOrderBoard.position + Vector3.up * 1.6f + Vector3.back * 0.6f, 3);
        }

        /// <summary>
        /// Each note swells to 1.3 times its size over 0.5 s along a sine, then gets its exact
        /// original scale back.
        /// </summary>
        private void StepNotePops()
        {
            for (var i = notePops.Count - 1; i >= 0; i--)
            {
                var (t, scale, began) = notePops[i];
                var k = (Time.time - began) / 0.5f;
                if (t == null || k >= 1f)
                {
                    if (t != null) t.localScale = scale;
                    notePops.RemoveAt(i);
                    continue;
                }
                t.localScale = scale * (1f + 0.3f * Mathf.Sin(k * Mathf.PI));
            }
        }

        /// <summary>Swaps a flood prop's opaque water and ripples for see-through copies.</summary>
        private static void SeeThroughWater(GameObject flood)
        {
            if (waterSurface == null)
            {
                var ghost = Resources.Load<Material>("Materials/GreyboxGhost");
                if (ghost == null) return;
                waterSurface = new Material(ghost) { name = "Flood water (see-through)" };
                waterSurface.SetColor("_BaseColor", new Color(0.42f, 0.7f, 0.95f, 0.42f));
                waterRipple = new Material(ghost) { name = "Flood ripple (see-through)" };
                waterRipple.SetColor("_BaseColor", new Color(0.88f, 0.96f, 1f, 0.6f));
            }
            foreach (var r in flood.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                var changed = false;
                for (var i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || mats[i].renderQueue >= 2900) continue;
                    if (mats[i].name.Contains("FloodWater")) { mats[i] = waterSurface; changed = true; }
                    else if (mats[i].name.Contains("Ripple") || mats[i].name.Contains("Bubble")) { mats[i] = waterRipple; changed = true; }
                }
                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// An unlit URP material set to transparent with alpha blending and no depth writes, so the
        /// floor shows through the flood.
        /// </summary>
        private static Material FloodMaterial()
        {
            if (floodMaterial != null) return floodMaterial;
            floodMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"))
            {
                name = "Flood water",
                renderQueue = 3000,
            };
            floodMaterial.SetFloat("_Surface", 1f);
            floodMaterial.SetFloat("_Blend", 0f);
            floodMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            floodMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            floodMaterial.SetInt("_ZWrite", 0);
            floodMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            floodMaterial.SetColor("_BaseColor", new Color(0.35f, 0.62f, 0.9f, 0.55f));
            return floodMaterial;
        }

        // ----- desk cookies --------------------------------------------------

        private void CookieMaterials()
        {
            if (biscuit != null) return;
            var jar = Kit?.Find("Prop_CookieJar")?.model;
            if (jar != null)
                foreach (var r in jar.GetComponentsInChildren<Renderer>(true))
                    foreach (var mat in r.sharedMaterials)
                    {
                        if (mat == null) continue;
                        if (mat.name.StartsWith("M_Prop_JarCookie")) biscuit = mat;
                        if (mat.name.StartsWith("M_Prop_JarChip")) chips = mat;
                    }
            if (biscuit == null) biscuit = Palette.Solid(Palette.Hex("#d7a75e"));
            if (chips == null) chips = Palette.Solid(Palette.Hex("#69402c"));
        }

        /// <summary>Stacks of cookies in front of a baker station's screen, shown by how full its jar is.</summary>
        private void BuildCookiePile(Transform root, GameObject station, ItemInstance item, string room, StationArt.Entry look)
        {
            CookieMaterials();
            var body = new Bounds(station.transform.position, Vector3.zero);
            var anyBody = false;
            var screen = default(Bounds);
            var anyScreen = false;
            foreach (var r in station.GetComponentsInChildren<Renderer>())
            {
                var b = DrawnBounds(r);
                if (b.size.sqrMagnitude < 1e-6f) continue;
                if (!anyBody) { body = b; anyBody = true; } else body.Encapsulate(b);
                var name = r.name;
                if (name.Contains("Screen") || name.Contains("Monitor"))
                {
                    if (!anyScreen) { screen = b; anyScreen = true; } else screen.Encapsulate(b);
                }
            }
            var floor = body.min.y;
            var desk = look != null ? look.desk : null;
            var scale = desk != null && desk.h > 0.1f ? body.size.y / desk.h : 0f;
            var deskY = scale > 0f && desk.z > 0.05f ? floor + desk.z * scale : body.min.y + body.size.y * (look != null ? 0.5f : 1f);
            deskY = Mathf.Clamp(deskY, body.min.y + 0.05f, body.max.y - 0.05f);
            var screenLight = FindNode(station, "Light_Screen");
            var centre = anyScreen ? screen.center
                : screenLight != null ? screenLight.position
                : new Vector3(body.center.x, deskY + 0.25f, body.center.z);
            var top = anyScreen ? screen.max.y
                : screenLight != null ? screenLight.position.y + 0.14f * (scale > 0f ? scale : 1f)
                : deskY + 0.3f;
            top = Mathf.Clamp(top, deskY + 0.12f, body.max.y);
            var toward = Vector3.back;
            var across = Vector3.right;
            var half = anyScreen ? screen.extents.x : scale > 0f ? 0.28f * scale : 0.2f;
            half = Mathf.Clamp(half, 0.12f, 0.32f);
            centre.z = Mathf.Min(centre.z, body.center.z + body.extents.z * 0.25f);
            // With 0.022-thick cookies, a 0.3 gap gives 14 cookies per full stack.
            var height = Mathf.Max(3, Mathf.CeilToInt((top - deskY) / CookieThickness));
            var pile = new CookiePile
            {
                cookies = new GameObject[PileStacks][],
                tops = new Transform[PileStacks],
                hits = new BoxCollider[PileStacks],
                thickness = CookieThickness,
            };
            var holder = new GameObject("Desk cookies");
            holder.transform.SetParent(root, false);
            var holderTag = holder.AddComponent<ItemTag>();
            holderTag.itemId = item.id;
            holderTag.moduleId = room;
            // Seeded from the item id's hash, so the wobble is stable across rebuilds.
            var rnd = new System.Random(item.id.GetHashCode());
            var inside = new Bounds(body.center, new Vector3(Mathf.Max(0.01f, body.size.x - 0.1f), 10f, Mathf.Max(0.01f, body.size.z - 0.1f)));
            for (var s = 0; s < PileStacks; s++)
            {
                // Stacks 0 to 4 sit at −1, −0.5, 0, 0.5 and 1 across the half width.
                var side = s / 4f * 2f - 1f;
                var front = CookieWidth + ((s & 1) == 0 ? 0f : 0.035f) + (float)rnd.NextDouble() * 0.01f;
                var at = centre + across * (side * (half - 0.045f)) + toward * front;
                // Each stack is clamped inside the body, inset by 0.05 from its edges.
                at = inside.ClosestPoint(new Vector3(at.x, body.center.y, at.z));
                // Outer stacks are shorter than the middle one
                var count = Mathf.Max(1, height - (s == 0 || s == 4 ? 2 : s == 1 || s == 3 ? 1 : 0));
                pile.total += count;
                pile.cookies[s] = new GameObject[count];
                var stack = new GameObject("Cookie stack " + s).transform;
                stack.SetParent(holder.transform, false);
                stack.position = new Vector3(at.x, deskY, at.z);
                pile.hits[s] = stack.gameObject.AddComponent<BoxCollider>();
                var stackTag = stack.gameObject.AddComponent<ItemTag>();
                stackTag.itemId = item.id;
                stackTag.moduleId = room;
                for (var c = 0; c < count; c++)
                {
                    var cookie = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    cookie.name = "Cookie";
                    cookie.transform.SetParent(stack, false);
                    cookie.transform.localPosition = new Vector3((float)(rnd.NextDouble() - 0.5) * 0.01f,
                        (c + 0.5f) * CookieThickness, (float)(rnd.NextDouble() - 0.5) * 0.01f);
                    cookie.transform.localRotation = Quaternion.Euler((float)(rnd.NextDouble() - 0.5) * 6f,
                        (float)rnd.NextDouble() * 360f, (float)(rnd.NextDouble() - 0.5) * 6f);
                    cookie.transform.localScale = new Vector3(CookieWidth, 0.011f, CookieWidth);
                    Destroy(cookie.GetComponent<Collider>());
                    cookie.GetComponent<Renderer>().sharedMaterial = biscuit;
                    pile.cookies[s][c] = cookie;
                }
                var chipsRoot = new GameObject("Top chips").transform;
                chipsRoot.SetParent(stack, false);
                pile.tops[s] = chipsRoot;
                for (var c = 0; c < 4; c++)
                {
                    var chip = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    chip.transform.SetParent(chipsRoot, false);
                    chip.transform.localPosition = new Vector3((float)(rnd.NextDouble() - 0.5) * 0.05f, 0,
                        (float)(rnd.NextDouble() - 0.5) * 0.05f);
                    chip.transform.localScale = new Vector3(0.012f, 0.005f, 0.01f);
                    Destroy(chip.GetComponent<Collider>());
                    chip.GetComponent<Renderer>().sharedMaterial = chips;
                }
            }
            cookiePiles[item.id] = pile;
            // The pile starts hidden; AnimateStations shows the jar's level on the next frame.
            pile.Show(0f);
        }

        // ----- material copies -----------------------------------------------

        /// <summary>A cached copy of a material for one purpose, keeping the source's original emission.</summary>
        private static Material LookCopy(Material source, string purpose, System.Action<Material> dress)
        {
            if (source == null) return null;
            var key = (source, purpose);
            if (lookCopies.TryGetValue(key, out var copy) && copy != null) return copy;
            copy = new Material(source) { name = source.name };
            if (source.HasProperty(EmissionId))
            {
                var emission = lookEmission.TryGetValue(source, out var known) ? known : source.GetColor(EmissionId);
                lookEmission[copy] = emission;
                copy.SetColor(EmissionId, emission);
            }
            dress(copy);
            lookCopies[key] = copy;
            lookCopies[(copy, purpose)] = copy;
            return copy;
        }

        /// <summary>
        /// Colour components are written in round-trip form under the invariant culture, so two
        /// colours share a copy only when they are exactly equal.
        /// </summary>
        private static Material TintCopy(Material source, Color colour)
        {
            return LookCopy(source,
                System.FormattableString.Invariant($"tint:{colour.r:R},{colour.g:R},{colour.b:R},{colour.a:R}"),
                copy => copy.SetColor(BaseColourId, colour));
        }

        private static Material TextureCopy(Material source, Texture texture)
        {
            return LookCopy(source, "texture:" + texture.GetInstanceID(),
                copy => copy.SetTexture(BaseMapId, texture));
        }

        /// <summary>
        /// Applies a rule to each slot and writes the array back only when some slot changed.
        /// </summary>
        private static void UseCopies(Renderer renderer, System.Func<Material, Material> rule)
        {
            var mats = renderer.sharedMaterials;
            var changed = false;
            for (var i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                var copy = rule(mats[i]);
                if (copy == mats[i]) continue;
                mats[i] = copy;
                changed = true;
            }
            if (changed) renderer.sharedMaterials = mats;
        }

        // ----- lighting ------------------------------------------------------

        /// <summary>A warm fill light under the ceiling of an ordinary room.</summary>
        private void RoomBounce(Transform root, ModuleInstance room)
        {
            var width = room.width * CellW;
            var height = room.height * LevelH;
            var light = new GameObject("Luz cálida de la habitación").AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.transform.localPosition = FloorOrigin(room) + new Vector3(width * 0.5f, CeilingHeight(room) - 0.25f, Depth * 0.5f);
            light.type = LightType.Point;
            light.color = new Color(1f, 0.84f, 0.64f);
            light.intensity = 0.9f;
            light.range = 0.8f * new Vector3(width, height, Depth).magnitude;
            light.shadows = LightShadows.None;
        }

        /// <summary>Collects the lights and glowing materials that follow power and the time of day.</summary>
        private void CachePoweredLook()
        {
            poweredLights.Clear();
            poweredGlow.Clear();
            streetLanterns.Clear();
            neighbourWindows.Clear();
            foreach (var light in environment.GetComponentsInChildren<Light>(true))
            {
                if (SceneLook.Classic) poweredLights.Add((light, 1f, false));
                else if (light.name == "Luz de farola") streetLanterns.Add(light);
            }
            if (!SceneLook.Classic)
            {
                var seen = new HashSet<Material>();
                foreach (var r in environment.GetComponentsInChildren<Renderer>(true))
                    UseCopies(r, material =>
                    {
                        if (material.name != "M_Env_WarmWindow" || !material.HasProperty(EmissionId)) return material;
                        var copy = LookCopy(material, "windows", _ => { });
                        if (seen.Add(copy)) neighbourWindows.Add((copy, lookEmission[copy]));
                        return copy;
                    });
            }
            var glowSeen = new HashSet<Material>();
            foreach (var root in moduleRoots.Values) CachePoweredRoot(root, glowSeen);
            foreach (var cabin in cabins) CachePoweredRoot(cabin.t, glowSeen);
            powerLookDirty = true;
        }

        /// <summary>
        /// Station lights, lamps and wall lamps are driven elsewhere and skipped here. The room
        /// bounce light is ambient with a peak of 0.9; other lights peak at their built intensity.
        /// </summary>
        private void CachePoweredRoot(Transform root, HashSet<Material> seen)
        {
            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                if (light.type != LightType.Point || light.name == "Station light"
                    || light.name == "Lamp" || light.name == "Wall lamp light") continue;
                var ambient = light.name == "Luz cálida de la habitación";
                poweredLights.Add((light, ambient ? 0.9f : light.intensity, ambient));
            }
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                UseCopies(r, material =>
                {
                    if (!material.HasProperty(EmissionId)) return material;
                    var emission = lookEmission.TryGetValue(material, out var known) ? known : material.GetColor(EmissionId);
                    // Materials without any emission are left shared; only glowing ones are copied
                    // and dimmed.
                    if (emission.maxColorComponent <= 0f) return material;
                    var copy = LookCopy(material, "glow", _ => { });
                    if (seen.Add(copy)) poweredGlow.Add((copy, lookEmission[copy]));
                    return copy;
                });
        }

        /// <summary>Applies power and the day cycle to the cached lights and glow, only when they change.</summary>
        private void StepPoweredLook()
        {
            // Without power, lights fall to 10% and glow to 6%. Room bounce lights also follow the
            // time of day.
            var powered = S.servicesOn && !S.powerCut;
            var power = powered ? 1f : 0.1f;
            var glow = DayCycle.Glow * (powered ? 1f : 0.06f);
            var rooms = DayCycle.Rooms * power;
            var lantern = DayCycle.Lanterns;
            var window = DayCycle.Windows;
            if (powerLookDirty || power != lastPower || rooms != lastRooms)
            {
                foreach (var (light, peak, ambient) in poweredLights)
                    if (light != null) light.intensity = peak * (ambient ? rooms : power);
                lastPower = power;
                lastRooms = rooms;
            }
            // Glow is reapplied only after a change of more than 0.02, which spares material
            // writes each frame.
            if (powerLookDirty || Mathf.Abs(glow - lastGlow) > 0.02f) { ApplyEmission(poweredGlow, glow); lastGlow = glow; }
            if (powerLookDirty || lantern != lastLanterns)
            {
                foreach (var light in streetLanterns) if (light != null) light.intensity = lantern;
                lastLanterns = lantern;
            }
            if (powerLookDirty || window != lastWindows) { ApplyEmission(neighbourWindows, window); lastWindows = window; }
            powerLookDirty = false;
        }

        /// <summary>Assumes each entry's material is already its own copy, so the shared asset is never changed.</summary>
        private void ApplyEmission(List<(Material m, Color emission)> entries, float factor)
        {
            foreach (var (m, c) in entries)
                if (m != null) m.SetColor(EmissionId, c * factor);
        }

        /// <summary>Tints the far skyline materials warmer, unless the classic look is on.</summary>
        private void WarmSkyline(GameObject block)
        {
            if (SceneLook.Classic) return;
            foreach (var r in block.GetComponentsInChildren<Renderer>(true))
                UseCopies(r, material =>
                {
                    Color tint;
                    switch (material.name)
                    {
                        case "M_Env_Far": tint = new Color(0.68f, 0.57f, 0.67f); break;
                        case "M_Env_Far2": tint = new Color(0.8f, 0.66f, 0.65f); break;
                        case "M_Env_FarDark": tint = new Color(0.53f, 0.45f, 0.59f); break;
                        default: return material;
                    }
                    return TintCopy(material, tint);
                });
        }

        // ----- trim ----------------------------------------------------------

        /// <summary>Baseboards, wainscot, crown moulding and door casings along an ordinary room's walls,
        /// merged into one mesh.</summary>
        private void BuildTrim(Transform root, ModuleInstance m, Vector3 o)
        {
            if (Navigation.IsConnector(R, m) || m.buildHoursLeft > 0 || SceneLook.Classic) return;
            if (Kit?.Find("Trim_Baseboard") == null || Kit.Find("Trim_Wainscot") == null
                || Kit.Find("Trim_Crown") == null || Kit.Find("Trim_DoorCasing") == null) return;
            var trim = new GameObject("Molduras").transform;
            trim.SetParent(root, false);
            // Layer 2 keeps the trim out of raycasts, so it never blocks taps.
            trim.gameObject.layer = 2; // Ignore Raycast
            var paint = Kit.Find("Trim_Baseboard").model.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .FirstOrDefault(mat => mat != null && mat.name == "M_Trim_Paint");
            // The trim takes 15% of the room's wall tint.
            var tint = Color.Lerp(paint != null ? paint.GetColor(BaseColourId) : Color.white, WallLook(m).tint, 0.15f);
            var width = m.width * CellW;
            var doorZ = Depth * 0.5f;
            var doorHalf = 0.55f + 0.1f;
            for (var row = 0; row < m.height; row++)
            {
                var rowY = o.y + row * LevelH;
                var level = m.level + row;
                var leftDoor = PlotLogic.HasDoor(R, S, m, -1, level) || m.def == "lobby" && level == m.level;
                var rightDoor = PlotLogic.HasDoor(R, S, m, 1, level);
                var left = new Vector3(o.x + 0.1f, rowY, 0);
                var right = new Vector3(o.x + width - 0.1f, rowY, 0);
                if (row == 0)
                {
                    if (leftDoor) TrimPiece(trim, "Trim_DoorCasing", left + Vector3.forward * doorZ, 270f, 1f, tint);
                    if (rightDoor) TrimPiece(trim, "Trim_DoorCasing", right + Vector3.forward * doorZ, 90f, 1f, tint);
                }
                // Low trim on the bottom row, crown on the top row
                for (var band = 0; band < 2; band++)
                {
                    var low = band == 0;
                    if (low ? row != 0 : row != m.height - 1) continue;
                    var lo = rowY + (low ? 0f : 3.87f);
                    var hi = rowY + (low ? 1.06f : 3.99f);
                    var blocked = BackTrimObstacles(m, o, lo, hi);
                    FillTrim(trim, TrimLayout.FreeIntervals(0f, width, blocked), new Vector3(o.x, rowY, Depth),
                        Vector3.right, 0f, true, low, tint);
                    foreach (var side in new[] { -1, 1 })
                    {
                        var door = side < 0 ? leftDoor : rightDoor;
                        var sideBlocked = new List<TrimLayout.Interval>();
                        if (door) sideBlocked.Add(new TrimLayout.Interval(doorZ - doorHalf, doorZ + doorHalf));
                        FillTrim(trim, TrimLayout.FreeIntervals(0f, Depth - 0.3f, sideBlocked), side < 0 ? left : right,
                            Vector3.forward, side < 0 ? 270f : 90f, side < 0, low, tint);
                    }
                }
            }
            MergeTrim(trim, paint, tint);
        }

        /// <summary>
        /// Merges all trim pieces into one mesh with one renderer. It needs at least two pieces, a
        /// paint material and readable meshes. More than 65000 vertices switch the index format to
        /// 32 bits.
        /// </summary>
        private void MergeTrim(Transform trim, Material paint, Color tint)
        {
            var filters = trim.GetComponentsInChildren<MeshFilter>(true);
            if (filters.Length < 2 || paint == null) return;
            var parts = new List<CombineInstance>(filters.Length);
            var vertices = 0;
            var toLocal = trim.worldToLocalMatrix;
            foreach (var filter in filters)
            {
                var mesh = filter.sharedMesh;
                if (mesh == null) continue;
                // An unreadable mesh aborts the merge and leaves the separate pieces in place.
                if (!mesh.isReadable) return;
                for (var i = 0; i < mesh.subMeshCount; i++)
                    parts.Add(new CombineInstance
                    {
                        mesh = mesh,
                        subMeshIndex = i,
                        transform = toLocal * filter.transform.localToWorldMatrix,
                    });
                vertices += mesh.vertexCount;
            }
            var merged = new Mesh
            {
                name = "Molduras de la sala",
                indexFormat = vertices > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            merged.CombineMeshes(parts.ToArray(), true, true);
            merged.RecalculateBounds();
            // The separate pieces are destroyed only after the merged mesh exists.
            for (var i = trim.childCount - 1; i >= 0; i--) Destroy(trim.GetChild(i).gameObject);
            var single = new GameObject("Molduras (una pieza)") { layer = 2 };
            single.transform.SetParent(trim, false);
            single.AddComponent<MeshFilter>().sharedMesh = merged;
            single.AddComponent<MeshRenderer>().sharedMaterial = TintCopy(paint, tint);
            trimMeshes.Add(merged);
        }

        /// <summary>Spans of the back wall the trim must skip: cell seams and wall items in the band.</summary>
        private List<TrimLayout.Interval> BackTrimObstacles(ModuleInstance m, Vector3 o, float bandLo, float bandHi)
        {
            var blocked = new List<TrimLayout.Interval>();
            for (var i = 0; i <= m.width; i++)
                blocked.Add(new TrimLayout.Interval(i * CellW - 0.15f, i * CellW + 0.15f));
            foreach (var it in m.items)
            {
                var def = R.Item(it.def);
                if (def == null || def.placement != Placement.Wall) continue;
                DecorLogic.Footprint(def, it.rot, out var fw, out var fd);
                var c = WallCenter(m, it.gx, it.gy, fw, fd);
                var rect = new Rect(c.x - fw * Sq * 0.5f - 0.12f, c.y - fd * Sq * 0.5f - 0.12f, fw * Sq + 0.24f, fd * Sq + 0.24f);
                if (rect.yMax > bandLo && rect.yMin < bandHi)
                    blocked.Add(new TrimLayout.Interval(rect.xMin - o.x, rect.xMax - o.x));
            }
            return blocked;
        }

        /// <summary>
        /// When reverse is set, each part is anchored at its end rather than its start; the back
        /// wall and the left side pass true.
        /// </summary>
        private void FillTrim(Transform root, List<TrimLayout.Interval> free, Vector3 origin, Vector3 axis,
            float yaw, bool reverse, bool low, Color tint)
        {
            foreach (var span in free)
                foreach (var part in TrimLayout.Subdivide(span))
                {
                    var at = origin + axis * (reverse ? part.End : part.Start);
                    if (low)
                    {
                        TrimPiece(root, "Trim_Baseboard", at, yaw, part.Length, tint);
                        TrimPiece(root, "Trim_Wainscot", at, yaw, part.Length, tint);
                    }
                    else TrimPiece(root, "Trim_Crown", at, yaw, part.Length, tint);
                }
        }

        /// <summary>
        /// The piece's first child is stretched along x to the part's length. Its colliders are
        /// disabled, and those inactive in the hierarchy are destroyed as well.
        /// </summary>
        private void TrimPiece(Transform root, string name, Vector3 at, float yaw, float length, Color tint)
        {
            var piece = Piece(root, name, at, null, yaw);
            if (piece == null) return;
            piece.transform.GetChild(0).localScale = new Vector3(length, 1f, 1f);
            foreach (var t in piece.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
            foreach (var col in piece.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = false;
                if (!col.gameObject.activeInHierarchy) Destroy(col);
            }
            foreach (var r in piece.GetComponentsInChildren<Renderer>(true))
                UseCopies(r, mat => TintCopy(mat, tint));
        }

        /// <summary>
        /// Counts the trim renderers over all rooms. After a merge, a room contributes one.
        /// </summary>
        public int TrimRendererCount =>
            moduleRoots.Values.Sum(root => root.Find("Molduras")?.GetComponentsInChildren<Renderer>(true).Length ?? 0);

        // ----- nested types --------------------------------------------------

        private sealed class KitAnim
        {
            public Animator animator;
            public Vector3 at;
            public int column;
            /// <summary>
            /// Time until which the current clip blocks further changes.
            /// </summary>
            public float until;
            public Transform holder;
            public bool busy;
            /// <summary>
            /// The state to fade into once until has passed; null when there is none.
            /// </summary>
            public string then;
            public string doorKey;
            public string state = "Idle";
            /// <summary>
            /// Starting far in the past keeps a new door unwanted until something comes near.
            /// </summary>
            public float lastNear = -99f;
            /// <summary>
            /// ±1 x scale of the door holder, chosen when the door opens for a walker.
            /// </summary>
            public float mirror = 1f;
            public float passAt = -99f;
            public readonly Dictionary<string, float> lengths = new();
        }

        /// <summary>
        /// Animator state for one station model, with its clips stripped of their prefixes and its
        /// lights.
        /// </summary>
        private sealed class StationAnim
        {
            public Animator animator;
            public StationArt.Entry look;
            public Profession profession;
            public Vector3 scale;
            /// <summary>
            /// Until this time a one-shot plays and StepStation leaves the animator alone;
            /// nextOneShot schedules the worker station's next random one-shot.
            /// </summary>
            public float oneShotUntil;
            public float nextOneShot;
            public string state = "Idle";
            public readonly Dictionary<string, float> lengths = new();
            public readonly List<(Transform node, Light light)> lights = new();
        }

        /// <summary>
        /// Cookie objects per stack, the chip tops and per-stack hit boxes. Show turns them on and
        /// off to match a fill level.
        /// </summary>
        private sealed class CookiePile
        {
            /// <summary>
            /// Stacks are filled in the order middle, inner pair, outer pair, round-robin.
            /// </summary>
            private static readonly int[] Order = { 2, 1, 3, 0, 4 };
            public GameObject[][] cookies;
            public Transform[] tops;
            public BoxCollider[] hits;
            public int total;
            public float thickness;
            public int shown = -1;

            /// <summary>Shows a share of the cookies, filling the middle stack first.</summary>
            public void Show(float fill)
            {
                // The count rounds up, so any positive fill shows at least one cookie; 0.5 of 60
                // shows 30. The same count as last time returns early.
                var count = fill <= 0f ? 0 : Mathf.CeilToInt(fill * total);
                if (count == shown) return;
                shown = count;
                var perStack = new int[cookies.Length];
                // Round-robin over the order. A full stack is passed over; total × 2 iterations
                // bound the loop.
                for (int left = count, i = 0; left > 0 && i < total * 2; i++)
                {
                    var stack = Order[i % Order.Length];
                    if (stack < cookies.Length && perStack[stack] < cookies[stack].Length)
                    {
                        perStack[stack]++;
                        left--;
                    }
                }
                for (var s = 0; s < cookies.Length; s++)
                {
                    var n = perStack[s];
                    for (var c = 0; c < cookies[s].Length; c++) cookies[s][c].SetActive(c < n);
                    tops[s].gameObject.SetActive(n > 0);
                    // The chips sit just above the top visible cookie, and each hit box covers
                    // only the visible part of its stack.
                    tops[s].localPosition = Vector3.up * (n * thickness + 0.002f);
                    hits[s].enabled = n > 0;
                    hits[s].center = Vector3.up * n * thickness * 0.5f;
                    hits[s].size = new Vector3(0.11f, Mathf.Max(0.01f, n * thickness), 0.11f);
                }
            }
        }
    }
}
