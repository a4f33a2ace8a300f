/*
 * Stages a pairing between two cats as a MonoBehaviour that destroys itself when done. Play reads
 * the breed result, marks both cats busy and picks a variant, then either starts at once or lets
 * Update wait for the father to walk over. StartScene then takes one of two paths: a clip mode
 * that drives both cats, and optionally a kitten, from per-frame tracks parsed by Load, or a
 * procedural mode of cloud, yarn, sway and hearts. Both paths share the clock t and end in Finish,
 * which reveals the kitten, restores the cats and destroys the scene. Puff and Dust are standalone
 * particle helpers that share one material built on first use.
 */
using System.Collections.Generic;
using Rallefen.Core;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Rendering;

namespace Rallefen.Game
{
    // The short scene two cats play out when they pair up, ending with the kitten's reveal.
    public sealed class BreedingScene : MonoBehaviour
    {
        /// <summary>
        /// SceneSeconds is the length of the procedural path only; clip mode runs for clipLength
        /// instead. WalkTimeout caps how long Update waits for the father before starting anyway.
        /// </summary>
        private const float SceneSeconds = 6f, WalkTimeout = 8f;
        public static bool Playing { get; private set; }
        /// <summary>
        /// Ids of both cats from Play until Finish. Several scenes may overlap, because the set is
        /// static.
        /// </summary>
        private static readonly HashSet<string> busy = new HashSet<string>();
        /// <summary>
        /// A null id is never busy.
        /// </summary>
        public static bool Busy(string catId) { return catId != null && busy.Contains(catId); }
        /// <summary>
        /// True from StartScene to Finish, while Playing is already true from the end of Play, so
        /// the two differ during the father's walk.
        /// </summary>
        public static bool Staged { get; private set; }
        /// <summary>
        /// One-shot override by variant name. Play clears it even when no variant has that name, in
        /// which case the random pick stands.
        /// </summary>
        public static string NextVariant;
        /// <summary>
        /// Built by the first Puff or Dust call and reused by every later particle system.
        /// </summary>
        private static Material puffMaterial;

        private GameBootstrap game;
        /// <summary>
        /// kittenId is set only when the kitten already has a room, and Finish reveals the kitten
        /// only then.
        /// </summary>
        private string motherId, fatherId, roomId, kittenId, kittenDef, message;
        /// <summary>
        /// expecting means a successful try that produced no kitten yet. staged is this instance's
        /// copy of Staged and gates Update.
        /// </summary>
        private bool failed, expecting, safe, staged;
        /// <summary>
        /// Procedural routine when safe: 0 is the side-by-side sway, 1 is the yarn chase.
        /// </summary>
        private int variant;
        /// <summary>
        /// Seconds since Play while waiting, then since StartScene, because StartScene resets it.
        /// </summary>
        private float t;
        /// <summary>
        /// Anchor of the whole scene: the mother's position, lifted to her room's floor height.
        /// </summary>
        private Vector3 spot;
        private readonly List<Transform> cloud = new List<Transform>();
        private readonly List<(Transform t, float born)> hearts = new List<(Transform, float)>();
        private Transform yarn;

        private bool clipMode;
        /// <summary>
        /// Each track is one nine-float row per frame: position xyz, Euler angles xyz, scale xyz,
        /// all relative to spot and turned by facing.
        /// </summary>
        private float[][] female, male, baby;
        private CatArt.BreedVariant clip;
        private Quaternion facing;
        private CatLook motherLook, fatherLook;
        private GameObject kitten;
        private GameObject prop;
        /// <summary>
        /// Once true, the pop puff cannot fire again and Yowl stops.
        /// </summary>
        private bool puffed;
        private float clipLength;
        private bool yowlMother;
        private int fps = 30;
        /// <summary>
        /// Both defaults are replaced by Load whenever it succeeds.
        /// </summary>
        private int popFrame = 152;
        /// <summary>
        /// Negative means no yowls until Talk sets the first time.
        /// </summary>
        private float yowlAt = -1f;
        /// <summary>
        /// Named markers in seconds; UpdateClips removes each after it fires once.
        /// </summary>
        private readonly List<(string name, float at)> events = new List<(string, float)>();

