/*
 * Turns the game state into a Unity scene for one house plot and animates it every frame. Init
 * builds the surroundings once and subscribes to backend changes; a change only sets a flag, and
 * the next LateUpdate compares a signature string of geometry-relevant state, rebuilds the whole
 * structure when it differs, and always resyncs dirt. Each module, item, door, shaft, station and
 * breakdown uses kit prefabs when the imported art has them and falls back to Palette boxes
 * otherwise. While building, the view fills dictionaries and lists keyed by item id, door key or
 * shaft column, and the per-frame animation methods read them. A rebuild clears all of these
 * caches, because their entries point into the destroyed hierarchy. Init must run before the first
 * LateUpdate, since the dirty flag starts set and the rules and state are reached through the
 * bootstrap it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Builds the static structure from state (rebuilt only when structure changes) and
    /// animates dynamic props (fuse box, cabin, dirt, clocks) every frame.
    /// Kit props are positioned by the square grid; the greybox is used when no kit is imported.
    /// </summary>
    public sealed class HouseView : MonoBehaviour
    {
        /// <summary>
        /// Set only by Init. The R and S shortcuts read through it, so every builder and animator
        /// depends on Init having run.
        /// </summary>
        GameBootstrap game;
        /// <summary>
        /// The first three roots are created in Init. Only children of structure are destroyed on a
        /// rebuild, so scenery under environment and dirt under dirtRoot survive it. gridOverlay is
        /// made by BuildGridOverlay.
        /// </summary>
        Transform environment, structure, dirtRoot, gridOverlay;
        /// <summary>
        /// The kit asset cached by the Kit property. It is null when nothing is imported or the
        /// import has no Module_Floor piece.
        /// </summary>
        KitArt kit;
        /// <summary>
        /// Set on the first Kit access, so Resources.Load runs at most once per view even when the
        /// result is null.
        /// </summary>
        bool kitTried;
        /// <summary>
        /// The station art cache, loaded on first use by StationLook.
        /// </summary>
        StationArt stationArt;
        /// <summary>
        /// Guards the single load attempt for stationArt, in the same way kitTried guards the kit.
        /// </summary>
        bool stationArtTried;

        /// <summary>
        /// Multiplies a station light pivot's animated x scale into light intensity. A pivot at
        /// scale 0.5 gives intensity 0.75.
        /// </summary>
        const float StationLightGain = 1.5f;
        /// <summary>
        /// Station lamps turn on only while the camera is within this many world units of the
        /// station's animator.
        /// </summary>
        const float StationLightDistance = 16f;
        /// <summary>
        /// StairX0 to StairX1 is the span of the greybox steps: twelve treads of 0.4 cover exactly
        /// 4.8. Both values are public and also passed to the crowd's proximity checks.
        /// </summary>
        public const float StairX0 = 1.6f;
        public const float StairX1 = 6.4f;
        /// <summary>
        /// StairZ0 to StairZ1 is the depth band the greybox steps occupy: a 2-unit-wide step
        /// centred at z 2.4.
        /// </summary>
        public const float StairZ0 = 1.4f;
        public const float StairZ1 = 3.4f;
        /// <summary>
        /// The z where the greybox gallery floor starts and where its rail stands.
        /// </summary>
        public const float GalleryZ0 = 3.8f;
        /// <summary>
        /// The depth of the elevator shaft centre. The glass shaft, shaft doors, cabins and the
        /// floor opening in HoledFloor all line up on it.
        /// </summary>
        public const float ShaftZ = 4.3f;
        /// <summary>
        /// Seconds a breakdown stays intact while its causing cat is on the way, before
        /// AnimateBreakdowns forces it to strike.
        /// </summary>
        const float StrikeTimeout = 60f;
        /// <summary>
        /// Seconds a kit flood takes to grow from 2% to full height when the breakdown strikes
        /// live.
        /// </summary>
        const float FloodRiseSeconds = 2.5f;
        const float WorkHeight = 0.45f;
        const float DoorHalfThickness = 0.06f;

        /// <summary>
        /// The last signature that was built. Null never equals a computed string, so clearing it
        /// forces the next rebuild.
        /// </summary>
        string signature;
        /// <summary>
        /// Raised after every structural rebuild so listeners can refresh references into the new
        /// hierarchy.
        /// </summary>
        public Action StructureRebuilt;
        /// <summary>
        /// The imported neighbourhood art, or null. GroundY and BuildEnvironment test for it.
        /// </summary>
        EnvironmentArt envArt;

        /// <summary>
        /// These shortcuts dereference game on every use and throw until Init has stored it.
        /// </summary>
        RulesData R => game.Rules;
        GameState S => game.State;
        public float CellW => R.plot.cellWidth;
        public float LevelH => R.plot.levelHeight;
        public float Depth => R.plot.cellDepth;
        public float Sq => R.plot.gridSquare;

        /// <summary>
        /// Creates the three roots, builds the surroundings and grid once, and hooks backend
        /// changes. Nothing structural is built here: that waits for the first LateUpdate, because
        /// dirty starts true.
        /// </summary>
        public void Init(GameBootstrap g)
        {
            game = g;
            // Passing false to SetParent keeps each root at the view's local origin, so all built
            // coordinates are in the view's space.
            environment = new GameObject("Environment").transform;
            environment.SetParent(transform, false);
            structure = new GameObject("Structure").transform;
            structure.SetParent(transform, false);
            dirtRoot = new GameObject("Dirt").transform;
            dirtRoot.SetParent(transform, false);
            // The environment and grid depend only on plot rules, not on state, so they are never
            // rebuilt.
            BuildEnvironment();
            BuildGridOverlay();
            // The handler only raises the flag. Several backend changes within one frame therefore
            // cost a single signature check in LateUpdate.
            game.Backend.Changed += () => dirty = true;
        }

        /// <summary>
        /// Clearing the signature makes the next check differ, so the structure is rebuilt even
        /// when the state is unchanged.
        /// </summary>
        public void ForceRebuild() { signature = null; dirty = true; }

        /// <summary>
        /// Structural work runs only when the flag is set, while every animator below runs each
        /// frame whether or not anything changed.
        /// </summary>
        void LateUpdate()
        {
            if (dirty)
            {
                // The flag is cleared before rebuilding, so a change raised during the rebuild is
                // picked up on the next frame.
                dirty = false;
                var sig = Signature();
                // litState is reset to true because freshly built lamps start at full intensity.
                // Fuse then compares against the real power state and dims them again if needed.
                if (sig != signature) { signature = sig; RebuildStructure(); litState = true; StructureRebuilt?.Invoke(); }
                // Dirt is resynced on every flagged change, even when the signature matched and no
                // rebuild happened.
                SyncDirt();
            }
            // Station animation runs first, and the breakdown pass runs last. That pass applies
            // lamp intensities and can override the values Fuse set in the same frame.
            AnimateStations();
            AnimateCabins();
            AnimateKit();
            StepCoinPops();
            AnimateRobots();
            AnimateGate();
            Fuse();
            AnimateBreakdowns();
        }

        // --- geometry helpers (shared with CatCrowd) ---
        public Vector3 FloorOrigin(ModuleInstance m) =>
            new(m.x * CellW, m.level * LevelH, 0);

        /// <summary>
        /// The usable ceiling sits 0.2 below the top of the module's rows. Ceiling items hang from
        /// here.
        /// </summary>
        public float CeilingHeight(ModuleInstance m) => m.height * LevelH - 0.2f;

        /// <summary>
        /// Centre of one grid square in world space. With gx 2 and Sq 0.5, x is 1.25 from the
        /// module's floor origin.
        /// </summary>
        public Vector3 SquareCenter(ModuleInstance m, int gx, int gy)
            => FloorOrigin(m) + new Vector3((gx + 0.5f) * Sq, 0, (gy + 0.5f) * Sq);

        /// <summary>
        /// Centre of a multi-square footprint. With gx 1, fw 2 and Sq 0.5, x is (1 + 1) × 0.5 = 1.0
        /// from the origin.
        /// </summary>
        public Vector3 FootprintCenter(ModuleInstance m, int gx, int gy, int fw, int fd)
            => FloorOrigin(m) + new Vector3((gx + fw * 0.5f) * Sq, 0, (gy + fd * 0.5f) * Sq);

        /// <summary>Wall plane center for a square footprint on the back wall.</summary>
        public Vector3 WallCenter(ModuleInstance m, int gx, int gy, int fw, int fh)
            => FloorOrigin(m) + new Vector3((gx + fw * 0.5f) * Sq, (gy + fh * 0.5f) * Sq, Depth - 0.06f);

        /// <summary>
        /// The centre of the module's whole box, halfway through its width, height and depth.
        /// </summary>
        public Vector3 RoomCenter(ModuleInstance m) =>
            FloorOrigin(m) + new Vector3(m.width * CellW * 0.5f, m.height * LevelH * 0.5f, Depth * 0.5f);

        /// <summary>
        /// Starts from a zero-size box and grows it to the plot's corners. For width 4, CellW 8,
        /// levels -2 to 3 and LevelH 3, it spans x 0 to 32, y -6 to 12 and z 0 to Depth.
        /// </summary>
        public Bounds HouseBounds()
        {
            var b = new Bounds(new Vector3(R.plot.width * CellW * 0.5f, 0, Depth * 0.5f), Vector3.zero);
            b.Encapsulate(new Vector3(0, R.plot.minLevel * LevelH, 0));
            b.Encapsulate(new Vector3(R.plot.width * CellW, (R.plot.maxLevel + 1) * LevelH, Depth));
            return b;
        }

        // --- environment around the plot ---

        /// <summary>The mailbox in the neighbourhood, when one is loaded.</summary>
        public Transform EnvMailbox { get; private set; }
        /// <summary>The order board in the neighbourhood, when one is loaded.</summary>
        public Transform EnvOrderBoard { get; private set; }

        /// <summary>Bounds of the road, once the neighbourhood is built.</summary>
        public Bounds? Road { get; private set; }
        /// <summary>Ground height (level space) under a world x/z.</summary>
        public float GroundY(float x, float z) =>
            envArt != null && envArt.Ground(x, z, out var y) ? y : 0f;

        /// <summary>
        /// Builds either the imported neighbourhood or plain yards, earth and a hill, and draws the
        /// plot outline in both cases.
        /// </summary>
        void BuildEnvironment()
        {
            var plotW = R.plot.width * CellW;
            float bottom = R.plot.minLevel * LevelH, top = (R.plot.maxLevel + 1) * LevelH;
            // Each side yard is 36 units wide. The bedrock and hill are sized to span both yards
            // plus 8.
            float yard = 36f;

            // The imported neighbourhood when there is one; otherwise plain yards and earth
            // around the plot.
            envArt = Resources.Load<EnvironmentArt>("Environment/EnvironmentArt");
            // At least one non-null block is needed. A list holding only nulls falls through to
            // the plain yards.
            if (envArt != null && envArt.blocks.Exists(b => b != null))
            {
                BuildNeighbourhood();
                // The bedrock slab is centred 1.2 below the plot bottom with a height of 2, so its
                // top lies 0.2 under the lowest level.
                Palette.Box("Bedrock", environment, new Vector3(plotW * 0.5f, bottom - 1.2f, Depth * 0.5f),
                    new Vector3(plotW + yard * 2 + 8, 2f, Depth), Palette.Outline);
                // The return skips the plain yards, earth and hill, which would otherwise overlap
                // the imported scenery.
                PlotOutline(plotW, bottom, top);
                return;
            }

            Palette.Box("Yard left", environment, new Vector3(-yard * 0.5f, -0.1f, Depth * 0.5f),
                new Vector3(yard, 0.2f, Depth), Palette.Grass);
            Palette.Box("Yard right", environment, new Vector3(plotW + yard * 0.5f, -0.1f, Depth * 0.5f),
                new Vector3(yard, 0.2f, Depth), Palette.Grass);
            // Positive when minLevel is below zero. The earth boxes then fill from the plot bottom
            // up to -0.2, just beneath the 0.2-thick yard slabs at ground level. With bottom -6,
            // the centre is -3.1 and the height 5.8.
            float earthH = -bottom;
            Palette.Box("Earth left", environment, new Vector3(-yard * 0.5f, bottom * 0.5f - 0.1f, Depth * 0.5f),
                new Vector3(yard, earthH - 0.2f, Depth), Palette.EarthDark);
            Palette.Box("Earth right", environment, new Vector3(plotW + yard * 0.5f, bottom * 0.5f - 0.1f, Depth * 0.5f),
                new Vector3(yard, earthH - 0.2f, Depth), Palette.EarthDark);
            Palette.Box("Bedrock", environment, new Vector3(plotW * 0.5f, bottom - 1.2f, Depth * 0.5f),
                new Vector3(plotW + yard * 2 + 8, 2f, Depth), Palette.Outline);
            // The hill lies behind the house, from Depth + 0.8 to Depth + 24.8 in z.
            Palette.Box("Hill", environment, new Vector3(plotW * 0.5f, 0.5f, Depth + 12.8f),
                new Vector3(plotW + yard * 2 + 8, 1f, 24f), Palette.Grass);
            PlotOutline(plotW, bottom, top);
        }

        /// <summary>
        /// Draws the limits of the playable plot as thin outlines so players can stay within the designed space.
        /// </summary>
        /// <param name="plotW">The width of the plot.</param>
        /// <param name="bottom">The bottom of the plot.</param>
        /// <param name="top">The top of the plot.</param>
        void PlotOutline(float plotW, float bottom, float top)
        {
            // The line thickness, used for both cross-section sides.
            float t = 0.12f;
            // The outlines sit slightly in front of the house front at z 0, so walls do not hide
            // them.
            float lineZ = -0.15f;
            // The two side limits run the full height from the lowest to the highest level, at x 0
            // and at the plot width.
            Palette.Box("Limit left", environment, new Vector3(0, (bottom + top) * 0.5f, lineZ),
                new Vector3(t, top - bottom, t), Palette.Outline);
            Palette.Box("Limit right", environment, new Vector3(plotW, (bottom + top) * 0.5f, lineZ),
                new Vector3(t, top - bottom, t), Palette.Outline);
            Palette.Box("Limit top", environment, new Vector3(plotW * 0.5f, top, lineZ),
                new Vector3(plotW, t, t), Palette.Outline);
            Palette.Box("Limit bottom", environment, new Vector3(plotW * 0.5f, bottom, lineZ),
                new Vector3(plotW, t, t), Palette.Outline);
        }

        /// <summary>The kit's neighbourhood around the plot: its blocks, lanterns, mailbox, order board, gate and road.</summary>
        void BuildNeighbourhood()
        {
            // Each block is instantiated as it is, then walked once to add lights, click colliders
            // and the gate reference, and to measure the road.
            foreach (var part in envArt.blocks)
            {
                if (part == null) continue;
                // Parenting with worldPositionStays false and then zeroing the position puts each
                // block's root at the environment origin.
                var go = UnityEngine.Object.Instantiate(part, environment, false);
                go.name = part.name;
                go.transform.localPosition = Vector3.zero;
                // The scenery is decoration only: its colliders are removed.
                foreach (var col in go.GetComponentsInChildren<Collider>())
                    UnityEngine.Object.Destroy(col);
                // Inactive children are included, so lanterns or props that start hidden still get
                // their lights and colliders.
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                {
                    // Each lantern gets a warm point light.
                    if (t.name.StartsWith("Light_Lantern"))
                    {
                        var light = new GameObject("Lantern light").AddComponent<Light>();
                        light.transform.SetParent(t, false);
                        light.type = LightType.Point;
                        light.color = new Color(1f, 0.85f, 0.58f);
                        light.range = 6f;
                        light.intensity = 1f;
                        light.shadows = LightShadows.None;
                        // A lantern node is handled only as a lantern. The checks below are
                        // skipped for it.
                        continue;
                    }
                    // Mailbox and order board are clickable: a collider around their body and a tag.
                    if (t.name == "Env_OrderBoard" || t.name == "Env_Mailbox")
                    {
                        // The collider is sized from the first renderer found under the node.
                        // Without one, the node stays unclickable and unrecorded.
                        var body = t.GetComponentInChildren<Renderer>();
                        if (body == null) continue;
                        var col = t.gameObject.AddComponent<BoxCollider>();
                        var bounds = body.bounds;
                        // Renderer bounds are in world space, so the centre and size are brought
                        // into the node's local space for the collider.
                        col.center = t.InverseTransformPoint(bounds.center);
                        var size = t.InverseTransformVector(bounds.size);
                        // The local size can come out negative under mirrored or rotated
                        // transforms, and a box collider needs positive extents.
                        col.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                        // The tag's kind is what click handling reads to tell the two targets
                        // apart.
                        t.gameObject.AddComponent<EnvTag>().kind = t.name == "Env_OrderBoard" ? "orders" : "mailbox";
                        // If a scene holds several of either, the last one walked is the one
                        // exposed.
                        if (t.name == "Env_Mailbox") EnvMailbox = t; else EnvOrderBoard = t;
                        continue;
                    }
                    // The gate's rotation at build time is stored as its shut pose. AnimateGate
                    // always rotates relative to it.
                    if (t.name == "Env_Gate") { gate = t; gateShut = t.rotation; continue; }
                }

                // The road's bounds are measured from the renderers using the road material.
                foreach (var mr in go.GetComponentsInChildren<Renderer>())
                {
                    bool onRoad = false;
                    foreach (var mat in mr.sharedMaterials)
                        if (mat != null && mat.name.StartsWith("M_Env_Road"))
                            onRoad = true;
                    if (!onRoad) continue;
                    var r = mr.bounds;
                    // Bounds is a struct, so the current value is copied, grown and written back.
                    if (Road.HasValue) { var b = Road.Value; b.Encapsulate(r); Road = b; }
                    else Road = r;
                }
            }
        }

        Transform gate;
        Quaternion gateShut;
        /// <summary>
        /// The gate's openness from 0 (shut) to 1 (open), eased toward the target each frame.
        /// </summary>
        float gateOpen;

        /// <summary>Eases the gate: it swings open while a cat is near and settles shut behind them.</summary>
        void AnimateGate()
        {
            // There is no gate unless the neighbourhood art supplied one, and no cats to react to
            // without a crowd.
            if (gate == null || game.Crowd == null) return;
            bool near = game.Crowd.AnyCatNear(gate.position + Vector3.right, StairX0, 1.5f, StairX0);
            // At 1.5 per second, a full swing from shut to open takes about 0.67 s.
            gateOpen = Mathf.MoveTowards(gateOpen, near ? 1f : 0f, Time.deltaTime * 1.5f);
            // SmoothStep eases both ends of the swing. At full openness the gate is turned 100°
            // about world up from its shut pose.
            float ease = Mathf.SmoothStep(0f, 1f, gateOpen);
            gate.rotation = Quaternion.AngleAxis(-100f * ease, Vector3.up) * gateShut;
        }

        /// <summary>A thin gridline between plot cells and levels, hidden until building.</summary>
        void BuildGridOverlay()
        {
            // The grid has its own root under the view, so it survives structure rebuilds and can
            // be toggled as one object.
            gridOverlay = new GameObject("Build grid").transform;
            gridOverlay.SetParent(transform, false);
            float plotW = R.plot.width * CellW;
            float bottom = R.plot.minLevel * LevelH, top = (R.plot.maxLevel + 1) * LevelH;
            var col = new Color(1f, 1f, 1f, 1f);
            // Only interior column lines are drawn, because PlotOutline already draws the edges. A
            // plot 4 cells wide gets 3 lines.
            for (int x = 1; x < R.plot.width; x++)
                Palette.Box($"Grid x{x}", gridOverlay, new Vector3(x * CellW, (bottom + top) * 0.5f, -0.2f),
                    new Vector3(0.05f, top - bottom, 0.05f), col);
            // One line per level boundary strictly between the bottom and top. Levels -2 to 3 give
            // lines at y levels -1 through 3.
            for (int y = R.plot.minLevel + 1; y <= R.plot.maxLevel; y++)
                Palette.Box($"Grid l{y}", gridOverlay, new Vector3(plotW * 0.5f, y * LevelH, -0.2f),
                    new Vector3(plotW, 0.05f, 0.05f), col);
            // The grid starts hidden. ShowBuildGrid toggles it.
            gridOverlay.gameObject.SetActive(false);
        }

        /// <summary>
        /// The null check covers calls made before Init has built the grid.
        /// </summary>
        public void ShowBuildGrid(bool on) { if (gridOverlay != null) gridOverlay.gameObject.SetActive(on); }

        /// <summary>
        /// The signature covers only what affects built geometry: position, wall and floor look, room level,
        /// build and upgrade flags, and every item's placement, skin and link. A change in any of
        /// these forces a full rebuild; anything else does not.
        /// </summary>
        string Signature()
        {
            // Concatenates per-module and per-item fields in state order, so reordering S.modules
            // alone also changes the string and triggers a rebuild.
            var sb = new System.Text.StringBuilder();
            foreach (var m in S.modules)
            {
                // Build and upgrade progress are reduced to flags, B or D and U or -, so hours
                // ticking down do not force a rebuild. Only the start and end of a job do.
                sb.Append(m.id).Append(m.x).Append(',').Append(m.level).Append(m.wallColor).Append(m.roomLevel)
                  .Append(m.buildHoursLeft > 0 ? 'B' : 'D').Append(m.upgradeHoursLeft > 0 ? 'U' : '-')
                  .Append(m.wallStyle).Append(',').Append(m.floorStyle).Append('|');
                // The items follow their module, each closed by ';', so moving, rotating,
                // reskinning or relinking any item changes the signature.
                foreach (var it in m.items)
                    sb.Append(it.id).Append(it.gx).Append(',').Append(it.gy).Append(it.rot).Append(it.skin).Append(it.link).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tears the structure down and builds it again from state: the cellars below ground, every
        /// module, then one cabin per shaft.
        /// </summary>
        void RebuildStructure()
        {
            // Destroy is deferred until the end of the frame, so the old objects remain visible
            // this frame. The loop runs backwards over the children.
            for (int i = structure.childCount - 1; i >= 0; i--) Destroy(structure.GetChild(i).gameObject);
            // Every cache holds references into the destroyed hierarchy and is emptied here. A new
            // cache filled during building has to be cleared here too.
            moduleRoots.Clear();
            // Breakdown holders lived under module roots. With their maps cleared, the next
            // AnimateBreakdowns rebuilds a prop for every breakdown still in state.
            ForgetBreakdowns();
            itemObjects.Clear();
            jarObjects.Clear();
            stationAnims.Clear(); doors.Clear(); shaftDoors.Clear(); portalAnims.Clear();
            waterAnims.Clear(); safeAnims.Clear(); litterAnims.Clear(); postAnims.Clear(); clocks.Clear();
            jarFull.Clear(); itemAnims.Clear(); feeders.Clear(); cabinOfColumn.Clear(); cabins.Clear(); robots.Clear();

            // Ruins and earth below ground level.
            for (int x = 0; x < R.plot.width; x++)
                for (int lvl = R.plot.minLevel; lvl <= 0; lvl++)
                {
                    // Only Ruin and Earth cells get geometry here. Every other state is left empty
                    // or is covered by its module.
                    var state = PlotLogic.Cell(R, S, x, lvl);
                    if (state == CellState.Ruin) BuildRuin(x);
                    else if (state == CellState.Earth) BuildEarth(x, lvl);
                }

            // Modules and home contents.
            foreach (var m in S.modules) BuildModule(m);

            // Cabins are built after all modules, once per finished elevator shaft.
            BuildCabins();
        }

        /// <summary>
        /// Seeding with the column makes a given column's ruin look the same on every rebuild.
        /// Column 2 seeds 15851.
        /// </summary>
        void BuildRuin(int x)
        {
            var ruin = new GameObject($"Ruin {x}").transform;
            ruin.SetParent(structure, false);
            var rnd = new System.Random(x * 7919 + 13);
            // Maps the generator's value in [0,1) linearly onto [a, b).
            float Rnd(double a, double b) => (float)(a + rnd.NextDouble() * (b - a));

            float ox = x * CellW;
            Palette.Box("Broken floor", ruin, new Vector3(ox + CellW * 0.5f, -0.1f, Depth * 0.5f),
                new Vector3(CellW * Rnd(0.7, 0.95), 0.2f, Depth * Rnd(0.6, 0.9)), Palette.RuinDark);
            // The wall height, used for both the centre and the size, so the broken wall stands on
            // the ground.
            float rw = Rnd(0.8, 2.6);
            Palette.Box("Broken wall", ruin, new Vector3(ox + Rnd(1.5, 6.5), rw * 0.5f, Depth - 0.1f),
                new Vector3(Rnd(1.5, 4), rw, 0.25f), Palette.Ruin);
            // The pillar stands 0.3 inside either the left or the right cell edge, chosen by the
            // seeded generator.
            Palette.Box("Broken pillar", ruin, new Vector3(ox + (rnd.NextDouble() < 0.5 ? 0.3f : CellW - 0.3f),
                Rnd(0.6, 2.4) * 0.5f, Depth * Rnd(0.3, 0.9)),
                new Vector3(0.35f, Rnd(0.6, 2.4), 0.35f), Palette.Ruin);
            // Next with bounds 3 and 7 yields 3 to 6 rubble pieces.
            int n = rnd.Next(3, 7);
            for (int i = 0; i < n; i++)
            {
                float s = Rnd(0.25, 0.9);
                var p = new Vector3(ox + Rnd(0.5, CellW - 0.5), s * 0.4f, Rnd(0.4, Depth - 0.4));
                var rock = Palette.Box("Rubble", ruin, p, new Vector3(s, s * 0.7f, s * Rnd(0.6, 1.2)),
                    i % 2 == 0 ? Palette.Ruin : Palette.RuinDark);
                rock.transform.localRotation = Quaternion.Euler(Rnd(-15, 15), Rnd(0, 90), Rnd(-15, 15));
            }
        }

        void BuildEarth(int x, int level)
        {
            // Earth blocks alternate shades so neighbouring cells stay distinct.
            var dirt = (x + level) % 2 == 0 ? Palette.Earth : Color.Lerp(Palette.Earth, Palette.EarthDark, 0.35f);
            var above = PlotLogic.Cell(R, S, x, level + 1);
            // Under a module or ruin, the earth stops 0.2 short of the next level, where those
            // floors place their 0.2-thick slab. Otherwise it reaches almost to the boundary.
            float inset = above == CellState.Module || above == CellState.Ruin ? 0.2f : 0.01f;
            // The bottom layer extends 0.19 below its level, to just above the bedrock top at 0.2
            // below the plot bottom.
            float bottom = level * LevelH + (level == R.plot.minLevel ? -0.19f : 0.01f);
            float top = (level + 1) * LevelH - inset;
            // The z centre and size make the block span z 0.03 to Depth, so it stays just behind
            // the outline at the front.
            Palette.Box($"Earth {x},{level}", structure, new Vector3((x + 0.5f) * CellW, (bottom + top) * 0.5f, (Depth + 0.03f) * 0.5f),
                new Vector3(CellW - 0.02f, top - bottom, Depth - 0.03f), dirt);
        }

        /// <summary>
        /// Builds one module under its own root. Construction sites and connector rooms return
        /// early; ordinary rooms continue to trim, upgrade framing, lamps and items.
        /// </summary>
        void BuildModule(ModuleInstance m)
        {
            var def = R.Module(m.def);
            var root = new GameObject($"Module {m.id} ({m.def})").transform;
            root.SetParent(structure, false);
            // Breakdown props are parented to these roots, looked up by module id.
            moduleRoots[m.id] = root;
            root.gameObject.AddComponent<ModuleTag>().moduleId = m.id;
            float W = m.width * CellW, H = m.height * LevelH;
            var origin = FloorOrigin(m);

            // Interaction volume spans the footprint.
            var col = root.gameObject.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = origin + new Vector3(W * 0.5f, H * 0.5f, Depth * 0.5f);
            col.size = new Vector3(W, H, Depth);

            // A site has no connector, trim, lamps or items: everything after this block is
            // skipped until building finishes.
            if (m.buildHoursLeft > 0)
            {
                // Unfinished construction site: floor slab, framing and a scaffold volume.
                Palette.Box("Site floor", root, origin + new Vector3(W * 0.5f, -0.1f, Depth * 0.5f),
                    new Vector3(W, 0.2f, Depth), Palette.Slab);
                var wood = new Color(0.85f, 0.55f, 0.2f);
                // Posts are spaced at W/4, but never closer than 2. W 16 gives posts at 0.2, 4.2,
                // 8.2 and 12.2 along both the front and the back.
                for (float px = 0.2f; px <= W; px += Mathf.Max(2f, W / 4f))
                    for (int i = 0; i < 2; i++)
                        Palette.Box("Post", root, origin + new Vector3(px, H * 0.5f, i == 0 ? 0.3f : Depth - 0.3f),
                            new Vector3(0.15f, H, 0.15f), wood);
                // Planks run along the front every 1.3 units of height, up to the room's top.
                for (float py = 1.3f; py < H; py += 1.3f)
                    Palette.Box("Plank", root, origin + new Vector3(W * 0.5f, py, 0.3f),
                        new Vector3(W, 0.12f, 0.5f), wood);
                var scaffold = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The cube's own collider is destroyed, so the site is picked through the module's
                // trigger.
                Destroy(scaffold.GetComponent<Collider>()); scaffold.name = "Site";
                scaffold.transform.SetParent(root, false);
                scaffold.transform.localPosition = origin + new Vector3(W * 0.5f, H * 0.5f, Depth * 0.5f);
                scaffold.transform.localScale = new Vector3(W - 0.2f, H - 0.2f, Depth - 0.2f);
                scaffold.GetComponent<Renderer>().sharedMaterial = Palette.Scaffold();
                return;
            }

            // The connector decides whether the room is a staircase, an elevator or an ordinary
            // room.
            var link = Navigation.Connector(R, m);
            if (Kit != null)
            {
                // The kit shell is built for every room type. The elevator flag lets it open the
                // floor over a shaft.
                BuildShell(root, m, origin, link == "elevator");
                if (link == "stairs")
                {
                    // Cellars get concrete stairs, upper floors wooden ones.
                    Piece(root, m.level < 0 ? "Stairs_Concrete" : "Stairs_Wood", origin);
                    // One lamp sits under the first landing and one near the top of the room.
                    Lamp(root, origin + new Vector3(W * 0.5f, LevelH - 0.5f, Depth * 0.55f));
                    Lamp(root, origin + new Vector3(W * 0.5f, H - 0.4f, Depth * 0.55f));
                    // Stair and elevator rooms skip trim, upgrade framing, per-cell lamps and
                    // items.
                    return;
                }
                if (link == "elevator")
                {
                    ElevatorKit(root, m, origin);
                    Lamp(root, origin + new Vector3(W * 0.5f, H - 0.4f, Depth * 0.4f));
                    return;
                }
            }
            else
            {
                // Greybox interior shell: floor, wall colour, side walls and roof.
                if (link == "stairs") { BuildStairs(root, m, origin, W, H); return; }
                if (link == "elevator") { BuildElevator(root, m, origin, W, H); return; }
                // Flat-coloured walls are built first, and ApplyWallpaper replaces their materials
                // afterwards.
                var wallColor = Palette.Hex(m.wallColor);
                Palette.Box("Floor", root, origin + new Vector3(W * 0.5f, -0.1f, Depth * 0.5f),
                    new Vector3(W, 0.2f, Depth), Palette.FloorMaterial(m.floorStyle ?? Palette.DefaultFloor(m), new Vector2(W, Depth)));
                Palette.Box("Back wall", root, origin + new Vector3(W * 0.5f, H * 0.5f, Depth + 0.1f),
                    new Vector3(W, H, 0.2f), wallColor);
                SideWall(root, m, -1, origin, H, wallColor);
                SideWall(root, m, 1, origin, H, wallColor);
                Roof(root, m, origin, W, H);
                // This runs after all walls exist, because it finds them among the root's children
                // by name.
                ApplyWallpaper(root, m);
            }

            // Upgraded rooms get a trim strip: gold from level 3, silver at level 2.
            if (m.roomLevel > 1)
            {
                var trim = m.roomLevel >= 3 ? Palette.Hex("#e8b923") : Palette.Hex("#c0c6cc");
                Palette.Box("Level trim", root, origin + new Vector3(W * 0.5f, 0.035f, 0.14f),
                    new Vector3(W - 0.24f, 0.06f, 0.24f), trim);
            }

            // Upgrade in progress: posts and a plank across the front.
            if (m.upgradeHoursLeft > 0)
            {
                var wood = new Color(0.85f, 0.55f, 0.2f);
                // The upgrade posts are spaced at W/3 but at least 2.5 apart, and sit just inside
                // the front.
                for (float px = 0.3f; px <= W; px += Mathf.Max(2.5f, W / 3f))
                    Palette.Box("Upgrade post", root, origin + new Vector3(px, H * 0.5f, 0.15f),
                        new Vector3(0.12f, H, 0.12f), wood);
                Palette.Box("Upgrade plank", root, origin + new Vector3(W * 0.5f, H - 0.6f, 0.15f),
                    new Vector3(W, 0.1f, 0.3f), wood);
            }

            // One lamp per cell of the module: c maps to column c % width and row c / width. For
            // width 2 and height 2, c 3 is cell (1,1), lit at 1.5 × CellW across and 2 × LevelH -
            // 0.4 up.
            for (int c = 0; c < m.width * m.height; c++)
            {
                int cx = c % m.width, cy = c / m.width;
                // Lamps are named "Lamp". Fuse and AnimateBreakdowns find them by that name to dim
                // and restore them.
                Lamp(root, origin + new Vector3((cx + 0.5f) * CellW, (cy + 1) * LevelH - 0.4f, Depth * 0.55f));
            }

            // Items come last, so their objects sit above the shell in the root and can register
            // with the animation caches.
            foreach (var it in m.items) BuildItem(root, m, it);
        }

        // --- Kit adapter (active when Resources/Kit/KitArt import is available) ---

        KitArt Kit
        {
            // Loads once, then returns the cached value, which may be null.
            get
            {
                if (!kitTried)
                {
                    kitTried = true;
                    kit = Resources.Load<KitArt>("Kit/KitArt");
                    // Nothing imported yet: stay on the greybox until the manifest exists.
                    if (kit != null && kit.Find("Module_Floor") == null) kit = null;
                }
                return kit;
            }
        }

        /// <summary>Instantiates a kit prefab under a parent, with its animator driven and no collider (greybox owns those).</summary>
        GameObject Piece(Transform parent, string name, Vector3 at, KitAnim anim = null, float yaw = 180f)
        {
            // Returns null when the kit or the named piece is missing. Callers must handle a null
            // result.
            var piece = Kit?.Find(name);
            if (piece == null) return null;
            // A pivot object takes the position and yaw, and the model hangs beneath it. Callers
            // attach colliders and tags to the pivot.
            var pivot = new GameObject(name).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = at;
            // The default yaw of 180° turns kit models to face the camera side.
            pivot.localRotation = Quaternion.Euler(0, yaw, 0);
            var go = Instantiate(piece.model, pivot, false);
            // Model colliders are removed so that only the colliders the callers add can be
            // clicked.
            foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            // An animator is wired only when the caller passes a KitAnim and the piece has a
            // controller. Otherwise the piece stays static.
            if (anim != null && piece.controller != null)
            {
                var anim2 = go.GetComponentInChildren<Animator>();
                if (anim2 == null) anim2 = go.AddComponent<Animator>();
                anim2.runtimeAnimatorController = piece.controller;
                anim2.applyRootMotion = false;
                anim.animator = anim2;
                // Clip lengths are recorded by clip name. Play and StepDoor use them both as the
                // list of available states and for timing.
                foreach (var clip in piece.controller.animationClips) anim.lengths[clip.name] = clip.length;
            }
            return pivot.gameObject;
        }

        /// <summary>
        /// Replaces, by name prefix, every material slot on every renderer under the object.
        /// </summary>
        static void SwapMaterial(GameObject go, string name, Material to)
        {
            if (go == null || to == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back. That happens only when a slot changed.
                var mats = r.sharedMaterials;
                bool hit = false;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].name.StartsWith(name)) { mats[i] = to; hit = true; }
                if (hit) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Only renderers whose own name starts with "Wall" are repainted. Columns, roofs and doors
        /// keep their materials.
        /// </summary>
        static void PaintWalls(GameObject go, Material wallpaper)
        {
            if (go == null || wallpaper == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
                if (r.name.StartsWith("Wall")) r.sharedMaterial = wallpaper;
        }

        /// <summary>The wall pattern for this room, and the colour that tints it.</summary>
        (string pattern, Color tint) WallLook(ModuleInstance m)
        {
            // An unknown style id or the "plain" pattern both fall back to plaster, and the tint
            // always comes from the room's wall colour.
            var style = R.wallpapers.Find(wp => wp.id == m.wallStyle);
            return ((style == null || style.pattern == "plain") ? "plaster" : style.pattern, Palette.Hex(m.wallColor));
        }

        /// <summary>
        /// Assembles a kit room per cell and per row: floors, back walls, side walls, columns,
        /// doors and roofs.
        /// </summary>
        void BuildShell(Transform root, ModuleInstance m, Vector3 o, bool elevator)
        {
            // One wall material for every wall piece of the shell.
            var (pattern, tint) = WallLook(m);
            // One material is shared by every unholed wall piece. Holed walls build their own
            // sized materials in HoledWall.
            var wallFace = Palette.Wall(pattern, tint, Vector2.one);

            string floorStyle = m.floorStyle ?? Palette.DefaultFloor(m);
            // The floor is opened only when this room is an elevator and the cell directly below
            // the module's x is an elevator too. The bottom landing keeps a solid floor.
            bool hole = elevator && Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level - 1));
            // Floor pieces are placed one per cell along the width, at multiples of CellW.
            for (int c = 0; c < m.width; c++)
            {
                if (hole)
                {
                    // An elevator above another one: the floor is left open for the shaft.
                    HoledFloor(root, o + new Vector3(c * CellW, 0, 0), floorStyle);
                }
                else
                {
                    var floor = Piece(root, "Module_Floor", o + new Vector3(c * CellW, 0, 0));
                    SwapMaterial(floor, "M_Module_Slab", Palette.FloorMaterial(floorStyle, Vector2.one));
                }
            }

            for (int rowZ = 0; rowZ < m.height; rowZ++)
            {
                // Each row of the module is laid out at its own height. lvl is the absolute level
                // used for door checks.
                float y = o.y + rowZ * LevelH;
                int lvl = m.level + rowZ;
                // Rows with windows get a back wall with the openings cut out.
                var holes = WindowHoles(m, rowZ);
                if (holes.Count == 0)
                    for (int c = 0; c < m.width; c++)
                        PaintWalls(Piece(root, "Module_BackWall", new Vector3(o.x + c * CellW, y, 0)), wallFace);
                else
                    HoledWall(root, m, o.x, y, holes, pattern, tint);

                // The lobby's ground row opens to the street; sides with a door use the door wall piece.
                bool frontExit = m.def == "lobby" && lvl == m.level;
                bool shutLeft = PlotLogic.HasDoor(R, S, m, -1, lvl) || frontExit;
                bool shutRight = PlotLogic.HasDoor(R, S, m, 1, lvl);
                // The side pieces sit 0.05 inside the module's edges.
                PaintWalls(Piece(root, shutLeft ? "Module_SideWall_Door" : "Module_SideWall", new Vector3(o.x + 0.05f, y, 0)), wallFace);
                PaintWalls(Piece(root, shutRight ? "Module_SideWall_Door" : "Module_SideWall",
                    new Vector3(o.x + m.width * CellW - 0.05f, y, 0)), wallFace);

                // Columns at every edge; the last only where no module continues to the right.
                for (int c = 0; c <= m.width; c++)
                {
                    bool lastEdge = c == m.width;
                    if (!lastEdge || PlotLogic.ModuleAt(S, m.x + m.width, lvl) == null)
                        Piece(root, "Module_Column", new Vector3(o.x + c * CellW, y, 0));
                }

                // Door objects are added only for the right side and for the street exit. The key
                // lets navigation and clicks refer to the right-hand door.
                if (shutRight) Door(root, m, o.x + m.width * CellW, y, Navigation.DoorKey(m, 1, lvl));
                // The street door has no key, so it is animated but cannot be clicked or closed.
                if (frontExit) Door(root, m, o.x, y, null);
            }

            // Roof only where nothing rises above this block.
            for (int c = 0; c < m.width; c++)
                if (PlotLogic.ModuleAt(S, m.x + c, m.level + m.height) == null)
                    Piece(root, "Module_Roof", new Vector3(o.x + c * CellW, o.y + (m.height - 1) * LevelH, 0));
        }

        /// <summary>Instantiates the kit door at a wall opening; animated doors are tracked, and doors with a key can be clicked.</summary>
        void Door(Transform root, ModuleInstance m, float x, float y, string key)
        {
            // Cellar doors are metal. Above ground the style follows room level: 3 or more gives
            // modern, 2 elegant, anything else simple.
            string name = m.level < 0 ? "Door_Metal" : m.roomLevel >= 3 ? "Door_Modern" : m.roomLevel == 2 ? "Door_Elegant" : "Door_Simple";
            // The door's reference point is the floor at the middle of the side wall's depth.
            // PassDoor and AnimateKit measure against it.
            var anim = new KitAnim { at = new Vector3(x, y, Depth * 0.5f), doorKey = key };
            var holder = Piece(root, name, anim.at, anim);
            // Only doors whose animator was wired are tracked, so a static door never opens and is
            // skipped by PassDoor and ClosedDoors.
            if (holder != null && anim.animator != null) { anim.holder = holder.transform; doors.Add(anim); }
            // The click reports the same door key the navigation uses.
            if (holder != null && anim.doorKey != null)
            {
                var col = holder.AddComponent<BoxCollider>();
                col.center = new Vector3(0, 1.1f, 0);
                col.size = new Vector3(0.6f, 2.2f, 1.6f);
                holder.AddComponent<DoorTag>().key = anim.doorKey;
            }
        }

        /// <summary>Closed doors and where their marker should show.</summary>
        public IEnumerable<(string key, Vector3 at)> ClosedDoors()
        {
            // Only tracked (animated) doors whose key is in the state's closed set are listed. The
            // marker floats 2.3 above the door's floor point.
            foreach (var d in doors)
                if (d.doorKey != null && S.closedDoors.Contains(d.doorKey))
                    yield return (d.doorKey, d.at + Vector3.up * 2.3f);
        }

        /// <summary>A floor with an opening for the elevator shaft, built from four strips around it.</summary>
        void HoledFloor(Transform root, Vector3 o, string style)
        {
            // Four strips frame an opening from x 3.05 to 4.95 and z 3.35 to 5.25. Its z centre of
            // 4.3 matches ShaftZ.
            void Strip(float x0, float x1, float z0, float z1)
            {
                Palette.Box("Floor", root, o + new Vector3((x0 + x1) * 0.5f, -0.1f, (z0 + z1) * 0.5f),
                    new Vector3(x1 - x0, 0.2f, z1 - z0), Palette.FloorMaterial(style, new Vector2(x1 - x0, z1 - z0)));
            }

            Strip(0f, 3.05f, 0f, Depth);        // left of the opening
            Strip(4.95f, CellW, 0f, Depth);     // right of the opening
            Strip(3.05f, 4.95f, 0f, 3.35f);     // in front of the opening
            Strip(3.05f, 4.95f, 5.25f, Depth);  // behind the opening
        }

        /// <summary>Elevator style alternates by column: Classic and Modern.</summary>
        static string ElevatorStyle(int x) => (x & 1) != 0 ? "Modern" : "Classic";

        /// <summary>
        /// The kit elevator: the landing floor with its shaft door, plus the pit at the bottom
        /// and the machine at the top of the shaft.
        /// </summary>
        void ElevatorKit(Transform root, ModuleInstance m, Vector3 o)
        {
            // Odd columns get Modern pieces and even columns Classic, so neighbouring shafts
            // differ.
            string style = ElevatorStyle(m.x);
            bool hasBelow = Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level - 1));
            bool hasAbove = Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level + 1));

            // Landing and shaft door; the door opens as the cabin arrives.
            var anim = new KitAnim { at = new Vector3(o.x + CellW * 0.5f, o.y, ShaftZ), column = m.x };
            if (Piece(root, $"Elevator_{style}_Floor", o, anim) != null && anim.animator != null) shaftDoors.Add(anim);

            // The pit is added only at the bottom of a stack of elevator rooms, and the machine
            // only at the top.
            if (!hasBelow) Piece(root, $"Elevator_{style}_Pit", o);
            if (!hasAbove) Piece(root, $"Elevator_{style}_Machine", o);
        }

        /// <summary>Window openings inside one module row, as XY rectangles.</summary>
        List<Rect> WindowHoles(ModuleInstance m, int row)
        {
            // Collects window rectangles in world x/y that cross the given row of the module.
            var holes = new List<Rect>();
            float yMin = (m.level + row) * LevelH, yMax = yMin + LevelH;
            foreach (var it in m.items)
            {
                var d = R.Item(it.def);
                // Only wall items with a kit window model cut holes, so without a kit the list is
                // always empty and the solid wall stays.
                if (d == null || d.placement != Placement.Wall || WindowModel(d.id) == null) continue;
                // Wall items use their d value as height on the wall.
                var c = WallCenter(m, it.gx, it.gy, d.w, d.d);
                // The rectangle is padded by 0.03 on every side. A 2-square window at Sq 0.5
                // becomes 1.06 wide.
                var r = new Rect(c.x - d.w * Sq * 0.5f - 0.03f, c.y - d.d * Sq * 0.5f - 0.03f,
                    d.w * Sq + 0.06f, d.d * Sq + 0.06f);
                // The overlap test is against this row's height band, so a window crossing two
                // rows cuts both.
                if (r.yMax > yMin && r.yMin < yMax) holes.Add(r);
            }
            return holes;
        }

        /// <summary>
        /// The back wall of a row with windows: the face is cut into vertical strips and
        /// horizontal bands around the openings, so the opening is a wall with a hole in it.
        /// </summary>
        void HoledWall(Transform root, ModuleInstance m, float x0, float rowY, List<Rect> holes,
            string pattern, Color tint)
        {
            // Builds the back wall as columns split at window edges. Each column is filled with
            // strips in the gaps between the openings it crosses.
            float x1 = x0 + m.width * CellW;
            // The row band is shifted down by 0.01.
            float y0 = rowY - 0.01f, y1 = rowY + LevelH - 0.01f;
            void Strip(float a, float b, float ya, float yb)
                => Palette.Box("Back wall", root, new Vector3((a + b) * 0.5f, (ya + yb) * 0.5f, Depth + 0.1f),
                    new Vector3(b - a, yb - ya, 0.2f), Palette.Wall(pattern, tint, new Vector2(b - a, yb - ya)));

            // Split the wall at every window edge and at both wall ends.
            var edges = new List<float> { x0, x1 };
            // Window edges are clamped to the wall ends, so a window hanging past the module
            // cannot add columns outside it.
            foreach (var h in holes) { edges.Add(Mathf.Clamp(h.xMin, x0, x1)); edges.Add(Mathf.Clamp(h.xMax, x0, x1)); }
            // Sorting and removing duplicates gives the ordered cut positions across the wall.
            edges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(edges), v => v));
            for (int i = 0; i + 1 < edges.Count; i++)
            {
                float xa = edges[i], xb = edges[i + 1];
                // Columns narrower than 0.01 are skipped so that no sliver boxes are built.
                if (xb - xa < 0.01f) continue;
                // The openings this column crosses, as height spans, in bottom-to-top order.
                var cut = holes.Where(hole => hole.xMin < xb - 0.001f && hole.xMax > xa + 0.001f)
                               .Select(hole => (a: Mathf.Max(hole.yMin, y0), b: Mathf.Min(hole.yMax, y1)))
                               .Where(c => c.b > c.a).OrderBy(c => c.a).ToList();
                // Walking upward: for a row 0 to 3 with a hole 1 to 2, this emits strips 0 to 1
                // and 2 to 3. Max keeps overlapping holes from stepping back down.
                float y = y0;
                foreach (var (a, b) in cut)
                {
                    if (a > y + 0.01f) Strip(xa, xb, y, a);
                    y = Mathf.Max(y, b);
                }
                if (y1 > y + 0.01f) Strip(xa, xb, y, y1);
            }
        }

        /// <summary>
        /// Maps item def ids to preferred kit prop names. PropModel uses one only when the kit
        /// actually contains it.
        /// </summary>
        static readonly Dictionary<string, string> PropModels = new()
        {
            { "litter_box", "Prop_LitterBox" },
            { "litter_box_hooded", "Prop_LitterBox_Hooded" },
            { "litter_box_modern", "Prop_LitterBox_Modern" },
            { "table", "Prop_DiningTable" },
            { "water_dispenser", "Prop_WaterDispenser" },
            { "safe", "Prop_Safe" },
            { "cat_bed", "Prop_CatBed" },
            { "bath", "Prop_Bath" },
            { "shower", "Prop_Shower" },
            { "scratching_post", "Prop_ScratchingPost" },
            { "armchair", "Prop_Armchair" },
            { "plant", "Prop_Plant" },
            { "vase", "Prop_Vase" },
        };

        /// <summary>
        /// These ids get an animator even though they are neither water nor safe items.
        /// </summary>
        static readonly HashSet<string> LoopingProps = new()
        {
            "bath", "shower", "scratching_post", "plant", "vase", "litter_box_hooded", "litter_box_modern"
        };

        /// <summary>
        /// Maps wall item def ids to kit wall pieces, checked before the def's own model in
        /// WallProp.
        /// </summary>
        static readonly Dictionary<string, string> WallProps = new()
        {
            { "first_aid_kit", "Prop_FirstAidKit" },
            { "painting", "Prop_Painting" },
            { "lamp", "Prop_WallLamp" },
            { "clock", "Prop_Clock" },
        };

        /// <summary>A model to dress a bought floor piece with, if its kit art exists.</summary>
        string PropModel(string defId)
        {
            // The table is shown as a feeder whenever the kit has one.
            if (defId == "table" && Kit?.Find("Prop_Feeder") != null) return "Prop_Feeder";
            // The lookup order is the mapped name, then the def's own model. Wall items never fall
            // back to their own model here.
            if (defId != null && PropModels.TryGetValue(defId, out var named) && Kit?.Find(named) != null) return named;
            var def = R.Item(defId);
            return def == null || def.placement == Placement.Wall
                || def.model == null || Kit?.Find(def.model) == null ? null : def.model;
        }

        /// <summary>A model to hang on the wall in place of the greybox frame, if it exists.</summary>
        string WallProp(string defId)
        {
            // Same order as PropModel, except that only wall items may use their own model.
            if (defId != null && WallProps.TryGetValue(defId, out var named) && Kit?.Find(named) != null) return named;
            var def = R.Item(defId);
            return def == null || def.placement != Placement.Wall || def.model == null || Kit?.Find(def.model) == null
                ? null : def.model;
        }

        /// <summary>
        /// Returns the first node with the exact name in a depth-first walk, inactive ones
        /// included, or null.
        /// </summary>
        static Transform FindNode(GameObject go, string name)
        {
            if (go == null) return null;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>Where a cat stands to work a kit station; false when there is no station model.</summary>
        public bool StationStand(string itemId, out Vector3 at, out Vector3 facing, out Vector3 right)
        {
            at = facing = right = Vector3.zero;
            // stands is filled by BuildStationModel and cleared when the structure is rebuilt.
            if (itemId == null || !stands.TryGetValue(itemId, out var s) || s.node == null) return false;
            // The holder's forward is flattened. A forward pointing almost straight up or down
            // leaves nothing to face, so false is returned.
            var fwd = s.node.forward; fwd.y = 0;
            if (fwd.sqrMagnitude < 1e-4f) return false;
            fwd.Normalize();
            // The cat stands 0.25 beyond the station's scaled half depth. A half depth of 0.4 puts
            // the spot 0.65 from the holder.
            at = s.node.position + fwd * (s.half + 0.25f);
            // The cat faces back toward the station. right is the horizontal perpendicular of the
            // forward direction.
            facing = -fwd;
            right = Vector3.Cross(fwd, Vector3.up);
            return true;
        }

        /// <summary>Holds a column's cabin at a height, and the floor whose door opens (int.MinValue for none).</summary>
        public void SetLift(int column, float y, int openFloor) { liftY[column] = y; liftOpen[column] = openFloor; }

        /// <summary>
        /// The shared doorway between two squares, if one hangs there. Passing one swings it
        /// towards the direction of travel.
        /// </summary>
        public bool PassDoor(Vector3 from, Vector3 to, out Vector3 doorAt, out float swing, out bool opened)
        {
            doorAt = Vector3.zero; swing = 1; opened = false;
            KitAnim best = null;
            float bestGap = float.MaxValue;
            foreach (var d in doors)
            {
                if (d.animator == null) continue;
                // A positive product means both points lie on the same side of the door's x. From
                // 7 to 9 across a door at 8 gives -1 × 1 = -1, so the door counts.
                if ((from.x - d.at.x) * (to.x - d.at.x) > 0) continue;         // not the doorway being crossed
                // Accepts doors whose floor height is within 0.6 of from.y - 0.5, that is, from.y
                // between the door floor - 0.1 and + 1.1.
                if (Mathf.Abs(from.y - 0.5f - d.at.y) > 0.6f) continue;         // wrong floor
                // Among the doors crossed, the one nearest the step's z midpoint within 1.2 wins.
                float gap = Mathf.Abs((from.z + to.z) * 0.5f - d.at.z);
                if (gap > 1.2f || gap >= bestGap) continue;
                best = d; bestGap = gap;
            }
            if (best == null) return false;
            doorAt = best.at;
            // The swing direction is chosen only while the door is idle, so a door already moving
            // keeps its direction for the whole cycle.
            if (best.state == "Idle")
            {
                // Swing with the traveller; the panel is mirrored the same way, hinge and all.
                best.mirror = to.x > from.x ? 1f : -1f;
                if (best.holder != null)
                {
                    var s = best.holder.localScale;
                    // Flipping the holder's x scale mirrors the whole door, hinge included, toward
                    // the direction of travel.
                    best.holder.localScale = new Vector3(Mathf.Abs(s.x) * best.mirror, s.y, s.z);
                }
                opened = true;
            }
            // passAt keeps the door wanted for 0.7 s in AnimateKit. swing reports the direction
            // actually in use.
            best.passAt = Time.time; swing = best.mirror;
            return true;
        }

        /// <summary>Spawns a kit prop as a child of <paramref name="parent"/> and starts its idle clip.</summary>
        public GameObject SpawnKitProp(string name, Transform parent, Vector3 at)
        {
            // A KitAnim is always passed so that the prop's controller, if any, is wired.
            var anim = new KitAnim();
            var host = parent != null ? parent : transform;
            // With no parent, the prop goes under the view and `at` is treated as a world point
            // converted to the view's local space.
            var go = Piece(host, name, parent != null ? at : transform.InverseTransformPoint(at), anim);
            if (go == null) return null;
            // The parent's world scale is cancelled using its x component, so a parent at scale 2
            // gives the prop a scale of 0.5.
            if (parent != null) go.transform.localScale = Vector3.one / Mathf.Max(0.01f, parent.lossyScale.x);
            if (anim.animator != null && anim.lengths.Count > 0)
            {
                string idle = null;
                // If several clips end with "Idle", the last one enumerated is used.
                foreach (var k in anim.lengths.Keys) if (k.EndsWith("Idle")) idle = k;
                // The state played is the text after the last underscore, so a clip named X_Idle
                // plays state Idle.
                if (idle != null) anim.animator.Play(idle[(idle.LastIndexOf('_') + 1)..], 0, 0f);
            }
            return go;
        }

        /// <summary>
        /// Each entry stores the coin, its start and end points, and the time it starts moving.
        /// </summary>
        readonly List<(Transform t, Vector3 from, Vector3 to, float start)> coinPops = new();
        /// <summary>
        /// The index of the fuse light's material slot. It stays -1 for the greybox fuse, which
        /// recolours its whole renderer.
        /// </summary>
        int fuseSlot = -1;
        /// <summary>
        /// Whether room lamps are currently at lit intensity. Fuse compares it with the power state
        /// to detect changes.
        /// </summary>
        bool litState = true;

        public void CoinPop(Vector3 at, int count = 4)
        {
            // A small burst of coins rising from a point, staggered.
            for (int i = 0; i < count; i++)
            {
                var pop = SpawnKitProp("Prop_Coin", null, at);
                // A missing coin piece ends the burst at once, so no coins appear without kit art.
                if (pop == null) return;
                var spin = UnityEngine.Random.insideUnitCircle * 0.5f;
                // Each coin rises 0.9 to 1.3 and drifts up to 0.5 sideways. Starts are staggered
                // by 0.05 s per coin.
                coinPops.Add((pop.transform, at,
                    at + new Vector3(spin.x, 0.9f + UnityEngine.Random.value * 0.4f, spin.y * 0.3f),
                    Time.time + i * 0.05f));
            }
        }

        /// <summary>
        /// Moves each coin along an eased arc over 0.55 s and destroys it at the end. Iterating
        /// backwards lets finished entries be removed in place.
        /// </summary>
        void StepCoinPops()
        {
            for (int i = coinPops.Count - 1; i >= 0; i--)
            {
                var (t, from, to, start) = coinPops[i];
                float k = (Time.time - start) / 0.55f;
                // Coins destroyed elsewhere are dropped from the list as well.
                if (t == null || k >= 1f) { if (t != null) Destroy(t.gameObject); coinPops.RemoveAt(i); continue; }
                // Coins whose staggered start is still ahead are kept hidden at zero scale.
                if (k < 0f) { t.localScale = Vector3.zero; continue; }
                // The path eases out with 1 - (1 - k)², plus a sine bump of 0.25. At k 0.5 the
                // coin is three quarters of the way and at the peak of the bump.
                var pos = Vector3.Lerp(from, to, 1 - (1 - k) * (1 - k))
                          + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.25f);
                t.position = pos;
                // The scale rises quickly and shrinks late. At k 0.5 it is 1.6 × sin(0.65 × π/2) ×
                // 0.7 ≈ 0.96.
                t.localScale = Vector3.one * (1.6f * Mathf.Sin(Mathf.Min(1f, k * 1.3f) * Mathf.PI * 0.5f) * (1f - k * 0.6f));
                // Coins spin 720° per second about world up.
                t.Rotate(0f, 720f * Time.deltaTime, 0f, Space.World);
            }
        }

        /// <summary>
        /// Attack spots always count. Otherwise the id's hash modulo 20 selects poop for 12 of the
        /// 20 values.
        /// </summary>
        public static bool IsPoop(DirtSpot spot) => spot.attack || Mathf.Abs(spot.id.GetHashCode()) % 20 < 12;

        /// <summary>The kit prop for a dirt spot, or null to use the greybox patch.</summary>
        string DirtProp(DirtSpot spot)
        {
            if (Kit == null) return null;
            int roll = Mathf.Abs(spot.id.GetHashCode()) % 20;
            string name = IsPoop(spot) ? "Prop_Poop" : roll < 17 ? "Prop_TunaCan" : "Prop_TunaCans";
            return Kit.Find(name) == null ? null : name;
        }

        /// <summary>The kit window model for a "window_..." item, if it exists.</summary>
        string WindowModel(string defId)
        {
            if (defId == null || !defId.StartsWith("window_") || Kit == null) return null;
            string name = "Window_" + char.ToUpperInvariant(defId[7]) + defId.Substring(8);
            return Kit.Find(name) == null ? null : name;
        }

        /// <summary>
        /// Per-frame state for kit props: doors, shaft doors, feeders, water, safes, litter boxes,
        /// chained item clips, scratching posts, clocks and portals.
        /// </summary>
        void AnimateKit()
        {
            float now = Time.time;
            foreach (var d in doors)
            {
                // A door stays wanted for 0.7 s after PassDoor. A cat nearby only holds open a
                // door that is already moving, so an idle door opens only when something passes
                // it.
                bool near = now - d.passAt < 0.7f
                            || d.state != "Idle" && game.Crowd != null
                               && game.Crowd.AnyCatNear(d.at + Vector3.up * 0.5f, StairX0, 1.3f, StairZ0);
                // A door whose key is closed in state is never wanted, so it swings shut even
                // while cats are near.
                if (d.doorKey != null && S.closedDoors.Contains(d.doorKey)) near = false;
                StepDoor(d, near, now);
            }
            foreach (var d in shaftDoors)
            {
                // While a column is summoned, its doors follow the requested open floor. Otherwise
                // a door opens when the kit cabin is within 0.35 of its landing.
                bool open = liftOpen.TryGetValue(d.column, out var floor)
                    ? floor != int.MinValue && Mathf.Abs(floor * LevelH - d.at.y) < 0.5f
                    : cabinOfColumn.TryGetValue(d.column, out var cabin) && cabin != null
                      && Mathf.Abs(cabin.position.y - d.at.y) < 0.35f;
                StepDoor(d, open, now);
            }
            AnimateFeeders();
            foreach (var w in waterAnims)
            {
                // The probe point is 0.7 in front of the dispenser. The clip changes only on a
                // transition and only to a clip the model has.
                string want = game.Crowd != null
                    && game.Crowd.AnyCatNear(w.at + Vector3.up * 0.5f + Vector3.back * 0.7f, 0.8f, 1.2f, 0.7f) ? "Drink" : "Idle";
                if (w.animator != null && w.state != want && w.lengths.ContainsKey(want))
                {
                    w.animator.CrossFadeInFixedTime(want, 0.2f);
                    w.state = want;
                }
            }
            // Safes open for as long as the current attack is a theft.
            foreach (var s in safeAnims)
                StepDoor(s, S.attack != null && S.attack.kind == "theft", now);
            foreach (var (a, hooded) in litterAnims)
            {
                if (a.animator == null) continue;
                bool inside = game.Crowd != null && game.Crowd.AnyCatNear(a.at + Vector3.up * 0.2f, 0.35f, 0.5f, 0.3f);
                // The litter box reacts only when occupancy changes. Hooded boxes play Enter or
                // Exit, and other boxes play Clean when a cat leaves.
                if (inside != a.busy)
                {
                    a.busy = inside;
                    if (hooded) Play(a, inside ? "Enter" : "Exit", "Idle", now);
                    else if (!inside) Play(a, "Clean", "Idle", now);
                }
                else if (a.state != "Idle" && now >= a.until)
                {
                    a.animator.CrossFadeInFixedTime("Idle", 0.15f);
                    a.state = "Idle";
                }
            }
            // Plays the follow-up clip stored by PlayItem once the first clip's time is up, then
            // clears it so it plays only once.
            foreach (var a in itemAnims.Values)
            {
                if (a.then == null || a.animator == null || now < a.until) continue;
                if (a.lengths.ContainsKey(a.then))
                {
                    a.animator.CrossFadeInFixedTime(a.then, 0.2f);
                    a.state = a.then;
                }
                a.then = null;
            }
            // Hit plays on the frame a cat arrives. busy remembers the last frame's proximity, so
            // a cat standing still does not retrigger it.
            foreach (var p in postAnims)
            {
                if (p.animator == null) continue;
                bool near = game.Crowd != null && game.Crowd.AnyCatNear(p.at + Vector3.up * 0.3f, 0.8f, 0.6f, 0.8f);
                if (near && !p.busy) Play(p, "Hit", "Idle", now);
                else if (p.state != "Idle" && now >= p.until)
                {
                    p.animator.CrossFadeInFixedTime("Idle", 0.2f);
                    p.state = "Idle";
                }
                p.busy = near;
            }

            // Clock hands follow game time.
            double hours = S.gameHours % 24;
            float minuteAngle = (float)(hours % 1) * 360f;
            float hourAngle = (float)(hours % 12) / 12f * 360f;
            foreach (var (hour, hourW, min, minW) in clocks)
            {
                if (hour == null || min == null) continue;
                // The angles are applied on top of each hand's rest rotation, captured when the
                // clock was built.
                hour.rotation = Quaternion.AngleAxis(hourAngle, Vector3.back) * hourW;
                min.rotation = Quaternion.AngleAxis(minuteAngle, Vector3.back) * minW;
            }

            // A portal with a cat nearby plays Activate, then waits its clip length plus 1.5 s
            // before it can fire again.
            foreach (var p in portalAnims)
            {
                if (p.animator == null || now < p.until || game.Crowd == null) continue;
                if (game.Crowd.AnyCatNear(p.at + Vector3.up * 0.5f, 0.9f, 1.2f, 0.9f) && p.lengths.TryGetValue("Activate", out var len))
                {
                    p.animator.Play("Activate", 0, 0f);
                    p.until = now + len + 1.5f;
                }
            }
        }

        /// <summary>Food bowls show their servings, easing towards the current fill.</summary>
        void AnimateFeeders()
        {
            foreach (var (item, dry, tuna, crunch, splash) in feeders)
            {
                int capacity = Pantry.CapacityOf(R, item);
                // Target fill is servings over capacity, clamped to 0 to 1. Zero capacity always
                // shows empty.
                float target = capacity > 0 ? Mathf.Clamp01((float)item.servings / capacity) : 0f;
                bool kibble = item.food == null || item.food == "kibble";
                if (shownFeed.TryGetValue(item.id, out var shown))
                {
                    // With no food type set, the bowl keeps the type it last showed, so it drains
                    // with the same look.
                    if (item.food == null) kibble = shown.dry;
                }
                else shown = (target, kibble);
                // The shown level moves at most 0.5 per second, so a full bowl visually empties in
                // 2 s.
                float level = Mathf.MoveTowards(shown.shown, target, Time.deltaTime * 0.5f);
                shownFeed[item.id] = (level, kibble);
                bool any = level > 0.003f;
                if (dry != null)
                {
                    dry.enabled = any && kibble;
                    // Blend shape 0 carries the fill, and its weight runs 0 to 100.
                    if (dry.sharedMesh != null && dry.sharedMesh.blendShapeCount > 0) dry.SetBlendShapeWeight(0, level * 100f);
                }
                if (tuna != null)
                {
                    tuna.enabled = any && !kibble;
                    if (tuna.sharedMesh != null && tuna.sharedMesh.blendShapeCount > 0) tuna.SetBlendShapeWeight(0, level * 100f);
                }
                // Crumbs and tail details appear only above 70% full.
                if (crunch != null) crunch.enabled = any && kibble && level > 0.7f;
                if (splash != null) splash.enabled = any && !kibble && level > 0.7f;
            }
        }

        /// <summary>Opens a door while it is wanted, closes it afterwards, and settles finished clips.</summary>
        static void StepDoor(KitAnim d, bool near, float now)
        {
            if (d.animator == null) return;
            if (near) d.lastNear = now;
            // A door stays wanted for 0.8 s after its last near signal, which smooths gaps in the
            // proximity checks.
            bool wanted = now - d.lastNear < 0.8f;
            // While a clip is playing nothing changes, so a door finishes opening before it can
            // start closing.
            if (now < d.until) return;
            if (wanted && (d.state == "Idle" || d.state == "Close")) { Play(d, "Open", "Opened", now); return; }
            if (!wanted && (d.state == "Opened" || d.state == "Open")) { Play(d, "Close", "Idle", now); return; }
            // Open and Close are settled into their resting states once their time is up.
            if (d.state == "Open") { d.state = "Opened"; d.animator.Play("Opened", 0, 0f); return; }
            if (d.state == "Close") { d.state = "Idle"; d.animator.Play("Idle", 0, 0f); return; }
            // A rattle from RattleDoor ends back at Idle.
            if (d.state == "Locked")
            {
                d.state = "Idle";
                d.animator.CrossFadeInFixedTime("Idle", 0.15f);
            }
        }

        /// <summary>
        /// Does nothing when the model has no such clip. The `then` argument is not stored here;
        /// callers that chain a clip set KitAnim.then themselves.
        /// </summary>
        static void Play(KitAnim d, string clip, string then, float now)
        {
            if (!d.lengths.TryGetValue(clip, out var len)) return;
            d.animator.Play(clip, 0, 0f);
            d.state = clip;
            d.until = now + len;
        }

        /// <summary>Plays a clip on a placed item's model, then moves on to <paramref name="then"/>.</summary>
        public void PlayItem(string itemId, string clip, string then)
        {
            if (itemId == null || !itemAnims.TryGetValue(itemId, out var anim) || anim.animator == null) return;
            // When the model lacks the clip, the follow-up is shown at once if it exists.
            if (!anim.lengths.ContainsKey(clip))
            {
                if (then != null && anim.lengths.ContainsKey(then))
                {
                    anim.animator.CrossFadeInFixedTime(then, 0.2f);
                    anim.state = then;
                }
                return;
            }
            Play(anim, clip, then, Time.time);
            anim.then = then;
        }

        /// <summary>The lobby square at the street door.</summary>
        public Vector2Int FrontDoorSquare(ModuleInstance lobby)
        {
            var grid = DecorLogic.Grid(R, lobby);
            return new Vector2Int(0, Mathf.Clamp(Mathf.FloorToInt(Depth * 0.5f / Sq), 0, grid.D - 1));
        }

        /// <summary>Greybox side wall per row, with a doorway where the side has a door.</summary>
        void SideWall(Transform root, ModuleInstance m, int side, Vector3 o, float h, Color color)
        {
            for (int lvl = m.level; lvl < m.level + m.height; lvl++)
            {
                // Uses the same door rule as the kit shell, including the lobby's street exit on
                // the ground row.
                bool door = PlotLogic.HasDoor(R, S, m, side, lvl) || side < 0 && m.def == "lobby" && lvl == m.level;
                // The wall sits 0.1 outside the module edge on its side.
                float x = side < 0 ? o.x - 0.1f : o.x + m.width * CellW + 0.1f;
                float y = o.y + (lvl - m.level) * LevelH;
                float rowH = LevelH;
                if (!door)
                {
                    Palette.Box("Side wall", root, new Vector3(x, y + rowH * 0.5f, Depth * 0.5f),
                        new Vector3(0.2f, rowH, Depth), color);
                    continue;
                }
                // The doorway is 1.1 wide, centred in depth, with a lintel above 1.5.
                float z0 = Depth * 0.5f - 0.55f, z1 = Depth * 0.5f + 0.55f;
                float doorH = 1.5f;
                // Front and back pieces fill z 0 to z0 and z1 to Depth around the opening.
                Palette.Box("Side wall front", root, new Vector3(x, y + rowH * 0.5f, z0 * 0.5f),
                    new Vector3(0.2f, rowH, z0), color);
                Palette.Box("Side wall back", root, new Vector3(x, y + rowH * 0.5f, (z1 + Depth) * 0.5f),
                    new Vector3(0.2f, rowH, Depth - z1), color);
                Palette.Box("Lintel", root, new Vector3(x, y + (doorH + rowH) * 0.5f, (z0 + z1) * 0.5f),
                    new Vector3(0.2f, rowH - doorH, z1 - z0), color);
            }
        }

        /// <summary>Puts the room's wallpaper on the greybox back wall, side walls and lintels.</summary>
        void ApplyWallpaper(Transform root, ModuleInstance m)
        {
            // Only the root's direct children are visited, matched by the names the greybox
            // builders gave them.
            var (pattern, tint) = WallLook(m);
            foreach (Transform t in root)
            {
                bool back = t.name == "Back wall";
                if (!back && !t.name.StartsWith("Side wall") && t.name != "Lintel") continue;
                var s = t.localScale;
                // Back walls tile by their x/y size. Side walls and lintels are thin in x, so
                // their z/y size is used instead.
                t.GetComponent<Renderer>().sharedMaterial =
                    Palette.Wall(pattern, tint, back ? new Vector2(s.x, s.y) : new Vector2(s.z, s.y));
            }
        }

        /// <summary>Greybox roof slab unless modules cover the whole width above.</summary>
        void Roof(Transform root, ModuleInstance m, Vector3 o, float w, float h)
        {
            // The roof is skipped only when every column directly above the room is occupied.
            bool covered = true;
            for (int x = m.x; x < m.x + m.width; x++)
                if (PlotLogic.ModuleAt(S, x, m.level + m.height) == null) covered = false;
            if (!covered)
                Palette.Box("Roof", root, o + new Vector3(w * 0.5f, h + 0.1f, Depth * 0.5f),
                    new Vector3(w, 0.2f, Depth), Palette.Slab);
        }

        /// <summary>
        /// Lamps are point lights named "Lamp" at intensity 2.6, the lit value that power and
        /// breakdown handling restore.
        /// </summary>
        void Lamp(Transform root, Vector3 local)
        {
            var light = new GameObject("Lamp").AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.transform.localPosition = local;
            light.type = LightType.Point;
            light.color = Palette.Hex("#ffd9a8");
            light.intensity = 2.6f;
            light.range = 7.5f;
            light.shadows = LightShadows.None;
        }

        /// <summary>Greybox staircase: landings, a gallery with a rail, and twelve steps.</summary>
        void BuildStairs(Transform root, ModuleInstance m, Vector3 o, float w, float h)
        {
            var wallColor = Palette.Hex(m.wallColor);
            float landing = LevelH;
            Palette.Box("Floor", root, o + new Vector3(w * 0.5f, -0.1f, Depth * 0.5f),
                new Vector3(w, 0.2f, Depth), Palette.FloorMaterial(m.floorStyle ?? Palette.DefaultFloor(m), new Vector2(w, Depth)));
            Palette.Box("Back wall", root, o + new Vector3(w * 0.5f, h * 0.5f, Depth + 0.1f),
                new Vector3(w, h, 0.2f), wallColor);
            SideWall(root, m, -1, o, h, wallColor);
            SideWall(root, m, 1, o, h, wallColor);
            // The left landing covers x 0 to StairX0, and the right landing covers StairX1 to the
            // room width.
            Palette.Box("Landing left", root, o + new Vector3(0.8f, landing - 0.1f, Depth * 0.5f),
                new Vector3(StairX0, 0.2f, Depth), Palette.FloorMaterial("wood", new Vector2(StairX0, Depth)));
            Palette.Box("Landing right", root, o + new Vector3((StairX1 + w) * 0.5f, landing - 0.1f, Depth * 0.5f),
                new Vector3(w - StairX1, 0.2f, Depth), Palette.FloorMaterial("wood", new Vector2(w - StairX1, Depth)));
            // The gallery covers the back of the room from GalleryZ0 to Depth, at landing height.
            Palette.Box("Gallery", root, o + new Vector3(w * 0.5f, landing - 0.1f, (GalleryZ0 + Depth) * 0.5f),
                new Vector3(w, 0.2f, Depth - GalleryZ0), Palette.FloorMaterial("wood", new Vector2(w, Depth - GalleryZ0)));
            // The rail is 4.8 long, matching StairX1 - StairX0.
            Palette.Box("Rail", root, o + new Vector3(w * 0.5f, landing + 0.55f, GalleryZ0),
                new Vector3(4.8f, 0.06f, 0.06f), Palette.Stair);
            // Twelve 0.4 treads span StairX0 to StairX1 exactly. Each step is a solid block from
            // the floor, so with LevelH 3 the last one is 3 tall and meets the landing.
            float tread = 0.4f, rise = landing / 12f;
            for (int i = 0; i < 12; i++)
                Palette.Box("Step", root, o + new Vector3(StairX0 + (i + 0.5f) * tread, (i + 1) * rise * 0.5f, 2.4f),
                    new Vector3(tread + 0.02f, (i + 1) * rise, 2f), Palette.Stair);
            Roof(root, m, o, w, h);
            Lamp(root, o + new Vector3(w * 0.5f, landing - 0.5f, Depth * 0.55f));
            Lamp(root, o + new Vector3(w * 0.5f, h - 0.4f, Depth * 0.55f));
        }

        /// <summary>Greybox elevator: a glass shaft with rails, a pit at the bottom and a machine at the top.</summary>
        void BuildElevator(Transform root, ModuleInstance m, Vector3 o, float w, float h)
        {
            var wallColor = Palette.Hex(m.wallColor);
            bool hasBelow = Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level - 1));
            bool hasAbove = Navigation.IsElevator(R, PlotLogic.ModuleAt(S, m.x, m.level + 1));
            Palette.Box("Floor", root, o + new Vector3(w * 0.5f, -0.1f, Depth * 0.5f),
                new Vector3(w, 0.2f, Depth), Palette.FloorMaterial(m.floorStyle ?? Palette.DefaultFloor(m), new Vector2(w, Depth)));
            Palette.Box("Back wall", root, o + new Vector3(w * 0.5f, h * 0.5f, Depth + 0.1f),
                new Vector3(w, h, 0.2f), wallColor);
            SideWall(root, m, -1, o, h, wallColor);
            SideWall(root, m, 1, o, h, wallColor);
            var shaft = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The shaft cube's collider is destroyed, so clicks reach the module trigger instead.
            Destroy(shaft.GetComponent<Collider>()); shaft.name = "Shaft";
            shaft.transform.SetParent(root, false);
            shaft.transform.localPosition = o + new Vector3(w * 0.5f, h * 0.5f, ShaftZ);
            shaft.transform.localScale = new Vector3(2.6f, h, 2.6f);
            shaft.GetComponent<Renderer>().sharedMaterial = Palette.Glass();
            // Two rails stand at the shaft's front corners, 1.3 either side of centre.
            foreach (float dx in new[] { -1.3f, 1.3f })
                Palette.Box("Rail", root, o + new Vector3(w * 0.5f + dx, h * 0.5f, ShaftZ - 1.3f),
                    new Vector3(0.12f, h, 0.12f), Palette.Outline);
            if (!hasBelow)
                Palette.Box("Pit", root, o + new Vector3(w * 0.5f, 0.02f, ShaftZ),
                    new Vector3(2.6f, 0.06f, 2.6f), Palette.Outline);
            if (!hasAbove)
                Palette.Box("Machine", root, o + new Vector3(w * 0.5f, h - 0.25f, ShaftZ),
                    new Vector3(2.6f, 0.4f, 2.6f), Palette.Outline);
            Roof(root, m, o, w, h);
            Lamp(root, o + new Vector3(w * 0.5f, h - 0.4f, Depth * 0.4f));
        }

        /// <summary>Cleaning robots wander between their corners and face their way of travel.</summary>
        void AnimateRobots()
        {
            foreach (var (t, a, b, phase) in robots)
            {
                if (t == null) continue;
                float time = Time.time * 0.08f + phase;
                float kx = 0.5f + 0.5f * Mathf.Sin(time * 2.1f);
                float kz = 0.5f + 0.5f * Mathf.Sin(time * 3.3f + 1.3f);
                var next = new Vector3(Mathf.Lerp(a.x, b.x, kx), a.y, Mathf.Lerp(a.z, b.z, kz));
                var step = next - t.position;
                t.position = next;
                // Robots turn only when they actually moved, because LookRotation needs a non-zero
                // direction.
                if (step.sqrMagnitude > 1e-6f)
                    t.rotation = Quaternion.LookRotation(new Vector3(step.x, 0f, step.z), Vector3.up);
            }
        }

        /// <summary>One cabin per elevator shaft, travelling between its lowest and highest finished module.</summary>
        void BuildCabins()
        {
            foreach (var m in S.modules)
            {
                if (!Navigation.IsElevator(R, m) || m.buildHoursLeft > 0) continue;
                var below = PlotLogic.ModuleAt(S, m.x, m.level - 1);
                // A finished elevator directly below means this room is not the bottom of its
                // stack. That stack's cabin is built from its lowest room.
                if (Navigation.IsElevator(R, below) && below.buildHoursLeft <= 0) continue; // not the bottom of the shaft
                int top = m.level;
                var next = PlotLogic.ModuleAt(S, m.x, top + 1);
                // Climbs while finished elevator rooms continue. Rooms at levels 0, 1 and 2 in one
                // column give a single cabin from 0 to 2.
                while (Navigation.IsElevator(R, next) && next.buildHoursLeft <= 0)
                {
                    top++;
                    next = PlotLogic.ModuleAt(S, m.x, top + 1);
                }
                var cabin = Kit != null
                    ? Piece(structure, $"Elevator_{ElevatorStyle(m.x)}_Cabin", new Vector3((m.x + 0.5f) * CellW, m.level * LevelH, ShaftZ))
                    : null;
                if (cabin != null)
                {
                    // Kit cabins rest on the floor, with base offset 0. The column phase staggers
                    // cabins in different shafts.
                    cabins.Add((cabin.transform, m.level * LevelH, top * LevelH, m.x * 0.37f, m.x, 0f));
                    // Only kit cabins are registered by column, and AnimateKit uses them to open
                    // landing doors.
                    cabinOfColumn[m.x] = cabin.transform;
                }
                else
                {
                    var box = Palette.Box("Cabin", structure, new Vector3((m.x + 0.5f) * CellW, m.level * LevelH + 1.3f, ShaftZ),
                        new Vector3(2.2f, 2.6f, 2.2f), Palette.Cabin);
                    // The greybox cabin's centre is raised 1.3, half its height. The same offset
                    // is stored as baseY and added to summoned heights.
                    cabins.Add((box.transform, m.level * LevelH + 1.3f, top * LevelH + 1.3f, m.x * 0.37f, m.x, 1.3f));
                }
            }
        }

        /// <summary>
        /// Static, so the water materials are created once and shared by every view.
        /// </summary>
        static Material waterSurface, waterRipple;

        /// <summary>
        /// Swaps opaque flood materials for translucent copies based on the GreyboxGhost material.
        /// </summary>
        static void SeeThroughWater(GameObject flood)
        {
            if (waterSurface == null)
            {
                // Without the source material nothing is swapped and the flood keeps its imported
                // look.
                var src = Resources.Load<Material>("Materials/GreyboxGhost");
                if (src == null) return;
                waterSurface = new Material(src) { name = "Flood water (see-through)" };
                waterSurface.SetColor("_BaseColor", new Color(0.42f, 0.70f, 0.95f, 0.42f));
                waterRipple = new Material(src) { name = "Flood ripple (see-through)" };
                waterRipple.SetColor("_BaseColor", new Color(0.88f, 0.96f, 1f, 0.6f));
            }
            foreach (var r in flood.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                bool hit = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Materials at render queue 2900 or above are treated as already translucent
                    // and left as they are.
                    if (mats[i] == null || mats[i].renderQueue >= 2900) continue; // already see-through
                    // Surface materials are matched by the name FloodWater, and ripples or bubbles
                    // by name, to pick the two tints.
                    if (mats[i].name.Contains("FloodWater")) { mats[i] = waterSurface; hit = true; }
                    else if (mats[i].name.Contains("Ripple") || mats[i].name.Contains("Bubble")) { mats[i] = waterRipple; hit = true; }
                }
                if (hit) r.sharedMaterials = mats;
            }
        }

        GameObject fuse;
        Renderer fuseLight;
        KitAnim fuseAnim;

        /// <summary>
        /// Creates the lobby breaker box on first need and keeps it and the room lamps in step with
        /// the power state every frame.
        /// </summary>
        void Fuse()
        {
            var lobby = Navigation.Lobby(S);
            // Without a lobby the box is neither built nor updated.
            if (lobby == null) return;
            if (fuse == null)
            {
                // Breaker box on the lobby wall.
                fuseAnim = new KitAnim();
                // The box sits under the view, not under structure, so it survives rebuilds and is
                // created only once.
                fuse = Piece(transform, "Prop_FuseBox", Vector3.zero, fuseAnim);
                if (fuse != null)
                {
                    var c = fuse.AddComponent<BoxCollider>();
                    c.center = new Vector3(0, 0, 0.12f);
                    c.size = new Vector3(0.6f, 0.92f, 0.3f);
                    fuse.AddComponent<FuseTag>();
                    // The status light slot, found by material.
                    foreach (var r in fuse.GetComponentsInChildren<Renderer>(true))
                    {
                        var mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                            if (mats[i] != null && mats[i].name.StartsWith("M_Prop_FuseLight")) { fuseLight = r; fuseSlot = i; }
                    }
                }
                else // greybox fallback
                {
                    // The greybox box has no animator, and fuseSlot stays -1, so the whole light
                    // renderer is recoloured.
                    fuseAnim = null;
                    fuse = Palette.Box("Fuse box", transform, Vector3.zero, new Vector3(0.6f, 0.8f, 0.2f), Palette.Hex("#8a8f96"), interactive: true);
                    fuse.AddComponent<FuseTag>();
                    fuseLight = Palette.Box("Fuse light", fuse.transform, new Vector3(0, 0.32f, -0.6f), new Vector3(0.3f, 0.15f, 0.5f), Color.green).GetComponent<Renderer>();
                }
            }
            // Repositioned every frame so it follows the lobby. The kit piece sits on the back
            // wall and the box 0.15 in front of it.
            fuse.transform.position = FloorOrigin(lobby) + new Vector3(CellW - 0.6f, 2.2f, fuseAnim != null ? Depth : Depth - 0.15f);
            // The status light: red during a power cut, green otherwise.
            var status = Palette.Solid(S.powerCut ? Palette.Hex("#ff3b3b") : Palette.Hex("#3bd16f"));
            if (fuseLight != null && fuseSlot >= 0)
            {
                var mats = fuseLight.sharedMaterials;
                // Assigns the material array only when the slot's material differs.
                if (mats[fuseSlot] != status) { mats[fuseSlot] = status; fuseLight.sharedMaterials = mats; }
            }
            else if (fuseLight != null) fuseLight.sharedMaterial = status;

            if (fuseAnim?.animator != null)
            {
                // The box switches between Blackout and Idle, if the model has those clips.
                string want = S.powerCut ? "Blackout" : "Idle";
                if (fuseAnim.state != want && fuseAnim.lengths.ContainsKey(want))
                {
                    fuseAnim.animator.CrossFadeInFixedTime(want, 0.2f);
                    fuseAnim.state = want;
                }
            }

            // Room lamps follow the power switch.
            bool lit = !S.powerCut;
            if (lit != litState)
            {
                litState = lit;
                foreach (var l in structure.GetComponentsInChildren<Light>(true))
                    if (l.name == "Lamp") l.intensity = lit ? 2.6f : 0.3f;
            }
        }

        /// <summary>The colour for a portal: portals with the same link share a colour.</summary>
        Color PortalColour(ItemInstance item)
        {
            // Pair indices cycle through the four pair colours, so a fifth pair reuses the first
            // colour.
            int index = PortalPairIndex(item);
            if (index >= 0) return PairColours[index % PairColours.Length];
            return Palette.Hex("#8f8a99"); // unlinked: neutral
        }

        /// <summary>
        /// Numbers portal pairs in a stable order so both ends of a link get the same index.
        /// </summary>
        int PortalPairIndex(ItemInstance item)
        {
            // Unlinked portals have no pair.
            if (item.link == null) return -1;
            // Each linked portal is keyed by the ordinally smaller of its own id and its link, so
            // both ends give one key. Sorting by length, then ordinally, puts p2 before p10.
            var ids = S.modules
                .SelectMany(mm => mm.items)
                .Where(i => i.link != null && R.Item(i.def)?.kind == ItemKind.Portal)
                .Select(i => string.CompareOrdinal(i.id, i.link) < 0 ? i.id : i.link)
                .Distinct().OrderBy(id => id.Length).ThenBy(id => id, StringComparer.Ordinal).ToList();
            string key = string.CompareOrdinal(item.id, item.link) < 0 ? item.id : item.link;
            // IndexOf gives -1 when the key is not among the portal pairs, and that is clamped to
            // 0.
            return Mathf.Max(0, ids.IndexOf(key));
        }

        /// <summary>
        /// Moves cabins: a summoned column is held where it was asked to be, and otherwise the
        /// cabin rides between bottom and top while services run.
        /// </summary>
        void AnimateCabins()
        {
            foreach (var c in cabins)
            {
                // A single-room shaft has fromY equal to toY and never moves, not even when
                // summoned.
                if (c.t == null || c.fromY >= c.toY) continue;
                var p = c.t.position;
                // A summoned cabin sits at the requested height.
                if (liftY.TryGetValue(c.column, out var summoned))
                {
                    // A summoned height is a floor height. baseY lifts greybox cabins by their
                    // half height.
                    c.t.position = new Vector3(p.x, summoned + c.baseY, p.z);
                    continue;
                }
                // PingPong at 0.18 per second takes about 5.6 s per direction. With services off,
                // every cabin rests at its bottom.
                float k = S.servicesOn ? Mathf.SmoothStep(0, 1, Mathf.PingPong(Time.time * 0.18f + c.phase, 1f)) : 0f;
                c.t.position = new Vector3(p.x, Mathf.Lerp(c.fromY, c.toY, k), p.z);
            }
        }

        /// <summary>
        /// Builds one item by placement, choosing a kit model when one exists and a box otherwise,
        /// then tags it for clicks and registers it by id.
        /// </summary>
        void BuildItem(Transform root, ModuleInstance m, ItemInstance item)
        {
            var def = R.Item(item.def);
            if (def == null) return;
            // Rotation swaps the footprint's width and depth for odd quarter turns.
            DecorLogic.Footprint(def, item.rot, out int fw, out int fd);
            var color = Palette.Hex(def.color);
            GameObject go;
            switch (def.placement)
            {
                case Placement.Wall: // wall pieces
                {
                    // Kit windows are only found when the kit exists, so Kit is non-null inside
                    // this branch.
                    if (WindowModel(def.id) != null)
                    {
                        // Kit window: its background renderers show the item's scenery texture,
                        // set per copy through a property block.
                        var center = WallCenter(m, item.gx, item.gy, fw, fd);
                        go = Piece(root, WindowModel(def.id), new Vector3(center.x, center.y, Depth));
                        // Items without a skin show the bg_garden scenery.
                        var skin = Kit.SceneryTexture(item.skin ?? "bg_garden");
                        // A property block sets the texture per renderer without changing the
                        // shared material, so each window shows its own scenery.
                        var mpb = new MaterialPropertyBlock();
                        foreach (var r in go.GetComponentsInChildren<Renderer>())
                            if (r.name.StartsWith("Background") && skin != null)
                            {
                                r.GetPropertyBlock(mpb);
                                mpb.SetTexture("_BaseMap", skin);
                                r.SetPropertyBlock(mpb);
                            }
                        // The collider spans the window's footprint on the wall, 0.5 deep around
                        // the pivot.
                        go.AddComponent<BoxCollider>().size = new Vector3(fw * Sq, fd * Sq, 0.5f);
                        break;
                    }
                    if (WallProp(def.id) != null)
                    {
                        // Kit wall piece on the back wall, with a click collider in front of it.
                        var pos = WallCenter(m, item.gx, item.gy, fw, fd);
                        // The KitAnim wires the piece's controller if it has one. Wall pieces are
                        // not added to any per-frame list.
                        var anim = new KitAnim { at = pos };
                        go = Piece(root, WallProp(def.id), new Vector3(pos.x, pos.y, Depth), anim);
                        var wc = go.AddComponent<BoxCollider>();
                        // The collider sits 0.12 in front of the pivot on the wall, so clicks land
                        // on the piece's face.
                        wc.center = new Vector3(0, 0, 0.12f);
                        wc.size = new Vector3(fw * Sq, fd * Sq, 0.25f);
                        if (def.id == "lamp")
                        {
                            // Warm pool of light at the lamp head on the wall.
                            var head = FindNode(go, "Light_Lamp");
                            var lampLight = new GameObject("Wall lamp light").AddComponent<Light>();
                            // The light hangs from the lamp head node. Without one it sits 0.2 up
                            // and 0.2 out from the pivot.
                            lampLight.transform.SetParent(head != null ? head : go.transform, false);
                            if (head == null) lampLight.transform.localPosition = new Vector3(0, 0.2f, 0.2f);
                            lampLight.type = LightType.Point;
                            lampLight.color = Palette.Hex("#ffd98a");
                            lampLight.intensity = 1.6f;
                            lampLight.range = 3.5f;
                            lampLight.shadows = LightShadows.None;
                        }
                        else if (def.id == "clock")
                        {
                            // The clock hands are driven by game time.
                            var hour = FindNode(go, "Hand_Hour");
                            var min = FindNode(go, "Hand_Minute");
                            // The current hand rotations are saved as the rest pose. AnimateKit
                            // rotates from them by game time.
                            if (hour != null && min != null)
                                clocks.Add((hour, hour.rotation, min, min.rotation));
                        }
                        break;
                    }
                    // Greybox frame: 90% of the footprint and 0.1 thick, centred on the wall
                    // point.
                    go = Palette.Box(def.name, root, WallCenter(m, item.gx, item.gy, fw, fd),
                        new Vector3(fw * Sq * 0.9f, fd * Sq * 0.9f, 0.1f), color, interactive: true);
                    break;
                }
                case Placement.OnItem: // stacked on top of its host item
                {
                    // The host item's height sets the stacking base. With several matches the last
                    // wins, and with no host the item sits on the floor.
                    float bedY = 0;
                    foreach (var h in m.items) if (h.id == item.hostId)
                        bedY = R.Item(h.def)?.h ?? 0;
                    var c = FootprintCenter(m, item.gx, item.gy, fw, fd);
                    // The item is centred half its own height above the host's top, at 60% of the
                    // footprint.
                    go = Palette.Box(def.name, root, c + Vector3.up * (bedY + def.h * 0.5f),
                        new Vector3(fw * Sq * 0.6f, def.h, fd * Sq * 0.6f), color, interactive: true);
                    break;
                }
                case Placement.Rug:
                case Placement.Ceiling:
                {
                    // Flat floor pieces, or pieces hanging from the ceiling with a light below them.
                    var at = FootprintCenter(m, item.gx, item.gy, fw, fd);
                    bool hanging = def.placement == Placement.Ceiling;
                    // Ceiling items are positioned from the ceiling. Rugs stay on the floor.
                    if (hanging) at += Vector3.up * CeilingHeight(m);
                    string model = def.model == null || Kit?.Find(def.model) == null ? null : def.model;
                    if (model != null)
                    {
                        // The model's yaw follows the item's rotation in quarter turns on top of
                        // the default 180°.
                        go = Piece(root, model, at, null, 180f + item.rot * 90);
                        var mcol = go.AddComponent<BoxCollider>();
                        // A hanging piece's collider extends downward from the ceiling pivot by
                        // the item height. A rug's collider is a 0.04 slab.
                        mcol.center = new Vector3(0, hanging ? -def.h * 0.5f : 0.02f, 0);
                        mcol.size = new Vector3(def.w * Sq, hanging ? def.h : 0.04f, def.d * Sq);
                    }
                    else
                    {
                        // A greybox hanging box is centred half its height below the ceiling. A
                        // rug is a 0.03 slab resting on the floor.
                        go = Palette.Box(def.name, root, hanging ? at + Vector3.down * def.h * 0.5f : at + Vector3.up * 0.015f,
                            new Vector3(fw * Sq * 0.92f, hanging ? def.h : 0.03f, fd * Sq * 0.92f), color, interactive: true);
                    }
                    if (hanging && go != null)
                    {
                        var hangLight = new GameObject("Hanging lamp light").AddComponent<Light>();
                        hangLight.transform.SetParent(go.transform, false);
                        // The hanging light sits at the bottom of the piece, one item height below
                        // its pivot.
                        hangLight.transform.localPosition = new Vector3(0, -def.h, 0);
                        hangLight.type = LightType.Point;
                        hangLight.color = Palette.Hex("#ffd98a");
                        hangLight.intensity = 1.2f;
                        hangLight.range = 4f;
                        hangLight.shadows = LightShadows.None;
                    }
                    break;
                }
                default: // floor pieces
                {
                    // Floor items with a dirt factor below 1 are shown as a dock plus a wandering
                    // robot. The kit version needs both pieces.
                    if (def.dirtFactor < 1 && Kit?.Find("Prop_RobotDock") != null && Kit.Find("Prop_CleaningRobot") != null)
                    {
                        // Kit cleaning robot with its dock; the robot wanders the module floor.
                        var dockAt = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        var dockAnim = new KitAnim { at = dockAt };
                        go = Piece(root, "Prop_RobotDock", dockAt, dockAnim, 180f + item.rot * 90);
                        var dockCol = go.AddComponent<BoxCollider>();
                        dockCol.center = new Vector3(0, 0.15f, 0);
                        dockCol.size = new Vector3(fw * Sq, 0.3f, fd * Sq);
                        var origin = FloorOrigin(m);
                        var robotAnim = new KitAnim { at = dockAt };
                        var robot = Piece(root, "Prop_CleaningRobot", dockAt, robotAnim, 0f);
                        robot.name = "Robot";
                        if (robotAnim.animator != null && robotAnim.lengths.ContainsKey("Clean"))
                            robotAnim.animator.Play("Clean", 0, UnityEngine.Random.value);
                        // The robot wanders a rectangle inset 0.8 from the module's walls. Its
                        // phase comes from the item id's hash.
                        robots.Add((robot.transform,
                            origin + new Vector3(0.8f, 0, 0.8f),
                            origin + new Vector3((m.width * CellW) - 0.8f, 0, Depth - 0.8f),
                            item.id.GetHashCode() * 0.001f));
                        break;
                    }
                    // Greybox robot: a flat pad marks the dock and a flattened cylinder roams the
                    // room.
                    if (def.dirtFactor < 1)
                    {
                        var holderPos = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        go = Palette.Box(def.name, root, holderPos + Vector3.up * 0.06f,
                            new Vector3(fw * Sq * 0.9f, 0.04f, fd * Sq * 0.9f), Palette.Outline, interactive: true);
                        var robot = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        // The cylinder's collider is destroyed, so only the dock pad is clickable.
                        Destroy(robot.GetComponent<Collider>()); robot.name = "Robot";
                        robot.transform.SetParent(root, false);
                        robot.transform.localScale = new Vector3(0.8f, 0.1f, 0.8f);
                        robot.GetComponent<Renderer>().sharedMaterial = Palette.Solid(color);
                        Palette.Box("Robot light", robot.transform, new Vector3(0, 1.1f, 0.35f), new Vector3(0.25f, 0.6f, 0.15f), Palette.Hex("#58e07a"), false);
                        var origin = FloorOrigin(m);
                        robots.Add((robot.transform,
                            origin + new Vector3(0.8f, 0.1f, 0.8f),
                            origin + new Vector3((m.width * CellW) - 0.8f, 0.1f, Depth - 0.8f),
                            item.id.GetHashCode() * 0.001f));
                        break;
                    }
                    // Kit portals are used only when Portal_Arcane exists. Odd pair indices then
                    // use Portal_Tech.
                    if (def.kind == ItemKind.Portal && Kit != null && Kit.Find("Portal_Arcane") != null)
                    {
                        // Kit portal, alternating styles by pair and tinted with the pair colour.
                        var c2 = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        int pair = PortalPairIndex(item);
                        var anim2 = new KitAnim { at = c2 };
                        go = Piece(root, pair % 2 == 1 ? "Portal_Tech" : "Portal_Arcane", c2, anim2);
                        var pc = PortalColour(item);
                        var pmpb = new MaterialPropertyBlock();
                        // Vortex, hologram and flash renderers get the pair colour through a
                        // property block, leaving the shared material unchanged.
                        foreach (var r in go.GetComponentsInChildren<Renderer>())
                            if (r.name.StartsWith("Vortex") || r.name.StartsWith("Holo") || r.name.StartsWith("Flash"))
                            {
                                r.GetPropertyBlock(pmpb);
                                pmpb.SetColor("_BaseColor", pc);
                                r.SetPropertyBlock(pmpb);
                            }
                        var pcol = go.AddComponent<BoxCollider>();
                        pcol.center = new Vector3(0, 1, 0);
                        pcol.size = new Vector3(fw * Sq, 2f, fd * Sq);
                        var pivLight = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.StartsWith("Light_Portal"));
                        var glow = new GameObject("Portal light").AddComponent<Light>();
                        // The glow hangs from the model's Light_Portal node, or 1.2 above the
                        // pivot when there is none.
                        glow.transform.SetParent(pivLight != null ? pivLight : go.transform, false);
                        if (pivLight == null) glow.transform.localPosition = new Vector3(0, 1.2f, 0);
                        glow.type = LightType.Point;
                        glow.color = pc;
                        // Linked portals glow at 4 and unlinked ones at 0.6.
                        glow.intensity = item.link == null ? 0.6f : 4f;
                        glow.range = 4f; glow.shadows = LightShadows.None;
                        // Only animated portals are tracked for proximity activation.
                        if (anim2.animator != null) portalAnims.Add(anim2);
                        break;
                    }
                    if (def.kind == ItemKind.Portal)
                    {
                        // Greybox portal: a base, a tinted panel with a glow, and a light.
                        var c = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        var tint = PortalColour(item);
                        Palette.Box("Portal base", root, c + Vector3.up * 0.05f,
                            new Vector3(fw * Sq, 0.1f, fd * Sq), Palette.Outline);
                        go = Palette.Box(def.name, root, c + Vector3.up * (def.h * 0.5f + 0.1f),
                            new Vector3(fw * Sq * 0.9f, def.h, 0.16f), tint, interactive: true);
                        Palette.Box("Portal glow", go.transform, new Vector3(0, 0, -0.6f),
                            new Vector3(0.78f, 0.84f, 0.4f), Color.Lerp(tint, Color.white, 0.6f));
                        var bar = new GameObject("Portal light").AddComponent<Light>();
                        bar.transform.SetParent(root, false);
                        bar.transform.localPosition = c + new Vector3(0, 1.2f, -0.4f);
                        bar.type = LightType.Point; bar.color = tint;
                        bar.intensity = item.link == null ? 0.6f : 4f; bar.range = 4f;
                        bar.shadows = LightShadows.None;
                        break;
                    }
                    // A station uses a model only when its profession has an art entry for this
                    // room level. Otherwise it falls through to the other cases below.
                    if (def.kind == ItemKind.Station && def.profession.HasValue
                        && StationLook(def.profession.Value, m.roomLevel) is StationArt.Entry look)
                    {
                        // The station model for this room level, running its own clips.
                        var spot = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        // legTop returns the fitted model's height, so the jar sits on top of it.
                        go = BuildStationModel(root, look, def.profession.Value, spot, fw, fd, item, out float legTop);
                        if (def.profession == Profession.Sooky)
                        {
                            // Jar on the station, filled by progress.
                            var bottle = Piece(root, "Prop_CookieJar", spot + new Vector3(fw * Sq * 0.3f, legTop, 0));
                            // The Cookies node is the jar's fill. Its full scale is saved so
                            // AnimateStations can scale its height.
                            var glass = FindNode(bottle, "Cookies"); // the jar's fill
                            if (glass != null)
                            {
                                jarObjects[item.id] = glass; jarFull[item.id] = glass.localScale;
                            }
                            else
                            {
                                // A jar without a fill node is replaced by a box. With no jarFull
                                // entry, that box gets the greybox fill formula.
                                if (bottle != null) Destroy(bottle);
                                var b2 = Palette.Box("Jar", root, spot + new Vector3(fw * Sq * 0.3f, legTop + 0.25f, 0),
                                    new Vector3(0.22f, 0.4f, 0.22f), Palette.Hex("#c98a3a"));
                                jarObjects[item.id] = b2.transform;
                            }
                        }
                        break;
                    }
                    var propModel = PropModel(def.id);
                    if (propModel != null)
                    {
                        var worldAt = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        // Only water, safe and looping props get animators. Other props are static
                        // models.
                        KitAnim anim = !def.water && def.safeKeeps <= 0 && !LoopingProps.Contains(def.id)
                            ? null : new KitAnim { at = worldAt };
                        go = Piece(root, propModel, worldAt, anim, 180f + item.rot * 90);
                        if (anim?.animator != null)
                        {
                            // Animated props are tracked by item id.
                            itemAnims[item.id] = anim;
                            if (def.water) waterAnims.Add(anim);
                            else if (def.safeKeeps > 0) safeAnims.Add(anim);
                            else if (def.id.StartsWith("litter_box_")) litterAnims.Add((anim, def.id == "litter_box_hooded"));
                            else if (def.id == "scratching_post") postAnims.Add(anim);
                        }
                        // Items with a capacity register as feeders. Missing fill renderers stay
                        // null and AnimateFeeders skips them.
                        if (def.capacity > 0) // food bowls show their servings
                        {
                            var skins = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                            feeders.Add((item, skins.FirstOrDefault(r => r.name == "Food"), skins.FirstOrDefault(r => r.name == "FoodCooked"),
                                go.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name.StartsWith("FoodBits")),
                                go.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name.StartsWith("FoodCookedTail"))));
                        }
                        var pcol = go.AddComponent<BoxCollider>();
                        // The click box is the item's size, standing on the floor around the
                        // pivot.
                        pcol.center = new Vector3(0, def.h * 0.5f, 0);
                        pcol.size = new Vector3(def.w * Sq, def.h, def.d * Sq);
                    }
                    else
                    {
                        // Greybox floor items are boxes at 92% of the footprint, standing on the
                        // floor.
                        var center = FootprintCenter(m, item.gx, item.gy, fw, fd);
                        go = Palette.Box(def.name, root, center + Vector3.up * def.h * 0.5f,
                            new Vector3(fw * Sq * 0.92f, def.h, fd * Sq * 0.92f), color, interactive: true);
                        if (def.kind == ItemKind.Station)
                        {
                            // Station top band in a lighter shade.
                            Palette.Box("Top", go.transform, new Vector3(0, 0.55f, 0), new Vector3(1.02f, 0.1f, 1.02f),
                                Color.Lerp(color, Color.white, 0.55f));
                            if (def.profession == Profession.Sooky) // jar on the station
                            {
                                var jar = Palette.Box("Jar", root, center + new Vector3(fw * Sq * 0.3f, def.h + 0.2f, 0),
                                    new Vector3(0.22f, 0.4f, 0.22f), Palette.Hex("#c98a3a"));
                                // The greybox jar has no jarFull entry, so AnimateStations scales
                                // it with the greybox formula.
                                jarObjects[item.id] = jar.transform;
                            }
                        }
                    }
                    break;
                }
            }
            // Every item gets a tag naming its module and item, and is registered for
            // ItemTransform and the greybox pulse.
            var tagC = go.AddComponent<ItemTag>();
            tagC.moduleId = m.id; tagC.itemId = item.id;
            itemObjects[item.id] = go;
        }

        /// <summary>Kit station look for a profession and room level, or null to keep the greybox stand-in.</summary>
        StationArt.Entry StationLook(Profession p, int roomLevel)
        {
            // The station art is loaded once. A missing asset keeps every station on the greybox
            // path.
            if (!stationArtTried)
            {
                stationArtTried = true;
                stationArt = Resources.Load<StationArt>("Stations/StationArt");
            }
            return stationArt == null ? null : stationArt.Find(p, roomLevel);
        }

        /// <summary>
        /// One station model, fitted to its footprint and set on the floor, with its animator,
        /// click collider and lamps.
        /// </summary>
        GameObject BuildStationModel(Transform root, StationArt.Entry look, Profession profession,
            Vector3 centre, int fw, int fd, ItemInstance item, out float top)
        {
            var holder = new GameObject($"Station {look.model.name}");
            holder.transform.SetParent(root, false);
            holder.transform.position = centre;
            var go = UnityEngine.Object.Instantiate(look.model, holder.transform, false);
            go.name = look.model.name;
            // The model's colliders are removed. One box on the holder replaces them.
            foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);

            var rends = go.GetComponentsInChildren<Renderer>();
            // Renderers with empty bounds are ignored. If none remain, the box is a zero-size box
            // at the centre.
            var box = new Bounds(centre, Vector3.zero); bool any = false;
            foreach (var r in rends)
            {
                if (r.bounds.size.sqrMagnitude < 1e-6f) continue;
                if (!any) { box = r.bounds; any = true; } else box.Encapsulate(r.bounds);
            }
            // Fit: footprint square, sitting on the floor, centre on the square.
            bool swap = (item.rot & 1) == 1;
            float tw = (swap ? fd : fw) * Sq * 0.98f, td = (swap ? fw : fd) * Sq * 0.98f;
            // The model is only shrunk, never enlarged. With a 0.98 target width and a 1.4 model
            // the scale is 0.7, unless the depth is tighter.
            float scale = Mathf.Min(1f, tw / Mathf.Max(0.01f, box.size.x), td / Mathf.Max(0.01f, box.size.z));
            var off = box.center - centre;
            go.transform.localScale = Vector3.one * scale;
            // Offsets the model so its bounds centre sits on the holder origin and its lowest
            // point on the floor, after scaling.
            go.transform.localPosition = new Vector3(-off.x * scale, -(box.min.y - centre.y) * scale, -off.z * scale);
            holder.transform.rotation = Quaternion.Euler(0f, 180f + item.rot * 90, 0f);
            top = box.size.y * scale;
            // Half the scaled depth is stored so StationStand places the cat just in front of the
            // model.
            stands[item.id] = (holder.transform, box.size.z * scale * 0.5f);

            // A collider in station-local space so click raycasts land where the model stands.
            var col = holder.AddComponent<BoxCollider>();
            // The collider is in holder space and rotates with the model.
            col.size = new Vector3(box.size.x * scale, top, box.size.z * scale);
            col.center = new Vector3(0, top * 0.5f, 0);

            var anim = go.GetComponentInChildren<Animator>() ?? go.AddComponent<Animator>();
            anim.applyRootMotion = false;
            anim.runtimeAnimatorController = look.controller;
            anim.speed = look.speed;
            // The first flourish comes 3 to 8 s after building.
            var s = new StationAnim { animator = anim, look = look, profession = profession,
                scale = holder.transform.localScale, nextOneShot = Time.time + UnityEngine.Random.Range(3f, 8f) };
            foreach (var clip in look.controller != null ? look.controller.animationClips : Array.Empty<AnimationClip>())
            {
                // Clip lengths are keyed by the text after the first underscore, so X_Work is
                // stored as Work.
                int us = clip.name.IndexOf('_');
                s.lengths[us >= 0 ? clip.name[(us + 1)..] : clip.name] = clip.length;
            }
            // A light at each of the model's light pivots, off until StepStationLights turns it on.
            foreach (var pivot in go.GetComponentsInChildren<Transform>(true))
            {
                if (!pivot.name.StartsWith("Light_")) continue;
                StationArt.LightInfo info = null;
                // The light settings come from the entry with the same pivot name. The last match
                // wins, and missing entries get a warm default.
                foreach (var l in look.lights) if (l.name == pivot.name) info = l;
                var lamp = new GameObject("Station light").AddComponent<Light>();
                lamp.transform.SetParent(pivot, false);
                lamp.type = LightType.Point;
                lamp.color = info != null ? info.color : new Color(1f, 0.85f, 0.6f);
                // The range shrinks with the model's fit scale.
                lamp.range = (info != null ? info.range : 2f) * scale;
                lamp.shadows = LightShadows.None;
                // Each light starts off. StepStationLights enables it from the pivot's animated
                // scale.
                lamp.intensity = 0;
                lamp.enabled = false;
                s.lights.Add((pivot, lamp));
            }
            stationAnims[item.id] = s;
            return holder;
        }

        /// <summary>
        /// True when any cat assigned to this station is busy at it, by rules that depend on
        /// profession.
        /// </summary>
        bool StationWorking(ItemInstance item, Profession p)
        {
            foreach (var catItem in S.cats)
            {
                if (catItem.stationId != item.id) continue;
                // A Duck station counts as working while its cat is away on an expedition, even
                // without an agent.
                if (p == Profession.Duck && catItem.expedition != null) return true;
                var agent = game.Crowd != null ? game.Crowd.Get(catItem.id) : null;
                if (agent == null || !agent.working) continue;
                // Otherwise the cat's agent must be working. Sooky stations then always count, and
                // others need a queued job.
                if (p == Profession.Sooky || item.queue.Count > 0) return true;
                // A Dog station also counts while any module is being built or upgraded.
                if (p == Profession.Dog && S.modules.Exists(mm => mm.buildHoursLeft > 0 || mm.upgradeHoursLeft > 0)) return true;
            }
            return false;
        }

        /// <summary>Shows the station's lamps only when the camera is near and services are on.</summary>
        void StepStationLights(StationAnim s)
        {
            // Stations without light pivots skip all this work.
            if (s.lights.Count == 0) return;
            var cam = game.Rig != null ? game.Rig.Camera : null;
            bool near = cam != null && s.animator != null
                        && Vector3.Distance(cam.transform.position, s.animator.transform.position) < StationLightDistance;
            foreach (var (pivot, lamp) in s.lights)
            {
                if (lamp == null || pivot == null) continue;
                // The light's power follows the animated scale of its pivot.
                float power = S.servicesOn && near ? Mathf.Max(0f, pivot.localScale.x) : 0f;
                // Lights below 0.02 power are disabled outright.
                lamp.enabled = power > 0.02f;
                lamp.intensity = power * StationLightGain;
            }
        }

        void StepStation(ItemInstance item, StationAnim s)
        {
            StepStationLights(s);
            if (s.animator == null || s.look.controller == null) return;
            // Overclocked stations run at 1.8 times their base speed.
            s.animator.speed = s.look.speed * (item.hyperSeconds > 0 ? 1.8f : 1f); // overclocked stations run faster
            float now = Time.time;
            // A playing flourish is never interrupted.
            if (now < s.oneShotUntil) return;

            bool working = item.hyperSeconds > 0 || StationWorking(item, s.profession);
            // Starting work plays the "PotOn" clip first, when the station has one.
            if (working && s.state == "Idle" && s.lengths.ContainsKey("PotOn"))
            {
                PlayOnce(s, "PotOn");
                return;
            }
            // A working Sooky station plays a random flourish every 7 to 14 s. A missing clip
            // falls through to the normal state.
            if (working && now >= s.nextOneShot && s.profession == Profession.Sooky)
            {
                s.nextOneShot = now + UnityEngine.Random.Range(7f, 14f);
                if (PlayOnce(s, UnityEngine.Random.value < 0.5f ? "Spark" : "PrintCookie")) return;
            }

            // The crossfade happens only on a change of state, and only to a clip the model has.
            string want = working ? "Work" : "Idle";
            if (s.state != want && s.lengths.ContainsKey(want))
            {
                s.animator.CrossFadeInFixedTime(want, 0.25f, 0, 0f);
                s.state = want;
            }
        }

        /// <summary>Plays a one-shot flourish; returns true and remembers when it will finish.</summary>
        bool PlayOnce(StationAnim s, string state)
        {
            // Returns false without side effects when the clip is missing.
            if (!s.lengths.TryGetValue(state, out var len)) return false;
            s.animator.Play(state, 0, 0f);
            s.state = state;
            // Duration is scaled by animator speed: a 2 s clip at speed 1.8 lasts about 1.1 s.
            s.oneShotUntil = Time.time + len / Mathf.Max(0.01f, s.animator.speed);
            return true;
        }

        /// <summary>The clip a station's model is in now (null for greybox stations).</summary>
        public string StationState(string itemId)
            => stationAnims.TryGetValue(itemId, out var s) ? s.state : null;

        /// <summary>
        /// Updates jar gauges and steps every station each frame. Greybox stations without a model
        /// pulse while overclocked.
        /// </summary>
        void AnimateStations()
        {
            if (S == null) return;
            foreach (var m in S.modules)
                foreach (var item in m.items)
                {
                    if (jarObjects.TryGetValue(item.id, out var jar) && jar != null)
                    {
                        // Jar fill level against the jar capacity of the working cat.
                        var cat = S.cats.Find(c => c.stationId == item.id);
                        // With no cat the level defaults to 1. Otherwise it comes from the cat's
                        // first tool.
                        double lv = cat == null ? 1 : Economy.Speed(R, Economy.SkillForTool(R, cat.tools[0]));
                        // The fill is the jar amount over capacity. Kit jars scale their fill
                        // node's height, and box jars range from 0.05 to 0.55 tall.
                        float k = (float)(item.jar / Economy.JarCapacity(R, lv));
                        if (jarFull.TryGetValue(item.id, out var full)) // kit jar
                            jar.localScale = new Vector3(full.x, full.y * Mathf.Max(0.001f, Mathf.Clamp01(k)), full.z);
                        else jar.localScale = new Vector3(0.22f, 0.05f + 0.5f * Mathf.Clamp01(k), 0.22f);
                    }
                    // Stations built with a model are stepped. Every other item may pulse.
                    if (stationAnims.TryGetValue(item.id, out var station))
                    {
                        StepStation(item, station);
                    }
                    else
                    {
                        bool pulse = item.hyperSeconds > 0;
                        // pulsing holds items that pulsed last frame, so one more pass restores
                        // their size after overclock ends.
                        if (!pulse && !pulsing.Contains(item.id)) continue;
                        if (!itemObjects.TryGetValue(item.id, out var go) || go == null) continue;
                        var def = R.Item(item.def); DecorLogic.Footprint(def, item.rot, out int pfw, out int pfd);
                        // The pulse swings ±6% at 18 radians per second.
                        float s = pulse ? 1f + 0.06f * Mathf.Sin(Time.time * 18f) : 1f;
                        // The size is rebuilt from the same 92% footprint and height the greybox
                        // box was created with.
                        go.transform.localScale = new Vector3(pfw * Sq * 0.92f * s, def.h * s, pfd * Sq * 0.92f * s);
                        if (pulse) pulsing.Add(item.id); else pulsing.Remove(item.id);
                    }
                }
        }

        /// <summary>
        /// Adds an object for each new dirt spot and destroys objects whose spot has gone. Objects
        /// live under dirtRoot and survive rebuilds.
        /// </summary>
        void SyncDirt()
        {
            var live = new HashSet<string>();
            foreach (var spot in S.dirt)
            {
                live.Add(spot.id);
                // Existing spots are left untouched, so dirt objects are never rebuilt in place.
                if (dirtObjects.ContainsKey(spot.id)) continue;
                var m = PlotLogic.Module(S, spot.moduleId);
                // A spot whose module is unknown is not recorded, so it is retried on the next
                // sync.
                if (m == null) continue;
                GameObject d;
                var prop = DirtProp(spot);
                if (prop != null)
                {
                    // Kit prop instead of a greybox patch, with a collider for picking it up.
                    d = Piece(dirtRoot, prop, SquareCenter(m, spot.gx, spot.gy), new KitAnim(),
                        180f + Mathf.Abs(spot.id.GetHashCode() % 4) * 90f);
                    d.name = $"Dirt {spot.id}";
                    var dc = d.AddComponent<BoxCollider>();
                    dc.center = new Vector3(0, 0.2f, 0);
                    dc.size = new Vector3(0.5f, 0.4f, 0.5f);
                }
                else
                {
                    d = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    d.name = $"Dirt {spot.id}";
                    d.transform.SetParent(dirtRoot, false);
                    // The greybox patch is a thin disc lifted 0.02 above the square centre.
                    d.transform.position = SquareCenter(m, spot.gx, spot.gy) + Vector3.up * 0.02f;
                    d.transform.localScale = new Vector3(0.45f, 0.01f, 0.45f);
                    d.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Dirt);
                }
                d.AddComponent<DirtTag>().spotId = spot.id;
                dirtObjects[spot.id] = d;
            }
            // Stale ids are collected first, because a dictionary cannot be changed while it is
            // being enumerated.
            var gone = new List<string>();
            foreach (var kv in dirtObjects) if (!live.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var id in gone) { Destroy(dirtObjects[id]); dirtObjects.Remove(id); }
        }

        /// <summary>Transform of a placed item's root, or null.</summary>
        public Transform ItemTransform(string itemId)
            => itemObjects.TryGetValue(itemId, out var g) && g != null ? g.transform : null;

        /// <summary>World position a breakdown prop stands at, on the back wall near the middle.</summary>
        public Vector3 BreakdownSpot(Breakdown b)
        {
            // Unknown modules return the zero vector.
            var m = PlotLogic.Module(S, b.moduleId);
            if (m == null) return Vector3.zero;
            var origin = FloorOrigin(m);
            float W = m.width * CellW;
            // Cables sit 1.6 left of the room's centre and every other kind 1.6 right, 0.45 up on
            // the back wall.
            float x = W * 0.5f + (b.kind == "cable" ? -1.6f : 1.6f);
            return origin + new Vector3(x, 0.45f, Depth);
        }

        /// <summary>Whether the kit has the door lock prop.</summary>
        public bool HasDoorLock => Kit?.Find("Prop_DoorLock") != null;

        /// <summary>
        /// The holder per breakdown id. Its presence means a prop has been built for that
        /// breakdown.
        /// </summary>
        readonly Dictionary<string, GameObject> breakdownProps = new();
        /// <summary>
        /// Animated breakdown props by id, plus wrench kits under keys that start with "wrench ".
        /// Their chained clips advance in AnimateBreakdowns.
        /// </summary>
        readonly Dictionary<string, KitAnim> breakdownAnims = new();
        readonly Dictionary<string, KitAnim> floodAnims = new();
        /// <summary>
        /// When each intact breakdown began waiting for its causing cat.
        /// </summary>
        readonly Dictionary<string, float> strikeWait = new();
        /// <summary>
        /// Floods growing after a live strike, with their start times.
        /// </summary>
        readonly List<(Transform t, float start)> floodRise = new();
        /// <summary>
        /// Per module, the room lamps and wall lamp lights, gathered once after each rebuild.
        /// </summary>
        readonly Dictionary<string, List<Light>> roomLights = new();
        readonly Dictionary<string, GameObject> doorLocks = new();
        readonly Dictionary<string, (GameObject holder, KitAnim anim)> wrenchKits = new();
        readonly List<(Transform t, Vector3 rest, float start)> notePops = new();

        /// <summary>
        /// Clears breakdown bookkeeping on rebuild. The objects themselves are destroyed along with
        /// the structure.
        /// </summary>
        void ForgetBreakdowns()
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

        /// <summary>Lock props on both sides of every closed door; they unlock and vanish when the door reopens.</summary>
        void AnimateDoorLocks()
        {
            // Without the kit lock prop, no locks are shown.
            if (!HasDoorLock) return;
            var closed = new HashSet<string>();
            foreach (var d in doors)
            {
                if (d.doorKey == null || !S.closedDoors.Contains(d.doorKey)) continue;
                closed.Add(d.doorKey);
                // A door that already has its locks keeps them.
                if (doorLocks.TryGetValue(d.doorKey, out var existing) && existing != null) continue;
                var locks = new GameObject($"Door lock {d.doorKey}");
                locks.transform.SetParent(structure, false);
                foreach (int side in new[] { -1, 1 })
                {
                    // One lock on each side of the door, 0.06 off its centre line, 0.75 up and 0.4
                    // toward the front.
                    var at = new Vector3(d.at.x + side * 0.06f, d.at.y + 0.75f, d.at.z - 0.4f);
                    var anim = new KitAnim { at = at };
                    Piece(locks.transform, "Prop_DoorLock", at, anim, side < 0 ? -90f : 90f);
                    if (anim.animator != null && anim.lengths.ContainsKey("Lock")) anim.animator.Play("Lock", 0, 0f);
                }
                doorLocks[d.doorKey] = locks;
            }
            // Doors that have reopened lose their locks. ToList allows removal during the loop.
            foreach (var key in doorLocks.Keys.Where(k => !closed.Contains(k)).ToList())
            {
                var locks = doorLocks[key];
                doorLocks.Remove(key);
                if (locks == null) continue;
                bool unlocking = false;
                foreach (var a in locks.GetComponentsInChildren<Animator>())
                    if (a.HasState(0, Animator.StringToHash("Unlock")))
                    {
                        a.Play("Unlock", 0, 0f);
                        unlocking = true;
                    }
                // Locks playing Unlock are destroyed after 0.6 s, and the rest at once.
                Destroy(locks, unlocking ? 0.6f : 0f);
            }
        }

        /// <summary>A cat opens the service kit where they stand, and it closes when they leave.</summary>
        public void OpenWrenchKit(string catId, string moduleId, Vector3 catAt)
        {
            // Any kit the cat already has is closed first, so each cat has at most one.
            CloseWrenchKit(catId);
            var m = PlotLogic.Module(S, moduleId);
            if (m == null || structure == null) return;
            var local = structure.InverseTransformPoint(catAt);
            // The kit sits 0.5 to the cat's right and 0.15 toward the front, on the module floor.
            var at = new Vector3(local.x + 0.5f, FloorOrigin(m).y, local.z - 0.15f);
            var anim = new KitAnim { at = at };
            var holder = Piece(structure, "Prop_WrenchKit", at, anim);
            if (holder == null) return;
            if (anim.animator != null && anim.lengths.TryGetValue("Open", out float len))
            {
                anim.animator.Play("Open", 0, 0);
                anim.state = "Open"; anim.until = Time.time + len;
                anim.then = "Opened";
                // Tracked with the breakdown animations so it moves on to "Opened".
                breakdownAnims["wrench " + catId] = anim;
            }
            wrenchKits[catId] = (holder, anim);
        }

        public void CloseWrenchKit(string catId)
        {
            // Nothing happens for a cat without an open kit.
            if (!wrenchKits.TryGetValue(catId, out var kit)) return;
            wrenchKits.Remove(catId);
            breakdownAnims.Remove("wrench " + catId);
            if (kit.holder == null) return;
            if (kit.anim.animator != null && kit.anim.lengths.TryGetValue("Close", out float len))
            {
                kit.anim.animator.Play("Close", 0, 0);
                // With a Close clip, the kit is destroyed 0.1 s after the clip ends.
                Destroy(kit.holder, len + 0.1f);
            }
            else Destroy(kit.holder);
        }

        /// <summary>A cat rattles a locked door for a while.</summary>
        public void RattleDoor(ModuleInstance m, int side, float seconds)
        {
            if (m == null) return;
            // Only the door at the module's ground row on that side can rattle.
            var key = Navigation.DoorKey(m, side, m.level);
            var d = doors.Find(x => x.doorKey == key);
            if (d == null || d.animator == null || !d.lengths.ContainsKey("Locked")) return;
            // A door that is opening, open or closing is not interrupted. StepDoor returns it from
            // Locked to Idle once `seconds` pass.
            if (d.state != "Idle" && d.state != "Locked") return;
            d.animator.Play("Locked", 0, 0);
            d.state = "Locked";
            d.until = Time.time + seconds;
        }

        /// <summary>One-line summary of what a breakdown prop is doing, for debugging.</summary>
        public string BreakdownDebug(string id)
        {
            if (!breakdownProps.TryGetValue(id, out var holder) || holder == null) return "no prop";
            if (!breakdownAnims.TryGetValue(id, out var anim) || anim.animator == null) return "no animator";
            var animator = anim.animator;
            var st = animator.GetCurrentAnimatorStateInfo(0);
            // The reported state is the first known clip name that matches the animator's current
            // state, or "?".
            string name = anim.lengths.Keys.FirstOrDefault(k => st.IsName(k)) ?? "?";
            string at(string node)
            {
                var n = FindNode(holder, node);
                return n == null ? "-" : n.localScale.x.ToString("0.00");
            }
            // The report lists the x scale of the Cable, Broken, Water and Jet nodes, or "-" where
            // a node is missing.
            return $"state {name} (asked {anim.state}), enabled {animator.isActiveAndEnabled}, controller {(animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none")}, Cable {at("Cable")}, Broken {at("Broken")}, Water {at("Water")}, Jet {at("Jet")}";
        }

        /// <summary>Whether the kit has a piece by this name (does not instantiate anything).</summary>
        public bool HasKitPiece(string name) => Kit?.Find(name) != null;

        /// <summary>The paper parts of the order board pulse, and a few coins pop out.</summary>
        public void PopBoardNotes()
        {
            // Without an order board nothing happens.
            if (EnvOrderBoard == null) return;
            foreach (var r in EnvOrderBoard.GetComponentsInChildren<Renderer>())
            {
                // The board's own renderer is skipped. Only child renderers with paper materials
                // pulse.
                if (r.transform == EnvOrderBoard) continue;
                foreach (var mat in r.sharedMaterials)
                    if (mat != null && mat.name.StartsWith("M_Env_Paper"))
                    { notePops.Add((r.transform, r.transform.localScale, Time.time)); break; }
            }
            CoinPop(EnvOrderBoard.position + Vector3.up * 1.6f + Vector3.back * 0.6f, 3);
        }

        /// <summary>
        /// Each note swells up to 30% over 0.5 s and is then set back to its saved scale.
        /// </summary>
        void StepNotePops()
        {
            for (int i = notePops.Count - 1; i >= 0; i--)
            {
                var (t, rest, t0) = notePops[i];
                float k = (Time.time - t0) / 0.5f;
                if (t == null || k >= 1f)
                {
                    if (t != null) t.localScale = rest;
                    notePops.RemoveAt(i);
                }
                else t.localScale = rest * (1f + 0.3f * Mathf.Sin(k * Mathf.PI));
            }
        }

        /// <summary>
        /// Per-frame breakdown work, in order: door locks, board notes, new props, waiting strikes,
        /// mended props, chained clips, rising floods, room lights.
        /// </summary>
        void AnimateBreakdowns()
        {
            if (S == null) return;
            AnimateDoorLocks();
            StepNotePops();
            float now = Time.time;
            foreach (var b in S.breakdowns)
            {
                if (!breakdownProps.ContainsKey(b.id))
                {
                    var m = PlotLogic.Module(S, b.moduleId);
                    if (m == null) continue;
                    // A breakdown whose module root does not exist yet gets no prop, and is
                    // retried every frame.
                    if (!moduleRoots.TryGetValue(m.id, out var modRoot) || modRoot == null) continue;
                    breakdownProps[b.id] = BuildBreakdown(modRoot, m, b);
                }
            }

            // A waiting breakdown strikes when the cat is no longer coming, or when the wait times out.
            foreach (var id in strikeWait.Keys.ToList())
            {
                var b = S.breakdowns.Find(x => x.id == id);
                if (b == null) { strikeWait.Remove(id); continue; }
                // A waiting breakdown strikes after 60 s, without a crowd, or once its cat is no
                // longer coming.
                if (now - strikeWait[id] > StrikeTimeout || game.Crowd == null || !game.Crowd.ComingToBreak(b.cause, b.kind))
                    Strike(b);
            }
            // Props whose breakdown has left state are mended. The list is copied first because
            // Mended removes keys.
            foreach (var id in breakdownProps.Keys.Where(k => !S.breakdowns.Exists(b => b.id == k)).ToList())
                Mended(id);
            foreach (var anim in breakdownAnims.Values)
                if (anim.then != null && anim.animator != null && now >= anim.until)
                {
                    anim.animator.CrossFadeInFixedTime(anim.then, 0.1f);
                    anim.state = anim.then; anim.then = null;
                }
            for (int i = floodRise.Count - 1; i >= 0; i--)
            {
                var (t, start) = floodRise[i];
                // The flood height eases out with k(2 - k), at least 0.02. At k 0.5 it is 0.75 of
                // full height.
                float k = Mathf.Clamp01((now - start) / FloodRiseSeconds);
                if (t != null) t.localScale = new Vector3(t.localScale.x, Mathf.Max(0.02f, k * (2f - k)), t.localScale.z);
                if (t == null || k >= 1f) floodRise.RemoveAt(i);
            }

            // Room lights dim where a breakdown has darkened the room, or after a power cut.
            foreach (var m in S.modules)
            {
                if (!moduleRoots.TryGetValue(m.id, out var root) || root == null) continue;
                if (!roomLights.TryGetValue(m.id, out var list))
                    roomLights[m.id] = list = root.GetComponentsInChildren<Light>(true).Where(l => l.name == "Lamp" || l.name == "Wall lamp light").ToList();
                // && binds tighter than ||, so a power cut darkens every room, and a breakdown
                // darkens its room unless all its cable breakdowns are still waiting.
                bool dark = Breakdowns.Dark(S, m) && !StrikeWaiting(m.id, "cable") || !litState;
                foreach (var l in list)
                {
                    if (l == null) continue;
                    // Dark rooms keep Lamps at 0.3 and switch wall lamps off. Lit rooms restore
                    // 2.6 and 1.6.
                    float want = dark ? (l.name == "Lamp" ? 0.3f : 0f) : (l.name == "Lamp" ? 2.6f : 1.6f);
                    // The intensity is written only when it actually differs.
                    if (!Mathf.Approximately(l.intensity, want)) l.intensity = want;
                }
            }
        }

        /// <summary>
        /// All over an empty set is true, so a module with no breakdown of the given kind counts as
        /// waiting.
        /// </summary>
        bool StrikeWaiting(string moduleId, string kind) =>
            S.breakdowns.Where(b => b.moduleId == moduleId && b.kind == kind).All(b => strikeWait.ContainsKey(b.id));

        /// <summary>
        /// Builds the prop for one breakdown. It either waits intact for its cat or breaks at once,
        /// and it floods for pipes.
        /// </summary>
        GameObject BuildBreakdown(Transform root, ModuleInstance m, Breakdown b)
        {
            var holder = new GameObject($"Breakdown {b.kind}");
            holder.transform.SetParent(root, false);
            var spot = BreakdownSpot(b);
            var at = new Vector3(spot.x, FloorOrigin(m).y, Depth);
            var anim = new KitAnim { at = at };
            var prop = Piece(holder.transform, b.kind == "cable" ? "Prop_CableBroken" : "Prop_PipeLeak", at, anim);
            // Without kit art, sparks or a leak effect is shown instead, and pipes get a flood at
            // full size.
            if (prop == null)
            {
                if (b.kind == "cable") BreakdownEffects.Sparks(holder.transform, spot);
                else BreakdownEffects.Leak(holder.transform, spot);
                if (b.kind == "pipe") BuildFlood(holder.transform, m, b, false);
                return holder;
            }

            // A prop without an animator shows its broken look by swapping nodes, and pipes flood
            // at once.
            if (anim.animator == null)
            {
                // No controller: show the broken state as a still.
                if (b.kind == "cable")
                {
                    var cable = FindNode(prop, "Cable"); var broken = FindNode(prop, "Broken");
                    if (cable != null) cable.gameObject.SetActive(false);
                    if (broken != null) broken.gameObject.SetActive(true);
                }
                if (b.kind == "pipe") BuildFlood(holder.transform, m, b, false);
                return holder;
            }
            breakdownAnims[b.id] = anim;

            // When the causing cat is on their way, the prop stays intact until they arrive
            // or the wait runs out.
            if (b.cause != null && game.Crowd != null && game.Crowd.ComingToBreak(b.cause, b.kind)
                && anim.lengths.ContainsKey("Intact"))
            {
                anim.animator.Play("Intact", 0, 0);
                anim.state = "Intact";
                strikeWait[b.id] = Time.time;
                return holder;
            }
            // Otherwise it breaks immediately, and the flood appears at full height.
            Break(b, anim, holder.transform, m, false);
            return holder;
        }

        /// <summary>The causing cat has arrived: the waiting breakdown happens now.</summary>
        public void StrikeBreakdown(string moduleId, string kind)
        {
            // The first breakdown of that kind in the module that is still waiting is the one
            // struck.
            var b = S?.breakdowns.Find(x => x.moduleId == moduleId && x.kind == kind && strikeWait.ContainsKey(x.id));
            if (b != null) Strike(b);
        }

        void Strike(Breakdown b)
        {
            strikeWait.Remove(b.id);
            var m = PlotLogic.Module(S, b.moduleId);
            // The wait is removed first, even when the prop cannot be found.
            if (m == null || !breakdownAnims.TryGetValue(b.id, out var anim)
                || !breakdownProps.TryGetValue(b.id, out var holder) || holder == null) return;
            Break(b, anim, holder.transform, m, true);
        }

        /// <summary>
        /// Puts the prop into its broken clips and floods the room for pipes. rise is true only for
        /// live strikes.
        /// </summary>
        void Break(Breakdown b, KitAnim anim, Transform holder, ModuleInstance m, bool rise)
        {
            // A pipe bursts first, then settles into its idle leak.
            if (b.kind == "pipe" && anim.lengths.TryGetValue("Burst", out float burst))
            {
                // The pipe plays Burst, and AnimateBreakdowns moves it to Idle when Burst's time
                // is up.
                anim.animator.Play("Burst", 0, 0);
                anim.state = "Burst"; anim.until = Time.time + burst;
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
        /// Adds the flood for a pipe breakdown: a kit flood scaled to the module's width in cells,
        /// or a translucent quad.
        /// </summary>
        void BuildFlood(Transform holder, ModuleInstance m, Breakdown b, bool rise)
        {
            var origin = FloorOrigin(m);
            float W = m.width * CellW;
            var at = origin + new Vector3(W * 0.5f, 0, Depth * 0.5f);
            var anim = new KitAnim { at = at };
            var flood = Piece(holder, "Prop_Flood", at, anim);
            if (flood != null)
            {
                // A rising flood starts at 0.02 height and grows in AnimateBreakdowns.
                flood.transform.localScale = new Vector3(m.width, rise ? 0.02f : 1f, 1f);
                SeeThroughWater(flood);
                if (anim.animator != null) floodAnims[b.id] = anim;
                if (rise) floodRise.Add((flood.transform, Time.time));
                return;
            }
            var water = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(water.GetComponent<Collider>()); water.name = "Flood";
            water.transform.SetParent(holder, false);
            // The greybox quad lies flat just above the floor, inset 0.25 from the walls.
            water.transform.localPosition = at + Vector3.up * 0.03f;
            water.transform.localRotation = Quaternion.Euler(90, 0, 0);
            water.transform.localScale = new Vector3(W - 0.25f, Depth - 0.25f, 1);
            water.GetComponent<Renderer>().sharedMaterial = FloodMaterial();
        }

        void Mended(string id)
        {
            // Removes the breakdown's records and keeps the holder alive long enough for the
            // intact or drain clip to play.
            var holder = breakdownProps[id];
            breakdownProps.Remove(id);
            strikeWait.Remove(id);
            float hold = 0f;
            if (breakdownAnims.TryGetValue(id, out var anim))
            {
                breakdownAnims.Remove(id);
                // Back to the intact state before the prop is removed.
                if (anim.animator != null && anim.lengths.ContainsKey("Intact"))
                {
                    anim.animator.CrossFadeInFixedTime("Intact", 0.15f);
                    // Holding 1.2 s lets the crossfade back to Intact show.
                    hold = 1.2f;
                }
            }
            if (floodAnims.TryGetValue(id, out var flood))
            {
                floodAnims.Remove(id);
                if (flood.animator != null && flood.lengths.TryGetValue("Drain", out float drain))
                {
                    flood.animator.Play("Drain", 0, 0);
                    // The holder waits for the longer of the intact hold and the drain clip.
                    hold = Mathf.Max(hold, drain);
                }
            }
            if (holder == null) return;
            // Destruction comes 0.1 s after the longest clip.
            if (hold > 0) UnityEngine.Object.Destroy(holder, hold + 0.1f);
            else UnityEngine.Object.Destroy(holder);
        }

        /// <summary>
        /// Creates the shared flood material once as a transparent URP Unlit material in the
        /// transparent queue, with depth writing off.
        /// </summary>
        static Material FloodMaterial()
        {
            if (floodMaterial != null) return floodMaterial;
            floodMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"))
            {
                name = "Flood water", renderQueue = 3000
            };
            floodMaterial.SetFloat("_Surface", 1f);
            floodMaterial.SetFloat("_Blend", 0f);
            floodMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            floodMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            floodMaterial.SetInt("_ZWrite", 0);
            floodMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            floodMaterial.SetColor("_BaseColor", new Color(0.35f, 0.62f, 0.9f, 0.55f));
            return floodMaterial;
        }
        /// <summary>
        /// Shared by every view and created on first use.
        /// </summary>
        static Material floodMaterial;
        /// <summary>
        /// Four pair colours. PortalColour cycles through them by pair index.
        /// </summary>
        static readonly Color[] PairColours =
        {
            Palette.Hex("#9b6bff"), Palette.Hex("#3fd0c9"), Palette.Hex("#ff9f43"), Palette.Hex("#ff6b9b")
        };

        // --- state ---
        readonly Dictionary<string, GameObject> dirtObjects = new();
        /// <summary>
        /// Module roots by module id, used to parent breakdown props and collect room lights.
        /// </summary>
        readonly Dictionary<string, Transform> moduleRoots = new();
        /// <summary>
        /// Root object of each built item by item id, used by ItemTransform and the greybox pulse.
        /// </summary>
        readonly Dictionary<string, GameObject> itemObjects = new();
        readonly Dictionary<string, Transform> jarObjects = new(); // station jar gauges
        /// <summary>
        /// Items pulsed in the last frame, so their size is restored once.
        /// </summary>
        readonly HashSet<string> pulsing = new();
        /// <summary>
        /// Stations with a model, by item id. StationState reads them.
        /// </summary>
        readonly Dictionary<string, StationAnim> stationAnims = new();
        /// <summary>
        /// doors holds animated side and street doors, shaftDoors holds landing doors keyed by
        /// column, and portalAnims holds animated portals.
        /// </summary>
        readonly List<KitAnim> doors = new(), shaftDoors = new(), portalAnims = new();
        readonly List<KitAnim> waterAnims = new(), safeAnims = new(), postAnims = new();
        readonly List<(KitAnim a, bool hooded)> litterAnims = new();
        readonly List<(Transform hour, Quaternion hourW, Transform min, Quaternion minW)> clocks = new();
        /// <summary>
        /// The full scale of each kit jar's fill node, by item id. Box jars have no entry.
        /// </summary>
        readonly Dictionary<string, Vector3> jarFull = new();
        /// <summary>
        /// Animated floor props by item id, for PlayItem and chained clips.
        /// </summary>
        readonly Dictionary<string, KitAnim> itemAnims = new();     // floor pieces with their own model
        /// <summary>
        /// Station holder and scaled half depth by item id, for StationStand.
        /// </summary>
        readonly Dictionary<string, (Transform node, float half)> stands = new();
        /// <summary>
        /// The fill level and food type last shown per bowl. It is not cleared on rebuild, so
        /// easing continues across rebuilds.
        /// </summary>
        readonly Dictionary<string, (float shown, bool dry)> shownFeed = new();
        readonly List<(ItemInstance item, SkinnedMeshRenderer dry, SkinnedMeshRenderer tuna, Renderer crunch, Renderer splash)> feeders = new();
        /// <summary>
        /// Kit cabins only, by column. AnimateKit compares them with landing heights.
        /// </summary>
        readonly Dictionary<int, Transform> cabinOfColumn = new();
        /// <summary>
        /// Each cabin's travel range, phase, column and base offset.
        /// </summary>
        readonly List<(Transform t, float fromY, float toY, float phase, int column, float baseY)> cabins = new();
        /// <summary>
        /// Entries persist until SetLift overwrites them. A summoned column ignores the automatic
        /// travel.
        /// </summary>
        readonly Dictionary<int, float> liftY = new(); // column -> summoned world height
        readonly Dictionary<int, int> liftOpen = new(); // column -> floor to open when the summons ends (int.MinValue = don't)
        /// <summary>
        /// Robot transform, wander corners and phase offset.
        /// </summary>
        readonly List<(Transform t, Vector3 a, Vector3 b, float phase)> robots = new();

        /// <summary>
        /// Starts true so the first LateUpdate builds the structure and syncs dirt.
        /// </summary>
        bool dirty = true;

        // --- utilities ---
        sealed class KitAnim
        {
            /// <summary>
            /// Null when the piece had no controller. Every animation step checks it before use.
            /// </summary>
            public Animator animator;
            public Vector3 at;
            /// <summary>
            /// The shaft column of a landing door.
            /// </summary>
            public int column;
            /// <summary>
            /// The time the current clip ends. Most state changes wait for it.
            /// </summary>
            public float until;
            public Transform holder; // the piece's own transform, mirrored with the door swing
            /// <summary>
            /// The last observed occupancy or proximity, for litter boxes and scratching posts.
            /// </summary>
            public bool busy;
            /// <summary>
            /// A clip to crossfade to once `until` passes. It is cleared after use.
            /// </summary>
            public string then;
            public string doorKey; // key of a door that can be closed
            /// <summary>
            /// The clip the code last asked for, which may differ from the animator's actual state
            /// during crossfades.
            /// </summary>
            public string state = "Idle";
            /// <summary>
            /// Starts far in the past so a new door is not wanted.
            /// </summary>
            public float lastNear = -99f;
            public float mirror = 1f;   // door swing: +1 when passing towards +x, -1 towards -x
            public float passAt = -99f; // when a cat last went through
            /// <summary>
            /// Clip lengths by clip name, as recorded by Piece.
            /// </summary>
            public readonly Dictionary<string, float> lengths = new();
        }

        sealed class StationAnim
        {
            public Animator animator;
            public StationArt.Entry look;
            public Profession profession;
            public Vector3 scale;
            /// <summary>
            /// Until this time the station's flourish is left to play.
            /// </summary>
            public float oneShotUntil;
            /// <summary>
            /// The earliest time for the next random Sooky flourish.
            /// </summary>
            public float nextOneShot;
            public string state = "Idle";
            public readonly Dictionary<string, float> lengths = new();
            /// <summary>
            /// Each light pivot with its light. Power follows the pivot's animated scale.
            /// </summary>
            public readonly List<(Transform pivot, Light lamp)> lights = new(); // light pivot and its light
        }
    }
}
