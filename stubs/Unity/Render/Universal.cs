/*
 * Stand-in for Unity's Universal Render Pipeline (UnityEngine.Rendering.Universal): the pipeline
 * asset with its shared renderer and renderer features, the per-camera URP data, and the volume
 * override the plug-in reads. Settings are plain state; nothing is drawn.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.Rendering.Universal
{
    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int shadowCascadeCount { get; set; } = 1;
        public bool supportsSoftShadows { get; set; }
        public ScriptableRenderer scriptableRenderer { get; set; } = new UniversalRenderer();
    }

    public abstract partial class ScriptableRenderer : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures { get; } =
            new Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature>();
    }

    public enum CopyDepthMode
    {
        AfterOpaques,
        AfterTransparents,
        ForcePrepass,
    }

    public sealed partial class UniversalRenderer : ScriptableRenderer
    {
        public CopyDepthMode m_CopyDepthMode = CopyDepthMode.AfterTransparents;
    }

    public abstract partial class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;

        public void SetActive(bool active) => isActive = active;
    }

    public sealed partial class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature
    {
    }

    public partial class RenderObjects : ScriptableRendererFeature
    {
        public RenderObjectsSettings settings = new RenderObjectsSettings();

        public partial class RenderObjectsSettings
        {
            public CustomCameraSettings cameraSettings = new CustomCameraSettings();
        }

        public partial class CustomCameraSettings
        {
            public bool overrideCamera;
        }
    }

    public enum AntialiasingMode
    {
        None,
        FastApproximateAntialiasing,
        SubpixelMorphologicalAntiAliasing,
    }

    public enum AntialiasingQuality
    {
        Low,
        Medium,
        High,
    }

    public enum VolumeFrameworkUpdateMode
    {
        EveryFrame,
        ViaScripting,
        UsePipelineSettings,
    }

    public sealed partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool allowXRRendering { get; set; } = true;
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
        public bool dithering { get; set; }
        public bool stopNaN { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public VolumeFrameworkUpdateMode volumeFrameworkUpdateMode { get; set; } = VolumeFrameworkUpdateMode.UsePipelineSettings;

        // URP cameras share the active pipeline asset's renderer.
        public ScriptableRenderer scriptableRenderer =>
            (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.scriptableRenderer;
    }

    public static partial class CameraExtensions
    {
        /// <summary>
        /// This stub only stores the mode, adding the camera data if it is missing; URP also
        /// refreshes the camera's volume stack when the new mode stops per-frame volume updates.
        /// </summary>
        public static void SetVolumeFrameworkUpdateMode(this Camera camera, VolumeFrameworkUpdateMode mode)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            if (data == null)
                data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            data.volumeFrameworkUpdateMode = mode;
        }
    }

    public sealed partial class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
}
