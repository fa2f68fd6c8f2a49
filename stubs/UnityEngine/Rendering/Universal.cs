// Stand-in for UnityEngine.Rendering.Universal (URP): the pipeline asset's settings, renderer data and features,
// the per-camera additional data (always present: GetUniversalAdditionalCameraData adds it when missing)
// and the post-processing volume components the game sets. Values are held; nothing renders.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection
    {
        Auto = 0,
        Linear = 1,
        Point = 2,
        FSR = 3,
    }

    public enum CameraRenderType
    {
        Base = 0,
        Overlay = 1,
    }

    public enum AntialiasingMode
    {
        None = 0,
        FastApproximateAntialiasing = 1,
        SubpixelMorphologicalAntiAliasing = 2,
        TemporalAntiAliasing = 3,
    }

    public enum AntialiasingQuality
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }

    public enum DepthOfFieldMode
    {
        Off = 0,
        Gaussian = 1,
        Bokeh = 2,
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        [SerializeField] ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];

        public int msaaSampleCount { get; set; } = 1;

        /// <summary>
        /// Unity clamps a set render scale to 0.1 to 2; this stub keeps any value.
        /// </summary>
        public float renderScale { get; set; } = 1f;

        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;

        /// <summary>
        /// Unity raises a negative shadow distance to 0 when it is set; this stub keeps it as
        /// given.
        /// </summary>
        public float shadowDistance { get; set; } = 50f;

        public int mainLightShadowmapResolution { get; set; } = 2048;

        public int shadowCascadeCount { get; set; } = 1;

        public ScriptableRendererData[] rendererDataList => m_RendererDataList;
    }

    public class ScriptableRendererData : ScriptableObject
    {
        [SerializeField] List<ScriptableRendererFeature> m_RendererFeatures = new List<ScriptableRendererFeature>();

        public List<ScriptableRendererFeature> rendererFeatures => m_RendererFeatures;
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        [SerializeField] bool m_Active = true;

        public bool isActive => m_Active;

        public void SetActive(bool active) => m_Active = active;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            UniversalAdditionalCameraData data = camera.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;

        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;

        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;

        public bool renderShadows { get; set; } = true;

        public LayerMask volumeLayerMask { get; set; } = 1;

        public bool renderPostProcessing { get; set; }
    }

    public class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10f, 0f);
        public MinFloatParameter gaussianEnd = new MinFloatParameter(30f, 0f);
    }
}
