/*
 * Stand-in for the world's water, sky and foliage packages as the plugin's quality preset reads
 * them: WaveHarmonic.Crest's WaterRenderer (LOD settings, sea level, underwater), Enviro's managers
 * and quality assets, and MA.Flora (scene density settings, camera settings, the template list).
 * Flora keeps its template flags in native memory; GetUnsafePtr lays them out as the installed
 * package does (manager +616 -> flags; flags +24 count, +56 -> mask array; array +0 -> 64-bit
 * words, +8 word count), and TemplateIndex reads and writes a template's shadow settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace WaveHarmonic.Crest
{
    public partial class WaterRenderer : MonoBehaviour
    {
        public static WaterRenderer Instance;
        public int LodLevels = 7;
        public int LodResolution = 384;
        public int GeometryDownSampleFactor = 2;
        public UnderwaterRenderer Underwater = new UnderwaterRenderer();

        public float SeaLevel => transform.position.y;

        private void Awake() => Instance = this;
    }

    [Serializable]
    public partial class UnderwaterRenderer
    {
        public bool Enabled;
    }
}

namespace Enviro
{
    public partial class EnviroQuality : ScriptableObject
    {
    }

    public partial class EnviroManagerBase : MonoBehaviour
    {
        public EnviroQualityModule Quality = new EnviroQualityModule();
    }

    [Serializable]
    public partial class EnviroQualityModule
    {
        public EnviroQualitySettings Settings = new EnviroQualitySettings();
    }

    [Serializable]
    public partial class EnviroQualitySettings
    {
        public EnviroQuality defaultQuality;
    }
}

namespace MA.Flora
{
    [Serializable]
    public partial class FloraTemplate
    {
        public bool hasShadowCasters = true;
        public float maxShadowDistance = 150f;
    }

    public partial class FloraSystem : MonoBehaviour
    {
        public static FloraSystem Instance;
        public List<FloraTemplate> templates = new List<FloraTemplate>();
        private FloraInstanceManager instanceManager;

        internal FloraInstanceManager InstanceManager => instanceManager ??= new FloraInstanceManager(this);

        private void Awake() => Instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshTemplates() => Console.WriteLine($"[Game] FloraSystem.RefreshTemplates {templates.Count}");
    }

    internal sealed unsafe partial class FloraInstanceManager
    {
        private readonly FloraSystem system;
        private readonly IntPtr structure = Marshal.AllocHGlobal(624);
        private readonly IntPtr flags = Marshal.AllocHGlobal(64);
        private readonly IntPtr maskArray = Marshal.AllocHGlobal(16);
        private IntPtr masks;

        internal FloraInstanceManager(FloraSystem system)
        {
            this.system = system;
        }

        // Rewrites the flags from the current template list; every listed template is live.
        public void* GetUnsafePtr()
        {
            int count = system.templates.Count, words = (count + 63) / 64;
            if (masks != IntPtr.Zero) Marshal.FreeHGlobal(masks);
            masks = Marshal.AllocHGlobal(Math.Max(1, words) * 8);
            for (int word = 0; word < words; word++)
                Marshal.WriteInt64(masks, word * 8, count - word * 64 >= 64 ? -1L : (1L << (count - word * 64)) - 1);
            Marshal.WriteIntPtr(structure, 616, flags);
            Marshal.WriteInt32(flags, 24, count);
            Marshal.WriteIntPtr(flags, 56, maskArray);
            Marshal.WriteIntPtr(maskArray, 0, masks);
            Marshal.WriteInt32(maskArray, 8, words);
            return (void*)structure;
        }
    }

    public partial struct TemplateIndex
    {
        public int Index;

        public bool HasShadowCasters => FloraSystem.Instance.templates[Index].hasShadowCasters;

        public float MaxShadowDistance
        {
            get => FloraSystem.Instance.templates[Index].maxShadowDistance;
            set => FloraSystem.Instance.templates[Index].maxShadowDistance = value;
        }
    }

    public partial class FloraSceneSettings : MonoBehaviour
    {
        public static FloraSceneSettings Instance;
        public FloraDensitySettings densitySettings = new FloraDensitySettings();

        private void Awake() => Instance = this;

        public FloraDensitySettings GetGlobalDensitySettings() => densitySettings;
    }

    [Serializable]
    public partial class FloraDensitySettings
    {
        public ClampedFloatParameter GlobalDensity = new ClampedFloatParameter(1f, 0f, 1f);
    }

    public partial class FloraAdditionalCameraSettings : MonoBehaviour
    {
        public bool AllowGPUOcclusionCulling = true;
        public bool DisableInstanceRendering;
        public float LODBiasScale = 1f;
    }
}
