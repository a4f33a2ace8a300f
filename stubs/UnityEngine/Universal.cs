// A stand-in of the Unity engine for running the game here (not Unity itself): the render
// pipeline's hooks and settings, volumes and their post-processing overrides (URP), as data holders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds render pipeline, volume and post-processing settings as plain data that nothing here
    /// draws: RenderPipelineManager only raises its begin and end events for each camera, in depth
    /// order, and passes a default ScriptableRenderContext, which has no members. Volume parameters
    /// keep only a value and an override flag, and volume components find their parameter fields by
    /// reflection. ProfilerRecorder never yields a counter.
    /// </summary>
    public struct ScriptableRenderContext
    {
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Defaults to a new URP asset rather than the project's configured pipeline, so
        /// currentRenderPipeline is non-null unless this is set to null and QualitySettings has
        /// none.
        /// </summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }

    /// <summary>The camera hooks: each frame every active camera "renders" (in depth order), which
    /// only calls these events.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        internal static void RenderCameras()
        {
            var cams = Camera.allCameras.OrderBy(c => c.depth).ToList();
            PlayerLoop.Call(() => beginContextRendering?.Invoke(default, cams));
            foreach (var c in cams) RenderCamera(c);
            PlayerLoop.Call(() => endContextRendering?.Invoke(default, cams));
        }
        internal static void RenderCamera(Camera c)
        {
            Camera.current = c;
            PlayerLoop.Call(() => beginCameraRendering?.Invoke(default, c));
            PlayerLoop.Call(() => endCameraRendering?.Invoke(default, c));
            Camera.current = null;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get { return m_Value; } set { m_Value = value; } }
        public void Override(T x) { overrideState = true; value = x; }
        public override string ToString() { return value + " (" + overrideState + ")"; }
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get { return m_Value; } set { m_Value = Mathf.Max(value, min); } }
    }
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get { return m_Value; } set { m_Value = Mathf.Clamp(value, min, max); } }
    }
    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { this.hdr = hdr; this.showAlpha = showAlpha; this.showEyeDropper = showEyeDropper; }
    }
    public class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }
    public class Vector4Parameter : VolumeParameter<Vector4> { public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { } }
    public class TextureParameter : VolumeParameter<Texture> { public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
        /// <summary>The component's parameters (its fields of parameter types).</summary>
        public IReadOnlyList<VolumeParameter> parameters => GetType().GetFields().Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)).Select(f => (VolumeParameter)f.GetValue(this)).ToList();
        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent { return (T)Add(typeof(T), overrides); }
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            if (overrides) c.SetAllOverridesTo(true);
            components.Add(c);
            return c;
        }
        public bool Has(Type type) { return components.Any(c => c.GetType() == type); }
        internal override Object StandInClone()
        {
            var p = (VolumeProfile)base.StandInClone();
            p.components = components.Select(c => (VolumeComponent)c.StandInClone()).ToList();
            return p;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public float priority;
        public float blendDistance;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum TonemappingMode { None, Neutral, ACES }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        bool activeValue = true;
        public bool isActive => activeValue;
        public void SetActive(bool active) { activeValue = active; }
    }

    /// <summary>Screen-space ambient occlusion, a renderer feature (a holder of its on/off state).</summary>
    public sealed class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature { }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public sealed class UniversalRendererData : ScriptableRendererData { }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        ScriptableRendererData[] rendererData;
        /// <summary>The renderers: one, with an ambient occlusion feature.</summary>
        public ScriptableRendererData[] rendererDataList
        {
            get
            {
                // Built on first read and kept, so every read returns the same renderer and
                // feature objects, rather than the renderers set up on the asset as in Unity.
                if (rendererData == null)
                {
                    var data = CreateInstance<UniversalRendererData>();
                    data.rendererFeatures.Add(CreateInstance<ScreenSpaceAmbientOcclusion>());
                    rendererData = new ScriptableRendererData[] { data };
                }
                return rendererData;
            }
        }
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool renderShadows { get; set; } = true;
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed class Tonemapping : VolumeComponent { public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None); }
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public MinFloatParameter clamp = new MinFloatParameter(65472f, 0f);
        public ColorParameter tint = new ColorParameter(Color.white, false, false, true);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public TextureParameter dirtTexture = new TextureParameter(null);
        public MinFloatParameter dirtIntensity = new MinFloatParameter(0f, 0f);
    }
    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black, false, false, true);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }
    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(Color.grey, false, false, true);
        public ColorParameter highlights = new ColorParameter(Color.grey, false, false, true);
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
    }
    public sealed class ShadowsMidtonesHighlights : VolumeComponent
    {
        public Vector4Parameter shadows = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter midtones = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter highlights = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public MinFloatParameter shadowsStart = new MinFloatParameter(0f, 0f);
        public MinFloatParameter shadowsEnd = new MinFloatParameter(0.3f, 0f);
        public MinFloatParameter highlightsStart = new MinFloatParameter(0.55f, 0f);
        public MinFloatParameter highlightsEnd = new MinFloatParameter(1f, 0f);
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string categoryName;
        public ProfilerCategory(string categoryName) { this.categoryName = categoryName; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityExceeded = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24 }

    /// <summary>A recorder of engine counters; this stand-in has none to give, so it is never valid.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return new ProfilerRecorder();
        }
        public bool Valid => false;
        public long LastValue => 0;
        public void Start() { }
        public void Dispose() { }
    }
}
