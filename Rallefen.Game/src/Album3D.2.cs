/*
 * Builds a 3D album from the AlbumArt prefab on its own layer, far along x, and renders it through
 * a private camera into the View render texture. Four page materials get render textures that
 * AlbumPages paints; the left and right halves and both faces of the turning leaf are repainted in
 * a set order as spreads change. A turn starts either from a Hud book change, which Update
 * animates from 0 to 1, or from a pointer drag that scrubs the clip and on release settles forward
 * or back. Clicks are raycast against colliders to pick rarity tabs or card slots.
 */
using System.Linq;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    public sealed class Album3D : MonoBehaviour
    {
        /// <summary>
        /// The model, the album camera's culling mask and click raycasts all use this layer; the
        /// rig camera drops it together with layer 29.
        /// </summary>
        public const int Layer = 30;
        /// <summary>
        /// Serves as the duration of the open and turn animations and also as the one-shot volume
        /// factor in Play.
        /// </summary>
        private const float ClipSeconds = .8f;

        private GameBootstrap game;
        private AlbumArt art;
        private AlbumPages pages;
        private Animator anim;
        private AudioSource sound;
        private Camera cam;
        private Material mLeft, mRight, mFront, mBack;
        private RenderTexture rtLeft, rtRight, rtFront, rtBack;
        private Renderer body;
        private MeshCollider bodyCollider;

        /// <summary>
        /// AlbumPages is created 30 units beyond this point.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(5000, 0, 0);
        private static readonly string[] Rarities = { "Common", "Uncommon", "Rare", "Legendary" };

        /// <summary>
        /// Index of the spread shown at rest; changes only when a turn finishes or a non-adjacent
        /// jump happens.
        /// </summary>
        private int spread;
        /// <summary>
        /// Spread that the running turn lands on.
        /// </summary>
        private int target;
        private string turn;    // имя клипа жеста
        /// <summary>
        /// t is the normalized time of the turn clip; goal is 0 or 1, the end Update moves t toward
        /// when no drag holds it.
        /// </summary>
        private float t, goal;
        /// <summary>
        /// pressed means a left press began inside the rect; dragging means the pointer drives t
        /// directly.
        /// </summary>
        private bool dragging, pressed;

        /// <summary>
        /// Progress of the open animation from 0 to 1, or -1 when idle; while it is 0 or more
        /// Update plays only this animation.
        /// </summary>
        private float openT = -1;

        /// <summary>
        /// Set when the book changes during a turn, so the change is replayed after the turn
        /// finishes or cancels.
        /// </summary>
        private bool pending;
        private Vector2 pressAt;

        /// <summary>
        /// True only while FinishTurn moves the Hud itself, so the BookChanged it raises is
        /// ignored.
        /// </summary>
        private bool syncing;

        private Hud Hud => game.Hud;
        private RulesData R => game.Rules;

        public RenderTexture View { get; private set; }
        public bool Visible { get; private set; }

        /// <summary>
        /// Returns null when the asset, its prefab or its slot data is missing, so callers must
        /// check the result.
        /// </summary>
        public static Album3D Create(GameBootstrap g)
        {
            var a = Resources.Load<AlbumArt>("Album/AlbumArt");
            if (a == null || a.prefab == null || a.slots == null) return null;

            var go = new GameObject("Album 3D");
            var album = go.AddComponent<Album3D>();
            album.game = g;
            album.art = a;
            album.Init();
            return album;
        }

        /// <summary>Разворот в кадре.</summary>
        public int Spread => spread;

        /// <summary>Жест между соседними разворотами в полёте; в покое книга стоит.</summary>
        public bool Turning => turn != null;

        /// <summary>
        /// 512x768 with a 16-bit depth buffer; mips are generated automatically and anisotropic
        /// level 4 is set for sampling the slanted pages.
        /// </summary>
        private static RenderTexture PageTexture(string name)
        {
            var t = new RenderTexture(512, 768, 16) { name = name, useMipMap = true, autoGenerateMips = true };
            t.anisoLevel = 4;
            return t;
        }

        private void Init()
        {
            transform.position = Origin;

            pages = AlbumPages.Create(game, art, Origin + new Vector3(30, 0, 0));

            // Every child goes on Layer so that only the album camera sees the model and raycasts
            // can be limited to it.
            var model = Instantiate(art.prefab, transform, false);
            foreach (var child in model.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = Layer;
            anim = model.GetComponentInChildren<Animator>();
            // With speed 0 the animator never advances by itself; Pose sets every clip time
            // explicitly.
            anim.speed = 0;
            // Animator.cullingMode оставлен AlwaysAnimate:
            // с BasedOnRenderers игра состояний прекращалась бы, пока область кадрирования
            // камеры книги пуста.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            rtLeft = PageTexture("Album left");
            rtRight = PageTexture("Album right");
            rtFront = PageTexture("Album turn front");
            rtBack = PageTexture("Album turn back");

            // Materials are matched by name prefix; the renderer holding the left page becomes
            // body, used later for its collider and for mapping triangles back to materials.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.materials;
                foreach (var m in mats)
                {
                    var n = m.name;
                    if (n.StartsWith("M_AlbumPageLeft")) { mLeft = m; mLeft.SetTexture("_BaseMap", rtLeft); body = r; }
                    else if (n.StartsWith("M_AlbumPageRight")) { mRight = m; mRight.SetTexture("_BaseMap", rtRight); }
                    else if (n.StartsWith("M_AlbumPageTurnFront")) { mFront = m; mFront.SetTexture("_BaseMap", rtFront); }
                    else if (n.StartsWith("M_AlbumPageTurnBack")) { mBack = m; mBack.SetTexture("_BaseMap", rtBack); }
                }
                // The modified material array is assigned back to the renderer.
                r.materials = mats;
                // Вкладки — свои коллайдеры, клик по ним несёт редкость (Hud.BookRarity).
                if (r.name.StartsWith("Tab_")) AddCollider(r);
            }

            // The body collider is added after this, so the skinned mesh it bakes is in the idle
            // pose.
            Pose("Album_Idle", 0);

            if (body != null) bodyCollider = AddCollider(body);

            sound = gameObject.AddComponent<AudioSource>();
            sound.playOnAwake = false;
            sound.spatialBlend = 0; // интерфейсный звук, как на остальных экранах игры

            var light = new GameObject("Album light").AddComponent<Light>();
            light.transform.SetParent(transform, false);
            light.transform.localPosition = new Vector3(0, 4f, -2f);
            light.type = LightType.Point;
            light.range = 14f;
            light.intensity = 6f;
            light.color = Palette.Hex("#fff1dc");

            // 1120x840 gives the 4:3 aspect that Frame uses to fit the book.
            View = new RenderTexture(1120, 840, 24) { name = "Album view", antiAliasing = 4 };

            cam = new GameObject("Album camera").AddComponent<Camera>();
            cam.transform.SetParent(transform, false);
            cam.cullingMask = 1 << Layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Palette.Hex("#9b7a5e");
            cam.fieldOfView = 30;
            cam.targetTexture = View;
            // Stays off until Show, so nothing renders while the album is hidden.
            cam.enabled = false;

            // Must follow the View and camera setup, because Frame reads View's size and the field
            // of view.
            Frame(model);

            if (game.Rig != null && game.Rig.Camera != null)
            {
                // Keeps the album layer and layer 29 out of the main rig camera.
                game.Rig.Camera.cullingMask &= ~((1 << Layer) | (1 << 29));
            }

            game.Hud.BookChanged += OnBookChanged;
        }

        /// <summary>
        /// A skinned renderer is baked at its current pose and the temporary bake is destroyed
        /// after copying; a static mesh is copied only when readable, otherwise the collider keeps
        /// no mesh.
        /// </summary>
        private MeshCollider AddCollider(Renderer r)
        {
            var mc = r.gameObject.AddComponent<MeshCollider>();
            if (r is SkinnedMeshRenderer skinned)
            {
                var m = new Mesh(); skinned.BakeMesh(m); mc.sharedMesh = FloatCopy(m); Destroy(m);
            }
            else
            {
                var filter = r.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null && filter.sharedMesh.isReadable)
                    mc.sharedMesh = FloatCopy(filter.sharedMesh);
            }
            return mc;
        }

        /// <summary>
        /// Drag distances as fractions of the rect width: 3% starts a turn, half the width reaches
        /// t = 1; a drag of 0.2 gives t = 0.4, exactly the release threshold.
        /// </summary>
        private const float TurnMin = .03f, TurnStop = .5f;

        /// <summary>
        /// Copies only positions, UVs and per-submesh triangles; keeping the submesh order lets
        /// MaterialAt map a hit triangle to a material, and the UVs feed hit.textureCoord.
        /// </summary>
        private static Mesh FloatCopy(Mesh source)
        {
            var m = new Mesh { name = source.name + " (collider)", indexFormat = source.indexFormat };
            m.vertices = source.vertices; m.uv = source.uv;
            m.subMeshCount = source.subMeshCount;
            for (int i = 0; i < source.subMeshCount; i++)
                m.SetTriangles(source.GetTriangles(i), i, false);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Needs at least one renderer, because the bounds start from the first.
        /// </summary>
        private void Frame(GameObject model)
        {
            var rends = model.GetComponentsInChildren<Renderer>();
            var b = rends[0].bounds;
            foreach (var r in rends) b.Encapsulate(r.bounds);

            // Книгу вписывают в кадр по ширине.
            float aspect = (float)View.width / View.height;
            // Horizontal field of view from the vertical one: with 30° and aspect 1.333, tan 15° ×
            // 1.333 ≈ 0.357, so about 39.3° across.
            float vH = 2 * Mathf.Atan(Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad) * aspect);
            // Distance at which half the width plus 8% margin fits, about 3.02 × extents.x, pushed
            // back by extents.y to clear the book's height.
            float dist = (b.extents.x * 1.08f) / Mathf.Tan(vH * .5f) + b.extents.y;

            // The camera sits above the book and toward -z, looking at a point just off the centre
            // toward -z.
            var dir = new Vector3(0, 1f, -.62f).normalized;
            cam.transform.position = b.center + dir * dist;
            cam.transform.LookAt(b.center + Vector3.back * b.extents.z * .05f);
        }

        private void Pose(string state, float normalized)
        {
            // Update(0) applies the pose in the same frame, since the animator's speed is 0.
            anim.Play(state, 0, Mathf.Clamp01(normalized));
            anim.Update(0);
        }

        private void Play(AudioClip clip)
        {
            // Volume is 0.8 times the effects setting.
            if (clip != null) sound.PlayOneShot(clip, ClipSeconds * GameSettings.Effects);
        }

        public void Show()
        {
            Visible = true;
            cam.enabled = true;
            // The spread comes from the Hud's current page, and the open animation (openT = 0)
            // then plays before any turn.
            spread = Album.SpreadOf(Hud.BookPage);
            RenderSpread();
            openT = 0;
            Play(art.open);
        }

        public void Hide()
        {
            Visible = false;
            cam.enabled = false;
            // A running turn is dropped without FinishTurn, so spread keeps its old value.
            turn = null;
            dragging = pressed = false;
            Pose("Album_Idle", 0);
        }

        private void RenderSpread()
        {
            pages.Render(Album.LeftPage(spread), rtLeft);
            pages.Render(Album.RightPage(R, spread), rtRight);
            // The leaf's front face also shows the right page, so the leaf looks the same as the
            // right half at rest.
            pages.Render(Album.RightPage(R, spread), rtFront);
        }

        /// <summary>
        /// A change to the same spread only repaints, a neighbouring spread starts an animated
        /// turn, and a farther one jumps; from spread 2, a page in spread 3 turns forward and one
        /// in spread 5 jumps.
        /// </summary>
        private void OnBookChanged()
        {
            if (!Visible || syncing) return;
            if (turn != null) { pending = true; return; }
            var s = Album.SpreadOf(Hud.BookPage);
            if (s == spread) RenderSpread();
            else if (Mathf.Abs(s - spread) == 1) StartTurn(s - spread, false);
            else { spread = s; RenderSpread(); }
        }

        /// <summary>
        /// Only asks the Hud to change page; the BookChanged that follows starts the animated turn.
        /// The page is clamped to 0 when the left page index is negative.
        /// </summary>
        public void Turn(int dir)
        {
            var n = spread + dir;
            if (turn != null || n < 0 || n >= Album.SpreadCount(R)) return;
            Hud.BookGoToPage(System.Math.Max(0, Album.LeftPage(n)));
        }

        /// <summary>
        /// Returns false when a turn is running or the target is out of range.
        /// </summary>
        private bool StartTurn(int dir, bool byHand)
        {
            var n = spread + dir;
            if (turn != null || n < 0 || n >= Album.SpreadCount(R)) return false;
            target = n;
            if (dir > 0)
            {
                // Forward: the leaf's front shows the current right page, its back the next left
                // page, and the right half under the leaf already shows the next right page.
                pages.Render(Album.RightPage(R, spread), rtFront);
                pages.Render(Album.LeftPage(n), rtBack);
                pages.Render(Album.RightPage(R, n), rtRight);
                turn = "Page_Next";
            }
            else
            {
                // Backward mirrors this on the left half.
                pages.Render(Album.LeftPage(spread), rtBack);
                pages.Render(Album.RightPage(R, n), rtFront);
                pages.Render(Album.LeftPage(n), rtLeft);
                turn = "Page_Prev";
            }
            (t, goal, dragging) = (0, byHand ? 0f : 1, byHand);
            Pose(turn, 0);
            Play(art.turn);
            return true;
        }

        private void FinishTurn()
        {
            // The half the leaf landed on is repainted with the target page before the leaf
            // returns to idle.
            if (turn == "Page_Next")
                pages.Render(Album.LeftPage(target), rtLeft);
            else
                pages.Render(Album.RightPage(R, target), rtRight);
            spread = target;
            turn = null;
            Pose("Album_Idle", 0);
            pages.Render(Album.RightPage(R, spread), rtFront);
            // After a hand turn the Hud still points at the old page, so it is moved here with
            // syncing set.
            if (!pending && Album.SpreadOf(Hud.BookPage) != spread)
            {
                syncing = true;
                Hud.BookGoToPage(System.Math.Max(0, Album.LeftPage(spread)));
                syncing = false;
            }
            if (pending) { pending = false; OnBookChanged(); }
        }

        /// <summary>
        /// Repaints the half that was revealed under the leaf back to the current spread; spread
        /// stays as it was.
        /// </summary>
        private void CancelTurn()
        {
            // Жест не долистал до 40% — откат без переключения записи.
            if (turn == "Page_Next") pages.Render(Album.RightPage(R, spread), rtRight);
            else pages.Render(Album.LeftPage(spread), rtLeft);
            turn = null;
            Pose("Album_Idle", 0);
            pages.Render(Album.RightPage(R, spread), rtFront);
            if (pending) { pending = false; OnBookChanged(); }
        }

        private void Update()
        {
            if (!Visible) return;

            var dt = Time.deltaTime;
            if (openT >= 0)
            {
                // Open and turn both last ClipSeconds, 0.8 s of game time.
                openT += dt / ClipSeconds;
                Pose("Album_Open", openT);
                if (openT >= 1) { openT = -1; Pose("Album_Idle", 0); }
                return;
            }
            if (turn == null || dragging) return;
            // While a drag holds the turn, Update leaves t alone.
            t = Mathf.MoveTowards(t, goal, dt / ClipSeconds);
            Pose(turn, t);
            // Cancel needs goal 0 as well, because an automatic turn also starts at t = 0.
            if (t >= 1) FinishTurn();
            else if (t <= 0 && goal <= 0) CancelTurn();
        }

        /// <summary>
        /// rect is where View is drawn, in GUI coordinates with y pointing down.
        /// </summary>
        public void Pointer(Event e, Rect rect)
        {
            switch (e.type)
            {
                case EventType.MouseDown:
                    // Only a left press inside the rect begins a gesture.
                    if (!rect.Contains(e.mousePosition) || e.button != 0) return;
                    pressed = true; pressAt = e.mousePosition; e.Use();
                    break;
                case EventType.MouseDrag:
                    if (!pressed) return;
                    // A leftward drag from the right half turns forward; a rightward one from the
                    // left half turns back.
                    var dx = (e.mousePosition.x - pressAt.x) / rect.width;
                    if (!dragging && turn == null && Mathf.Abs(dx) > TurnMin)
                    {
                        var onRight = pressAt.x > rect.center.x;
                        if (dx < 0 && onRight) StartTurn(1, true);
                        else if (dx > 0 && !onRight) StartTurn(-1, true);
                    }
                    if (dragging && turn != null)
                    {
                        t = Mathf.Clamp01(Mathf.Abs(dx) / TurnStop);
                        Pose(turn, t);
                    }
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (pressed)
                    {
                        pressed = false;
                        // Releasing at 40% or more completes the turn, below that rolls it back; a
                        // press that moved under 5 pixels counts as a click at rect-normalized
                        // coordinates.
                        if (dragging) { dragging = false; goal = t >= .4f ? 1 : 0; }
                        else if ((e.mousePosition - pressAt).magnitude < 5f)
                            Click((e.mousePosition - rect.position) / rect.size);
                        e.Use();
                    }
                    break;
            }
        }

        public void Click(Vector2 local)
        {
            if (turn != null) return;
            // Flips y from GUI space (down) to viewport space (up).
            if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(local.x, 1f - local.y, 0f)), out var hit, 200f, 1 << Layer)) return;
            var mat = hit.collider.name;
            // Tab colliders map to a rarity index by name, so "Tab_Rare_L" gives 2; the underscore
            // prefix keeps "_Common" from matching "Uncommon".
            if (mat.StartsWith("Tab_")) { var k = System.Array.FindIndex(Rarities, r => mat.Contains("_" + r + "_") || mat.EndsWith("_" + r)); if (k >= 0) Hud.BookRarity(k); return; }
            if (hit.collider != (Collider)bodyCollider) return;
            var name = MaterialAt(hit.collider as MeshCollider, hit.triangleIndex);
            // Materials other than the two page materials give -3 and the click is ignored.
            int pg = name.StartsWith("M_AlbumPageLeft") ? Album.LeftPage(spread)
                : name.StartsWith("M_AlbumPageRight") ? Album.RightPage(R, spread) : -3;
            if (pg < 0) return;
            // The page UV picks the slot; only a slot with a card entry selects it.
            var slot = pages.SlotAt(hit.textureCoord);
            var hot = Hud.BookPageSlotsOf(pg).FirstOrDefault(x => x.slot == slot);
            if (hot != null) Hud.BookSelectAt(hot.def.id, local);
        }

        /// <summary>
        /// Relies on the collider mesh keeping body's submesh order: with submeshes of 100 and 50
        /// triangles, triangle 120 falls in submesh 1.
        /// </summary>
        private string MaterialAt(MeshCollider mc, int triangle)
        {
            var m = mc != null ? mc.sharedMesh : null;
            if (m == null || triangle < 0) return "";
            int first = 0;
            var mats = body.sharedMaterials;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int n = (int)m.GetIndexCount(s) / 3;
                if (triangle < first + n) return s < mats.Length ? mats[s].name : "";
                first += n;
            }
            return "";
        }

        /// <summary>
        /// Starts a forward hand turn when none is running and then sets t directly.
        /// </summary>
        public void DemoScrub(float at)
        {
            if (turn == null && !StartTurn(1, true)) return;
            dragging = true;
            t = at;
            Pose(turn, t);
        }

        public void DemoRelease()
        {
            dragging = false;
            // Same 40% rule as a pointer release.
            goal = t >= .4f ? 1 : 0;
        }
    }
}
