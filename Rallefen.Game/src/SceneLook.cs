using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Rallefen.Game
{
    /// <summary>Aspecto de la escena: sol, luz de relleno, ambiente, niebla, cielo y
    /// posproceso. Con -lookClassic se vuelve al aspecto clásico.</summary>
    public static class SceneLook
    {
        /// <summary>Clásico = apagar el adorno nuevo y dejar el mapa como se ha visto siempre.
        /// Se activa con el argumento de línea de órdenes -lookClassic.</summary>
        public static bool Classic { get; } = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-lookClassic") >= 0;

        static Camera cam;
        static Volume volume;
        static Bloom bloom;
        static Vignette vignette;
        static ColorAdjustments colour;
        internal static Light Sun { get; private set; }
        internal static Light Fill { get; private set; }
        internal static WhiteBalance White { get; private set; }
        internal static SplitToning Split { get; private set; }

        // En modo clásico la exposición se deja a -0.2; la del ciclo del día se guarda aparte.
        static float Exposure => Classic ? -0.2f : -0.05f;
        static float cycleExposure = -0.05f;

        public static void Apply(Camera camera)
        {
            cam = camera;
            // Reset so an exposure left by an earlier day cycle doesn't carry over into a fresh
            // Apply.
            cycleExposure = -0.05f;

            // Se usa el sol de la escena; si no lo hay, la primera luz direccional.
            var sun = RenderSettings.sun;
            if (sun == null)
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional) { sun = l; break; }
            if (sun != null)
            {
                // The light that was found is written back so later lookups of RenderSettings.sun
                // get it.
                RenderSettings.sun = sun;
                sun.intensity = Classic ? 1f : 1.3f;
                sun.color = Classic
                    ? new Color(1f, 0.95f, 0.88f)
                    : new Color(1f, 0.87f, 0.7f);
                sun.shadowStrength = Classic ? 0.7f : 0.6f;
                // Classic keeps whatever rotation the scene gave the sun.
                if (!Classic) sun.transform.rotation = Quaternion.Euler(28f, 35f, 0f);
            }
            Sun = sun;
            // Fill stays null in classic mode. Outside it, every call adds a new fill light
            // object.
            Fill = null;

            // Luz de relleno fría, sin sombras, desde el lado opuesto al sol.
            if (!Classic)
            {
                var fill = new GameObject("Luz de relleno").AddComponent<Light>();
                Fill = fill;
                fill.type = LightType.Directional;
                fill.color = new Color(0.62f, 0.68f, 0.95f);
                fill.intensity = 0.22f;
                fill.shadows = LightShadows.None;
                // A yaw of 215 is the sun's 35 plus 180, so the fill comes from the opposite side.
                fill.transform.rotation = Quaternion.Euler(28f, 215f, 0f);
            }
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Classic ? new Color(0.66f, 0.71f, 0.8f) : new Color(0.74f, 0.75f, 0.84f);
            RenderSettings.ambientEquatorColor = Classic ? new Color(0.56f, 0.52f, 0.48f) : new Color(0.8f, 0.72f, 0.62f);
            RenderSettings.ambientGroundColor = Classic ? new Color(0.3f, 0.26f, 0.23f) : new Color(0.4f, 0.32f, 0.27f);

            // Fog distances are set only by FrameHouse, which does nothing in classic mode.
            RenderSettings.fog = !Classic;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = new Color(0.95f, 0.84f, 0.76f);

            // Fuera del modo clásico el cielo va como skybox.
            var skybox = Classic ? null
                : Resources.Load<Material>("Environment/M_SkySunset");
            RenderSettings.skybox = skybox;
            // Sin skybox se borra con el color del cielo.
            if (camera != null)
            {
                camera.clearFlags = skybox != null ? CameraClearFlags.Skybox : CameraClearFlags.Color;
                camera.backgroundColor = Palette.Sky;
                // This is provisional: the Refresh at the end of Apply sets it from
                // GameSettings.PostFx.
                camera.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            }

            // El oclusor ambiental solo se activa fuera del modo clásico.
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset)
                foreach (var data in asset.rendererDataList)
                    if (data != null) foreach (var feature in data.rendererFeatures)
                        if (feature is ScreenSpaceAmbientOcclusion) feature.SetActive(!Classic);

            volume = new GameObject("Aspecto de la escena").AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 1 puts this volume above volumes left at the default of 0.
            volume.priority = 1f;

            var profile = ScriptableObject.CreateInstance<VolumeProfile>();

            profile.Add<Tonemapping>(true).mode.Override(TonemappingMode.Neutral);

            colour = profile.Add<ColorAdjustments>(true);
            colour.postExposure.Override(Exposure);
            colour.contrast.Override(Classic ? 6f : 10f);
            colour.saturation.Override(Classic ? 8f : 12f);
            if (!Classic)
            {
                colour.colorFilter.Override(new Color(1f, 0.985f, 0.965f));
                var white = profile.Add<WhiteBalance>(true);
                // White and Split are only ever assigned here, so they stay null in classic mode.
                White = white;
                white.temperature.Override(7f);
                white.tint.Override(3f);
                var split = profile.Add<SplitToning>(true);
                Split = split;
                split.shadows.Override(new Color(0.55f, 0.45f, 0.7f));
                split.highlights.Override(new Color(1f, 0.88f, 0.74f));
                split.balance.Override(0f);
                profile.Add<ShadowsMidtonesHighlights>(true).shadows.Override(new Vector4(1.02f, 1f, 1.06f, 0.04f));
            }

            bloom = profile.Add<Bloom>(true);
            bloom.threshold.Override(Classic ? 1.15f : 0.9f);
            bloom.intensity.Override(Classic ? 0.18f : 0.5f);
            bloom.scatter.Override(Classic ? 0.6f : 0.68f);
            if (!Classic) bloom.tint.Override(new Color(1f, 0.85f, 0.7f));

            vignette = profile.Add<Vignette>(true);
            vignette.intensity.Override(Classic ? 0.12f : 0.2f);
            vignette.smoothness.Override(Classic ? 0.6f : 0.55f);
            if (!Classic) vignette.color.Override(new Color(0.12f, 0.06f, 0.12f));

            volume.sharedProfile = profile;
            // Runs last so the user's settings override the exposure and post-processing flag set
            // above.
            Refresh();
        }

        public static void FrameHouse(CameraRig rig, Bounds bounds)
        {
            if (Classic || rig == null) return;
            var d = rig.HouseDistance(bounds);
            // La niebla empieza y acaba según la distancia a la que se encuadra la casa.
            RenderSettings.fogStartDistance = d * 2.2f;
            RenderSettings.fogEndDistance = d * 8f;
        }

        /// <summary>Ajustes de Opciones sobre el look de la escena, aplicables en caliente.
        /// Si la calidad actual no trae MSAA se usa FXAA; si lo trae, SMAA.</summary>
        public static void Refresh()
        {
            if (cam != null)
            {
                var data = cam.GetUniversalAdditionalCameraData();
                var asset = (QualitySettings.renderPipeline ?? GraphicsSettings.defaultRenderPipeline)
                    as UniversalRenderPipelineAsset;
                // A sample count of 1 means MSAA is off, so FXAA is used. Otherwise SMAA is used.
                data.antialiasing = asset != null && asset.msaaSampleCount == 1
                    ? AntialiasingMode.FastApproximateAntialiasing
                    : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                data.renderPostProcessing = GameSettings.PostFx;
                data.renderShadows = GameSettings.Shadows;
            }
            // Before Apply there is no volume, and bloom, vignette and colour are still null.
            if (volume == null) return;
            bloom.active = GameSettings.Bloom;
            vignette.active = GameSettings.Vignette;
            // El brillo se suma a la exposición del momento del día; con la clásica, a la fija.
            colour.postExposure.Override((Classic ? Exposure : cycleExposure) + GameSettings.Brightness * 0.6f);
        }

        /// <summary>Lo escribe el ciclo del día: la exposición, el bloom y la viñeta del
        /// momento, con el brillo de usuario ya contado.</summary>
        internal static void CycleGrade(float exposure, float bloomIntensity, float vignetteIntensity)
        {
            // Apply must have run first, because colour, bloom and vignette are used without
            // checks. The stored exposure is what Refresh reuses. In classic mode the next Refresh
            // puts back the fixed exposure.
            cycleExposure = exposure;
            colour.postExposure.Override(exposure + GameSettings.Brightness * 0.6f);
            bloom.intensity.Override(bloomIntensity);
            vignette.intensity.Override(vignetteIntensity);
        }
    }
}
