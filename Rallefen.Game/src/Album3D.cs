using System;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Rallefen.Game
{
    /// <summary>
    /// The album as a 3D book: a prefab whose pages are textures rendered at run time from the same layout
    /// the flat album uses, and a spread is two pages side by side. Dragging over a page scrubs the turn;
    /// letting go finishes or cancels it on its own.
    /// </summary>
    public sealed class Album3D : MonoBehaviour
    {
        public const int Layer = 30;
        private const float ClipSeconds = 0.8f;   // Page_Next/Prev and Album_Open are all 50 frames at 62.5 fps.

        /// <summary>Far from the rounds, where the book is rendered and clicked like anything else in the scene.</summary>
        private static readonly Vector3 Origin = new Vector3(5000, 0, 0);

        /// <summary>The order of the album's sections, as the tabs name them.</summary>
        private static readonly string[] Rarities = { "Common", "Uncommon", "Rare", "Legendary" };

        private GameBootstrap game;
        private AlbumArt art;
        private AlbumPages pages;
        private Animator anim;
        private AudioSource sound;
        private Camera cam;
        private Material mLeft, mRight, mFront, mBack;      // the exported page materials
        private RenderTexture rtLeft, rtRight, rtFront, rtBack;
        private RenderTexture glowLeft, glowRight, glowFront, glowBack;
        private Renderer body;
        private MeshCollider bodyCollider;
        private Renderer[] bookRenderers;               // the model's meshes, for the screen bounds
        public RenderTexture View { get; private set; } // the camera's target: one page spread, 4:3
        public bool Visible { get; private set; }

        /// <summary>The open spread.</summary>
        public int Spread { get { return spread; } }

        /// <summary>Whether a page is turning now.</summary>
        public bool Turning { get { return turn != null; } }
        private int spread;                             // the spread in view
        private int target;                             // the spread the turn is going to
        private string turn;                            // "Page_Next" | "Page_Prev" while a page is turning
        private float t;                                // 0..1 through it
        private float goal;                             // where the turn is heading once let go
        private bool dragging;
        private bool pressed;
        private Vector2 pressAt;
        private bool pending;                           // the hud's page changed while a turn was running
        private bool syncing;

        private Hud Hud { get { return game.Hud; } }
        private Rallefen.Core.RulesData R { get { return game.Rules; } }

        public static Album3D Create(GameBootstrap g)
        {
            var a = Resources.Load<AlbumArt>("Album/AlbumArt");
            // Without the asset, its prefab or its slot table there is no book, and callers get
            // null.
            if (a == null || a.prefab == null || a.slots == null) return null;
            var go = new GameObject("Album 3D");
            var album = go.AddComponent<Album3D>();
            album.game = g;
            album.art = a;
            album.Init();
            return album;
        }

        /// <summary>A page texture: mip chain, anisotropic.</summary>
        private static RenderTexture PageTexture(string name)
        {
            // The page texture is 512×768, a 2:3 portrait page, with a 16-bit depth buffer.
            var rt = new RenderTexture(512, 768, 16) { name = name, useMipMap = true, autoGenerateMips = true };
            rt.anisoLevel = 4;
            return rt;
        }

        private void Init()
        {
            transform.position = Origin;
            pages = AlbumPages.Create(game, art, Origin + new Vector3(30, 0, 0));

            var model = Instantiate(art.prefab, transform, false);
            // Inactive children are included too, so everything the prefab shows later is still on
            // the album camera's layer and the click mask.
            foreach (var tr in model.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = Layer;
            anim = model.GetComponentInChildren<Animator>();
            anim.speed = 0;                             // posed by hand: normalizedTime is the dial
            // The book is seen only through a camera that renders to a texture. The Animator keeps
            // evaluating regardless of whether it counts as visible.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            rtLeft = PageTexture("Album left");
            rtRight = PageTexture("Album right");
            rtFront = PageTexture("Album turn front");
            rtBack = PageTexture("Album turn back");
            glowLeft = PageTexture("Album left art");
            glowRight = PageTexture("Album right art");
            glowFront = PageTexture("Album front art");
            glowBack = PageTexture("Album back art");
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.materials;             // instances: these must not outlive the book
                for (int i = 0; i < mats.Length; i++)
                {
                    var n = mats[i].name;
                    // The renderer carrying the left-page material is the book's body. Its
                    // collider takes page clicks, and MaterialAt reads its material slots.
                    if (n.StartsWith("M_AlbumPageLeft")) { mLeft = mats[i]; PageMaterial(mLeft, rtLeft, glowLeft); body = r; }
                    else if (n.StartsWith("M_AlbumPageRight")) { mRight = mats[i]; PageMaterial(mRight, rtRight, glowRight); }
                    else if (n.StartsWith("M_AlbumPageTurnFront")) { mFront = mats[i]; PageMaterial(mFront, rtFront, glowFront); }
                    else if (n.StartsWith("M_AlbumPageTurnBack")) { mBack = mats[i]; PageMaterial(mBack, rtBack, glowBack); }
                }
                r.materials = mats;
                // Each tab gets its own collider, so a ray names the tab it struck.
                if (r.name.StartsWith("Tab_")) AddCollider(r);
            }
            // The body's collider is baked from the skinned mesh as posed now, so the idle pose
            // must be set before AddCollider.
            Pose("Album_Idle", 0);
            if (body != null) bodyCollider = AddCollider(body);

            sound = gameObject.AddComponent<AudioSource>();
            sound.playOnAwake = false;
            sound.spatialBlend = 0;                     // a page, not a place

            // A lamp above the reader: the book is dark without it.
            var lamp = new GameObject("Album light").AddComponent<Light>();
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = new Vector3(0, 4, -2);
            lamp.type = LightType.Point;
            lamp.range = 14;
            lamp.intensity = 6;
            lamp.color = Palette.Hex("#fff1dc");

            View = new RenderTexture(1120, 840, 24,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "Album view", antiAliasing = 4 };
            cam = new GameObject("Album camera").AddComponent<Camera>();
            cam.transform.SetParent(transform, false);
            cam.cullingMask = 1 << Layer;               // only the book, never the rounds
            cam.clearFlags = CameraClearFlags.SolidColor;   // transparent: what is behind the view shows through
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.allowHDR = false;
            // The book is drawn without post-processing and without any volume.
            var data = cam.GetComponent<UniversalAdditionalCameraData>() ?? cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = false;
            data.volumeLayerMask = 0;
            cam.fieldOfView = 30;
            cam.targetTexture = View;
            cam.enabled = false;

            Frame(model);
            // The game's main camera must not draw the book's layer or the one below it.
            if (game.Rig != null && game.Rig.Camera != null) game.Rig.Camera.cullingMask &= ~((1 << Layer) | (1 << 29));

            game.Hud.BookChanged += OnBookChanged;
            RenderPipelineManager.beginCameraRendering += BeginAlbumCamera;
            RenderPipelineManager.endCameraRendering += EndAlbumCamera;
        }

        /// <summary>The page texture as base, its art as emission, with no highlights or reflections.</summary>
        private static void PageMaterial(Material material, RenderTexture paper, RenderTexture art)
        {
            material.SetTexture("_BaseMap", paper);
            material.SetColor("_BaseColor", Color.white);
            material.EnableKeyword("_EMISSION");
            material.SetTexture("_EmissionMap", art);
            material.SetColor("_EmissionColor", Color.white);
            material.SetFloat("_SpecularHighlights", 0);    // parchment: the point light must not shine off it
            material.SetFloat("_EnvironmentReflections", 0);
            material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        }

        private void RenderPage(int page, RenderTexture paper, RenderTexture art)
        {
            pages.Render(page, paper);
            pages.Render(page, art);
        }

        private bool albumFog;          // RenderSettings.fog as it was, while the book's camera is drawing
        private bool fogSuppressed;

        // The scene's fog would tint the book: it is switched off while the album camera draws
        // and put back as it was afterwards.
        private void BeginAlbumCamera(ScriptableRenderContext context, Camera renderingCamera)
        {
            // These events fire for every camera, and only the album camera's rendering touches
            // the fog.
            if (renderingCamera != cam) return;
            albumFog = RenderSettings.fog;
            fogSuppressed = true;
            RenderSettings.fog = false;
        }

        private void EndAlbumCamera(ScriptableRenderContext context, Camera renderingCamera)
        {
            // The flag restores the fog only after a matching begin, so the scene's fog is never
            // overwritten with a stale value.
            if (renderingCamera != cam || !fogSuppressed) return;
            RenderSettings.fog = albumFog;
            fogSuppressed = false;
        }

        private void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= BeginAlbumCamera;
            RenderPipelineManager.endCameraRendering -= EndAlbumCamera;
            if (game != null && game.Hud != null) game.Hud.BookChanged -= OnBookChanged;
            // If the book goes away between begin and end, the scene's fog is put back here.
            if (fogSuppressed) RenderSettings.fog = albumFog;
            foreach (var rt in new[] { rtLeft, rtRight, rtFront, rtBack, glowLeft, glowRight, glowFront, glowBack, View })
            {
                if (rt != null) { rt.Release(); Destroy(rt); }
            }
            if (pages != null) Destroy(pages.gameObject);
        }

        private MeshCollider AddCollider(Renderer r)
        {
            var c = r.gameObject.AddComponent<MeshCollider>();
            if (r is SkinnedMeshRenderer sk)
            {
                // Baked in the pose the book is in now.
                var baked = new Mesh();
                sk.BakeMesh(baked);
                c.sharedMesh = FloatCopy(baked);     // the exported mesh is half precision: a ray misses triangles near it
                Destroy(baked);
            }
            else
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable) c.sharedMesh = FloatCopy(mf.sharedMesh);
            }
            return c;
        }

        /// <summary>A full-precision copy of an exported mesh: everything a MeshCollider reads, nothing it doesn't.</summary>
        private static Mesh FloatCopy(Mesh source)
        {
            var mesh = new Mesh { name = source.name + " (collider)", indexFormat = source.indexFormat };
            mesh.vertices = source.vertices;
            // RaycastHit.textureCoord reads the mesh UVs, and SlotAt depends on them.
            mesh.uv = source.uv;
            mesh.subMeshCount = source.subMeshCount;
            // Submesh order and triangle order are kept. MaterialAt maps triangle indices on this
            // copy to the body's materials by submesh position.
            for (int i = 0; i < source.subMeshCount; i++) mesh.SetTriangles(source.GetTriangles(i), i, false);
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Frame(GameObject model)
        {
            var all = model.GetComponentsInChildren<Renderer>();
            bookRenderers = all;
            var bounds = all[0].bounds;
            foreach (var r in all) bounds.Encapsulate(r.bounds);
            float aspect = (float)View.width / View.height;
            // This is the horizontal field of view. For 30° vertical at 4:3 it is 2·atan(tan
            // 15°·1.333) ≈ 39.3°.
            float fovH = 2 * Mathf.Atan(Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect);
            // This distance fits the book's half-width with 8% to spare. Adding extents.y steps
            // back past the book's height.
            float distance = bounds.extents.x * 1.08f / Mathf.Tan(fovH * 0.5f) + bounds.extents.y;
            // A view down onto the open pages, a little from the front.
            var dir = new Vector3(0, 1, -0.62f).normalized;
            cam.transform.position = bounds.center + dir * distance;
            // The aim sits 5% of the book's depth toward the front of centre.
            cam.transform.LookAt(bounds.center + Vector3.back * bounds.extents.z * 0.05f);
        }

        /// <summary>Where the book is within the view: the corners of its visible renderers' bounds
        /// in the album camera's viewport, with a small margin.</summary>
        public Rect ScreenBounds(Rect view)
        {
            // Starting min at 1 and max at 0 lets the first corner set both. With no enabled
            // renderer, min stays above max.
            Vector2 min = Vector2.one, max = Vector2.zero;
            foreach (var r in bookRenderers)
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                var b = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                                 (i & 2) == 0 ? b.min.y : b.max.y,
                                                 (i & 4) == 0 ? b.min.z : b.max.z);
                    var vp = cam.WorldToViewportPoint(corner);
                    // The y is flipped to GUI coordinates, top-down like the rect and the mouse.
                    var smaller = new Vector2(vp.x, 1 - vp.y);
                    min = Vector2.Min(min, smaller);
                    max = Vector2.Max(max, smaller);
                }
            }
            // Each side is clamped to the view, then widened by 8 points.
            return Rect.MinMaxRect(view.x + Mathf.Clamp01(min.x) * view.width - 8, view.y + Mathf.Clamp01(min.y) * view.height - 8,
                                   view.x + Mathf.Clamp01(max.x) * view.width + 8, view.y + Mathf.Clamp01(max.y) * view.height + 8);
        }

        private void Pose(string state, float normalized)
        {
            anim.Play(state, 0, Mathf.Clamp01(normalized));
            // Evaluating with a zero step applies the pose this frame, so a bake or render
            // straight after sees it.
            anim.Update(0);
        }

        private void Play(AudioClip clip)
        {
            if (clip != null) sound.PlayOneShot(clip, ClipSeconds * GameSettings.Effects);
        }

        /// <summary>Opens the book at the hud's current page and plays the opening.</summary>
        public void Show()
        {
            Visible = true;
            cam.enabled = true;
            spread = Rallefen.Core.Album.SpreadOf(Hud.BookPage);
            RenderSpread();
            // Setting openT to 0 starts the opening in Update. Until it ends, Update neither
            // advances nor lands a turn.
            openT = 0;
            Play(art.open);
        }

        /// <summary>Closes the book and turns its camera off.</summary>
        public void Hide()
        {
            Visible = false;
            cam.enabled = false;
            turn = null;
            dragging = pressed = false;
            Pose("Album_Idle", 0);
        }

        private void RenderSpread()
        {
            RenderPage(Rallefen.Core.Album.LeftPage(spread), rtLeft, glowLeft);
            RenderPage(Rallefen.Core.Album.RightPage(R, spread), rtRight, glowRight);
            // The turning leaf rests over the right page and must look the same as it.
            RenderPage(Rallefen.Core.Album.RightPage(R, spread), rtFront, glowFront);
        }

        private void OnBookChanged()
        {
            if (!Visible || syncing) return;
            // A hud change during a turn is only noted. FinishTurn or CancelTurn reads it once the
            // spread is settled.
            if (turn != null) { pending = true; return; }  // read it when the running turn lands
            int want = Rallefen.Core.Album.SpreadOf(Hud.BookPage);
            // A neighbouring spread gets an animated turn, and any farther jump swaps the pages at
            // once.
            if (want == spread) { RenderSpread(); return; }
            if (Mathf.Abs(want - spread) == 1) StartTurn(want - spread, false);
            else { spread = want; RenderSpread(); }
        }

        /// <summary>Asks the hud for the spread one over; the book follows when the hud's page changes.</summary>
        public void Turn(int dir)
        {
            int to = spread + dir;
            // Only the hud is asked here. The turn itself starts in OnBookChanged when the hud's
            // page moves by one spread.
            if (turn != null || to < 0 || to >= Rallefen.Core.Album.SpreadCount(R)) return;
            // LeftPage can come out below 0, and the hud is never asked for a negative page.
            Hud.BookGoToPage(Math.Max(0, Rallefen.Core.Album.LeftPage(to)));
        }

        private bool StartTurn(int dir, bool byHand)
        {
            int to = spread + dir;
            if (turn != null || to < 0 || to >= Rallefen.Core.Album.SpreadCount(R)) return false;
            target = to;
            if (dir > 0)
            {
                // During a Next turn the leaf's front shows the current right page, its back the
                // next spread's left page. The right page underneath already shows the next
                // spread's right page.
                RenderPage(Rallefen.Core.Album.RightPage(R, spread), rtFront, glowFront);   // what is turned away
                RenderPage(Rallefen.Core.Album.LeftPage(to), rtBack, glowBack);             // what comes through
                RenderPage(Rallefen.Core.Album.RightPage(R, to), rtRight, glowRight);       // what is left behind
                turn = "Page_Next";
            }
            else
            {
                // This is the mirror of a Next turn: the leaf lifts from the left, and the left
                // page underneath shows the incoming left page.
                RenderPage(Rallefen.Core.Album.LeftPage(spread), rtBack, glowBack);
                RenderPage(Rallefen.Core.Album.RightPage(R, to), rtFront, glowFront);
                RenderPage(Rallefen.Core.Album.LeftPage(to), rtLeft, glowLeft);
                turn = "Page_Prev";
            }
            t = 0;
            // A hand turn starts out heading back to 0, so it cancels unless the drag carries it
            // to 0.4. An automatic turn heads for 1.
            goal = byHand ? 0 : 1;
            dragging = byHand;
            Pose(turn, 0);
            Play(art.turn);
            return true;
        }

        private void FinishTurn()
        {
            // Next: the incoming spread's left page goes on the paper; Prev the right one.
            if (turn == "Page_Next") RenderPage(Rallefen.Core.Album.LeftPage(target), rtLeft, glowLeft); else RenderPage(Rallefen.Core.Album.RightPage(R, target), rtRight, glowRight);
            spread = target;
            turn = null;
            Pose("Album_Idle", 0);
            // The leaf's front always matches the right page while idle, so the next turn starts
            // from a leaf identical to the page under it.
            RenderPage(Rallefen.Core.Album.RightPage(R, spread), rtFront, glowFront);
            // A turn started by hand never went through the hud, so the hud is brought to the
            // spread the book landed on.
            if (!pending && Rallefen.Core.Album.SpreadOf(Hud.BookPage) != spread)
            {
                // The hud's BookChanged fires back into OnBookChanged. The flag stops the book
                // from reacting to a change it made itself.
                syncing = true;
                Hud.BookGoToPage(Math.Max(0, Rallefen.Core.Album.LeftPage(spread)));
                syncing = false;
            }
            if (pending) { pending = false; OnBookChanged(); }
        }

        private void CancelTurn()
        {
            // This puts back the page that StartTurn overwrote, the right one for Next and the
            // left one for Prev, since the turn never landed.
            if (turn == "Page_Next") RenderPage(Rallefen.Core.Album.RightPage(R, spread), rtRight, glowRight); else RenderPage(Rallefen.Core.Album.LeftPage(spread), rtLeft, glowLeft);
            turn = null;
            Pose("Album_Idle", 0);
            RenderPage(Rallefen.Core.Album.RightPage(R, spread), rtFront, glowFront);
            if (pending) { pending = false; OnBookChanged(); }
        }
        private float openT = -1;   // <0: not opening; otherwise Album_Open's normalized time

        private void Update()
        {
            if (!Visible) return;
            float dt = Time.deltaTime;
            if (openT >= 0)
            {
                openT += dt / ClipSeconds;
                Pose("Album_Open", openT);
                if (openT >= 1) { openT = -1; Pose("Album_Idle", 0); }
                return;
            }
            if (turn == null || dragging) return;
            // The turn runs at 1/ClipSeconds per second, so a full turn from 0 to 1 takes 0.8 s,
            // and a release at t = 0.5 heading to 1 lands in 0.4 s.
            t = Mathf.MoveTowards(t, goal, dt / ClipSeconds);
            Pose(turn, t);
            if (t >= 1) FinishTurn();
            else if (t <= 0 && goal <= 0) CancelTurn();
        }

        /// <summary>A drag over the book's face scrubs the turn; a click (a release without moving) picks at the spot.</summary>
        public void Pointer(Event e, Rect rect)
        {
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (rect.Contains(e.mousePosition) && e.button == 0) { pressed = true; pressAt = e.mousePosition; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (pressed)
                    {
                        // Past a few points sideways, the side pressed and the direction pick the turn.
                        float lean = (e.mousePosition.x - pressAt.x) / rect.width;
                        // A drag counts as a turn only past 3% of the width, about 34 points on a
                        // 1120-wide rect. Until then the press can still be a click.
                        if (!dragging && turn == null && Mathf.Abs(lean) > 0.03f)
                        {
                            // Pressing the right half and pulling left turns forward, and pressing
                            // the left half and pulling right turns back. Any other drag starts
                            // nothing.
                            bool onRight = pressAt.x > rect.center.x;
                            if (lean < 0 && onRight) StartTurn(1, true);
                            else if (lean > 0 && !onRight) StartTurn(-1, true);
                        }
                        if (dragging && turn != null)
                        {
                            // Half the rect's width of drag is a full turn. A lean of 0.2 of the
                            // width poses t = 0.4, exactly where letting go starts to finish the
                            // turn instead of cancelling it.
                            t = Mathf.Clamp01(Mathf.Abs(lean) / 0.5f);
                            Pose(turn, t);
                        }
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (pressed)
                    {
                        pressed = false;
                        // At or past 0.4 the page goes over, below it falls back, and Update
                        // carries it on from the current t.
                        if (dragging) { dragging = false; goal = t >= 0.4f ? 1 : 0; }
                        else if ((e.mousePosition - pressAt).magnitude < 5) Click((e.mousePosition - rect.position) / rect.size);
                        e.Use();
                    }
                    break;
            }
        }

        /// <summary>A click at the book's own picture: the two pages are told apart by the material of the mesh the ray struck.</summary>
        public void Click(Vector2 local)
        {
            if (turn != null) return;
            var ray = cam.ViewportPointToRay(new Vector3(local.x, 1 - local.y, 0));  // viewport y is from the bottom
            if (!Physics.Raycast(ray, out var hit, 200, 1 << Layer)) return;

            // A section's tab: straight to that section.
            var tab = hit.collider.name;
            if (tab.StartsWith("Tab_"))
            {
                // The underscore before each name keeps "Common" from matching "Uncommon". The
                // index is the section's position in Rarities.
                int rarity = Array.FindIndex(Rarities, k => tab.Contains("_" + k + "_") || tab.EndsWith("_" + k));
                if (rarity >= 0) Hud.BookRarity(rarity);
                return;
            }
            if (hit.collider != bodyCollider) return;   // the tabs are their own colliders: what is left is the page

            // Which page: from the material of the face struck; then the slot under the point on it.
            string material = MaterialAt(hit.collider as MeshCollider, hit.triangleIndex);
            int page = material.StartsWith("M_AlbumPageLeft") ? Rallefen.Core.Album.LeftPage(spread)
                : material.StartsWith("M_AlbumPageRight") ? Rallefen.Core.Album.RightPage(R, spread)
                : -3;   // a cover or spine
            if (page < 0) return;
            // The UV on the page mesh picks the slot from the same layout the page texture was
            // rendered from.
            int slot = pages.SlotAt(hit.textureCoord);
            var hit2 = Hud.BookPageSlotsOf(page).FirstOrDefault(x => x.slot == slot);
            if (hit2 != null) Hud.BookSelectAt(hit2.def.id, local);
        }

        private string MaterialAt(MeshCollider mc, int triangle)
        {
            var mesh = mc != null ? mc.sharedMesh : null;
            if (mesh == null || triangle < 0) return "";
            // Triangle indices run through the submeshes in order. With submeshes of 100 and 40
            // triangles, triangle 120 lies in submesh 1 and takes material 1.
            int range = 0;      // the submesh whose triangle range holds the index is the face the ray struck
            var mats = body.sharedMaterials;
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                int tris = (int)mesh.GetIndexCount(i) / 3;
                if (triangle < range + tris) return i < mats.Length ? mats[i].name : "";
                range += tris;
            }
            return "";
        }

        /// <summary>Demo: drag the turn to `at` (0..1), as a finger lifting the page a little further each frame.</summary>
        public void DemoScrub(float at)
        {
            // A scrub with no turn running starts a forward hand turn, and it does nothing on the
            // last spread.
            if (turn == null && !StartTurn(1, true)) return;
            dragging = true;
            t = at;
            Pose(turn, t);
        }

        public void DemoRelease() { dragging = false; goal = t >= 0.4f ? 1 : 0; }
    }

    /// <summary>The album book's assets: the prefab, the endpaper, the sounds, the slot layout table and the card art.
    /// Every page itself is made at run time by AlbumPages.</summary>
    public sealed class AlbumArt : ScriptableObject
    {
        public GameObject prefab;
        public Texture2D endpaper;
        /// <summary>Played by hand: opening the book, closing it, and turning a page.</summary>
        public AudioClip open, close, turn;
        public TextAsset slots;                 // the slot layout: rows of page, x, y, w, h, key

        /// <summary>The card art per card number.</summary>
        public Texture2D[] cards = new Texture2D[0];

        public Texture2D[] pageBases = new Texture2D[4]; // unused: every album page is a run-time texture now

        /// <summary>A card's art by card number; null for one with none.</summary>
        public Texture2D Card(int number)
        {
            // An out-of-range number gives null, the same as a card with no art.
            return number >= 0 && number < cards.Length ? cards[number] : null;
        }
    }
}