        public static void Play(GameBootstrap g, BreedResult result)
        {
            var mother = result.mother;
            var father = result.father;
            var scene = new GameObject("Breeding scene").AddComponent<BreedingScene>();
            // Both cats stay in busy until Finish, even while the father is still walking.
            busy.Add(mother.id);
            busy.Add(father.id);
            scene.failed = result.failed;
            // A successful try without a kitten shows the mother expecting, with a belly and the
            // "expecting" line.
            scene.expecting = !result.failed && result.kitten == null;
            scene.message = result.message;
            scene.kittenDef = result.kitten?.def;
            // A kitten without a room gets no reveal; the clip kitten is still spawned from
            // kittenDef.
            if (result.kitten != null && result.kitten.moduleId != null)
            {
                scene.kittenId = result.kitten.id;
                g.Crowd.Await(result.kitten.id);
            }
            scene.game = g;
            scene.motherId = mother.id;
            scene.fatherId = father.id;
            scene.roomId = mother.moduleId;
            // Safe mode is forced whenever the game is not in adult mode.
            scene.safe = g.State.safeBreeding || !GameSettings.Adult;
            // Random.Range with ints excludes the upper bound, so this gives 0 or 1 when safe and
            // 0 to 2 otherwise.
            scene.variant = Random.Range(0, scene.safe ? 2 : 3);
            var art = g.Crowd.Art;
            g.Crowd.CloseUp(mother.id, true);
            scene.motherLook = g.Crowd.Look(mother.id);
            scene.fatherLook = g.Crowd.Look(father.id);
            // Without art or its controller the list is empty, which leaves clip null and forces
            // the procedural path.
            var variants = art != null && art.controller != null
                ? art.Variants(scene.safe)
                : new List<CatArt.BreedVariant>();
            // Outside adult mode only "Curtain" variants may play, but only if at least one
            // exists.
            if (!GameSettings.Adult && variants.Exists(v => v.name == "Curtain"))
                variants = variants.FindAll(v => v.name == "Curtain");
            scene.clip = variants.Count > 0 ? variants[Random.Range(0, variants.Count)] : null;
            if (NextVariant != null)
            {
                scene.clip = variants.Find(v => v.name == NextVariant) ?? scene.clip;
                NextVariant = null;
            }
            // The && chain short-circuits, so Load parses only when a clip and both animators
            // exist. Any failure falls back to the procedural path.
            scene.clipMode = scene.clip != null
                && scene.motherLook?.Animator != null
                && scene.fatherLook?.Animator != null
                && scene.Load(scene.clip.roots.text);
            // Start right away unless the father first has to walk over from another room.
            if (father.moduleId == mother.moduleId || !g.Crowd.VisitRoom(father.id, mother.moduleId))
                scene.StartScene();
            // Set after a possible StartScene, so Playing and Staged are both true before the
            // first Update.
            Playing = true;
        }

