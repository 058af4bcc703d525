/*
 * Stand-in for the core of UnityEngine.Rendering (render pipeline events and assets, command
 * buffers that draw nothing but run their native plugin events when executed, volumes and their parameters, the rendering enums),
 * UnityEngine.Experimental.Rendering.GraphicsFormat and UnityEngine.ComputeBuffer.
 * RenderPipelineManager's events are fields of Il2CppSystem.Action, as the interop exposes them;
 * the EngineLoop raises them for every camera it renders.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Direct3D12 = 18
    }

    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum TextureDimension
    {
        Tex2D = 2
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off
    }

    public enum CompareFunction
    {
        Always = 8
    }

    public enum RenderQueue
    {
        Transparent = 3000
    }

    public partial struct ScriptableRenderContext
    {
        /// <summary>
        /// Unlike Unity, which only schedules the buffer and runs it when the context is submitted,
        /// this stub runs the buffer's plugin events as soon as it is called.
        /// </summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) => commandBuffer.Execute();
    }

    public static partial class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject
    {
    }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }

    // Records the calls (by name) so a test or log can see what was issued; nothing is drawn.
    // Executing the buffer calls its plugin events as the render thread would; releasing it prints
    // "[Unity] CommandBuffer <name> released".
    public partial class CommandBuffer
    {
        internal readonly List<string> commands = new List<string>();
        private readonly List<(IntPtr Callback, int EventId, IntPtr Data)> pluginEvents = new List<(IntPtr, int, IntPtr)>();

        public string name { get; set; } = "";

        public void Clear()
        {
            commands.Clear();
            pluginEvents.Clear();
        }

        public void Release()
        {
            Clear();
            Console.WriteLine($"[Unity] CommandBuffer {name} released");
        }

        internal unsafe void Execute()
        {
            foreach (var (callback, eventId, data) in pluginEvents)
                ((delegate* unmanaged[Cdecl]<int, IntPtr, void>)callback)(eventId, data);
        }

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture " + Shader.PropertyName(nameID));

        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture " + name);

        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data)
        {
            commands.Add("IssuePluginEventAndData " + eventID);
            pluginEvents.Add((callback, eventID, data));
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => commands.Add("SetViewProjectionMatrices");

        public void BeginSample(string name) => commands.Add("BeginSample " + name);

        public void EndSample(string name) => commands.Add("EndSample " + name);

        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, ComputeBuffer bufferWithArgs, int argsOffset) =>
            commands.Add("DrawMeshInstancedIndirect " + mesh.name);
    }

    public partial struct RenderTargetIdentifier
    {
        internal Texture texture;

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier { texture = tex };
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
    }

    public partial class VolumeStack
    {
        internal readonly Dictionary<Type, VolumeComponent> components = new Dictionary<Type, VolumeComponent>();

        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!components.TryGetValue(typeof(T), out var component)) components[typeof(T)] = component = ScriptableObject.CreateInstance<T>();
            return (T)component;
        }
    }

    public sealed partial class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();

        public VolumeStack stack { get; set; } = new VolumeStack();
    }

    public partial class VolumeParameter<T>
    {
        public bool overrideState;
        public T value;

        public VolumeParameter(T value, bool overrideState)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public partial class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;

        /// <summary>
        /// Unlike Unity, which clamps every value set on this parameter into min..max, this stub
        /// stores the constructor value and any later Override exactly as given, even when they
        /// fall outside the range.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_UNorm = 8,
        R16G16B16A16_SFloat = 48,
        D24_UNorm_S8_UInt = 92
    }
}

namespace UnityEngine
{
    public enum ComputeBufferType
    {
        IndirectArguments = 256
    }

    public partial class ComputeBuffer : IDisposable
    {
        private readonly uint[] data;

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            this.count = count;
            this.stride = stride;
            data = new uint[count * stride / sizeof(uint)];
        }

        public int count { get; }
        public int stride { get; }

        public void SetData(Il2CppSystem.Collections.Generic.List<uint> values)
        {
            for (int i = 0; i < values.Count && i < data.Length; i++) data[i] = values[i];
        }

        /// <summary>
        /// Releases nothing in this stub, whereas Unity frees the buffer's GPU memory here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static partial class QualitySettings
    {
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }
}
