/*
 * Builds two particle effects at run time, sparks with a flashing point light and a leak that
 * bounces off a floor plane, each set up on a new child object of the given parent. Both effects
 * render with one lazily created material that additively blends a generated soft dot texture.
 * Each effect first stops and clears its freshly added ParticleSystem, then configures it, then
 * starts it playing. The sparks' light is driven by a small component whose 1.1 s cycle equals the
 * spark system's duration, so the flash lines up with the burst that starts each loop.
 */
using UnityEngine;

namespace Rallefen.Game
{
    // Particle effects built in code for a breakdown: a burst of sparks with a
    // flickering light, and a leak that runs down onto a floor plane.
    public static class BreakdownEffects
    {
        /// <summary>
        /// Created on first use and then shared by every sparks and leak emitter.
        /// </summary>
        static Material particleMaterial;

        static Material ParticleMaterial()
        {
            if (particleMaterial != null) return particleMaterial;
            // The URP unlit particle shader, falling back to Sprites/Default.
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                      ?? Shader.Find("Sprites/Default");
            particleMaterial = new Material(shader) { name = "Breakdown particles" };
            particleMaterial.mainTexture = RoundDot();
            if (particleMaterial.HasProperty("_BaseMap"))
                particleMaterial.SetTexture("_BaseMap", particleMaterial.mainTexture);
            if (particleMaterial.HasProperty("_Surface")) particleMaterial.SetFloat("_Surface", 1f); // transparent
            // SrcAlpha with One is additive blending: overlapping particles brighten and never
            // darken.
            particleMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            particleMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            particleMaterial.SetInt("_ZWrite", 0);
            // Transparent + 100 is queue 3100, after ordinary transparent geometry.
            particleMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 100;
            return particleMaterial;
        }

        // Soft round dot so particles are blobs, not squares.
        static Texture2D RoundDot()
        {
            const int n = 32;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "Round dot", wrapMode = TextureWrapMode.Clamp,
                                                                         filterMode = FilterMode.Bilinear };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps each pixel centre to −1…1; pixel 0 gives (0.5 / 32) × 2 − 1 = −0.96875.
                    float fx = (x + 0.5f) / n * 2f - 1f, fy = (y + 0.5f) / n * 2f - 1f;
                    // One at the centre, falling to zero at distance 1, so the corners and the
                    // very edges are fully transparent.
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(fx * fx + fy * fy));
                    r = r * r * (3f - 2f * r); // smoothstep falloff
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(r * 255));
                }
            tex.SetPixels32(px);
            // The second argument makes the texture non-readable, freeing its CPU-side pixel copy
            // once it is uploaded.
            tex.Apply(false, true);
            return tex;
        }

        // Sparks burst off the break, tumbling under gravity, with a flickering
        // point light on it. A steady trickle keeps coming after the burst.
        public static GameObject Sparks(Transform parent, Vector3 at)
        {
            var go = new GameObject("Sparks");
            go.transform.SetParent(parent, false);
            // Vector3.back is −z, so the emitter sits 0.12 units toward the parent's −z side of
            // the given point.
            go.transform.localPosition = at + Vector3.back * 0.12f;
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem plays at once, and its duration can't be changed
            // while it plays, so it is stopped before setup.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.15f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.95f, 0.4f), new Color(1f, 0.55f, 0.1f));
            main.gravityModifier = 1.6f;
            main.maxParticles = 120;
            // World-space particles stay where they were emitted if the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 14f;   // steady trickle between bursts
            main.duration = 1.1f;
            // Each 1.1 s loop opens with 24 to 36 sparks at once, on top of the steady 14 per
            // second.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 24, 36) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 55f;
            shape.radius = 0.02f;
            // Applied as a −20° pitch, then a 180° yaw, so the cone points toward the parent's −z
            // side and tilts 20° upward.
            go.transform.localRotation = Quaternion.Euler(-20f, 180f, 0f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each spark shrinks linearly from full size to zero over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = ParticleMaterial();

            // Flickering light on the break.
            var lightGo = new GameObject("Spark light");
            lightGo.transform.SetParent(go.transform, false);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.85f, 0.45f);
            light.range = 3f;
            // Starts dark; SparkFlash sets the intensity every frame.
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            go.AddComponent<SparkFlash>().flash = light;

            ps.Play();
            return go;
        }

        // A leak running down from the break: particles fire down, bounce on a
        // plane placed near the floor below, and slide off it.
        public static GameObject Leak(Transform parent, Vector3 at)
        {
            var go = new GameObject("Leak");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at + Vector3.back * 0.12f;
            // Same 180° facing as the sparks, but tilted 35° and with a narrow 8° cone, so the
            // stream leaves as a tight jet.
            go.transform.localRotation = Quaternion.Euler(-35f, 180f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.8f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.8f, 1f, 0.85f), new Color(0.8f, 0.93f, 1f, 0.7f));
            main.gravityModifier = 1.4f;
            // At 110 per second with lifetimes of at most 0.7 s, roughly 77 are alive at once,
            // well under this cap.
            main.maxParticles = 400;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 110f; // a steady rush, not a sheet
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f;
            shape.radius = 0.03f;
            var collision = ps.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.Planes;
            var plane = new GameObject("Floor plane").transform;
            plane.SetParent(go.transform.parent, false); // sibling of the emitter, so it keeps the parent's orientation
            // 0.4 units below the emitter point in the parent's space, with identity rotation so
            // its normal is the parent's up.
            plane.localPosition = new Vector3(at.x, at.y - 0.45f + 0.05f, at.z);
            collision.SetPlane(0, plane);
            collision.bounce = 0.25f;      // mostly slides rather than splashing
            // Each bounce removes 60% of a particle's start lifetime; a 0.6 s particle loses 0.36
            // s per hit.
            collision.lifetimeLoss = 0.6f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = ParticleMaterial();
            ps.Play();
            return go;
        }

        sealed class SparkFlash : MonoBehaviour
        {
            public Light flash;
            /// <summary>
            /// Seconds since this component started; taken modulo 1.1 to match the sparks' loop
            /// duration.
            /// </summary>
            float t;
            void Update()
            {
                if (flash == null) return;
                t += Time.deltaTime;
                // Short flash, quick fade, then dark until the cycle repeats.
                float phase = t % 1.1f;
                // Full 3.5 for the first 0.08 s, a linear fade over the next 0.12 s (at phase 0.14
                // that gives 3.5 × 0.5 = 1.75), then zero for the rest of the cycle.
                flash.intensity = phase < 0.08f ? 3.5f
                                : phase < 0.2f ? Mathf.Lerp(3.5f, 0f, (phase - 0.08f) / 0.12f)
                                : 0f;
            }
        }
    }
}