        private bool Load(string json)
        {
            try
            {
                var root = JObject.Parse(json);
                // Missing fps falls back to 30. The int? cast also yields null for a JSON null
                // value.
                fps = (int?)root["fps"] ?? 30;
                // Tracks may sit under "actors" or directly on the root.
                var actors = root["actors"] as JObject ?? root;

                float[][] Track(string name)
                {
                    var frames = actors[name] as JArray;
                    // A missing track yields null. For female or male this makes Load return
                    // false; for kitten it only disables the kitten.
                    if (frames == null) return null;
                    var track = new float[frames.Count][];
                    for (var i = 0; i < frames.Count; i++)
                    {
                        track[i] = new float[9];
                        // A frame with fewer than nine numbers throws, and the catch below turns
                        // that into a false result.
                        for (var j = 0; j < 9; j++) track[i][j] = (float)frames[i][j];
                    }
                    return track;
                }

                female = Track("female");
                male = Track("male");
                baby = Track("kitten");
                if (female == null || male == null || female.Length == 0 || male.Length == 0) return false;
                // The clip lasts at least as long as the female track. For example, 180 frames at
                // 30 fps give 6 s, and a "seconds" of 7 stretches it to 7 s, holding the last
                // frame.
                clipLength = Mathf.Max((float)female.Length / fps, ((float?)root["seconds"]).GetValueOrDefault());
                // Without a kitten track the puff comes three quarters in: 180 frames give frame
                // 135.
                popFrame = (int)(female.Length * 0.75f);
                if (baby != null)
                {
                    // The kitten pops in on the first frame it has any size.
                    for (var i = 0; i < baby.Length; i++)
                    {
                        // Index 6 is the kitten's x scale.
                        if (baby[i][6] > 0.01f) { popFrame = i; break; }
                    }
                }
                events.Clear();
                if (root["events"] is JObject marks)
                {
                    // Each property of "events" maps a marker name to its time in seconds.
                    foreach (var mark in marks.Properties()) events.Add((mark.Name, (float)mark.Value));
                }
                // Find on a tuple list returns default when nothing matches, so a null name means
                // no belly marker.
                var belly = events.Find(e => e.name == "pregnant_belly_on");
                // The belly marker wins over the kitten's first frame. For example, 4.2 s at 30
                // fps gives popFrame 126.
                if (belly.name != null) popFrame = Mathf.RoundToInt(belly.at * fps);
                return true;
            }
            catch (System.Exception)
            {
                // Any parse or cast failure makes clipMode false. Fields set before the failure
                // stay, but only clip mode reads them.
                return false;
            }
        }

        private void StartScene()
        {
            // Update checks staged, so the walk wait ends here whether the father arrived, timed
            // out or never left.
            staged = true;
            Staged = true;
            // Resetting t makes every later timing count from the start of the scene, not from
            // Play.
            t = 0f;
            spot = game.Crowd.Position(motherId);
            var module = PlotLogic.Module(game.State, roomId);
            // Keeps the mother's x and z but puts y at her room's level height plus 0.5.
            if (module != null) spot.y = module.level * game.Rules.plot.levelHeight + 0.5f;
            if (clipMode)
            {
                StartClips();
                return;
            }
            game.Crowd.Stage(motherId, spot + Vector3.left * 0.35f);
            game.Crowd.Stage(fatherId, spot + Vector3.right * 0.35f);
            // The outcome line lands 4.6 s in, shortly before the 6 s end.
            Talk(SceneSeconds - 1.4f);
            if (!safe)
            {
                // A cloud of puffs gathering over them.
                for (var i = 0; i < 9; i++)
                {
                    var puff = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Destroy(puff.GetComponent<Collider>());
                    puff.name = "Cloud";
                    puff.transform.SetParent(transform, false);
                    puff.GetComponent<Renderer>().sharedMaterial =
                        Palette.Solid(i % 3 == 0 ? Palette.Hex("#ffd6e7") : Palette.Hex("#f4f1ea"));
                    cloud.Add(puff.transform);
                }
            }
            else if (variant == 1)
            {
                var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(ball.GetComponent<Collider>());
                ball.name = "Yarn";
                ball.transform.SetParent(transform, false);
                ball.transform.localScale = Vector3.one * 0.25f;
                ball.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Hex("#d6336c"));
                yarn = ball.transform;
            }
        }

