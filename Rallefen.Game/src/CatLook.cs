using System;
using System.Collections.Generic;
using Rallefen.Core;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// One cat bolted onto an agent: the body, its mesh and its face.
    ///
    /// The body plays a clip per state, driven by an animator the scene hands
    /// in. The face plays from a table Rallefen.Art writes out of the clip
    /// itself: each frame is a row of blend shape weights. Without a table the
    /// face runs on blinks and the mood.
    ///
    /// A model without those clips is bobbed and squashed by scale instead.
    /// </summary>
    public sealed class CatLook
    {
        /// <summary>Every renderer we switched off for a cat that is somewhere else.</summary>
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();

        /// <summary>
        /// Hide or free the body meshes while the walking cat carries this one's
        /// clone. Every other component stays, so where it is kept track of does
        /// not change.
        /// </summary>
        public void SetHidden(bool hidden)
        {
            if (hidden)
            {
                // A second hide while already hidden returns early, so the list keeps only
                // renderers that were on before the first hide. Renderers that were already off
                // stay off when freed.
                if (hiddenRenderers.Count > 0 || model == null) return;
                foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; hiddenRenderers.Add(r); }
            }
            else
            {
                // A renderer destroyed while hidden is skipped.
                foreach (Renderer r in hiddenRenderers)
                    if (r != null) r.enabled = true;
                hiddenRenderers.Clear();
            }
        }

        public Transform model;
        public bool kitten;

        /// <summary>
        /// A cat somewhere else that wears this look: the body is left alone
        /// here, only the belly can still be shown on it.
        /// </summary>
        public bool external;

        /// <summary>Expecting: the belly fills and the animator gets the flag.</summary>
        public bool pregnant;

        /// <summary>Mood handed to the animator.</summary>
        public int mood;

        /// <summary>Mood on the face: 1 angry, 2 sad, 3 worried.</summary>
        public int pregMood;

        private Transform scruff;
        private Transform belly;
        private Vector3 scruffRest;
        private Vector3 bellyRest = Vector3.one;
        private Vector3 bellyRestPos;
        private Quaternion bellyRestRot = Quaternion.identity;
        private float bellyHeight;
        private int bellyFront = 2;

        private bool clips;
        private Animator anim;
        private SkinnedMeshRenderer face;
        private float Base = 2f;

        private int blinkL = -1, blinkR = -1;
        private int smileL = -1, smileR = -1;
        private int sadL = -1, sadR = -1;
        private int browL = -1, browR = -1;
        private int enojoL = -1, enojoR = -1;
        private int lowL = -1, lowR = -1;
        private int pregnantKey = -1;

        private float blinkIn;
        private float blinkLeft;
        private float squash;
        private float squashT;
        private float phase;
        private float smile;
        private float sad;
        private float angry;
        private float squint;
        private float worry;
        private bool heldNow;
        private bool flyingNow;
        private float wobble;

        /// <summary>Toon shading values at rest, so the belly shading can be laid over them and taken off again.</summary>
        private readonly List<(Renderer, float, float)> toon = new List<(Renderer, float, float)>();

        public Animator Animator { get { return anim; } }

        /// <summary>
        /// Put the textures on the model's own material instances, chosen by
        /// material name: Body, Fur, the glint of the eye lens, and the eyes.
        /// </summary>
        /// <param name="body">
        /// Only the materials named Body. An egg has a skull, and the skull does
        /// not come from the sample each egg is made from
        /// </param>
        public static void DressMaterials(GameObject go, Texture2D fur, Texture2D eyes,
                                          Texture2D body, Texture2D glint)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                Material[] mats = r.materials; // instances, not the shared asset
                foreach (Material m in mats)
                {
                    if (body != null && m.name.IndexOf("Body", StringComparison.OrdinalIgnoreCase) >= 0)
                        m.SetTexture("_BaseMap", body);
                    else if (fur != null && m.name.IndexOf("Fur", StringComparison.OrdinalIgnoreCase) >= 0)
                        m.SetTexture("_BaseMap", fur);
                    // A glint - the point of light in the iris - has to stay
                    // white, so the lens gets its own map.
                    else if (glint != null && m.name.IndexOf("Lens", StringComparison.OrdinalIgnoreCase) >= 0 && m.HasProperty("_GlintMap"))
                        m.SetTexture("_GlintMap", glint);
                    else if (eyes != null && m.name.IndexOf("Eye", StringComparison.OrdinalIgnoreCase) >= 0
                             && m.name.IndexOf("Lens", StringComparison.OrdinalIgnoreCase) < 0)
                        m.SetTexture("_BaseMap", eyes);
                }
                r.materials = mats;
            }
        }

        public static CatLook Attach(Transform agent, GameObject prefab, RuntimeAnimatorController controller,
                                     bool female, bool kitten, Texture2D fur, Texture2D eyes,
                                     bool dress = false, Texture2D body = null, Texture2D glint = null)
        {
            var look = new CatLook { kitten = kitten };
            // Keeps the model the size it was built at whatever the agent wears
            look.Base = 1f / Mathf.Max(0.01f, agent.localScale.x);

            // Found by name so the move to meshblendshapes does not break this
            Func<string, int> Find = look.FindShape;

            GameObject obj = UnityEngine.Object.Instantiate(prefab, agent, false);
            obj.name = "Model";

            // The agent carries the collider; the model's own would get in its way
            foreach (Collider col in obj.GetComponentsInChildren<Collider>())
                UnityEngine.Object.Destroy(col);
            look.model = obj.transform;
            look.model.localPosition = new Vector3(0f, -1.0f, 0f); // feet near the navmesh
            look.model.localScale = Vector3.one * look.Base;

            // Adult models keep their own textures unless dress is asked for; kittens are always
            // dressed when a texture is given.
            if (kitten || dress)
            {
                if (fur != null || eyes != null)
                    DressMaterials(obj, fur, eyes, body, glint);
            }

            look.anim = obj.GetComponentInChildren<Animator>();
            if (controller != null)
            {
                if (look.anim == null) look.anim = obj.AddComponent<Animator>();
                look.anim.runtimeAnimatorController = controller;
                // With the transforms culled off screen, bones are not updated for unseen cats.
                look.anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }
            else if (look.anim != null)
            {
                // A model that ships its own animator but gets no controller would otherwise play
                // its default pose over the scale animation.
                look.anim.enabled = false;
            }
            // Without a controller the model is animated by scale and offset in Update.
            look.clips = controller != null;

            foreach (Transform tr in obj.GetComponentsInChildren<Transform>())
            {
                if (tr.name == "c_upBody_jnt") { look.scruff = tr; look.scruffRest = tr.localPosition; }
                else if (tr.name == "c_panza_jnt_2")
                {
                    look.belly = tr;
                    look.bellyRest = tr.localScale;
                    look.bellyRestPos = tr.localPosition;
                    look.bellyRestRot = tr.localRotation;
                    // World height of the belly above the model root at attach time. It sizes the
                    // belly's sag, swing and shadow later.
                    look.bellyHeight = tr.position.y - obj.transform.position.y;
                    // Which axis of the bone's frame is the cat's own forward.
                    // The FBX import rewrites the bones with a rotation, so the
                    // bone's local Z is not the cat's Z
                    Vector3 f = tr.InverseTransformDirection(obj.transform.forward);
                    // Index of the bone axis most aligned with the model's forward: 0 x, 1 y, 2 z.
                    look.bellyFront = Mathf.Abs(f.x) > Mathf.Abs(f.y)
                        ? (Mathf.Abs(f.x) > Mathf.Abs(f.z) ? 0 : 2)
                        : (Mathf.Abs(f.y) > Mathf.Abs(f.z) ? 1 : 2);
                }
            }

            // The face is the first skinned mesh that has blend shapes
            foreach (SkinnedMeshRenderer smr in obj.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Bounds stay as imported, so a heavily scaled belly or a jiggling bone can push
                // past them and get culled at the screen edge.
                smr.updateWhenOffscreen = false;
                // Only the first skinned mesh with blend shapes is kept as the face. Every later
                // shape lookup through FindShape uses it alone.
                if (smr.sharedMesh != null && smr.sharedMesh.blendShapeCount > 0 && look.face == null)
                    look.face = smr;
            }

            if (look.face != null)
            {
                look.blinkL = Find("l_guino_high");
                look.blinkR = Find("r_guino_high");
                // l_/r_ prefix on purpose: a plain "smile" could land on
                // another key that ends the same way
                look.smileL = Find("l_smile");
                look.smileR = Find("r_smile");
                look.sadL = Find("l_sad");
                look.sadR = Find("r_sad");
                look.browL = Find("l_trizte");
                look.browR = Find("r_trizte");
                look.enojoL = Find("l_enojo");
                look.enojoR = Find("r_enojo");
                look.lowL = Find("l_guino_Low");
                look.lowR = Find("r_guino_Low");
                look.pregnantKey = Find("Pregnant");
                // Set once at attach, 100 for female and 0 otherwise.
                int female127 = Find("Femenino");
                if (female127 >= 0) look.face.SetBlendShapeWeight(female127, female ? 100f : 0f);
            }

            // The toon shading at rest, remembered once so the belly shading
            // can go back to it when the belly is gone
            foreach (Renderer r in obj.GetComponentsInChildren<Renderer>())
            {
                // The shared material is read on purpose: the resting values must come from the
                // asset, not from an instance a property block may later change.
                Material m = r.sharedMaterial;
                if (m != null && m.HasProperty("_ShadeStep") && m.HasProperty("_ShadeSoftness"))
                    look.toon.Add((r, m.GetFloat("_ShadeStep"), m.GetFloat("_ShadeSoftness")));
            }

            // Random first blink and bob phase, so cats spawned together do not move in step.
            look.blinkIn = UnityEngine.Random.Range(1f, 4f);
            look.phase = UnityEngine.Random.value * 10f;
            return look;
        }

        private int FindShape(string key)
        {
            if (face == null) return -1;
            Mesh mesh = face.sharedMesh;
            for (int i = 0; i < mesh.blendShapeCount; i++)
                if (mesh.GetBlendShapeName(i).EndsWith(key, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>The agent landed on the floor: start the squash.</summary>
        public void Landed()
        {
            squash = 1f;
            squashT = 0f;
        }

        #region face

        private readonly Dictionary<int, float[]> faceTable = new Dictionary<int, float[]>();
        private float faceFps = 30f;
        private float faceT = -1f;
        private int faceFrames;

        /// <summary>
        /// Read a face table - Rallefen.Art.FaceTable, written off the same clip
        /// the body plays - then let Update drive it.
        /// </summary>
        public void PlayFace(TextAsset table)
        {
            if (table == null || face == null) return;
            // An unreadable table throws here; nothing in this method catches it.
            JObject faceData = JObject.Parse(table.text);
            // Missing fps falls back to 30. Missing frames falls back to 0 and is then raised to
            // the longest row read.
            faceFps = (float?)faceData["fps"] ?? 30f;
            faceFrames = (int?)faceData["frames"] ?? 0;
            faceTable.Clear();
            if (faceData["weights"] is JObject weights)
                foreach (JProperty p in weights.Properties())
                {
                    int key = FindShape(p.Name);
                    // Rows for keys this face lacks, or that are not arrays, are dropped.
                    if (key < 0 || !(p.Value is JArray arr)) continue;
                    float[] values = new float[arr.Count];
                    for (int i = 0; i < values.Length; i++) values[i] = (float)arr[i];
                    faceTable[key] = values;
                    faceFrames = Mathf.Max(faceFrames, values.Length);
                }
            // -1 means no table playing; Update then runs blinks and mood instead.
            faceT = faceTable.Count > 0 ? 0f : -1f;
        }

        #endregion

        #region belly

        private const float BigBelly = 1.75f;

        private float bellyFull;
        private Vector3 bellyBase;
        private Vector3 bellyWritten;
        private bool bellyDone;
        private bool bellyForced;
        private float bellyHold;
        private float bellyVel;
        private bool wasPregnant;
        private float inflateT = -1f;
        private bool movingNow;
        private Vector3 swing;
        private Vector3 lastModelPos;
        private Transform shadowQuad;
        private MaterialPropertyBlock block;
        private float shadedFor = -1f;

        /// <summary>Show the belly full until the next Update, even when she is not expecting.</summary>
        public void ShowBelly() { bellyForced = true; }

        /// <summary>Keep the belly where it is for this long.</summary>
        public void HoldBelly(float seconds) { bellyHold = seconds; }

        /// <summary>Empty the belly at once.</summary>
        public void DropBelly()
        {
            bellyFull = 0f;
            bellyVel = 0f;
            bellyHold = 0f;
            inflateT = -1f;
        }

        /// <summary>
        /// How big the belly is, a spring towards where it should be. A new
        /// pregnancy swells in steps and overshoots before it settles.
        /// </summary>
        private void StepBelly(float dt)
        {
            bool expecting = pregnant || bellyForced;
            // While held, the belly is frozen, but wasPregnant still follows, so a pregnancy that
            // starts during the hold does not restart the swelling when the hold ends.
            if (bellyHold > 0f) { bellyHold -= dt; wasPregnant = expecting; return; }
            if (expecting && !wasPregnant) inflateT = 0f;
            wasPregnant = expecting;
            float target = expecting ? 1f : 0f;
            if (expecting && inflateT >= 0f)
            {
                inflateT += dt;
                // A new pregnancy swells in steps: 0.35 for the first 0.6 s, 0.75 until 1.2 s, an
                // overshoot to 1.45 until 1.9 s, then 1. The spring smooths the jumps between the
                // steps.
                target = inflateT < 0.6f ? 0.35f : inflateT < 1.2f ? 0.75f : inflateT < 1.9f ? 1.45f : 1f;
                // After 4 s the step schedule ends and the target stays at 1 while she is
                // expecting.
                if (inflateT > 4f) inflateT = -1f;
            }
            dt = Mathf.Min(dt, 0.05f);
            // Damped spring with stiffness 60 and damping 7 per second; dt is capped at 0.05 so a
            // long frame cannot make the explicit step overshoot wildly. From full at rest, target
            // 0 pulls with -60 per second squared.
            bellyVel += (60f * (target - bellyFull) - 7f * bellyVel) * dt;
            bellyFull += bellyVel * dt;
            // Snaps to exactly zero once nearly still, so a tiny residual spring never keeps the
            // shading and shadow alive.
            if (!expecting && Mathf.Abs(bellyFull) < 0.01f && Mathf.Abs(bellyVel) < 0.05f) { bellyFull = 0f; bellyVel = 0f; }
        }

        /// <summary>
        /// What comes with the belly beyond the bone: the cel shading in the fur
        /// (the belly lit as its own form), a soft shadow where she stands
        /// (stuck to the floor, rotated back up) and dust when she walks heavy.
        /// </summary>
        private void BellyExtras(float d)
        {
            // Property blocks are rewritten only when the fill moved by more than 0.02 since the
            // last write, to avoid touching every renderer each frame.
            if (Mathf.Abs(d - shadedFor) > 0.02f)
            {
                shadedFor = d;
                if (block == null) block = new MaterialPropertyBlock();
                foreach (var (renderer, baseStep, baseSoft) in toon)
                {
                    if (renderer == null) continue;
                    // At an empty belly the block is cleared, so the material's own values show
                    // again untouched.
                    if (d <= 0.001f) { renderer.SetPropertyBlock(null); continue; }
                    renderer.GetPropertyBlock(block);
                    // The shade step rises by up to 0.13 and the softness moves towards 0.16 as
                    // the belly fills. The base values come from the materials at attach time.
                    block.SetFloat("_ShadeStep", Mathf.Lerp(baseStep, baseStep + 0.13f, d));
                    block.SetFloat("_ShadeSoftness", Mathf.Lerp(baseSoft, 0.16f, d));
                    renderer.SetPropertyBlock(block);
                }
            }

            Transform root = model.parent;
            if (d > 0.05f && shadowQuad == null && root != null)
            {
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
                quad.name = "Belly shadow";
                Renderer r = quad.GetComponent<Renderer>();
                r.sharedMaterial = ShadowMaterial();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                shadowQuad = quad.transform;
                shadowQuad.SetParent(root, false);
            }
            if (shadowQuad == null) return;
            shadowQuad.gameObject.SetActive(d > 0.05f);
            if (d <= 0.05f) return;

            // The floor is taken as the agent's local y of -1, the same height the model's feet
            // are placed at, lifted 0.012 to stay above the ground and avoid z-fighting.
            float floor = root.TransformPoint(new Vector3(0f, -1f, 0f)).y + 0.012f;
            shadowQuad.SetPositionAndRotation(
                new Vector3(belly.position.x, floor, belly.position.z),
                Quaternion.Euler(90f, model.eulerAngles.y, 0f));
            // Width follows the belly height and the fill capped at 1.3. It is divided by the
            // agent's scale because the quad is a child of the agent. For a height of 0.4 at full
            // fill: 0.4 * 1.7 = 0.68 world units.
            float width = bellyHeight * 1.7f * Mathf.Clamp(d, 0f, 1.3f)
                          / Mathf.Max(0.01f, root.lossyScale.x);
            shadowQuad.localScale = new Vector3(width, width * 0.85f, 1f);

            // Dust puffs off the floor when she walks heavy, only near the camera
            if (movingNow && d > 0.8f)
            {
                dustIn -= Time.deltaTime;
                Camera cam = Camera.main;
                // Dust only within 20 units of the main camera (400 is 20 squared), at most one
                // puff every 0.4 s.
                if (dustIn <= 0f && cam != null && (cam.transform.position - belly.position).sqrMagnitude < 400f)
                {
                    dustIn = 0.4f;
                    BreedingScene.Dust(new Vector3(belly.position.x, floor, belly.position.z));
                }
            }
        }

        private float dustIn;

        /// <summary>One soft circle for every cat: the texture's alpha fades to the edge.</summary>
        private static Material shadowMaterial;
        private static Material ShadowMaterial()
        {
            // Built once and shared by every cat, so the texture and material are not duplicated
            // per cat.
            if (shadowMaterial != null) return shadowMaterial;
            const int n = 64;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "Belly shadow", wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps the pixel centre to -1..1, so the circle touches the texture edges.
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Smoothstep on the radial fade, so the edge falls off softly. Alpha peaks at
                    // 120 of 255 in the centre.
                    a = a * a * (3f - 2f * a);
                    px[y * n + x] = new Color32(40, 22, 36, (byte)(a * 120f));
                }
            tex.SetPixels32(px);
            // Made non-readable after upload, so the pixel copy is freed from CPU memory.
            tex.Apply(false, true);
            shadowMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = tex,
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 1
            };
            return shadowMaterial;
        }

        #endregion

        public void SetScale(Vector3 s)
        {
            if (model != null) model.localScale = Vector3.Scale(Vector3.one * Base, s);
        }

        /// <summary>
        /// Runs after the animator has written its pose. The animator sets the
        /// scruff bone's local position every frame, so writing it back in
        /// Update lost the race and the scruff never showed.
        /// </summary>
        public void LateUpdate()
        {
            if (model == null) return;

            StepJiggle(Time.deltaTime);

            // A cat somewhere else is left alone unless its belly is shown
            if (external && !bellyForced) return;
            StepBelly(Time.deltaTime);

            if (scruff != null && !external) scruff.localPosition = scruffRest;

            if (!external) StepScruff(Time.deltaTime);
            if (belly != null)
            {
                Vector3 preWritten = belly.localScale;
                // Without clips nothing else writes the bone, so the rest scale from import is
                // always the base.
                if (!clips) preWritten = bellyRest;
                // Only our own growth. When the scale is still the one written
                // last frame, the animator did not write it, so the base stays
                else if (bellyDone && preWritten == bellyWritten) preWritten = bellyBase;
                bellyBase = preWritten;
                // With a Pregnant shape key the key carries the bump and the
                // scale only a quarter, so the small kitten body does not balloon
                float fill = pregnantKey >= 0 ? bellyFull * 0.25f : bellyFull;
                if (pregnantKey >= 0)
                    face.SetBlendShapeWeight(pregnantKey, Mathf.Clamp(bellyFull, 0f, 1.3f) * 100f);
                float grow = Mathf.Max(0f, fill);
                float breathe = movingNow ? 1f + 0.05f * Mathf.Abs(Mathf.Sin(phase)) * Mathf.Clamp01(grow) : 1f;

                float wobble = 1f + 0.18f * this.wobble;
                // Fill may go slightly negative on the spring's undershoot. It is floored at
                // -0.15, so the scale never drops below 1 - 0.75 * 0.15, about 0.89, of the base.
                Vector3 grown = preWritten * wobble * Mathf.LerpUnclamped(1f, BigBelly, Mathf.Max(-0.15f, fill)) * breathe;
                bellyWritten = grown;
                bellyDone = true;

                // Position is reset each frame before the offset below is added, otherwise the sag
                // would accumulate.
                belly.localPosition = bellyRestPos;
                if (grow > 0f)
                {
                    // Pulls the bone back towards its rest rotation in proportion to the fill, so
                    // the pose's belly twist fades as she grows.
                    belly.localRotation = Quaternion.Slerp(belly.localRotation, bellyRestRot,
                                                           Mathf.Clamp01(grow));
                    // Compared every frame, not worked out once: the bone is
                    // rotated by the import and by the pose
                    Vector3 fwd = belly.InverseTransformDirection(model.forward);
                    // Picks the bone axis (0 x, 1 y, 2 z) with the largest component of the
                    // model's forward; ties fall to z.
                    bellyFront = Mathf.Abs(fwd.x) > Mathf.Abs(fwd.y)
                        ? (Mathf.Abs(fwd.x) > Mathf.Abs(fwd.z) ? 0 : 2)
                        : (Mathf.Abs(fwd.y) > Mathf.Abs(fwd.z) ? 1 : 2);
                    Vector3 up = belly.InverseTransformDirection(Vector3.up);
                    int nonFront = Mathf.Abs(up.x) > Mathf.Abs(up.y)
                        ? (Mathf.Abs(up.x) > Mathf.Abs(up.z) ? 0 : 2)
                        : (Mathf.Abs(up.y) > Mathf.Abs(up.z) ? 1 : 2);

                    bellyWritten = grown;
                    // The forward axis picked below is scaled up to 1.35 at full. The up axis is
                    // pressed down to 0.82 when it differs from forward, so the bump reads round
                    // and forward rather than tall.
                    bellyWritten[bellyFront] *= Mathf.LerpUnclamped(1f, 1.35f, Mathf.Max(0f, fill));
                    // Fat that is round comes out round, not tall
                    if (nonFront != bellyFront)
                        bellyWritten[nonFront] *= Mathf.LerpUnclamped(1f, 0.82f, Mathf.Clamp01(fill));
                }
                belly.localScale = bellyWritten;
                // What the body dragged along this frame, captured before the
                // bounce so the bounce does not feed back into the measure
                float dt = Mathf.Max(0.0001f, Time.deltaTime);
                // Velocity of the model in world units per second, measured before the belly
                // offset is applied.
                Vector3 drag = (model.position - lastModelPos) / dt;
                lastModelPos = model.position;
                // Over 10 units per second (sqrMagnitude 100) is treated as a teleport or pickup
                // rather than a walk, so the belly does not fling.
                if (drag.sqrMagnitude > 100f) drag = Vector3.zero; // the cat was picked up
                // The belly lags opposite the motion: 0.06 of the velocity, capped at 30% of the
                // belly height, eased at about 6 per second.
                swing = Vector3.Lerp(swing, Vector3.ClampMagnitude(-drag * 0.06f, bellyHeight * 0.3f),
                                     Mathf.Clamp01(dt * 6f));

                if (grow > 0f)
                {
                    float amount = Mathf.Clamp01(grow);
                    // The belly carries its own weight: it sags, sits forward,
                    // sways with the step and lags behind the body
                    belly.position = belly.position + (
                        Vector3.down * bellyHeight * 0.12f
                        + model.forward * bellyHeight * 0.55f
                        + model.right * Mathf.Sin(phase) * bellyHeight * 0.06f
                        + swing) * amount;
                }

                BellyExtras(grow);
            }
        }

        private void Shape(int index, float weight)
        {
            if (index >= 0) face.SetBlendShapeWeight(index, weight);
        }

        public void Update(float dt, bool moving, bool working, bool held, bool flying, bool resting, bool happy, bool unhappy)
        {
            // The hold layer is stepped before the early return, so even an external cat gets its
            // layer weight eased out.
            StepHold(dt, !external && !resting);
            if (model == null || external) return;

            heldNow = held;
            flyingNow = flying;
            // Showing the belly lasts one update: it has to be asked for again every frame.
            bellyForced = false;
            movingNow = moving;

            // One state machine, driven by one call, replaces the scale and the
            // offset guesses.
            if (clips)
            {
                anim.SetFloat("Speed", moving ? 1f : 0f);
                anim.SetBool("Working", working);
                anim.SetBool("Held", held);
                anim.SetBool("Flying", flying);
                anim.SetBool("Resting", resting);
                anim.SetBool("Kitten", kitten);
                anim.SetBool("Pregnant", pregnant);
                anim.SetInteger("Mood", mood);
            }

            // About 11 radians per second walking and 2.2 standing. The hop, sway, breathing and
            // glute swing all read this phase.
            phase += dt * (moving ? 11f : 2.2f);

            // The offsets below are what let a model with no legs read as a cat.
            Vector3 pos = new Vector3(0f, -1.0f, 0f);
            Vector3 sca = Vector3.one * Base;
            Quaternion rot = Quaternion.identity;

            if (moving)
            {
                // A full belly cuts the hop by 60% and widens the waddle from 5 to 12 degrees.
                pos.y += Mathf.Abs(Mathf.Sin(phase)) * 0.12f * (1f - 0.6f * bellyFull); // hop per step
                rot = Quaternion.Euler(0f, 0f, Mathf.Sin(phase) * (5f + 7f * bellyFull)); // waddle
            }
            else if (!clips)
            {
                sca.y *= 1f + Mathf.Sin(phase) * 0.012f;
            }

            if (held && !clips) { sca.y *= 1.18f; sca.x *= 0.92f; sca.z *= 0.92f; }
            if (resting)
            {
                // With clips the rest pose comes from the clip, so only the height is lowered; the
                // scale squash is for models without clips.
                if (clips) pos.y -= 0.06f * Base;
                else { sca.y *= 0.72f; sca.x *= 1.1f; sca.z *= 1.1f; }
            }
            if (squash > 0f)
            {
                squashT += dt;
                // A damped cosine: 22 radians per second of wobble, decaying by e every 0.2 s. It
                // is stopped after 1.2 s, when about 0.25% is left.
                float s = squash * Mathf.Exp(-squashT * 5f) * Mathf.Cos(squashT * 22f);
                wobble = s; // also drives the belly, so the jelly lives in it
                sca.y *= (1f - 0.28f * s);
                sca.x *= (1f + 0.14f * s);
                sca.z *= (1f + 0.14f * s);
                if (squashT > 1.2f) { squash = 0f; wobble = 0f; }
            }

            // Root motion from the gesture's table is layered on top of this frame's bob, squash
            // and waddle.
            ApplyRoots(ref pos, ref rot, ref sca);

            model.localPosition = pos;
            model.localRotation = rot;
            model.localScale = sca;

            if (face == null) return;

            if (faceT >= 0f)
            {
                faceT += dt;
                // Frames follow elapsed time, not animator time, so a slowed clip drifts from its
                // face.
                int frame = Mathf.FloorToInt(faceT * faceFps);

                // A key the table does not write keeps whatever it last held,
                // so the mood keys it leaves out are cleared while it plays.
                foreach (int key in new[] { blinkL, blinkR, smileL, smileR, sadL, sadR, browL, browR })
                    if (key >= 0 && !faceTable.ContainsKey(key)) Shape(key, 0f);
                // At the end every written key is zeroed, so the next mood starts from a clean
                // face.
                if (frame >= faceFrames)
                {
                    foreach (var kv in faceTable) Shape(kv.Key, 0f);
                    faceT = -1f;
                }
                else
                {
                    foreach (var kv in faceTable)
                        Shape(kv.Key, kv.Value[Mathf.Min(frame, kv.Value.Length - 1)] * 100f);
                }
                return;
            }

            blinkIn -= dt;
            if (blinkIn <= 0f)
            {
                blinkLeft = 0.13f;
                blinkIn = UnityEngine.Random.Range(2f, 5f);
            }
            // Eyes shut while resting and for the length of a blink
            float lid = resting ? 100f : blinkLeft > 0f ? 100f : 0f;
            if (blinkLeft > 0f) blinkLeft -= dt;
            Shape(blinkL, lid);
            Shape(blinkR, lid);

            // Moves at 300 per second for a smile and 200 for the others, so a full 85 smile
            // arrives in about 0.28 s.
            smile = Mathf.MoveTowards(smile, (happy || flying) ? 85f : 0f, dt * 300f);
            sad = Mathf.MoveTowards(sad, unhappy || pregMood == 2 ? 75f : 0f, dt * 200f);
            angry = Mathf.MoveTowards(angry, pregMood == 1 ? 85f : 0f, dt * 200f);
            worry = Mathf.MoveTowards(worry, pregMood == 3 || pregMood == 2 ? 70f : 0f, dt * 200f);
            squint = Mathf.MoveTowards(squint, pregMood == 1 ? 30f : pregMood == 3 ? 45f : 0f, dt * 200f);

            Shape(smileL, smile); Shape(smileR, smile);
            Shape(sadL, sad); Shape(sadR, sad);
            // Worry reads as raised brows, the same trizte key as sadness;
            // the anatomy's own brows stay under both.
            Shape(browL, Mathf.Max(Mathf.Max(sad, worry), baseTrizte));
            Shape(browR, Mathf.Max(Mathf.Max(sad, worry), baseTrizte));
            Shape(enojoL, Mathf.Max(angry, baseEnojo));
            Shape(enojoR, Mathf.Max(angry, baseEnojo));

            // Not while the lid is down: both are sculpted under it
            if (blinkLeft <= 0f && !resting)
            {
                Shape(lowL, squint); Shape(lowR, squint);
            }
        }

        #region acts

        private static readonly Dictionary<string, string> Fallbacks = new Dictionary<string, string>
        {
            { "Drink", "Eat" },
            { "Knocked", "Land" },
            { "Bath", "Sleep" },
            { "Itch", "Complain" },
            { "Repair", "Work_Recycler" },
            { "BiteCable", "Complain" },
            { "BreakPipe", "Complain" },
            { "Gorge", "Eat" },
            { "Locked", "Complain" }
        };

        private static readonly string[] Moods = { "_Tired", "_Stressed", "_Excited" };

        private string act;
        private string actState;
        private bool actOnce;

        /// <summary>The gesture that plays over the mood, null when it is none.</summary>
        public string Act { get { return act; } }

        /// <summary>
        /// Play a gesture. It keeps running for as long as it is current, so
        /// asking for it again is enough to hold it, and the cat goes back to
        /// its mood when the action ends.
        ///
        /// A gesture with no clip under its name falls back to one that plays,
        /// without its mood suffix or through the fallback table.
        /// </summary>
        public void SetAct(string name, bool once = false)
        {
            if (external) { act = null; actState = null; return; }
            // Asking again for the current act only keeps it going; it never restarts the
            // crossfade.
            if (name == act) { KeepPlaying(); return; }
            act = name;
            actOnce = once;
            // The act is still remembered without an animator, so Act reports it and a later call
            // with the same name keeps it going.
            if (anim == null || !clips || !anim.isActiveAndEnabled) { actState = null; return; }
            string state = Resolve(name);
            if (state != null) anim.CrossFadeInFixedTime(state, 0.2f, 0);
            else if (actState != null) anim.CrossFadeInFixedTime("Idle", 0.25f, 0);
            actState = state;
            PlayActFace(state);
        }

        private bool Has(string state)
        {
            return anim.HasState(0, Animator.StringToHash(state));
        }

        private string Resolve(string name)
        {
            if (name == null) return null;
            if (Has(name)) return name;
            // A gesture with a mood suffix falls back to the plain gesture
            foreach (string suffix in Moods)
                if (name.EndsWith(suffix))
                {
                    string baseName = name.Substring(0, name.Length - suffix.Length);
                    if (Has(baseName)) return baseName;
                    name = baseName;
                    break;
                }
            return Fallbacks.TryGetValue(name, out string to) && Has(to) ? to : null;
        }

        /// <summary>
        /// A gesture that does not loop runs out after one pass, so it is
        /// started again for as long as the action lasts.
        /// </summary>
        private void KeepPlaying()
        {
            if (actState == null || anim == null || !anim.isActiveAndEnabled) return;
            // Mid-transition state info belongs to the outgoing state, so nothing is judged until
            // the blend ends.
            if (anim.IsInTransition(0)) return;
            var state = anim.GetCurrentAnimatorStateInfo(0);
            // Used once - back to Idle and forget the gesture, or the cat
            // keeps repeating it after the reaction is over.
            if (actOnce)
            {
                if (state.IsName(actState) && state.normalizedTime >= 1f)
                {
                    anim.CrossFadeInFixedTime("Idle", 0.2f, 0);
                    actState = null;
                }
                return;
            }
            // Restarts when another state took over or a non-looping clip has finished one pass.
            if (!state.IsName(actState) || (!state.loop && state.normalizedTime >= 1f))
                anim.CrossFadeInFixedTime(actState, 0.15f, 0);
        }

        #endregion

        #region fighting

        private string anatomyName;
        private float baseEnojo;
        private float baseTrizte;

        /// <summary>Shape keys, accessories and a fur tint that make up a look.</summary>
        public sealed class Anatomy
        {
            public string name;
            public Color? tint;
            public readonly Dictionary<string, float> keys = new Dictionary<string, float>();
            public readonly List<string> accessories = new List<string>();
        }

        /// <summary>Set by SetAnatomy, which skips the same anatomy twice.</summary>
        public string AnatomyName { get { return anatomyName; } }

        /// <summary>
        /// Chubby is a blendshape on the cat body. Every shape that ends with
        /// the word, on every body renderer.
        /// </summary>
        public void SetChubby(float weight)
        {
            if (model == null) return;
            foreach (SkinnedMeshRenderer s in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh m = s.sharedMesh;
                if (m == null) continue;
                for (int i = 0; i < m.blendShapeCount; i++)
                    if (m.GetBlendShapeName(i).EndsWith("Chubby", StringComparison.OrdinalIgnoreCase))
                        s.SetBlendShapeWeight(i, weight * 100f);
            }
        }

        /// <summary>
        /// Copy the extra pieces of a card's model - the plain renderers with an
        /// M_Extra material - onto the node of this model that has the same name
        /// as their parent.
        /// </summary>
        public void CopyExtras(GameObject cardModel)
        {
            if (cardModel == null || model == null) return;
            var mine = new Dictionary<string, Transform>();
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                if (!mine.ContainsKey(t.name)) mine[t.name] = t;

            foreach (Renderer r in cardModel.GetComponentsInChildren<Renderer>(true))
            {
                if (r is SkinnedMeshRenderer) continue;
                bool extra = false;
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("M_Extra")) extra = true;
                if (!extra || r.transform.parent == null) continue;
                if (!mine.TryGetValue(r.transform.parent.name, out Transform pair)) continue;
                GameObject copy = UnityEngine.Object.Instantiate(r.gameObject, pair, false);
                copy.name = r.name;
                foreach (Collider c in copy.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
            }
        }

        /// <summary>
        /// Apply an anatomy once per name: its shape keys, the accessories
        /// copied from the kit, and a tint on the fur.
        /// </summary>
        public void SetAnatomy(GameObject kit, Anatomy a, Color furColor)
        {
            if (a == null || model == null) return;
            // The same name is skipped even if its keys differ, so an anatomy's contents must be
            // fixed per name.
            if (a.name == anatomyName) return;
            anatomyName = a.name;

            foreach (KeyValuePair<string, float> kv in a.keys)
            {
                int face = FindShape(kv.Key);
                float w = kv.Value * 100f;
                // A brow the face does not have has nowhere to go
                if (face < 0 && (kv.Key.EndsWith("enojo") || kv.Key.EndsWith("trizte"))) continue;
                // Brows the face has are kept as a floor under the mood,
                // which Update writes every frame
                if (kv.Key.EndsWith("enojo")) baseEnojo = Mathf.Max(baseEnojo, w);
                else if (kv.Key.EndsWith("trizte")) baseTrizte = Mathf.Max(baseTrizte, w);
                else
                {
                    foreach (SkinnedMeshRenderer s in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        Mesh mesh = s.sharedMesh;
                        if (mesh == null) continue;
                        for (int i = 0; i < mesh.blendShapeCount; i++)
                            if (mesh.GetBlendShapeName(i).EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase))
                                s.SetBlendShapeWeight(i, w);
                    }
                }
            }

            if (kit != null && a.accessories.Count > 0)
            {
                var mine = new Dictionary<string, Transform>();
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                    if (!mine.ContainsKey(t.name)) mine[t.name] = t;
                var theirs = new Dictionary<string, Transform>();
                foreach (Transform t in kit.GetComponentsInChildren<Transform>(true))
                    if (!theirs.ContainsKey(t.name)) theirs[t.name] = t;
                foreach (string n in a.accessories)
                {
                    if (!theirs.TryGetValue(n, out Transform src)) continue;
                    if (src.parent == null) continue;
                    // Copied onto the model's node that has the same name as
                    // the accessory's parent on the kit
                    if (!mine.TryGetValue(src.parent.name, out Transform pair)) continue;
                    GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, pair, false);
                    copy.name = n;
                    foreach (Collider c in copy.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
                    // Hair is tinted to the cat's fur colour
                    foreach (Renderer r2 in copy.GetComponentsInChildren<Renderer>(true))
                    {
                        Material[] mats = r2.materials;
                        foreach (Material m in mats)
                            if (m != null && m.name.StartsWith("M_Hair") && m.HasProperty("_BaseColor"))
                                m.SetColor("_BaseColor", new Color(furColor.r * 0.92f, furColor.g * 0.92f, furColor.b * 0.92f, 1f));
                        r2.materials = mats;
                    }
                }
            }

            // The tint is not a blendshape: a multiply on the fur materials'
            // base colour.
            if (a.tint is Color dye)
            {
                foreach (Renderer r2 in model.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] mats = r2.materials;
                    bool any = false;
                    foreach (Material m in mats)
                        if (m != null && m.name.IndexOf("Fur", StringComparison.OrdinalIgnoreCase) >= 0 && m.HasProperty("_BaseColor"))
                        { m.SetColor("_BaseColor", m.GetColor("_BaseColor") * dye); any = true; }
                    if (any) r2.materials = mats;
                }
            }
        }

        #endregion

        #region jiggle

        private sealed class Jiggle
        {
            public Transform bone;
            public Vector3 dirLocal;
            public Vector3 tip;
            public Vector3 velocity;
            public float stiffness;
            public float damping;
            public float sway;
            public bool started;
        }

        private readonly List<Jiggle> jiggles = new List<Jiggle>();
        private bool jigglesFound;
        private float jiggleWeight = 0.3f;

        /// <summary>
        /// Breasts and glutes: four bones on the rig, each swung by a spring on
        /// a virtual tip, dialled per bone - breasts are light and loose,
        /// glutes heavier and swaying with the step.
        /// </summary>
        private static readonly (string bone, float stiffness, float damping, float sway)[] JiggleBones =
        {
            ("l_breast_jnt", 180f, 12f, 0f),
            ("r_breast_jnt", 180f, 12f, 0f),
            ("l_glute_jnt",  230f, 14f, 1f),
            ("r_glute_jnt",  230f, 14f, -1f)
        };

        /// <summary>How far the bone is allowed to swing from the skeleton.</summary>
        private const float JiggleMaxAngle = 50f;

        /// <summary>Length of the virtual bone hung on the bone.</summary>
        private const float JiggleLength = 0.12f;

        /// <summary>The jiggle bones, each pointing away from its parent.</summary>
        private void FindJiggles()
        {
            jigglesFound = true;
            if (model == null) return;
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                foreach (var (bone, stiffness, damping, sway) in JiggleBones)
                {
                    if (t.name != bone || t.parent == null) continue;
                    Vector3 dir = t.position - t.parent.position;
                    // A bone sitting on its parent has no direction, so the model's forward is
                    // used instead.
                    if (dir.sqrMagnitude < 1e-8f) dir = model.forward;
                    jiggles.Add(new Jiggle
                    {
                        bone = t,
                        dirLocal = t.InverseTransformDirection(dir.normalized),
                        stiffness = stiffness,
                        damping = damping,
                        sway = sway
                    });
                }
        }

        /// <summary>
        /// Runs after the animator has written its pose - the skeleton is final
        /// only in LateUpdate.
        /// </summary>
        private void StepJiggle(float dt)
        {
            if (!jigglesFound) FindJiggles();
            if (jiggles.Count == 0 || dt <= 0f) return;

            // Capped at 1/30 s so a hitch cannot kick the springs.
            dt = Mathf.Min(dt, 1f / 30f);
            // Full swing while held, flying or squashed, a little otherwise
            jiggleWeight = Mathf.MoveTowards(jiggleWeight, heldNow || flyingNow || squash > 0f ? 1f : 0.3f, dt * 3f);
            // The virtual bone scales with the model, so a kitten's tip swings a shorter arm.
            float length = JiggleLength * model.lossyScale.y;

            foreach (Jiggle j in jiggles)
            {
                if (j.bone == null) continue;
                Vector3 dir = j.bone.TransformDirection(j.dirLocal);
                Vector3 point = j.bone.position + dir * length;
                if (movingNow && j.sway != 0f)
                    point += Vector3.up * (Mathf.Sin(phase) * j.sway * length * 0.35f);

                // A tip more than 1 unit off (a teleport or pickup) is reset rather than sprung
                // back.
                if (!j.started || (j.tip - point).sqrMagnitude > 1f)
                {
                    j.tip = point;
                    j.velocity = Vector3.zero;
                    j.started = true;
                    continue;
                }

                Vector3 force = (point - j.tip) * j.stiffness - j.velocity * j.damping;
                j.velocity += force * dt;
                j.tip += j.velocity * dt;

                // Turn the bone by whatever swing the virtual one has taken on,
                // limited. Written after the animator, so it is worked out from
                // its world space moves and never reads back into it.
                Vector3 aim = j.tip - j.bone.position;
                if (aim.sqrMagnitude < 1e-8f) continue;
                Quaternion turn = Quaternion.FromToRotation(dir, aim.normalized);
                turn.ToAngleAxis(out float angle, out Vector3 axis);
                // ToAngleAxis gives 0..360; this maps it to -180..180 so the clamp limits the
                // swing both ways.
                if (angle > 180f) angle -= 360f;
                angle = Mathf.Clamp(angle, -JiggleMaxAngle, JiggleMaxAngle) * jiggleWeight;
                // Applied in world space on top of the animator's pose for this frame only; the
                // animator overwrites it next frame.
                j.bone.rotation = Quaternion.AngleAxis(angle, axis) * j.bone.rotation;
            }
        }

        #endregion

        #region roots

        /// <summary>
        /// A clip's root transform, one row of position, euler angles and scale
        /// per frame, plus the frame the tool is swapped at and how far ahead of
        /// the hand spot the cat should stand.
        /// </summary>
        private sealed class RootTable
        {
            public Vector3[] pos, euler, scale;
            public float fps = 30f;
            public int swapFrame = -1;
            public float ahead = 0.41f;
        }

        private static readonly Dictionary<string, RootTable> Roots = new Dictionary<string, RootTable>();
        private static readonly Dictionary<string, TextAsset> ActFaces = new Dictionary<string, TextAsset>();

        private string rootState;
        private Vector3 rootLast;
        private Vector3 rootCarry;

        /// <summary>The animator state for a clip: its name without the Cat_ prefix.</summary>
        private static string StateOf(string clip)
        {
            return clip.StartsWith("Cat_") ? clip.Substring(4) : clip;
        }

        /// <summary>Read the face and root tables of every gesture; a table that does not read is skipped.</summary>
        public static void LoadActTables(CatArt art)
        {
            Roots.Clear();
            ActFaces.Clear();
            if (art == null) return;

            foreach (CatArt.Face f in art.faces)
                if (f.clip != null && f.table != null) ActFaces[StateOf(f.clip)] = f.table;

            foreach (CatArt.Face r in art.actRoots)
            {
                if (r.clip == null || r.table == null) continue;
                try
                {
                    JObject data = JObject.Parse(r.table.text);
                    if (!(data["frames"] is JArray frames) || frames.Count == 0) continue;
                    var t = new RootTable
                    {
                        fps = (float?)data["fps"] ?? 30f,
                        pos = new Vector3[frames.Count],
                        euler = new Vector3[frames.Count],
                        scale = new Vector3[frames.Count]
                    };
                    for (int i = 0; i < frames.Count; i++)
                    {
                        JArray row = (JArray)frames[i];
                        // Missing columns default to 0 for position and rotation and 1 for scale.
                        float V(int k, float none) => row.Count <= k ? none : (float)row[k];
                        t.pos[i] = new Vector3(V(0, 0f), V(1, 0f), V(2, 0f));
                        t.euler[i] = new Vector3(V(3, 0f), V(4, 0f), V(5, 0f));
                        t.scale[i] = new Vector3(V(6, 1f), V(7, 1f), V(8, 1f));
                    }
                    JToken props = data["props"];
                    // Props are optional; without them the table has no swap frame and a 0.41
                    // lead.
                    t.swapFrame = (int?)props?["swap_frame"] ?? -1;
                    t.ahead = (float?)props?["prop_ahead_m"] ?? 0.41f;
                    Roots[StateOf(r.clip)] = t;
                }
                catch (Exception x)
                {
                    Debug.LogWarning("Rallefen: root table " + r.clip + " unreadable. " + x.Message);
                }
            }
        }

        /// <summary>Ask for this ahead of the hand spot so the swap does not trail it.</summary>
        public static float Ahead(string act)
            => act != null && Roots.TryGetValue(act, out RootTable t) ? t.ahead : 0.41f;

        /// <summary>How long the clip takes, before the carry is added back.</summary>
        public static float ActLength(string act)
            => act != null && Roots.TryGetValue(act, out RootTable t) ? t.pos.Length / t.fps : 0f;

        /// <summary>Where the cat now is ahead of where the recipe said it would be.</summary>
        private void EndRoots()
        {
            if (rootState == null) return;
            // Only the ground plane offset of the last frame is kept, so the host can move the
            // agent by what the clip walked when the gesture ends.
            rootCarry += new Vector3(rootLast.x, 0f, rootLast.z);
            rootState = null;
            rootLast = Vector3.zero;
        }

        /// <summary>
        /// The distance the clip moved the body on the ground since the last
        /// call, so the host can carry it over into the agent's own position.
        /// </summary>
        public Vector3 TakeRootCarry()
        {
            Vector3 d = rootCarry;
            rootCarry = Vector3.zero;
            return d;
        }

        /// <summary>
        /// Has the clip reached the point the recipe swaps the tool at? Checked
        /// on the exported timeline rather than on the wall clock, so a turn that
        /// slows the clip down does not bring the frame forward with it.
        /// </summary>
        /// <param name="act">The step's clip name, without the Cat_ prefix.</param>
        public bool PastSwap(string act)
        {
            if (act == null || this.act != act) return false;
            if (actState == null || !Roots.TryGetValue(actState, out RootTable t) || t.swapFrame < 0
                || anim == null || !anim.isActiveAndEnabled) return true;
            var state = anim.GetCurrentAnimatorStateInfo(0);
            // Frame = normalized time * clip length * table fps; normalized time past 1 on a loop
            // counts on.
            return state.IsName(actState) && state.normalizedTime * state.length * t.fps >= t.swapFrame;
        }

        /// <summary>What the root bone does in the gesture's clip, added on top of what we wrote.</summary>
        private void ApplyRoots(ref Vector3 pos, ref Quaternion rot, ref Vector3 scale)
        {
            RootTable t = null;
            float frame = -1f;
            if (actState != null && Roots.TryGetValue(actState, out t)
                && anim != null && anim.isActiveAndEnabled)
            {
                var state = anim.GetCurrentAnimatorStateInfo(0);
                if (state.IsName(actState))
                    frame = Mathf.Clamp01(state.normalizedTime) * state.length * t.fps;
                // Still blending into the gesture: its first frame
                else if (anim.IsInTransition(0) && anim.GetNextAnimatorStateInfo(0).IsName(actState))
                    frame = 0f;
            }
            if (frame < 0f) { EndRoots(); return; }

            int i = Mathf.Clamp(Mathf.FloorToInt(frame), 0, t.pos.Length - 1);
            rootState = actState;
            rootLast = t.pos[i];
            // Table positions are in the model's own units and are scaled by Base like the model.
            pos += rootLast * Base;
            rot = rot * Quaternion.Euler(t.euler[i]);
            scale = Vector3.Scale(scale, t.scale[i]);
        }

        #endregion

        #region act faces

        /// <summary>
        /// The face table for each gesture. Without it the gesture keeps the
        /// eyes and mouth of the mood under it.
        /// </summary>
        private void PlayActFace(string state)
        {
            if (state != null && ActFaces.TryGetValue(state, out TextAsset f)) PlayFace(f);
        }

        #endregion

        #region scruff

        /// <summary>
        /// The scruff table of the Held clip: a fold weight per frame, and the
        /// points her grip runs between.
        /// </summary>
        public static ScruffData Scruff;

        /// <summary>
        /// Read the scruff table. It stays null when it is missing, unreadable
        /// or has no weights.
        /// </summary>
        public static void LoadScruff(TextAsset json)
        {
            Scruff = null;
            if (json == null) return;
            try { Scruff = JsonUtility.FromJson<ScruffData>(json.text); }
            catch (Exception x) { Debug.LogWarning("Rallefen: scruff table unreadable. " + x.Message); }
            // A table without weights is treated like no table at all.
            if (Scruff != null && (Scruff.weights == null || Scruff.weights.Length == 0)) Scruff = null;
        }

        /// <summary>One weight per frame of Held, starting with the pose's first frame.</summary>
        [Serializable]
        public sealed class ScruffData
        {
            public float[] weights;  // How far she folds
            public float[] pinch;    // finger pads, in the cat's own space
            public float[] tip;      // tip of the clamped fold
        }

        private bool scruffFound;
        private readonly List<(SkinnedMeshRenderer smr, int key)> scruffKeys = new List<(SkinnedMeshRenderer, int)>();

        private float scruffW, scruffV;

        /// <summary>
        /// Every body mesh that has the key - one renderer in practice, but a
        /// model could split the body, and a renderer without the shape must not
        /// fail the whole pull.
        /// </summary>
        private void FindScruff()
        {
            scruffFound = true;
            if (model == null) return;
            foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                int k = smr.sharedMesh.GetBlendShapeIndex("ScruffPull");
                if (k >= 0) scruffKeys.Add((smr, k));
            }
        }

        /// <summary>
        /// Fold amount, a spring towards the target weight rather than the
        /// weight itself, so she draws up into the fold instead of snapping. Runs
        /// after the animator like everything that writes a bone.
        /// </summary>
        private void StepScruff(float dt)
        {
            if (!scruffFound) FindScruff();
            if (scruffKeys.Count == 0 || dt <= 0f) return;

            float target = 0f;
            if (heldNow && Scruff != null)
            {
                // Fully folded while held, following the table while the Held
                // clip plays.
                target = 1f;
                if (anim != null && anim.isActiveAndEnabled)
                {
                    var st = anim.GetCurrentAnimatorStateInfo(0);
                    if (st.IsName("Held"))
                        target = Scruff.weights[Mathf.Clamp((int)(st.normalizedTime % 1f * Scruff.weights.Length),
                                                            0, Scruff.weights.Length - 1)];
                }
            }

            // Underdamped on purpose - the fold overshoots a little
            float stiffness = heldNow ? 420f : 260f, damping = heldNow ? 24f : 14f;
            dt = Mathf.Min(dt, 1f / 30f); // a pause must not shoot the spring off
            scruffV += ((target - scruffW) * stiffness - scruffV * damping) * dt;
            scruffW += scruffV * dt;

            // The spring may overshoot; weights up to 130 are written so the overshoot shows.
            float w = Mathf.Clamp(scruffW, 0f, 1.3f) * 100f; // past 100 is the overshoot
            foreach (var (smr, key) in scruffKeys)
                if (smr != null) smr.SetBlendShapeWeight(key, w);
        }

        /// <summary>
        /// Where her grip is on the body right now: from the pinch point at
        /// weight 0 towards the tip of the fold at weight 1. Null without a
        /// usable table.
        /// </summary>
        public Vector3? HeldTip()
        {
            if (Scruff == null || model == null || Scruff.pinch == null || Scruff.tip == null || Scruff.pinch.Length < 3 || Scruff.tip.Length < 3) return null;
            Vector3 from = new Vector3(Scruff.pinch[0], Scruff.pinch[1], Scruff.pinch[2]);
            Vector3 to = new Vector3(Scruff.tip[0], Scruff.tip[1], Scruff.tip[2]);
            // A kitten's body is smaller, so its points are set here
            if (kitten)
            {
                from = new Vector3(0f, 0.17f, -0.04f);
                to = new Vector3(0f, 0.27f, -0.15f);
            }
            float border = Mathf.Clamp(scruffW, 0f, 1.3f);
            return model.TransformPoint(from + border * (to - from));
        }

        #endregion

        #region props

        private static readonly Dictionary<Profession, (string[] nodes, int level)> ToolNodes
            = new Dictionary<Profession, (string[] nodes, int level)>
        {
            { Profession.Worker,     (new[] { "Tool_Worker_Glove_R", "Tool_Worker_Glove_L" }, 0) },
            { Profession.Builder,    (new[] { "Tool_Builder_Hammer" }, 1) },
            { Profession.Cook,       (new[] { "Tool_Cook_Knife" }, 1) },
            { Profession.Cleaner,    (new[] { "Tool_Recycler_Broom" }, 2) },
            { Profession.Explorer,   (new[] { "Tool_Explorer_Backpack", "Tool_Explorer_Straps" }, 0) },
        };

        /// <summary>
        /// What the tools read as at each level: up to 1 as modelled, 2 green,
        /// 3 blue, 4 purple, 5 gold.
        /// </summary>
        private static readonly Color[] LevelColors =
        {
            Color.white,
            Color.white,
            new Color(0.35f, 0.78f, 0.38f),
            new Color(0.30f, 0.56f, 0.98f),
            new Color(0.72f, 0.42f, 0.95f),
            new Color(1.00f, 0.78f, 0.22f)
        };

        /// <summary>Materials that read as colour - recoloured at every level.</summary>
        private static readonly string[] Accents =
        {
            "M_Tool_Band", "M_Tool_Grip", "M_Tool_Cuff", "M_Tool_Canvas",
            "M_Tool_OfficeGlove", "M_Tool_GloveSeam", "M_Tool_Leather"
        };

        /// <summary>Materials that read as steel - only the top level tints them.</summary>
        private static readonly string[] Metals = { "M_Tool_Blade", "M_Tool_Steel", "M_Tool_Rivet", "M_Tool_Buckle" };

        /// <summary>One instance per material per level.</summary>
        private static readonly Dictionary<(Material, int), Material> tinted
            = new Dictionary<(Material, int), Material>();

        private readonly List<GameObject> tools = new List<GameObject>();
        private string toolKey = "";
        private bool toolsShown = true;
        private int hold;
        private float holdWeight;
        private int holdLayer = -2;

        /// <summary>Recolour a tool for its level; level 1 and below stay as modelled.</summary>
        private static void Tint(GameObject tool, int level)
        {
            // The LevelColors entries at levels 0 and 1 are never used, since those levels return
            // here.
            if (level <= 1) return;
            foreach (Renderer r in tool.GetComponentsInChildren<Renderer>())
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = Tinted(mats[i], Mathf.Clamp(level, 1, 5));
                r.sharedMaterials = mats;
            }
        }

        private static Material Tinted(Material m, int level)
        {
            if (m == null || !m.HasProperty("_BaseColor")) return m;
            bool accent = Array.IndexOf(Accents, m.name) >= 0;
            bool metal = Array.IndexOf(Metals, m.name) >= 0;
            // Accent materials tint at every level from 2; metals only at 5. Anything else is
            // shared as is.
            if (!accent && !(metal && level >= 5)) return m;
            // Tinted copies are cached per source material and level across all cats, so each tool
            // level costs one material.
            if (tinted.TryGetValue((m, level), out Material done) && done != null) return done;
            var copy = new Material(m) { name = m.name + "_L" + level };
            // Accents blend 80% towards the level colour, metals 60%.
            copy.SetColor("_BaseColor", Color.Lerp(m.GetColor("_BaseColor"), LevelColors[level], accent ? 0.8f : 0.6f));
            tinted[(m, level)] = copy;
            return copy;
        }

        /// <summary>
        /// The profession's tools, copied from the kit onto the model's nodes of
        /// the same names and tinted for the level.<para />
        /// Null, level 0 or no kit takes them off.
        /// </summary>
        public void SetTool(GameObject kit, Profession? profession, int level)
        {
            // The key covers profession and level, so the same tools at the same level are never
            // rebuilt.
            string key = profession == null || level <= 0 || kit == null ? "" : profession + "_" + level;
            if (key == toolKey || model == null) return;
            toolKey = key;

            // Old tools go before the early return, so an empty key takes them off.
            foreach (GameObject old in tools) if (old != null) UnityEngine.Object.Destroy(old);
            tools.Clear();
            hold = 0;
            if (key == "" || !ToolNodes.TryGetValue(profession.Value, out var node)) return;

            var mine = new Dictionary<string, Transform>();
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                if (!mine.ContainsKey(t.name)) mine[t.name] = t;
            var theirs = new Dictionary<string, Transform>();
            foreach (Transform t in kit.GetComponentsInChildren<Transform>(true))
                if (!theirs.ContainsKey(t.name)) theirs[t.name] = t;

            foreach (string n in node.nodes)
            {
                if (!theirs.TryGetValue(n, out Transform src)) continue;
                if (src.parent == null) continue;
                // Copied onto the model's node that has the same name as the
                // tool's parent on the kit
                if (!mine.TryGetValue(src.parent.name, out Transform pair)) continue;
                GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, pair, false);
                copy.name = n;
                foreach (Collider c in copy.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
                // The copy's bones are still the kit's skeleton: rebound to the
                // model's by name.
                foreach (SkinnedMeshRenderer s in copy.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    Transform[] bones = s.bones;
                    for (int i = 0; i < bones.Length; i++)
                        if (bones[i] != null && mine.TryGetValue(bones[i].name, out Transform b)) bones[i] = b;
                    s.bones = bones;
                    if (s.rootBone != null && mine.TryGetValue(s.rootBone.name, out Transform r)) s.rootBone = r;
                }
                Tint(copy, level);
                copy.SetActive(toolsShown);
                tools.Add(copy);
            }
            // The Hold pose level comes from the table, and only when at least one tool was
            // actually copied.
            if (tools.Count > 0) hold = node.level;
        }

        /// <summary>Whether the modelled tools show in the hands.</summary>
        public void ShowTool(bool show)
        {
            if (show == toolsShown) return;
            toolsShown = show;
            foreach (GameObject t in tools) if (t != null) t.SetActive(show);
        }

        /// <summary>Whether a worked kit is on.</summary>
        public bool HasTool { get { return tools.Count > 0; } }

        // The Hold layer weighs in over the mood, so a busy hand holds the
        // profession pose out of Idle and Walk. Off while a gesture plays,
        // the tools are hidden or the cat is resting.
        private void StepHold(float dt, bool on)
        {
            if (anim == null || !clips) return;
            // The layer is looked up once; -2 marks not looked up yet, -1 means the controller has
            // no Hold layer.
            if (holdLayer == -2) holdLayer = anim.GetLayerIndex("Hold");
            if (holdLayer < 0) return;

            int want = on && toolsShown && actState == null ? hold : 0;
            // The integer is left as it was while easing out, so the pose fades rather than
            // switching to none first.
            if (want > 0) anim.SetInteger("Hold", want);
            // Eased both ways so the pose does not snap
            holdWeight = Mathf.MoveTowards(holdWeight, want > 0 ? 1f : 0f, dt * 5f);
            anim.SetLayerWeight(holdLayer, holdWeight);
        }

        #endregion
    }
}
