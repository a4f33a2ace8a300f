/*
 * Runs the 3D pack-opening sequence on a stage of its own, drawn by a dedicated camera into a
 * render texture that OnGUI stretches over the screen above a dim veil. Buy and Show put (result,
 * cat) pairs on a queue, and a single Run coroutine drains it, handing each entry to OpenOne.
 * OpenOne steps through the Phase values, spawning the pack, the card, the cat and the burst, and
 * waits on player input between steps. Update and OnGUI run beside it, reading and writing the
 * same flags (skipOne, skipAll, clicked, waitClose), the same progress and the same Current phase.
 * Init must run before Buy or Show, and Clear destroys each opening's objects before the next one
 * begins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;

namespace Rallefen.Game
{
    /// Opens bought packs on a stage of their own, drawn over the world
    /// under a dim veil: the pack is cut along its line, opens in 3D, the
    /// card comes out of it, turns to show its face and flies into the
    /// album. The card's art is rendered from the cat's own 3D model.
    public sealed class PackOpening : MonoBehaviour
    {
        /// Render layer belonging only to the pack camera.
        public const int Layer = 28;

        /// <summary>
        /// The order of these values matters: OnGUI tests Current &gt;= Phase.Reveal to show the
        /// caption, which covers Reveal, Cat, Saved and Fly.
        /// </summary>
        public enum Phase { None, Enter, Cut, Opening, Rise, Reveal, Cat, Saved, Fly }

        /// <summary>
        /// The pack camera sits at this distance on -z from the stage origin, looking toward +z.
        /// AlbumPoint adds a stage z to it to get the depth for ScreenToWorldPoint.
        /// </summary>
        const float CamDistance = 4.2f;
        /// <summary>
        /// The card grows to this scale during Rise and holds it through Reveal and Saved. Fly
        /// shrinks it from here down to 0.08.
        /// </summary>
        const float CardScale = 1.3f;
        /// <summary>
        /// The stage-local spot where the card is shown close up. Its z also sets the depth at
        /// which AlbumPoint places the album target.
        /// </summary>
        static readonly Vector3 Middle = new Vector3(0f, 0.18f, -0.35f);
        /// <summary>
        /// The stage and the portrait set sit 100 units apart on y. Both cameras cull layer 28, but
        /// their far planes (20 and 30) keep each camera from reaching the other's objects.
        /// </summary>
        static readonly Vector3 StagePos = new Vector3(0f, -300f, 0f);
        static readonly Vector3 PortraitPos = new Vector3(0f, -400f, 0f);

        GameBootstrap game;
        PackArt art;
        CatArt cats;

        /// <summary>
        /// Openings waiting to be shown, in arrival order. The PackOpened handler fills it during
        /// Buy, Show adds to it directly, and Run dequeues from it until it is empty.
        /// </summary>
        readonly Queue<(PackResult result, CatInstance cat)> queue = new Queue<(PackResult, CatInstance)>();
        /// <summary>
        /// Render textures and materials made for the current opening. Clear destroys every entry
        /// that still exists and then empties the list.
        /// </summary>
        readonly List<UnityEngine.Object> garbage = new List<UnityEngine.Object>();
        /// <summary>
        /// One entry per spark: its transform, the unscaled time it starts, its lifetime in seconds
        /// and its peak scale. Update animates each entry and removes it once its life has run out.
        /// </summary>
        readonly List<(Transform t, float start, float life, float size)> sparkles = new List<(Transform, float, float, float)>();
        /// <summary>
        /// TextMesh renderers on the current card. SetTexts toggles them together, and Update also
        /// shows or hides them by which way the card faces.
        /// </summary>
        readonly List<Renderer> cardTexts = new List<Renderer>();
        /// <summary>
        /// Card renderers whose object name contains "Art". SetArt writes the art texture into
        /// these through property blocks.
        /// </summary>
        readonly List<Renderer> cardArt = new List<Renderer>();
        Transform stage;
        Transform portraitRoot;
        Camera cam, portraitCam;
        /// <summary>
        /// The pack camera renders into this texture. OnGUI stretches it over the whole screen, and
        /// Update rebuilds it whenever the screen size changes.
        /// </summary>
        RenderTexture view;
        /// <summary>
        /// True only while BuyPacks runs inside Buy, so the PackOpened handler queues just the
        /// openings of that purchase.
        /// </summary>
        bool capturing;
        bool running;
        /// <summary>
        /// skipOne cuts short the current opening's waits and animations and is reset when OpenOne
        /// starts. skipAll also turns the openings still queued into toasts and is reset when Run
        /// starts.
        /// </summary>
        bool skipOne, skipAll;
        /// <summary>
        /// WaitClose raises waitClose so OnGUI draws the close button. clicked is set by a left
        /// click in Update or by that button, and WaitClose clears it before it waits.
        /// </summary>
        bool clicked, waitClose;
        /// <summary>
        /// Counts openings taken from the queue in the current run, starting at 1, for the "n of m"
        /// label.
        /// </summary>
        int index;

        /// <summary>
        /// The objects of the current opening. Clear destroys them and sets them to null. The cat
        /// field is reached as this.cat where a parameter is also named cat.
        /// </summary>
        GameObject pack, card, cat, rays;
        Animator packAnim;

        // The cut line on the pack's lid, measured from the rigged pack.
        Vector3 cutA, cutB;
        /// <summary>
        /// Set by FindCutLine when the right half of the marks moves more under the tear. It swaps
        /// the cut's start and end and changes the hint text.
        /// </summary>
        bool fromRight;
        /// <summary>
        /// How far along the cut line the player has cut, from 0 at cutA to 1 at cutB. StepCut
        /// advances it, and it drives the Tear pose.
        /// </summary>
        float progress;
        /// <summary>
        /// The card's size in holder space, with each component made positive. ShowBookCard sizes
        /// its quad from it and skips the overlay while x is not positive.
        /// </summary>
        Vector3 cardSize;
        /// <summary>
        /// True once the album picture covers the card's face. Update then stops showing the card's
        /// texts.
        /// </summary>
        bool bookCard;
        AlbumArt album;
        /// <summary>
        /// Makes the album asset load at most once per component, even when the load returns null.
        /// </summary>
        bool albumTried;

        /// <summary>
        /// The opening now on show. OnGUI reads these two fields to write the caption under the
        /// card.
        /// </summary>
        PackResult roll;
        CatInstance rolled;

        /// <summary>
        /// Both textures are built once in BuildStage. raysMat is made on the first burst, and each
        /// later burst uses a tinted copy of it.
        /// </summary>
        Texture2D raysTex, starTex;
        Material raysMat;
        GUIStyle big, line, small, button, hintStyle;

        /// Demo runs only: a pointer position used instead of the mouse.
        public Vector2? DemoMouse;
        /// Demo runs only: a tilt for the saved card (x turns it, y tips it), which holds the
        /// card saved until it is cleared; null leaves it be.
        public Vector2? DemoTilt;

        public bool Active => running;
        public Phase Current { get; private set; }

        /// <summary>
        /// Keeps the bootstrap, loads the pack and cat art from Resources and subscribes to the
        /// backend's PackOpened event. It also removes the pack layer from the main camera's
        /// culling mask.
        /// </summary>
        public void Init(GameBootstrap g)
        {
            game = g;
            art = Resources.Load<PackArt>("PackOpening/PackArt");
            cats = Resources.Load<CatArt>("Cats/CatArt");
            // The handler ignores openings reported while capturing is false; those reach the
            // sequence only through Show.
            game.Backend.PackOpened += (result, cat) =>
            {
                // Only the openings of a purchase made through Buy() are
                // queued here, in order, so the sequence runs for the whole
                // purchase.
                if (capturing)
                    queue.Enqueue((result, cat));
            };

            // The main camera must not see the pack stage's layer.
            if (game.Rig != null && game.Rig.Camera != null)
                game.Rig.Camera.cullingMask &= ~(1 << Layer);
        }

        /// Buys and queues every opening of the purchase for the 3D
        /// sequence. False when the pack art is missing and the shop falls
        /// back to the flat modal.
        public bool Buy(int count)
        {
            // When any of the pack assets is missing, this returns false before buying anything.
            if (art == null || art.pack == null || art.card == null)
                return false;
            // The finally block clears capturing even if BuyPacks throws, so later openings are
            // not captured by mistake.
            capturing = true;
            OpResult result;
            try { result = game.Backend.BuyPacks(count); }
            finally { capturing = false; }
            // When the purchase fails, the queue is cleared and the backend's message is shown as
            // a toast. The method still returns true because the purchase went through this path.
            if (!result.ok)
            {
                queue.Clear();
                game.Hud.Toast(result.message);
                return true;
            }
            // Only one Run coroutine runs at a time. If one is already running, its loop picks up
            // the new entries.
            if (!running)
                StartCoroutine(Run());
            return true;
        }

        /// Queues an opening that was already resolved elsewhere.
        public void Show(PackResult result, CatInstance cat)
        {
            // Skips the purchase step and the capturing flag. The pair is queued as it is, and Run
            // starts if it is not already running.
            queue.Enqueue((result, cat));
            if (!running)
                StartCoroutine(Run());
        }

        /// <summary>
        /// Closes any HUD window, blocks world input and makes sure the stage and its view exist.
        /// It then plays each queued opening in turn, or toasts a one-line summary of it once
        /// skipAll is set. Afterwards it turns the camera off, resets the phase and releases input,
        /// but keeps the stage for the next run.
        /// </summary>
        IEnumerator Run()
        {
            running = true;
            skipAll = false;
            index = 0;
            game.Hud.Window = HudWindow.None;
            game.Hud.BlockWorldInput = true;
            BuildStage();
            while (queue.Count > 0)
            {
                var (result, cat) = queue.Dequeue();
                index++;
                if (skipAll)
                    game.Hud.Toast(Summary(result, cat));
                else
                    yield return OpenOne(result, cat);
            }
            // The stage, its camera and the view stay alive. The next BuildStage only rebuilds the
            // view and turns the camera back on.
            cam.enabled = false;
            Current = Phase.None;
            game.Hud.BlockWorldInput = false;
            running = false;
        }

        // --- one opening -------------------------------------------------

        IEnumerator OpenOne(PackResult result, CatInstance cat)
        {
            // Each animation below steps t by unscaled time, so it runs while the game's time
            // scale is 0. Each one checks skipOne every frame and then snaps to its final pose.
            roll = result;
            rolled = cat;
            skipOne = false;
            progress = 0f;
            // Legendary cards use the full-art layout, with the rim and the taller portrait,
            // throughout SpawnCard and Portrait.
            var full = result.cat.rarity == Rarity.Legendary;
            // The portrait is rendered at once with the separate portrait camera, before any
            // object of this opening is spawned.
            var portrait = Portrait(result.cat, full);

            // The pack rises 2.2 units into its rest pose over 0.55 s with an ease-out cubic, e =
            // 1 - (1 - t)^3. At t = 0.5, e = 0.875, so the pack is 0.275 below rest plus about
            // 0.03 of arc, while its yaw and roll unwind to zero.
            Current = Phase.Enter;
            pack = SpawnPack();
            var rest = new Vector3(0f, -0.05f, 0f);
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.55f)
            {
                if (skipOne) break;
                var e = 1f - Mathf.Pow(1f - t, 3f);
                pack.transform.localPosition = rest + Vector3.down * (2.2f * (1f - e)) + Vector3.up * Mathf.Sin(e * Mathf.PI) * 0.08f;
                pack.transform.localRotation = Quaternion.Euler(0f, (1f - e) * 25f, (1f - e) * -8f);
                yield return null;
            }
            // These lines set the exact rest pose whether the loop ended early from a skip or
            // stopped short on its last step.
            pack.transform.localPosition = rest;
            pack.transform.localRotation = Quaternion.identity;

            // The cut line comes from the marks on the pack's mesh.
            FindCutLine();

            // The cut goes on until StepCut has moved progress past 0.96 or the player skips. Then
            // progress is set to 1 and the Tear clip is held at its end.
            Current = Phase.Cut;
            while (progress < 0.96f && !skipOne)
            {
                StepCut();
                yield return null;
            }
            progress = 1f;
            Pose("Tear", 1f);

            // Each clip plays for its authored length and stays on its last frame, so the open
            // pack keeps its shape while the card rises.
            Current = Phase.Opening;
            yield return PlayClip("StripFly");
            yield return PlayClip("Open");

            // The card lifts out of the open pack, turns to the camera and
            // grows to close-up size in the middle of the screen.
            Current = Phase.Rise;
            card = SpawnCard(result, cat, portrait, full);
            // The height of the cut line above the stage origin. The stage is only moved, never
            // turned or scaled, so world y differences are also stage y differences. The card
            // starts 0.45 below this line and rises to 0.55 above it.
            var liftoff = cutA.y - stage.position.y;
            var inside = new Vector3(0f, liftoff - 0.45f, 0.02f);
            var outside = new Vector3(0f, liftoff + 0.55f, -0.05f);
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.7f)
            {
                if (skipOne) break;
                var e = Mathf.SmoothStep(0f, 1f, t);
                card.transform.localPosition = Vector3.Lerp(inside, outside, e);
                yield return null;
            }
            // In the second move the pack falls away, 2.6 units down on a quadratic curve and 0.6
            // back. The card slides to Middle and grows to CardScale in step with it.
            var packFrom = pack.transform.localPosition;
            var cardFrom = card.transform.localPosition;
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.55f)
            {
                if (skipOne) break;
                var e = Mathf.SmoothStep(0f, 1f, t);
                pack.transform.localPosition = packFrom + new Vector3(0f, -2.6f * e * e, 0.6f * e);
                card.transform.localPosition = Vector3.Lerp(cardFrom, Middle, e);
                card.transform.localScale = Vector3.one * Mathf.Lerp(1f, CardScale, e);
                yield return null;
            }
            // The pack is destroyed once it is out of view. Only the card stays on the stage from
            // here on.
            Destroy(pack);
            card.transform.localPosition = Middle;
            card.transform.localScale = Vector3.one * CardScale;

            // The card turns to show its face, with a bright burst behind it.
            Current = Phase.Reveal;
            // The burst fires once, at the moment the eased turn passes halfway and the card is
            // edge-on. If a skip breaks the loop first, the call after the loop fires it instead.
            var burst = false;
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.5f)
            {
                if (skipOne) break;
                var e = Mathf.SmoothStep(0f, 1f, t);
                // Yaw runs from 0 to 180 so the face ends toward the camera, which is the side
                // Update tests with transform.forward against Vector3.back. The roll wobble and
                // the 10% scale pulse peak mid-turn and are back to zero at the end.
                card.transform.localRotation = Quaternion.Euler(0f, 180f * e, Mathf.Sin(e * Mathf.PI) * 6f);
                card.transform.localScale = Vector3.one * (CardScale * (1f + Mathf.Sin(e * Mathf.PI) * 0.10f));
                if (!burst && e > 0.5f)
                {
                    burst = true;
                    Burst(result.cat.rarity);
                }
                yield return null;
            }
            if (!burst) Burst(result.cat.rarity);
            card.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            card.transform.localScale = Vector3.one * CardScale;

            yield return Wait(0.35f);

            // A cat with a model steps out of its card and waits to be
            // dismissed; a female below collection rarity wears her
            // close-up dress.
            var catDef = cats != null ? cats.Find(result.cat.number) : null;
            // The female dress applies only to a female instance that is not Legendary, and only
            // when femaleCloseUp has a model. Its Card lookup may still return null, and a found
            // dress wins over the cat's own model.
            var female = cat != null && cat.sex == Sex.Female && result.cat.rarity != Rarity.Legendary
                && cats?.femaleCloseUp?.model != null ? cats.femaleCloseUp.Card(result.cat.number) : null;
            // The cat steps out only when there is a model for it and the opening is not being
            // skipped. Otherwise the card alone waits for the close click.
            if ((catDef?.model != null || female != null) && !skipOne)
            {
                Current = Phase.Cat;
                // The card's texts are hidden while the cat stands in front of it, and Update
                // leaves them alone in Phase.Cat.
                SetTexts(false);
                yield return CatOut(female != null ? cats.femaleCloseUp.model : catDef.model,
                    female, female != null ? cats.femaleCloseUp.controller : null);
                yield return WaitClose();
                // The dismissal puff is placed 0.45 above the cat's origin, and the short wait
                // lets it show before the cat is destroyed.
                BreedingScene.Puff(this.cat.transform.position + Vector3.up * 0.45f, 0.9f, 1f);
                yield return Wait(0.12f);
                Destroy(this.cat);
                // SpawnCard showed only the background panel on cats with a model, because the cat
                // was meant to step out. The rendered portrait goes onto the card now that the cat
                // is gone.
                SetArt(portrait);
                SetTexts(true);
            }
            else if (!skipOne)
                yield return WaitClose();

            // The saved card shows the album's own picture of it.
            ShowBookCard(result.cat.number);

            // The saved card holds for 0.5 s. In demo runs it stays in this phase while DemoTilt
            // is set, and Update applies the tilt during that time.
            Current = Phase.Saved;
            yield return Wait(0.5f);
            while (DemoTilt != null && !skipOne) yield return null;

            // The card slips into its book: shrinks and flies to the album.
            Current = Phase.Fly;
            // The flight eases in with e = t * t, following a sine arc that peaks 0.35 high at
            // mid-flight, while the card shrinks from CardScale to 0.08 and rolls to -25°. Only
            // skipAll cuts it short, and Esc lets it finish.
            var target = AlbumPoint(Middle.z);
            var from = card.transform.localPosition;
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.6f)
            {
                if (skipAll) break;
                var e = t * t;
                card.transform.localPosition = Vector3.Lerp(from, target, e) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.35f;
                card.transform.localScale = Vector3.one * Mathf.Lerp(CardScale, 0.08f, e);
                card.transform.localRotation = Quaternion.Euler(0f, 180f, -25f * e);
                yield return null;
            }

            // The toast confirms the saved card, and Clear removes every object of this opening
            // before Run takes the next one.
            game.Hud.Toast("Carta guardada en el libro: " + result.cat.name);
            Clear();
        }

        /// A click or the close button; demo runs move on after a short
        /// beat so they never stall.
        IEnumerator WaitClose()
        {
            // Ends on a click, on a skip, or in demo runs after 2.6 s of unscaled time. Outside
            // demo runs it waits with no limit.
            clicked = false;
            waitClose = true;
            for (var t = 0f; !clicked && !skipOne && (!game.demo || t < 2.6f); t += Time.unscaledDeltaTime)
                yield return null;
            waitClose = false;
        }

        IEnumerator Wait(float seconds)
        {
            for (var t = 0f; t < seconds && !skipOne; t += Time.unscaledDeltaTime)
                yield return null;
        }

        // --- the pack ----------------------------------------------------

        /// Plays one authored state and stays on its last frame.
        IEnumerator PlayClip(string state)
        {
            // Returns at once when the pack has no animator or no controller was loaded. The wait
            // is the length of the clip named "Pack_" plus the state; if several clips match, the
            // last one wins, and with none it uses 0.5 s.
            if (packAnim == null || art.packController == null)
                yield break;
            var length = 0.5f;
            foreach (var clip in art.packController.animationClips)
                if (clip.name == "Pack_" + state) length = clip.length;
            packAnim.speed = 1f;
            packAnim.Play(state, 0, 0f);
            for (var t = 0f; t < length && !skipOne; t += Time.unscaledDeltaTime)
                yield return null;
            Pose(state, 1f);
        }

        /// <summary>
        /// Holds the pack at a normalized time with speed 0, clamped below 0.999 so a request for 1
        /// lands just short of the end. Update(0) applies the pose now, so FindCutLine can read
        /// bone positions in the same frame.
        /// </summary>
        void Pose(string state, float normalized)
        {
            if (packAnim == null || packAnim.runtimeAnimatorController == null) return;
            packAnim.speed = 0f;
            packAnim.Play(state, 0, Mathf.Clamp(normalized, 0f, 0.999f));
            packAnim.Update(0f);
        }

        /// <summary>
        /// Tears down one opening: its four main objects, every spark, and every material and
        /// render texture in garbage. It also empties the text list.
        /// </summary>
        void Clear()
        {
            foreach (var go in new[] { pack, card, cat, rays })
            {
                if (go != null) Destroy(go);
            }
            foreach (var sp in sparkles)
            {
                if (sp.t != null) Destroy(sp.t.gameObject);
            }
            sparkles.Clear();
            cardTexts.Clear();
            foreach (var o in garbage)
            {
                if (o != null) Destroy(o);
            }
            garbage.Clear();
            pack = card = cat = rays = null;
        }

        void FindCutLine()
        {
            // Marks are transforms named "H" followed by two digits, inactive ones included.
            var marks = pack.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.Length == 3 && t.name[0] == 'H' && char.IsDigit(t.name[1]) && char.IsDigit(t.name[2]))
                .ToList();
            if (marks.Count >= 2)
            {
                // Marks are sorted left to right by screen x in the pose the pack has when this
                // runs. rest[i] then lines up with order[i].
                var order = marks.OrderBy(t => cam.WorldToScreenPoint(t.position).x).ToList();
                Pose("Tear", 0f);
                var rest = order.Select(t => t.position).ToList();
                // Each mark's movement from Tear 0 to Tear 0.3 is added to the left or right
                // total. With an odd count, the middle mark goes to the right, so 5 marks split as
                // 2 and 3. The pose is then reset to 0.
                Pose("Tear", 0.3f);
                float left = 0f, right = 0f;
                for (var i = 0; i < order.Count; i++)
                {
                    var drop = (order[i].position - rest[i]).magnitude;
                    if (i < order.Count / 2) left += drop; else right += drop;
                }
                Pose("Tear", 0f);
                // The right side must move over 20% more than the left to count. With totals of
                // 0.10 on the left and 0.15 on the right, 0.15 > 0.12, so the cut runs right to
                // left.
                fromRight = right > left * 1.2f;
                // The line reaches half a mark spacing past the first and
                // last marks.
                var first = rest[0];
                var last = rest[rest.Count - 1];
                // The average spacing between marks. Five marks running from x = -0.5 to x = 0.5
                // give a step of 0.25, so the cut line runs from -0.625 to 0.625.
                var step = (last - first) / Mathf.Max(1, order.Count - 1);
                cutA = first - step * 0.5f;
                cutB = last + step * 0.5f;
                // After the swap, cutA is always the end where the cut starts.
                if (fromRight) (cutA, cutB) = (cutB, cutA);
                return;
            }
            // Packs without the marks fall back to the lid's top edge.
            var bounds = Bounds(pack);
            // The line lies on the pack's front face (bounds.min.z), 77% of the half-height above
            // the centre, and spans the full width. For a centre at y = 0 with extents.y = 1, that
            // is y = 0.77.
            cutA = new Vector3(bounds.min.x, bounds.center.y + bounds.extents.y * 0.77f, bounds.min.z);
            cutB = new Vector3(bounds.max.x, cutA.y, cutA.z);
        }

        /// <summary>
        /// Viewport coordinates scaled to screen pixels with a bottom-left origin, the same space
        /// the mouse uses, since the view is stretched over the whole screen.
        /// </summary>
        Vector2 ScreenOf(Vector3 world)
        {
            var vp = cam.WorldToViewportPoint(world);
            return new Vector2(vp.x * Screen.width, vp.y * Screen.height);
        }

        /// <summary>
        /// Reads the pointer from DemoMouse, then from the mouse. With neither, it uses a point far
        /// off screen, which fails the distance test. along is the pointer's projection onto the
        /// line, from 0 at the start to 1 at the end.
        /// </summary>
        void StepCut()
        {
            var a = ScreenOf(cutA);
            var b = ScreenOf(cutB);
            var mouse = Mouse.current;
            var p = DemoMouse ?? ((Vector2?)mouse?.position.ReadValue()) ?? new Vector2(-9999f, -9999f);
            var dir = b - a;
            var len = dir.magnitude;
            // Skips the update while both ends fall within a pixel of each other on screen, where
            // the line has no usable direction.
            if (len < 1f) return;
            var u = dir / len;
            var along = Vector2.Dot(p - a, u) / len;
            // The pointer must stay near the line and move forward along it
            // in small steps, starting near its beginning.
            if (Mathf.Abs(u.x * (p - a).y - u.y * (p - a).x) < Screen.height * 0.075f
                && along > progress && along > -0.15f
                && !(progress <= 0f && along > 0.30f) && along - progress < 0.30f)
            {
                // The accepted zone is within 7.5% of screen height from the line, for example 81
                // px at 1080 high. The pointer must move forward, start no further than 0.30
                // along, and jump less than 0.30 at a time. From progress 0.2, along 0.45 is
                // accepted and along 0.55 is not.
                progress = Mathf.Min(1f, Mathf.Max(progress, along));
            }
            // The Tear pose is set every frame, even when the pointer was rejected, so it always
            // matches progress.
            Pose("Tear", progress);
        }

        /// <summary>
        /// Screen-pixel ends of the cut line, in StepCut's space, so a demo driver can move
        /// DemoMouse along them.
        /// </summary>
        public (Vector2 a, Vector2 b) DemoCutLine() => (ScreenOf(cutA), ScreenOf(cutB));

        public void SkipOne() => skipOne = true;
        /// <summary>
        /// skipOne is set as well, so the opening on show hurries through its steps while the rest
        /// become toasts.
        /// </summary>
        public void SkipAll() { skipAll = true; skipOne = true; }

        void Update()
        {
            // Nothing runs outside a sequence. A new screen size rebuilds the view at the new
            // size.
            if (!running) return;
            if (view != null && (view.width != Screen.width || view.height != Screen.height))
                MakeView();

            var kb = Keyboard.current;
            var mouse = Mouse.current;
            // A left click is latched here on any frame, but WaitClose clears the latch before it
            // waits, so earlier clicks do not close a card.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) skipOne = true;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) clicked = true;

            // The burst of light turns while the card is on show.
            if (rays != null)
            {
                // The rays spin at 22° per second and stay 0.25 behind the card on the side away
                // from the camera.
                rays.transform.Rotate(0f, 0f, 22f * Time.unscaledDeltaTime, Space.Self);
                if (card != null)
                    rays.transform.position = card.transform.position + Vector3.forward * 0.25f;
            }

            // Each unit of demo tilt adds 25°: x turns the card about its vertical axis and y tips
            // it forward or back.
            if (DemoTilt is Vector2 tilt && card != null && Current == Phase.Saved)
                card.transform.localRotation = Quaternion.Euler(tilt.y * 25f, 180f + tilt.x * 25f, 0f);

            // Sparks pop in, twinkle and fade out.
            var now = Time.unscaledTime;
            // The loop walks backwards so RemoveAt does not skip entries. A spark whose start is
            // still ahead has a negative u, which clamps to 0, so it stays at the 0.001 minimum
            // scale until it begins.
            for (var i = sparkles.Count - 1; i >= 0; i--)
            {
                var (t, start, life, size) = sparkles[i];
                var u = (now - start) / life;
                if (t == null || u >= 1f)
                {
                    if (t != null) Destroy(t.gameObject);
                    sparkles.RemoveAt(i);
                    continue;
                }
                // Size follows a sine over the spark's life. At u = 0.5, a spark with size 0.2 is
                // at full 0.2, and it shrinks back toward 0 as u nears 1.
                var s = size * Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI);
                t.localScale = Vector3.one * Mathf.Max(0.001f, s);
                t.Rotate(0f, 0f, 90f * Time.unscaledDeltaTime, Space.Self);
            }

            // Printed text shows only while the card's face is toward the
            // camera.
            if (card != null && Current != Phase.Cat && !bookCard)
            {
                // Texts show only while the card's forward axis points more than slightly toward
                // the camera, with a dot product over 0.1.
                var front = Vector3.Dot(card.transform.forward, Vector3.back) > 0.1f;
                foreach (var r in cardTexts)
                {
                    if (r != null) r.enabled = front;
                }
            }
        }

        // --- the stage ---------------------------------------------------

        void BuildStage()
        {
            // The stage, camera, lights and textures are built on the first call only. Every call
            // makes a fresh view and turns the camera on.
            if (cam == null)
            {
                stage = new GameObject("Pack stage").transform;
                stage.position = StagePos;

                var camGo = new GameObject("Pack camera");
                cam = camGo.AddComponent<Camera>();
                cam.transform.SetParent(stage, false);
                cam.transform.localPosition = new Vector3(0f, 0f, -CamDistance);
                cam.fieldOfView = 30f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 20f;
                // The camera draws the pack layer plus layer 0. It clears to fully transparent
                // black, so the OnGUI veil shows around the stage.
                cam.cullingMask = (1 << Layer) | 1;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.allowHDR = false;
                var data = cam.GetUniversalAdditionalCameraData();
                data.renderPostProcessing = false;
                data.renderShadows = false;

                AddLight(stage, new Vector3(-1.6f, 1.8f, -2.6f), new Color(1f, 0.95f, 0.86f), 9f, 9f);
                AddLight(stage, new Vector3(1.9f, -0.5f, -2.2f), Palette.Hex("#c9b8ff"), 4f, 8f);
                AddLight(stage, new Vector3(0f, 1.3f, 1.4f), Palette.Hex("#ffd27a"), 5f, 6f);

                raysTex = RaysTexture();
                starTex = StarTexture();
            }
            // MakeView is called on every run because the screen may have been resized while no
            // sequence was running.
            MakeView();
            cam.enabled = true;
        }

        void MakeView()
        {
            // The old texture is detached from the camera before it is released and destroyed.
            if (view != null)
            {
                cam.targetTexture = null;
                view.Release();
                Destroy(view);
            }
            // The texture matches the screen with a 64-pixel minimum per side, a 24-bit depth
            // buffer and 4x MSAA.
            view = new RenderTexture(Mathf.Max(64, Screen.width), Mathf.Max(64, Screen.height), 24, RenderTextureFormat.ARGB32)
            {
                name = "Pack view",
                antiAliasing = 4,
            };
            cam.targetTexture = view;
        }

        // --- props -------------------------------------------------------

        static Light AddLight(Transform parent, Vector3 local, Color colour, float intensity, float range)
        {
            // A shadowless point light parented in local space. Its culling mask 1 << 28 is the
            // same bit as Layer, so it lights only stage and portrait objects.
            var light = new GameObject("Pack light").AddComponent<Light>();
            light.transform.SetParent(parent, false);
            light.transform.localPosition = local;
            light.type = LightType.Point;
            light.color = colour;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;
            light.cullingMask = 1 << 28;
            return light;
        }

        static void SetLayer(GameObject go, int layer)
        {
            // Includes inactive children, so parts switched on later are already on the pack
            // layer.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        static Bounds Bounds(GameObject go)
        {
            // Combines the bounds of active renderers only. With no renderer it returns a unit box
            // at the object's position, so callers always get a non-empty box.
            var renderers = go.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return new Bounds(go.transform.position, Vector3.one);
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            return b;
        }

        GameObject SpawnPack()
        {
            // Built under the stage in local space and moved to the pack layer so that only the
            // pack camera sees it.
            var go = Instantiate(art.pack, stage, false);
            go.name = "Pack";
            SetLayer(go, Layer);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Skinned parts update their bounds when off screen, so posing the rig moves the
                // bounds along with it.
                if (r is SkinnedMeshRenderer s) s.updateWhenOffscreen = true;
                // Slots named Inside get the inner material, every other
                // slot the foil.
                var m = r.sharedMaterials;
                // Material slots whose name contains "Inside", in any case, get the inner
                // material. Every other slot, empty ones included, gets the foil.
                for (var i = 0; i < m.Length; i++)
                    m[i] = m[i] != null && m[i].name.IndexOf("Inside", StringComparison.OrdinalIgnoreCase) >= 0 ? art.packInside : art.packFoil;
                r.sharedMaterials = m;
            }
            packAnim = go.GetComponentInChildren<Animator>();
            // Packs without an Animator get one, so Pose and PlayClip have something to drive. The
            // animator runs on unscaled time and always animates.
            if (packAnim == null) packAnim = go.AddComponent<Animator>();
            packAnim.runtimeAnimatorController = art.packController;
            packAnim.updateMode = AnimatorUpdateMode.UnscaledTime;
            packAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            packAnim.applyRootMotion = false;
            go.transform.localRotation = Quaternion.identity;
            // The Idle pose is set here, and FindCutLine later sorts the marks in this pose.
            Pose("Idle", 0f);
            return go;
        }

        /// The pulled card as its own object: the card mesh with its
        /// materials and rarity frame, text at its anchors for the name,
        /// joke, number, sex and rarity, and the card's art.
        GameObject SpawnCard(PackResult r, CatInstance c, Texture portrait, bool full)
        {
            // The art list is refilled for this card. Upright turns and centres the model before
            // its bounds are measured.
            cardArt.Clear();
            var holder = new GameObject("Card");
            holder.transform.SetParent(stage, false);
            var model = Instantiate(art.card, holder.transform, false);
            model.name = "Card model";
            SetLayer(holder, Layer);
            Upright(model);
            holder.transform.localRotation = Quaternion.identity;
            var bounds = Bounds(model);
            // Converts the world size into holder space and takes absolute values, since the
            // conversion can flip the sign of an axis.
            cardSize = holder.transform.InverseTransformVector(bounds.size);
            cardSize = new Vector3(Mathf.Abs(cardSize.x), Mathf.Abs(cardSize.y), Mathf.Abs(cardSize.z));
            bookCard = false;

            var block = new MaterialPropertyBlock();
            foreach (var rend in holder.GetComponentsInChildren<Renderer>(true))
            {
                var n = rend.gameObject.name;
                // Rim and full-art parts show only on full cards, and the plain frame and art
                // parts hide on them.
                if (n.Contains("FrameRim") || n.Contains("ArtFull"))
                    rend.gameObject.SetActive(full);
                else if (full && (n == "Card_Frame" || n == "Card_Art"))
                    rend.gameObject.SetActive(false);
                var m = rend.sharedMaterials;
                for (var i = 0; i < m.Length; i++)
                {
                    var name = m[i] != null ? m[i].name : "";
                    // Checks run in this order, so the first match wins. A material whose name
                    // contains both "CardArt" and "Frame" would get the art material.
                    m[i] = name.Contains("CardArt") ? art.cardArt
                        : name.Contains("Frame") ? art.cardFrame
                        : name.Contains("NamePlate") ? art.cardPlate
                        : name.Contains("TextBox") ? art.cardText
                        : name.Contains("Badge") ? art.cardBadge
                        : name.Contains("Back") ? art.cardBack
                        : name.Contains("Edge") ? art.cardEdge
                        : m[i];
                }
                rend.sharedMaterials = m;
                // Names with "Art" are tested before "Frame", so ArtFull becomes an art slot and
                // FrameRim is tinted as a frame.
                if (n.Contains("Art"))
                    cardArt.Add(rend);
                else if (n.Contains("Frame"))
                {
                    rend.GetPropertyBlock(block);
                    // The frame tint goes through a property block so the shared frame material
                    // stays unchanged. Only Legendary frames also get the metallic and smoothness
                    // values.
                    block.SetColor("_BaseColor", FrameColour(r.cat.rarity));
                    if (r.cat.rarity == Rarity.Legendary)
                    {
                        block.SetFloat("_Metallic", 0.9f);
                        block.SetFloat("_Smoothness", 0.75f);
                    }
                    rend.SetPropertyBlock(block);
                }
                // The block is cleared for each renderer, so a tint or metal value never carries
                // over to the next one.
                block.Clear();
            }
            // A cat with a model shows only the background panel at first, and OpenOne sets the
            // portrait after the cat leaves. Other cats show the portrait now.
            SetArt(cats != null && cats.Find(r.cat.number)?.model != null ? (full ? art.artBackgroundFull : art.artBackground) : portrait);

            cardTexts.Clear();
            foreach (var t in holder.GetComponentsInChildren<Transform>(true))
            {
                switch (t.name)
                {
                    case "Anchor_Name":
                        Text(holder, t, r.cat.name, 0.42f, 0.044f, Palette.Hex("#3b2a40"), FontStyle.Bold);
                        break;
                    case "Anchor_Joke":
                        Text(holder, t, Wrap(r.cat.joke ?? "", 30), 0.42f, 0.03f, Palette.Hex("#4a3b2c"), FontStyle.Normal);
                        break;
                    case "Anchor_Number":
                        // The number is padded to three digits over the size of the rules' cat
                        // list. Number 7 out of 120 reads "007/120".
                        Text(holder, t, $"{r.cat.number:000}/{game.Rules.cats.Count}", 0.16f, 0.036f, Palette.Hex("#3b2a40"), FontStyle.Bold);
                        break;
                    case "Anchor_Gender":
                        Text(holder, t, r.sex == Sex.Male ? "♂" : "♀", 0.05f, 0.05f,
                            r.sex == Sex.Male ? Palette.Hex("#3a6fb0") : Palette.Hex("#c0457a"), FontStyle.Bold);
                        break;
                    case "Anchor_Rarity":
                        Text(holder, t, "●", 0.04f, 0.04f, Palette.ForRarity(r.cat.rarity), FontStyle.Bold);
                        break;
                }
            }
            // The texts start hidden. Update turns them on once the card's face points toward the
            // camera.
            SetTexts(false);
            return holder;
        }

        /// Turns the card model so its thin axis points along z with the
        /// name plate side forward and the number above the name, then
        /// centres it on its holder.
        static void Upright(GameObject model)
        {
            // The normal is the bounds axis with the smallest extent. For extents (0.3, 0.45,
            // 0.01) that is z. The mean centre of the name-plate and badge renderers picks which
            // sign faces forward.
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            var bounds = Bounds(model);
            var e = bounds.extents;
            var normal = e.x < e.y && e.x < e.z ? Vector3.right : e.y < e.z ? Vector3.up : Vector3.forward;
            var halves = renderers.Where(r => r.name.Contains("NamePlate") || r.name.Contains("Badges")).ToList();
            var up = halves.Count > 0 ? halves.Aggregate(Vector3.zero, (acc, r) => acc + r.bounds.center) / halves.Count : bounds.center;
            var forward = normal * (Vector3.Dot(up - bounds.center, normal) >= 0f ? 1f : -1f);
            Transform name = null, number = null;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Anchor_Number") number = t;
                else if (t.name == "Anchor_Name") name = t;
            }
            // The up axis is taken from the name anchor toward the number anchor, flattened onto
            // the card's plane and snapped to a world axis. Without both anchors it uses world up.
            var axis = Snap(Vector3.ProjectOnPlane(number != null && name != null ? number.position - name.position : Vector3.up, forward));
            // When the snapped axis is zero or leans along forward, a world axis at right angles
            // to forward is used instead.
            if (axis == Vector3.zero || Mathf.Abs(Vector3.Dot(axis, forward)) > 0.5f)
                axis = forward == Vector3.up || forward == Vector3.down ? Vector3.forward : Vector3.up;
            // The inverse of LookRotation(forward, axis) turns the model's forward onto +z and
            // that axis onto +y. Its bounds centre is then moved onto the holder's origin.
            model.transform.localRotation = Quaternion.Inverse(Quaternion.LookRotation(forward, axis)) * model.transform.localRotation;
            var within = Bounds(model).center;
            model.transform.localPosition -= model.transform.parent.InverseTransformPoint(within);
        }

        static Vector3 Snap(Vector3 v)
        {
            // Keeps only the largest component, as ±1. Ties favour x, then y, so (0.2, -0.7, 0.1)
            // becomes (0, -1, 0).
            var a = new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
            if (a.x >= a.y && a.x >= a.z) return new Vector3(Mathf.Sign(v.x), 0f, 0f);
            if (a.y >= a.z) return new Vector3(0f, Mathf.Sign(v.y), 0f);
            return new Vector3(0f, 0f, Mathf.Sign(v.z));
        }

        /// <summary>
        /// Common and any rarity not listed get the cream frame.
        /// </summary>
        static Color FrameColour(Rarity r) => r switch
        {
            Rarity.Uncommon => Palette.Hex("#bfe6cf"),
            Rarity.Rare => Palette.Hex("#d7c6f0"),
            Rarity.Legendary => Palette.Hex("#e8c25a"),
            _ => Palette.Hex("#f3ead8"),
        };

        /// <summary>
        /// Places a TextMesh at the anchor, 0.006 along the card's +z and turned 180° so it reads
        /// from the camera's side. It adds the renderer to cardTexts.
        /// </summary>
        void Text(GameObject cardGo, Transform anchor, string text, float boxW, float height, Color colour, FontStyle style)
        {
            var go = new GameObject("Text " + anchor.name) { layer = Layer };
            go.transform.SetParent(cardGo.transform, false);
            go.transform.localPosition = cardGo.transform.InverseTransformPoint(anchor.position) + Vector3.forward * 0.006f;
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var mesh = go.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            mesh.font = font;
            mesh.fontSize = 64;
            // Height is capped by the longest line's width. A 7-letter name in a 0.42 box allows
            // 0.115, so the 0.044 cap applies. 20 letters give about 0.040.
            var glyphs = text.Split('\n').Max(s => s.Length);
            var size = Mathf.Min(height, boxW / Mathf.Max(1, glyphs) / 0.52f);
            // Converts the height for a font size of 64. A height of 0.044 gives a character size
            // of about 0.0096.
            mesh.characterSize = size * 10f / 64f * 1.4f;
            mesh.anchor = TextAnchor.MiddleCenter;
            mesh.alignment = TextAlignment.Center;
            mesh.fontStyle = style;
            mesh.color = colour;
            mesh.text = text;
            var rend = go.GetComponent<MeshRenderer>();
            rend.sharedMaterial = font.material;
            cardTexts.Add(rend);
        }

        void SetTexts(bool on)
        {
            // Destroyed renderers are skipped, so this can run after parts of the card are gone.
            foreach (var r in cardTexts)
            {
                if (r != null) r.enabled = on;
            }
        }

        /// Lays the album's picture of the card over its face; the card's
        /// frame, back and edges stay.
        void ShowBookCard(int number)
        {
            // Does nothing when the album has no picture for the number, the card is gone or its
            // size was never measured.
            if (!albumTried)
            {
                albumTried = true;
                album = Resources.Load<AlbumArt>("Album/AlbumArt");
            }
            var photo = album != null ? album.Card(number) : null;
            if (photo == null || card == null || cardSize.x <= 0f) return;

            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(quad.GetComponent<Collider>());
            quad.name = "Book card";
            quad.transform.SetParent(card.transform, false);
            // The quad's own face is at +z; turned to face the camera side.
            quad.transform.localPosition = new Vector3(0f, 0f, cardSize.z * 0.5f + 0.003f);
            quad.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            quad.transform.localScale = new Vector3(cardSize.x, cardSize.y, 1f);
            SetLayer(quad, Layer);
            // A copy of the card art material, set to opaque alpha-test with a 0.5 cutoff and no
            // specular or reflections. A quarter-strength emission from the same photo keeps it
            // visible under the stage lights.
            var mat = new Material(art.cardArt) { name = "Book card" };
            mat.SetTexture("_BaseMap", photo);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f);
            if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 1f);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
            if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 1f);
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.5f);
            mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.EnableKeyword("_ALPHATEST_ON");
            mat.renderQueue = (int)RenderQueue.AlphaTest;
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_SpecularHighlights")) mat.SetFloat("_SpecularHighlights", 0f);
            if (mat.HasProperty("_EnvironmentReflections")) mat.SetFloat("_EnvironmentReflections", 0f);
            mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            mat.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            if (mat.HasProperty("_EmissionColor")) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", new Color(0.25f, 0.25f, 0.25f)); mat.SetTexture("_EmissionMap", photo); }
            quad.GetComponent<Renderer>().sharedMaterial = mat;
            // The picture carries its own lettering: the card's art,
            // plates and badges are hidden.
            foreach (var r in card.GetComponentsInChildren<Renderer>(true))
            {
                // Every art, plate, text box and badge renderer is hidden except the quad itself.
                // The frame, back and edges stay visible.
                var n = r.gameObject.name;
                if (r.gameObject != quad && (n.Contains("Art") || n.Contains("NamePlate") || n.Contains("TextBox") || n.Contains("Badge")))
                    r.enabled = false;
            }
            SetTexts(false);
            // The burst and the sparks are hidden along with the texts, and bookCard stops Update
            // from showing the texts again.
            bookCard = true;
            if (rays != null) rays.SetActive(false);
            foreach (var sp in sparkles)
                if (sp.t != null) sp.t.gameObject.SetActive(false);
        }

        // Puts the texture on every art slot of the card.
        void SetArt(Texture tex)
        {
            // Does nothing for a null texture. Every listed renderer gets the same texture through
            // its own property block.
            var block = new MaterialPropertyBlock();
            foreach (var r in cardArt)
            {
                if (r == null || tex == null) continue;
                r.GetPropertyBlock(block);
                block.SetTexture("_BaseMap", tex);
                r.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Greedy word wrap that keeps at most three lines. A word longer than the width gets a
        /// line of its own, unbroken. With width 30, a line of 25 characters takes a next word of 4
        /// letters (25 + 1 + 4 = 30) but not one of 5.
        /// </summary>
        static string Wrap(string text, int width)
        {
            var words = text.Split(' ');
            var lines = new List<string>();
            var line = "";
            foreach (var w in words)
            {
                if (line.Length > 0 && line.Length + 1 + w.Length > width)
                {
                    lines.Add(line);
                    line = w;
                }
                else
                    line = line.Length == 0 ? w : line + " " + w;
            }
            if (line.Length > 0) lines.Add(line);
            return string.Join("\n", lines.Take(3));
        }

        /// The cat jumps out of its card, grows to full size and lands in
        /// front of it with a puff of dust.
        IEnumerator CatOut(GameObject model, CatArt.Entry dress = null, RuntimeAnimatorController controller = null)
        {
            // The cat is built under the stage, moved to the pack layer and stripped of its
            // colliders. A dress recolours its materials before it shows.
            cat = Instantiate(model, stage, false);
            cat.name = "Cat";
            SetLayer(cat, Layer);
            // Colliders have no use on the pack stage.
            foreach (var c in cat.GetComponentsInChildren<Collider>())
                Destroy(c);
            if (dress != null)
                CatLook.DressMaterials(cat, dress.fur, dress.eyes, dress.body, dress.glint);
            var anim = cat.GetComponentInChildren<Animator>();
            // The controller passed in wins over the catalogue's shared controller. With neither,
            // any Animator on the model keeps its own controller.
            if ((controller ?? cats.controller) != null)
            {
                if (anim == null) anim = cat.AddComponent<Animator>();
                anim.runtimeAnimatorController = controller ?? cats.controller;
                anim.updateMode = AnimatorUpdateMode.UnscaledTime;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                anim.applyRootMotion = false;
                anim.Play("Idle", 0, 0f);
                anim.Update(0f);
            }
            foreach (var r in cat.GetComponentsInChildren<SkinnedMeshRenderer>())
                r.updateWhenOffscreen = true;
            // A yaw of 166° turns the cat mostly toward the camera at -z, slightly off square.
            cat.transform.localRotation = Quaternion.Euler(0f, 166f, 0f);
            var bounds = Bounds(cat);
            // Scale brings the cat to 0.9 units tall. A model 0.3 tall is scaled by 3, and the
            // 0.05 floor limits the scale to 18 for very flat bounds.
            var scale = 0.9f / Mathf.Max(0.05f, bounds.size.y);

            var start = card.transform.localPosition + new Vector3(0f, 0.22f, -0.05f);
            var end = new Vector3(0.04f, card.transform.localPosition.y - 0.66f, card.transform.localPosition.z - 0.55f);
            // Scaling grows about the transform origin, so the feet offset
            // scales with it.
            var feet = (bounds.min.y - cat.transform.position.y) * scale;
            for (var t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.55f)
            {
                var e = Mathf.SmoothStep(0f, 1f, t);
                // Growth follows sqrt(t), so the cat is most of its size early in the jump, while
                // the position eases along a 0.55-high arc.
                cat.transform.localScale = Vector3.one * Mathf.Lerp(0.05f, 1f, Mathf.Sqrt(t)) * scale;
                cat.transform.localPosition = Vector3.Lerp(start, end - Vector3.up * feet, e) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.55f;
                yield return null;
            }
            cat.transform.localScale = Vector3.one * scale;
            cat.transform.localPosition = end - Vector3.up * feet;
            BreedingScene.Dust(stage.TransformPoint(end) + Vector3.up * 0.02f);
            // The Land clip plays only when the controller has that state. Then, after 0.45 s, it
            // crossfades back to Idle.
            if (anim != null && anim.HasState(0, Animator.StringToHash("Land")))
            {
                anim.Play("Land", 0, 0f);
                for (var t = 0f; t < 0.45f; t += Time.unscaledDeltaTime) yield return null;
                anim.CrossFadeInFixedTime("Idle", 0.3f);
            }
        }

        /// Renders the card's art: the cat's model, or a face for cats
        /// without one, framed in front of the card's background panel.
        Texture Portrait(CatDef def, bool full)
        {
            // The portrait camera and its two lights are made on the first call. The camera stays
            // disabled and renders only through the Render call below.
            if (portraitCam == null)
            {
                portraitRoot = new GameObject("Card portrait").transform;
                portraitRoot.position = PortraitPos;
                var camGo = new GameObject("Portrait camera");
                portraitCam = camGo.AddComponent<Camera>();
                portraitCam.transform.SetParent(portraitRoot, false);
                portraitCam.fieldOfView = 24f;
                portraitCam.nearClipPlane = 0.05f;
                portraitCam.farClipPlane = 30f;
                portraitCam.cullingMask = 1 << Layer;
                portraitCam.clearFlags = CameraClearFlags.SolidColor;
                portraitCam.backgroundColor = Palette.Hex("#bcd7ea");
                portraitCam.allowHDR = false;
                portraitCam.enabled = false;
                portraitCam.GetUniversalAdditionalCameraData().renderPostProcessing = false;
                AddLight(portraitRoot, new Vector3(-1.2f, 1.6f, -2.2f), new Color(1f, 0.96f, 0.9f), 6f, 8f);
                AddLight(portraitRoot, new Vector3(1.4f, 0.6f, -1.8f), Palette.Hex("#d8ccff"), 3f, 7f);
            }

            // Full-art cards get a taller picture.
            var w = 512;
            // Every card art is 512 wide. Full-art cards are 830 tall and the others 538.
            var h = full ? 830 : 538;
            var rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            {
                name = "Card art " + def.number,
                antiAliasing = 4,
            };
            // Each portrait gets a new texture, kept in garbage so that Clear frees it after the
            // opening.
            garbage.Add(rt);
            var shown = new List<GameObject>();

            // The card colour shows behind and around the portrait.
            var panel = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The background quad uses a copy of the card art material showing the art background,
            // full or plain to match the card.
            Destroy(panel.GetComponent<Collider>());
            panel.layer = Layer;
            panel.transform.SetParent(portraitRoot, false);
            var mat = new Material(art.cardArt) { name = "Portrait background" };
            mat.SetTexture("_BaseMap", full ? art.artBackgroundFull : art.artBackground);
            garbage.Add(mat);
            panel.GetComponent<Renderer>().sharedMaterial = mat;
            shown.Add(panel);

            var cat = cats != null ? cats.Find(def.number) : null;
            Bounds bounds;
            // A modelled cat is posed 0.3 of the way into Cat_Idle. Other cats get a text face
            // with fixed 0.8 × 0.5 framing bounds.
            if (cat?.model != null)
            {
                var go = Instantiate(cat.model, portraitRoot, false);
                SetLayer(go, Layer);
                go.transform.localRotation = Quaternion.Euler(0f, 200f, 0f);
                var anim = go.GetComponentInChildren<Animator>();
                if (cats.controller != null)
                {
                    if (anim == null) anim = go.AddComponent<Animator>();
                    anim.runtimeAnimatorController = cats.controller;
                    anim.Play("Cat_Idle", 0, 0.3f);
                    anim.Update(0f);
                }
                foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>())
                    r.updateWhenOffscreen = true;
                shown.Add(go);
                bounds = Bounds(go);
            }
            else
            {
                var face = new GameObject("Face");
                face.layer = Layer;
                face.transform.SetParent(portraitRoot, false);
                var text = face.AddComponent<TextMesh>();
                var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                text.font = font;
                text.fontSize = 64;
                text.characterSize = 0.12f;
                text.anchor = TextAnchor.MiddleCenter;
                text.fontStyle = FontStyle.Bold;
                text.color = Color.Lerp(Palette.ForRarity(def.rarity), Color.black, 0.25f);
                text.text = "=^.^=";
                face.GetComponent<MeshRenderer>().sharedMaterial = font.material;
                shown.Add(face);
                bounds = new Bounds(portraitRoot.position, new Vector3(0.8f, 0.5f, 0.1f));
            }

            // Frame the creature so it fills the picture.
            var aspect = (float)w / h;
            // The camera distance that fits the subject's height, or its width divided by the
            // aspect if that is larger, with a 22% margin (5% on full art). For a non-full card
            // with bounds 0.6 tall and 0.5 wide, the distance is 0.6 × 1.22 × 0.5 / tan 12°, about
            // 1.72.
            var half = Mathf.Max(bounds.size.y, bounds.size.x / aspect) * (full ? 1.05f : 1.22f) * 0.5f
                / Mathf.Tan(portraitCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The aim point is 2% of the height below the centre on plain cards and 4% above it on
            // full art.
            var look = bounds.center + Vector3.down * bounds.size.y * (full ? -0.04f : 0.02f);
            portraitCam.transform.position = look + Vector3.back * half;
            portraitCam.transform.rotation = Quaternion.identity;
            portraitCam.aspect = aspect;
            // The panel is placed 3 units behind the subject and scaled to the full frustum height
            // at that depth, times the aspect across, so it fills the picture edge to edge.
            var panelDepth = half + 3f;
            var panelHalf = 2f * panelDepth * Mathf.Tan(portraitCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            panel.transform.position = portraitCam.transform.position + Vector3.forward * panelDepth;
            panel.transform.localScale = new Vector3(panelHalf * aspect, panelHalf, 1f);

            // Renders one frame into the card's texture and detaches it again. The temporary
            // objects are deactivated first so they vanish at once, while Destroy itself waits for
            // the end of the frame.
            portraitCam.targetTexture = rt;
            portraitCam.Render();
            portraitCam.targetTexture = null;
            foreach (var go in shown)
            {
                go.SetActive(false);
                Destroy(go);
            }
            return rt;
        }

        // --- feedback ----------------------------------------------------

        void Burst(Rarity rarity)
        {
            // The colour is picked by rarity. Rarities not listed get the pale common tint.
            var colour = rarity switch
            {
                Rarity.Legendary => Palette.Hex("#ffd45a"),
                Rarity.Rare => Palette.Hex("#b99cff"),
                Rarity.Uncommon => Palette.Hex("#8fe0b0"),
                _ => Palette.Hex("#fff3d6"),
            };
            // A turning sunburst behind the card...
            rays = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The rays quad is parented to the stage. Commons get scale 3.2 and alpha 0.35, and
            // the others 4.6 and 0.75.
            Destroy(rays.GetComponent<Collider>());
            rays.name = "Rays";
            rays.layer = Layer;
            rays.transform.SetParent(stage, false);
            // Common cards get a smaller and fainter burst.
            rays.transform.localScale = Vector3.one * (rarity == Rarity.Common ? 3.2f : 4.6f);
            // The base rays material is made on the first burst. Each burst tints its own copy,
            // kept in garbage so that Clear destroys it.
            if (raysMat == null)
                raysMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = raysTex };
            var raysColour = rarity == Rarity.Common ? 0.35f : 0.75f;
            var facade = new Material(raysMat) { color = new Color(colour.r, colour.g, colour.b, raysColour) };
            garbage.Add(facade);
            rays.GetComponent<Renderer>().sharedMaterial = facade;
            rays.transform.position = card.transform.position + Vector3.forward * 0.25f;

            // ...and sparks floating off the card.
            var count = rarity == Rarity.Legendary ? 30 : rarity == Rarity.Rare ? 18 : rarity == Rarity.Uncommon ? 11 : 6;
            // Legendary cards get 30 sparks, Rare 18, Uncommon 11 and the rest 6. All sparks of
            // one burst share one material.
            var starMat = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = starTex,
                color = Color.Lerp(colour, Color.white, 0.4f),
            };
            garbage.Add(starMat);
            for (var i = 0; i < count; i++)
            {
                var spark = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(spark.GetComponent<Collider>());
                spark.layer = Layer;
                spark.transform.SetParent(stage, false);
                var pivot = UnityEngine.Random.insideUnitCircle;
                // Sparks fall within an ellipse of 1.25 by 1.15 around the card, 0.3 to 0.7 units
                // nearer the camera.
                spark.transform.position = card.transform.position + new Vector3(pivot.x * 1.25f, pivot.y * 1.15f, -0.30f - UnityEngine.Random.value * 0.4f);
                spark.GetComponent<Renderer>().sharedMaterial = starMat;
                // Each spark starts up to 0.6 s late, lives 0.6 to 1.3 s and peaks at a scale of
                // 0.08 to 0.24. It begins almost invisible until Update grows it.
                sparkles.Add((spark.transform, Time.unscaledTime + UnityEngine.Random.value * 0.6f,
                    0.6f + UnityEngine.Random.value * 0.7f, 0.08f + UnityEngine.Random.value * 0.16f));
                spark.transform.localScale = Vector3.one * 0.001f;
            }
        }

        /// A spiky sunburst for the turning backdrop.
        static Texture2D RaysTexture()
        {
            // The alpha is spokes × falloff plus a soft glow. |cos 7θ|^6 gives 14 spokes, and the
            // falloff fades in over r < 0.25 and out toward the edge. On a spoke at r = 0.5, the
            // alpha is 0.5 + 0.1 = 0.6.
            const int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    float dx = (x - size / 2f) / (size / 2f), dy = (y - size / 2f) / (size / 2f);
                    var r = Mathf.Sqrt(dx * dx + dy * dy);
                    var angle = Mathf.Atan2(dy, dx);
                    var spokes = Mathf.Pow(Mathf.Abs(Mathf.Cos(angle * 7f)), 6f);
                    var falloff = Mathf.Clamp01(1f - r) * Mathf.Clamp01(r * 4f);
                    var glow = Mathf.Clamp01(1f - r * 1.6f) * 0.5f;
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(spokes * falloff + glow));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        static Texture2D StarTexture()
        {
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs(x - size / 2f) / (size / 2f), dy = Mathf.Abs(y - size / 2f) / (size / 2f);
                    // Thin four-point sparkle: bright along the axes, soft centre.
                    var cross = Mathf.Clamp01(1f - (Mathf.Sqrt(dx) + Mathf.Sqrt(dy)) * 0.9f);
                    // The shape falls off with √dx + √dy, so it stays bright along the axes. At dx
                    // = 0.25 on an axis the alpha clamps to 1. At dx = dy = 0.25 on the diagonal
                    // it is 0.22.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(cross * 2.2f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        #region HUD

        /// Where the album button sits on the stage's flat screen, in stage
        /// coordinates, at the given depth, so the card can fly into it.
        Vector3 AlbumPoint(float z)
        {
            // A zero screen position from the HUD counts as unknown and falls back to 15% across
            // and 6% up, in ScreenToWorldPoint's bottom-left space.
            var button = game.Hud.AlbumButtonScreen;
            if (button == Vector2.zero) button = new Vector2(Screen.width * 0.15f, Screen.height * 0.06f);
            // The camera sits at -CamDistance looking down +z, so the depth in front of it is
            // CamDistance + z. For Middle.z = -0.35 that is 3.85.
            var screenDist = CamDistance + z;
            // Screen pixels are rescaled to the camera's pixel size before the conversion. The
            // result is returned in stage space, the space the card moves in.
            var world = cam.ScreenToWorldPoint(new Vector3(
                button.x * cam.pixelWidth / Screen.width,
                button.y * cam.pixelHeight / Screen.height,
                screenDist));
            return stage.InverseTransformPoint(world);
        }

        string Summary(PackResult r, CatInstance cat)
        {
            var text = r.cat.name + " (" + Packs.RarityLabel(r.cat.rarity) + ", "
                + (r.sex == Sex.Male ? "macho" : "hembra") + ") · carta guardada en el libro";
            return text;
        }

        void Styles()
        {
            // The styles are built once, on the first OnGUI call, because GUI.skin can only be
            // read inside OnGUI.
            if (big != null) return;
            big = new GUIStyle(GUI.skin.label) { fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            big.normal.textColor = Color.white;
            line = new GUIStyle(big) { fontSize = 22, fontStyle = FontStyle.Normal, wordWrap = true };
            small = new GUIStyle(line) { fontSize = 17 };
            small.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            hintStyle = new GUIStyle(line) { fontSize = 24, fontStyle = FontStyle.Bold };
            button = new GUIStyle(GUI.skin.button) { fontSize = 18, fontStyle = FontStyle.Bold };
        }

        void OnGUI()
        {
            // Draws nothing outside a sequence or before the view exists. A depth of -10 puts this
            // GUI in front of GUIs with a higher depth.
            if (!running || view == null) return;
            GUI.depth = -10;
            Styles();
            // Everything is laid out on a 1080-high virtual screen. At 1440 high with UiScale 1,
            // the scale is 1.333 and a 2560-wide screen is 1920 units across.
            var scale = Screen.height / 1080f * GameSettings.UiScale;
            var w = Screen.width / scale;
            var h = Screen.height / scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                new Color(0.10f, 0.05f, 0.14f, 0.72f), 0f, 0f);
            // The render texture is drawn only on repaint events, on top of the veil drawn just
            // before it.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0f, 0f, w, h), view, ScaleMode.StretchToFill, true);

            var left = queue.Count;
            // The counter shows only when this run holds more than one opening, counting the ones
            // still queued.
            if (index + left > 1)
                GUI.Label(new Rect(0f, 18f, w, 34f), $"Sobre {index} de {index + left}", small);

            if (Current == Phase.Cut || Current == Phase.Enter)
            {
                GUI.Label(new Rect(0f, 52f, w, 44f), "Corta el sobre", big);
                GUI.Label(new Rect(w * 0.5f - 460f, 98f, 920f, 60f),
                    "Pasa el ratón por la línea dorada de arriba, " + (fromRight ? "de derecha a izquierda." : "de izquierda a derecha."), hintStyle);
                if (Current == Phase.Cut) CutGuide(scale);
            }
            else if (Current >= Phase.Reveal && roll != null)
            {
                // Caption under the card: name, rarity, sex, number, whether
                // it is new, and any bonus that came with the pack.
                var tint = Palette.ForRarity(roll.cat.rarity);
                // From Reveal on, the caption uses the owned count, with 1 or fewer shown as new.
                // It names a tool or blueprint bonus when the pack has one and tells whether the
                // cat already lives in a house module.
                var captionY = h * 0.80f;
                GUI.Label(new Rect(0f, captionY, w, 50f), roll.cat.name, big);
                int owned = game.State.cats.Count(x => x.def == roll.cat.id);
                var rarityHtml = "<color=#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(tint, Color.white, 0.35f)) + ">" + Packs.RarityLabel(roll.cat.rarity) + "</color>";
                var captionStyle = new GUIStyle(line) { richText = true };
                GUI.Label(new Rect(0f, captionY + 50f, w, 30f),
                    $"{rarityHtml}  ·  {(roll.sex == Sex.Male ? "macho ♂" : "hembra ♀")}  ·  carta {roll.cat.number:000}/{game.Rules.cats.Count}  ·  {(owned <= 1 ? "¡nueva!" : "repetida: tienes " + owned)}",
                    captionStyle);
                var extra = roll.bonus == "tool" ? "Además: " + Bag.Name(game.Rules, Bag.ToolKey(roll.bonusProfession, roll.bonusLevel))
                    : roll.bonus == "blueprint" ? "Además: " + Bag.Name(game.Rules, Bag.BlueprintKey(roll.bonusProfession, roll.bonusLevel)) : null;
                var placed = rolled?.moduleId != null ? PlotLogic.Module(game.State, rolled.moduleId) : null;
                var note = placed != null ? "Ya vive en tu casa." : "Se guarda en el libro: invócalo desde ahí.";
                GUI.Label(new Rect(0f, captionY + 84f, w, 28f), (extra != null ? extra + "  ·  " : "") + note, small);

                if (Current == Phase.Saved || Current == Phase.Fly)
                    GUI.Label(new Rect(0f, 60f, w, 40f), "Carta guardada en el libro", hintStyle);
                else if (Current == Phase.Cat)
                    GUI.Label(new Rect(0f, 60f, w, 40f), "¡" + roll.cat.name.Split(' ')[0] + " sale de la carta!", hintStyle);
            }

            // The close button pulses by ±6% and sits to the right of centre near the top. It
            // falls back to a text button when the icon is missing.
            if (waitClose)
            {
                var icon = Resources.Load<Texture2D>("HUD/act_close");
                var pulse = 1f + Mathf.Sin(Time.unscaledTime * 4f) * 0.06f;
                var size = 72f * pulse;
                var x = new Rect(w * 0.5f + 250f - size * 0.5f, h * 0.16f - size * 0.5f, size, size);
                var pressed = icon != null ? GUI.Button(x, icon, GUIStyle.none) : GUI.Button(x, "X", button);
                if (pressed) clicked = true;
            }

            if (GUI.Button(new Rect(w - 200f, h - 64f, 180f, 44f), "Saltar (Esc)", button))
                skipOne = true;
            if (left > 0 && GUI.Button(new Rect(w - 400f, h - 64f, 190f, 44f), $"Abrir todos ({left})", button))
                SkipAll();
        }

        /// Dots trace the cut made so far, scissors ride the line, and a
        /// swipe hand points the way before the cut starts.
        void CutGuide(float scale)
        {
            // Works in screen pixels, then converts them to GUI units by flipping y to a top-left
            // origin and dividing by the drawing scale.
            if (cam == null) return;
            var a = ScreenOf(cutA);
            var b = ScreenOf(cutB);
            // GUI space: same scale factor as drawing, origin top-left.
            Vector2 G(Vector2 p) => new Vector2(p.x / scale, (Screen.height - p.y) / scale);
            // Dots are drawn every 2% of the line up to progress, so they trace how much has been
            // cut.
            var ga = G(a);
            var gb = G(b);

            var gold = Palette.Hex("#ffd45a");
            for (var t = 0f; t <= progress; t += 0.02f)
            {
                var p = Vector2.Lerp(ga, gb, t);
                GUI.DrawTexture(new Rect(p.x - 5f, p.y - 5f, 10f, 10f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, gold, 0f, 5f);
            }

            var scissors = Resources.Load<Texture2D>("HUD/pack_scissors");
            // Once cutting has started, the scissors sit at progress. Before that, they sweep the
            // line about every 1.8 s.
            var along = progress > 0f ? progress : Mathf.Repeat(Time.unscaledTime * 0.55f, 1f);
            var p2 = Vector2.Lerp(ga, gb, along);
            if (scissors != null)
                GUI.DrawTexture(new Rect(p2.x - 30f, p2.y - 64f, 60f, 60f), scissors, ScaleMode.ScaleToFit, true);
            else
                GUI.DrawTexture(new Rect(p2.x - 9f, p2.y - 9f, 18f, 18f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, gold, 0f, 9f);

            if (progress <= 0f)
            {
                // The swipe hand points the way along the gold line.
                var hand = Resources.Load<Texture2D>("HUD/pack_swipe");
                // The swipe hand is drawn only before the cut starts, above the line's midpoint.
                // It is skipped when its texture is missing.
                var mid = Vector2.Lerp(ga, gb, 0.5f);
                if (hand != null)
                    GUI.DrawTexture(new Rect(mid.x - 90f, mid.y - 150f, 180f, 80f), hand, ScaleMode.ScaleToFit, true);
            }
        }
        #endregion
    }
}