        private void StartClips()
        {
            // A half turn about y; every track position and rotation is turned by it.
            facing = Quaternion.Euler(0f, 180f, 0f);
            game.Crowd.Stage(motherId, spot);
            // The father starts where the male track's first frame puts him, so the first Place
            // call does not jump.
            game.Crowd.Stage(fatherId, spot + facing * new Vector3(male[0][0], male[0][1], male[0][2]));
            // Set for both cats here and cleared again in Finish.
            motherLook.external = fatherLook.external = true;
            motherLook.Animator.Play(clip.female, 0, 0f);
            fatherLook.Animator.Play(clip.male, 0, 0f);

            var art = game.Crowd.Art;
            // The curtain is built only when the clip has a "curtain_down" marker and the art
            // supplies a curtain model.
            if (events.Exists(e => e.name == "curtain_down") && art != null && art.curtain != null)
            {
                var holder = new GameObject("Love curtain").transform;
                holder.SetParent(transform, false);
                // Props sit half a unit below spot, the same offset BabyAt uses for the kitten.
                holder.SetPositionAndRotation(spot + Vector3.down * 0.5f, facing);
                prop = Instantiate(art.curtain, holder, false);
                foreach (var collider in prop.GetComponentsInChildren<Collider>()) Destroy(collider);
                // Uses the model's own Animator if it has one, otherwise adds one. Root motion is
                // off, so the prop stays on its holder.
                var curtainAnimator = prop.GetComponentInChildren<Animator>() ?? prop.AddComponent<Animator>();
                curtainAnimator.applyRootMotion = false;
                curtainAnimator.runtimeAnimatorController = art.curtainController;
                if (curtainAnimator.runtimeAnimatorController != null) curtainAnimator.Play("Curtain_Love", 0, 0f);
                Debug.Log(string.Format("[Breeding] curtain: renderers {0}, controller {1}, state {2}, avatar {3}",
                    prop.GetComponentsInChildren<Renderer>(true).Length,
                    curtainAnimator.runtimeAnimatorController != null ? curtainAnimator.runtimeAnimatorController.name : "none",
                    curtainAnimator.HasState(0, Animator.StringToHash("Curtain_Love")),
                    curtainAnimator.avatar != null ? curtainAnimator.avatar.name : "none"));
            }

            if (clip.fx != null && clip.fxController != null)
            {
                var holder = new GameObject("Breed effects").transform;
                holder.SetParent(transform, false);
                holder.SetPositionAndRotation(spot + Vector3.down * 0.5f, facing);
                var effects = Instantiate(clip.fx, holder, false);
                foreach (var collider in effects.GetComponentsInChildren<Collider>()) Destroy(collider);
                foreach (var renderer in effects.GetComponentsInChildren<Renderer>())
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                var fxAnimator = effects.GetComponentInChildren<Animator>() ?? effects.AddComponent<Animator>();
                fxAnimator.applyRootMotion = false;
                fxAnimator.runtimeAnimatorController = clip.fxController;
                // The effect always plays the first clip of its controller, from time 0 on layer
                // 0.
                var fxClip = clip.fxController.animationClips[0];
                fxAnimator.Play(fxClip.name, 0, 0f);
                Debug.Log(string.Format("[Breeding] effects {0}: renderers {1}, clip {2} {3:0.0} s",
                    clip.name, effects.GetComponentsInChildren<Renderer>(true).Length, fxClip.name, fxClip.length));
            }

            var kittenArt = game.Crowd.Art;
            var entry = kittenDef != null ? game.Crowd.LookEntry(game.Rules.Cat(kittenDef), kittenDef) : null;
            // The shared kitten model wins; the breed's own model is used only when no shared one
            // exists.
            var model = kittenArt.kitten != null ? kittenArt.kitten : entry != null ? entry.model : null;
            // A kitten is spawned only on success, with a known breed, a model and a kitten track.
            // Otherwise Finish makes do with a puff.
            if (!failed && kittenDef != null && model != null && baby != null)
            {
                kitten = Instantiate(model, transform);
                kitten.name = "Kitten born";
                var kittenAnimator = kitten.GetComponentInChildren<Animator>() ?? kitten.AddComponent<Animator>();
                kittenAnimator.runtimeAnimatorController = kittenArt.controller;
                kittenAnimator.Play("Kitten_Born", 0, 0f);
                if (model == kittenArt.kitten && entry != null)
                {
                    // The shared kitten model wears the fur and eyes of the kitten's breed.
                    foreach (var renderer in kitten.GetComponentsInChildren<Renderer>())
                    {
                        // Reading renderer.materials gives per-renderer copies, so writing
                        // textures into them leaves shared assets unchanged; the array must be
                        // assigned back below.
                        var materials = renderer.materials;
                        foreach (var material in materials)
                        {
                            // Matching is by material name: "Fur" takes the fur texture, and "Eye"
                            // takes the eye texture unless the name also has "Lens".
                            if (entry.fur != null && material.name.Contains("Fur"))
                                material.SetTexture("_BaseMap", entry.fur);
                            else if (entry.eyes != null && material.name.Contains("Eye") && !material.name.Contains("Lens"))
                                material.SetTexture("_BaseMap", entry.eyes);
                        }
                        renderer.materials = materials;
                    }
                }
            }
            // The outcome line follows the pop by 0.2 s. For example, popFrame 135 at 30 fps gives
            // 4.7 s.
            Talk((float)popFrame / fps + 0.2f);
        }

