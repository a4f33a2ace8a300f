/*
 * Benchmarks the furnished sample house across a series of rendering stages and quits the
 * application when done. It builds the house and records the current state of cats, animators,
 * point lights, trims, shadows, post-processing and ambient occlusion. Each stage then switches
 * some of these off, waits 30 frames, times 150 frames, takes a still and restores. All the local
 * functions share the captured snapshot arrays, so those must be filled before the first stage
 * runs.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Rallefen.Core;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// Monta el escenario de muestra amueblado y, por cada modo de renderizado, mide los FPS y hace una foto; al final se cierra el juego.
        /// </summary>
        System.Collections.IEnumerator RunFps()
        {
            var backend = game.Backend;
            var state = game.State;
            var ix = game.Interaction;
            // The current demo hour is kept here and put back in the finally block.
            var hour = game.View.DemoHour;
            game.View.DemoHour = 18.5f;
            yield return null;
            yield return null;

            // Escenario de muestra, amueblado al completo.
            backend.DebugSetFreeBuild(true);
            // Only successful purchases advance f, so furnishing indices stay consecutive. If the
            // second of three purchases fails, the third module gets index 1.
            int f = 0;
            foreach ((string m, int x, int r) in GameBootstrap.SampleLayout)
            {
                var bought = backend.BuyModule(m, x, r);
                if (bought.ok) game.Furnish(Core.PlotLogic.Module(state, bought.id), f++);
            }
            backend.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            backend.DebugSetFreeBuild(false);
            // Three frames pass between the build and the camera setup.
            for (int i = 0; i < 3; i++) yield return null;

            // Vista de la casa, asentada antes de fotografiar.
            ix.ClearSelection();
            ix.FocusHouse();
            game.Rig.SnapNow();
            // After the snap, 30 frames pass before anything is recorded or measured.
            for (int i = 0; i < 30; i++) yield return null;

            // Puesta recordada de cada cosa que se estudia, para dejarla tal y como estaba.
            var cats = game.Crowd.Agents.Where(a => a != null).Select(a => a.go).ToArray();
            var catActive = cats.Select(c => c.activeSelf).ToArray();
            // Vertex counts are summed as long over every skinned mesh of every cat, including
            // inactive children.
            long vertices = cats.SelectMany(c => c.GetComponentsInChildren<SkinnedMeshRenderer>(true)).Where(s => s.sharedMesh != null).ToArray().Sum(s => (long)s.sharedMesh.vertexCount);
            // Bones are counted on the first cat only, as distinct non-null transforms. With no
            // cats the count is 0.
            int bones = cats.Length == 0 ? 0 : cats[0].GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(s => s.bones).Where(t => t != null).Distinct().Count();
            var animators = cats.SelectMany(c => c.GetComponentsInChildren<Animator>(true)).ToArray();
            var animationEnabled = animators.Select(a => a.enabled).ToArray();
            var catRenderers = cats.SelectMany(c => c.GetComponentsInChildren<Renderer>(true)).ToArray();

            // Inactive point lights are included, so Restore puts back their enabled flag too.
            var points = FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(l => l.type == LightType.Point).ToArray();
            var pointEnabled = points.Select(l => l.enabled).ToArray();
            // Trims are found only by their name prefix.
            var trims = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(t => t.name.StartsWith(GameBootstrap.TrimPrefix)).Select(t => t.gameObject).ToArray();
            var trimActive = trims.Select(g => g.activeSelf).ToArray();
            // When neither source gives a sun, sunShadows stays None and the sun is never touched.
            var sun = SceneLook.Sun ?? RenderSettings.sun;
            var sunShadows = sun != null ? sun.shadows : LightShadows.None;
            var shadows = GameSettings.Shadows;
            var hideCats = game.Crowd.DemoHideCats;
            var camera = Camera.main.GetUniversalAdditionalCameraData();
            var post = camera.renderPostProcessing;
            var cameraShadows = camera.renderShadows;
            var ssao = new System.Collections.Generic.List<ScriptableRendererFeature>();
            // The same walk SceneLook makes over the pipeline's renderers.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline)
                foreach (var data in pipeline.rendererDataList)
                    if (data != null) ssao.AddRange(data.rendererFeatures.Where(feature => feature is ScreenSpaceAmbientOcclusion));
            // ssaoActive is parallel to ssao by index.
            var ssaoActive = ssao.Select(feature => feature.isActive).ToArray();
            var hidePointLights = game.View.DemoHidePointLights;
            var materials = new System.Collections.Generic.List<(Renderer renderer, Material[] shared, Material[] current)>();
            // Filled lazily by HideCatOutlines and emptied by Restore after each stage.
            var widths = new System.Collections.Generic.Dictionary<Material, float>();
            int outlineWidth = Shader.PropertyToID("_OutlineWidth");

            Log($"gatos: {cats.Length}; vértices de gatos: {vertices}; huesos de un gato: {bones}");
            Log($"renderizadores activos: {FindObjectsByType<Renderer>(FindObjectsSortMode.None).Count(r => r.enabled && r.gameObject.activeInHierarchy)}");
            Log($"luces puntuales activas: {points.Count(l => l.isActiveAndEnabled)}");
            LogRendererBreakdown(cats);

            (string name, System.Action setup)[] stages =
            {
                ("todo", () => { }),
                ("sin_gatos", () => TrackRenderers(HideCats)),
                ("gatos_sin_animacion", () => TrackRenderers(FreezeCatAnimation)),
                ("gatos_sin_contorno", () => TrackRenderers(HideCatOutlines)),
                ("sin_sombras", () => GameSettings.Shadows = false),
                ("sin_postproceso", () => camera.renderPostProcessing = false),
                ("sin_luces_puntuales", () => HidePointLights()),
                ("sin_molduras", () => HideTrims()),
                ("solo_casa", () => ShowOnlyHouse()),
                ("sin_hud", () => HideHud()),
                ("simulacion_en_pausa", () => PauseSimulation()),
                ("sin_hud_ni_simulacion", () => HideHudAndPauseSimulation()),
                ("camara_en_una_sala", () => PutCameraInOneRoom()),
                ("nada_salvo_la_casa", () => HideAllButHouse()),
            };

            // capturing stays true for the whole stage loop and is cleared in the finally block.
            capturing = true;
            try
            {
                // Stages do not accumulate, because Restore runs after each one. Every stage
                // therefore starts from the recorded state.
                for (int s = 0; s < stages.Length; s++)
                {
                    stages[s].setup();
                    for (int i = 0; i < 30; i++) { frame++; yield return null; }

                    // FPS y tiempo de fotograma en una escena estable.
                    float since = Time.realtimeSinceStartup;
                    var fps = FpsCounters.Start();
                    for (int i = 0; i < 150; i++) { frame++; fps.Sample(); yield return null; }
                    // The clamp to 1 ms keeps the division away from zero. For example, 150 frames
                    // in 2.5 s logs 60.0 fps and 16.67 ms.
                    float seconds = Mathf.Max(0.001f, Time.realtimeSinceStartup - since);
                    string quality = QualitySettings.names[QualitySettings.GetQualityLevel()];
                    // renderScale falls back to 1 when the active pipeline is not URP.
                    float scale = (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.renderScale ?? 1f;
                    Log($"fps {stages[s].name}: {150 / seconds:0.0} ({seconds * 1000 / 150:0.00} ms) quality {quality}, renderScale {scale:0.##} {fps.Report()}");
                    fps.Dispose();
                    LogCatLods(cats);

                    yield return Still($"f{s + 1}-{stages[s].name}");

                    Restore();
                }
            }
            finally
            {
                // Restore runs again when the loop finishes or an exception leaves it. A second
                // call is harmless because it only reassigns recorded values.
                Restore();
                game.View.DemoHour = hour;
                capturing = false;
            }

            Log($"fin: fotogramas {frame}");
            // The process ends here; the coroutine has nothing after the log.
            Application.Quit();

            // Runs a change on the cats and logs how many renderers are still drawn.
            void TrackRenderers(System.Action change)
            {
                change();
                // Counts only renderers that are enabled and whose object is active in the
                // hierarchy.
                Log($"renderizadores activos: {FindObjectsByType<Renderer>(FindObjectsSortMode.None).Count(r => r.enabled && r.gameObject.activeInHierarchy)}");
            }

            void HideCats()
            {
                // The crowd flag is set alongside deactivating each cat object; Restore resets
                // both.
                game.Crowd.DemoHideCats = true;
                foreach (var c in cats) c.SetActive(false);
            }

            void FreezeCatAnimation()
            {
                foreach (var a in animators) a.enabled = false;
            }

            // The outline width of each cat material is kept the first time it is zeroed, so
            // Restore can give it back.
            void HideCatOutlines()
            {
                // These are shared materials, so zeroing a width affects every renderer that uses
                // that material.
                foreach (var m in catRenderers.SelectMany(r => r.sharedMaterials).Where(m => m != null && m.HasProperty(outlineWidth)))
                {
                    // Only the first original width is kept, so a repeated call never records the
                    // zero.
                    if (!widths.ContainsKey(m)) widths[m] = m.GetFloat(outlineWidth);
                    m.SetFloat(outlineWidth, 0f);
                }
            }

            void HidePointLights()
            {
                game.View.DemoHidePointLights = true;
                foreach (var l in points) l.enabled = false;
            }

            void HideTrims()
            {
                foreach (var t in trims) t.SetActive(false);
            }

            // Only the house itself: no cats, point lights, shadows, post-processing or ambient
            // occlusion.
            void ShowOnlyHouse()
            {
                HideCats();
                HidePointLights();
                GameSettings.Shadows = false;
                // The sun's own shadows, the global setting and the camera's shadow flag are all
                // turned off.
                if (sun != null) sun.shadows = LightShadows.None;
                camera.renderShadows = false;
                camera.renderPostProcessing = false;
                // Every SSAO feature found on the pipeline's renderers is deactivated.
                foreach (var feature in ssao) feature.SetActive(false);
            }

            void HideHud() => game.Hud.enabled = false;

            void PauseSimulation() => game.paused = true;

            void HideHudAndPauseSimulation()
            {
                HideHud();
                PauseSimulation();
            }

            // The first room that is not the lobby, stairs or a lift fills the view.
            void PutCameraInOneRoom()
            {
                // First throws when no module is neither a connector nor the lobby.
                var room = state.modules.First(m => !Core.Navigation.IsConnector(game.Rules, m) && m.def != "lobby");
                ix.SelectModule(room.id);
                ix.FocusRoom();
                // The camera jumps straight to the room instead of easing there.
                game.Rig.SnapNow();
            }

            void HideAllButHouse()
            {
                ShowOnlyHouse();
                HideHudAndPauseSimulation();
            }

            // Puts back everything the stages change, as it was recorded before the first one.
            void Restore()
            {
                // Each restore loop relies on the snapshot arrays being parallel to the arrays
                // they were taken from.
                for (int i = 0; i < cats.Length; i++) cats[i].SetActive(catActive[i]);
                game.Crowd.DemoHideCats = hideCats;
                for (int i = 0; i < animators.Length; i++) animators[i].enabled = animationEnabled[i];
                // Widths are written back and then cleared, so the next HideCatOutlines call
                // records fresh values.
                foreach (var w in widths) w.Key.SetFloat(outlineWidth, w.Value);
                widths.Clear();
                for (int i = 0; i < points.Length; i++) points[i].enabled = pointEnabled[i];
                game.View.DemoHidePointLights = hidePointLights;
                for (int i = 0; i < trims.Length; i++) trims[i].SetActive(trimActive[i]);
                if (sun != null) sun.shadows = sunShadows;
                GameSettings.Shadows = shadows;
                camera.renderPostProcessing = post;
                camera.renderShadows = cameraShadows;
                // SSAO features are put back from the parallel ssaoActive flags.
                for (int i = 0; i < ssao.Count; i++) ssao[i].SetActive(ssaoActive[i]);
                // The HUD and the simulation are not read from a snapshot: they are always
                // re-enabled and unpaused.
                game.Hud.enabled = true;
                game.paused = false;
                // The selection and house view are reset after every stage, undoing
                // PutCameraInOneRoom.
                ix.ClearSelection();
                ix.FocusHouse();
                game.Rig.SnapNow();
            }
        }
    }
}