        private void Place(string catId, CatLook look, float[] f)
        {
            // Track positions and Euler angles are in scene space, turned by facing and added to
            // spot.
            game.Crowd.Pose(catId, spot + facing * new Vector3(f[0], f[1], f[2]), facing * Quaternion.Euler(f[3], f[4], f[5]));
            look.SetScale(new Vector3(f[6], f[7], f[8]));
        }

        private void UpdateClips()
        {
            // The frame follows t and holds the last female frame once the track ends. For
            // example, t 2.5 s at 30 fps gives frame 75.
            var frame = Mathf.Min(female.Length - 1, (int)(t * fps));
            Place(motherId, motherLook, female[frame]);
            // The male and kitten tracks are clamped separately, so a shorter track holds its last
            // frame.
            Place(fatherId, fatherLook, male[Mathf.Min(male.Length - 1, frame)]);
            if (kitten != null && baby != null)
            {
                var f = baby[Mathf.Min(baby.Length - 1, frame)];
                kitten.transform.SetPositionAndRotation(BabyAt(frame), facing * Quaternion.Euler(f[3], f[4], f[5]));
                kitten.transform.localScale = new Vector3(f[6], f[7], f[8]);
            }
            // Walking backwards lets RemoveAt drop fired markers without skipping the next one.
            // Every marker at or before t fires exactly once.
            for (var i = events.Count - 1; i >= 0; i--)
            {
                if (events[i].at > t) continue;
                var mark = events[i].name;
                if (mark == "puff_in" || mark == "puff_out")
                {
                    Puff(spot + Vector3.up * 0.1f, 1.2f, 1f);
                }
                else if (mark == "pregnant_belly_on" && expecting)
                {
                    motherLook.ShowBelly();
                }
                else if (mark == "curtain_down" && prop != null)
                {
                    var renderers = prop.GetComponentsInChildren<Renderer>();
                    // Starts from the first renderer's bounds, so an empty default box at the
                    // origin is not merged in.
                    var bounds = renderers.Length == 0 ? default(Bounds) : renderers[0].bounds;
                    foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
                    Debug.Log(string.Format("[Breeding] curtain down: bounds {0} size {1}, scale {2}",
                        bounds.center, bounds.size, prop.transform.lossyScale));
                }
                events.RemoveAt(i);
            }
            // With a curtain, the clip shows the birth itself, so the pop puff and the yowls are
            // switched off.
            if (prop != null) puffed = true;
            if (!puffed && frame >= popFrame)
            {
                puffed = true;
                var at = baby != null ? BabyAt(popFrame) : spot + facing * Vector3.forward * 0.5f;
                // A failed or expecting outcome gets a smaller puff: 36 particles instead of 60.
                Puff(at + Vector3.up * 0.25f, failed || expecting ? 0.6f : 1f, 1f);
            }
            Hearts();
            Yowl();
        }

        private void Yowl()
        {
            // Calls start only after Talk sets yowlAt, and stop once puffed is set. Yowl is called
            // only from UpdateClips.
            if (yowlAt < 0f || t < yowlAt || puffed) return;
            yowlAt = t + Random.Range(1.1f, 1.8f);
            // The first call flips to true, so the mother yowls first and the pair then alternate.
            yowlMother = !yowlMother;
            game.Audio.Play(yowlMother ? motherId : fatherId, safe ? "purr" : "breeding", 0.7f, 0.06f);
        }

        private Vector3 BabyAt(int frame)
        {
            var f = baby[Mathf.Clamp(frame, 0, baby.Length - 1)];
            // Unlike Place, the kitten is offset half a unit down, matching the prop holders.
            return spot + Vector3.down * 0.5f + facing * new Vector3(f[0], f[1], f[2]);
        }

        private void Update()
        {
            t += Time.deltaTime;
            if (!staged)
            {   // Wait for the father to walk over, but only so long.
                // StartScene resets t, so the same clock then times the scene.
                if (game.Crowd.Arrived(fatherId) || t > WalkTimeout) StartScene();
                return;
            }
            if (clipMode)
            {
                // Finish runs on the first frame past the end, so the last pose drawn is at or
                // just before clipLength.
                if (t > clipLength) { Finish(); return; }
                UpdateClips();
                return;
            }
            if (t > SceneSeconds) { Finish(); return; }
            // Puffs circling over them.
            for (var i = 0; i < cloud.Count; i++)
            {
                // Each puff has its own phase, i times 0.7, on a shared orbit that turns 5 radians
                // per second.
                var a = i * 0.7f + t * 5f;
                cloud[i].position = spot + new Vector3(Mathf.Cos(a) * 0.45f,
                    0.1f + Mathf.Abs(Mathf.Sin(a * 1.3f)) * 0.5f, -0.3f + Mathf.Sin(a) * 0.2f);
                // Scale swings between 0.4 and 0.7.
                cloud[i].localScale = Vector3.one * (0.55f + 0.15f * Mathf.Sin(t * 9f + i));
            }
            if (safe)
            {
                // Tilt swings ±12 degrees, and the father gets the opposite sign.
                var tilt = Mathf.Sin(t * 6f) * 12f;
                if (variant == 0)
                {   // Swaying side by side.
                    game.Crowd.Bob(motherId, spot + new Vector3(-0.28f + Mathf.Sin(t * 6f) * 0.04f, 0f, 0f), tilt);
                    game.Crowd.Bob(fatherId, spot + new Vector3(0.28f - Mathf.Sin(t * 6f) * 0.04f, 0f, 0f), -tilt);
                }
                else if (yarn != null)
                {   // Yarn chase: the pair hopping after a ball between them.
                    var bounce = Mathf.Sin(t * 2.2f) * 0.9f;
                    // The ball swings ±0.9 units sideways while bouncing. The cats follow 0.45
                    // units to each side of it.
                    yarn.position = spot + new Vector3(bounce, -0.35f + Mathf.Abs(Mathf.Sin(t * 6f)) * 0.4f, -0.4f);
                    game.Crowd.Bob(motherId, spot + new Vector3(bounce - 0.45f, Mathf.Abs(Mathf.Sin(t * 7f)) * 0.15f, 0f), tilt);
                    game.Crowd.Bob(fatherId, spot + new Vector3(bounce + 0.45f, Mathf.Abs(Mathf.Sin(t * 7f + 1f)) * 0.15f, 0f), -tilt);
                }
            }
            // A rising heart every 0.35 seconds.
            if (hearts.Count == 0 || t - hearts[hearts.Count - 1].born > 0.35f)
            {
                var h = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(h.GetComponent<Collider>());
                h.name = "Heart";
                h.transform.SetParent(transform, false);
                h.transform.localScale = Vector3.one * 0.14f;
                h.transform.rotation = Quaternion.Euler(0, 0, 45);
                h.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Hex("#ff4d6d"));
                hearts.Add((h.transform, t));
            }
            foreach (var (h, born) in hearts)
            {
                if (h == null) continue;
                var age = t - born;
                // The x offset comes from the spawn time, which spreads the hearts within ±0.6
                // units.
                h.position = spot + new Vector3(Mathf.Sin(born * 13f) * 0.6f, 0.6f + age * 0.8f, -0.5f);
                h.gameObject.SetActive(age < 1.6f);
            }
        }

        private void Hearts()
        {
            // Same cadence as the procedural hearts, but clip hearts are drawn higher and further
            // back: 0.9 up and −0.6 deep.
            var due = hearts.Count == 0 || t - hearts[hearts.Count - 1].born > 0.35f;
            if (due)
            {
                var heart = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(heart.GetComponent<Collider>());
                heart.name = "Heart";
                heart.transform.SetParent(transform, false);
                heart.transform.localScale = Vector3.one * 0.14f;
                heart.transform.rotation = Quaternion.Euler(0f, 0f, 45f);
                heart.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Hex("#ff4d6d"));
                hearts.Add((heart.transform, t));
            }
            // Hearts float up above the pair and vanish after 1.6 seconds.
            foreach (var (heart, born) in hearts)
            {
                if (heart == null) continue;
                var age = t - born;
                heart.position = spot + new Vector3(Mathf.Sin(born * 13f) * 0.6f, 0.9f + age * 0.8f, -0.6f);
                heart.gameObject.SetActive(age < 1.6f);
            }
        }

        private void Finish()
        {
            if (kittenId != null)
            {
                // Without a spawned kitten model, the reveal goes 0.4 units behind spot, covered
                // by a puff.
                var at = kitten != null ? kitten.transform.position : spot + Vector3.back * 0.4f;
                if (kitten == null) Puff(at + Vector3.up * 0.1f, 1f, 1f);
                // Height is taken from spot, so a kitten posed mid-air or below the floor is
                // revealed at the scene's floor level.
                game.Crowd.Reveal(kittenId, new Vector3(at.x, spot.y, at.z), 1.2f);
            }
            if (!string.IsNullOrEmpty(message)) game.Hud.Toast(message);
            if (clipMode)
            {
                // Undoes StartClips: clears external, resets track-driven scale to one and returns
                // both animators to "Idle".
                motherLook.external = fatherLook.external = false;
                motherLook.SetScale(Vector3.one);
                fatherLook.SetScale(Vector3.one);
                motherLook.Animator.Play("Idle", 0, 0f);
                fatherLook.Animator.Play("Idle", 0, 0f);
            }
            // Both cats are released into the mother's room, so the father stays where he walked
            // to.
            game.Crowd.Unstage(motherId, roomId);
            game.Crowd.CloseUp(motherId, false);
            game.Crowd.Unstage(fatherId, roomId);
            busy.Remove(motherId);
            busy.Remove(fatherId);
            Playing = false;
            Staged = false;
            // Children go with the scene object: cloud, hearts, yarn, curtain, effects and kitten.
            // Puffs made by Puff are not children and outlive it.
            Destroy(gameObject);
        }

        private void Talk(float outcomeAt)
        {
            // Yowls start 0.6 s into the scene, though only clip mode ever calls Yowl.
            yowlAt = 0.6f;
            var bubbles = game.Bubbles;
            bubbles.SayPool(fatherId, "flirt", Bubbles.Kind.Talk, 0.2f);
            bubbles.SayPool(motherId, "flirt", Bubbles.Kind.Talk, 1.5f);
            if (!safe)
            {
                // Not-safe scenes add one line from a random cat. Its time is outcomeAt minus 2.6,
                // clamped to 0.3–2.9: an outcomeAt of 4.6 gives 2.0, and one of 8 gives 2.9.
                bubbles.Say(Random.value < 0.5f ? fatherId : motherId,
                    new[] { "PAIR", "HEART", "DOOR" }, Bubbles.Kind.Talk, 2.4f,
                    Mathf.Clamp(outcomeAt - 2.6f, 0.3f, SceneSeconds - 3.1f));
            }
            if (failed)
            {
                // After a failed try both cats speak, the father 0.6 s after the mother.
                bubbles.SayPool(motherId, "failed_breeding_try", Bubbles.Kind.Auto, outcomeAt);
                bubbles.SayPool(fatherId, "failed_breeding_try", Bubbles.Kind.Auto, outcomeAt + 0.6f);
            }
            else bubbles.SayPool(motherId, expecting ? "expecting" : "birth", Bubbles.Kind.Auto, outcomeAt);
        }

        public static void Puff(Vector3 at, float amount = 1f, float scale = 1f)
        {
            // The holder is not parented to anything, so the puff survives the scene, and the stop
            // action destroys it once its particles are gone.
            var holder = new GameObject("Smoke puff");
            holder.transform.position = at;
            var particles = holder.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing, and Unity refuses to change duration
            // while it plays, so it is stopped and cleared first.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            main.duration = 0.5f;
            main.loop = false;
            main.startLifetime = 0.9f;
            // scale multiplies speed, size and emitter radius together, while amount changes only
            // the particle count.
            main.startSpeed = 1.6f * scale;
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f * scale, 0.8f * scale);
            main.startColor = new Color(1f, 1f, 1f, 1f);
            main.gravityModifier = -0.15f;

            var emission = particles.emission;
            emission.rateOverTime = 0f;
            // A single burst at time 0. The count is 60 times amount, truncated to short: 1 gives
            // 60 and 0.6 gives 36.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(60f * amount)) });

            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f * scale;

            var growth = particles.sizeOverLifetime;
            growth.enabled = true;
            // Each particle grows from 0.6 to 1.6 times its start size over its life.
            growth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));

            var fade = particles.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.stopAction = ParticleSystemStopAction.Destroy;

            // The static material is built once and shared by Puff and Dust.
            if (puffMaterial == null)
                puffMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = SoftPuff() };
            holder.GetComponent<ParticleSystemRenderer>().sharedMaterial = puffMaterial;
            particles.Play();
        }

        public static void Dust(Vector3 at)
        {
            var holder = new GameObject("Dust");
            holder.transform.position = at;
            var particles = holder.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            main.duration = 0.2f;
            main.loop = false;
            main.startLifetime = 0.7f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.26f);
            main.startColor = new Color(0.93f, 0.87f, 0.78f, 0.75f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = -0.04f;
            main.stopAction = ParticleSystemStopAction.Destroy;

            var emission = particles.emission;
            emission.rateOverTime = 0f;
            // Six particles in one burst from a small hemisphere, a faint tinted puff for
            // footfalls or landings.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)6) });

            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.12f;

            var growth = particles.sizeOverLifetime;
            growth.enabled = true;
            growth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.5f));

            var fade = particles.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            if (puffMaterial == null)
                puffMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = SoftPuff() };
            holder.GetComponent<ParticleSystemRenderer>().sharedMaterial = puffMaterial;
            particles.Play();
        }

        // A soft round sprite with a slightly noisy edge.
        private static Texture2D SoftPuff()
        {
            // The texture is 64 by 64 pixels with no mipmaps.
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Smoke puff",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Pixel centers map to −1..1, so the disc spans the whole texture.
                    var u = (x + 0.5f) / size * 2f - 1f;
                    var v = (y + 0.5f) / size * 2f - 1f;
                    var radius = Mathf.Sqrt(u * u + v * v);
                    // The fade radius wobbles between 0.88 and 1.0 with Perlin noise, giving the
                    // uneven edge.
                    var edge = 0.88f + 0.12f * Mathf.PerlinNoise(x * 0.11f + 3.7f, y * 0.11f + 1.3f);
                    var alpha = Mathf.Clamp01(1f - radius / edge);
                    // Smoothstep softens both ends of the linear fade. For example, radius 0.47
                    // with edge 0.94 gives 0.5, which smoothstep keeps at 0.5, while the center
                    // stays at 1.
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // The second argument releases the CPU copy, so the texture can no longer be read or
            // rewritten after this.
            texture.Apply(false, true);
            return texture;
        }
    }
}
