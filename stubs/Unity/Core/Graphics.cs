/*
 * Stand-in for UnityEngine's graphics objects: Camera (renders only raise the pipeline's begin/end
 * camera events), Light, Renderer and its kinds, MeshFilter, Mesh, Material (values kept per
 * property), Shader (Find knows the shaders loaded, Unity's built-ins and the game's URP ones),
 * textures (blank pixel storage of the right size), Graphics, GL, QualitySettings,
 * RenderSettings, Screen, SystemInfo and Resources (with the built-in legacy font). Camera,
 * Renderer and LineRenderer keep their state in an object shared with wrappers made from their
 * Pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        Forward = 1
    }

    public partial class Camera : Behaviour
    {
        internal sealed class State
        {
            public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, orthographicSize = 5f;
            public float? aspect;
            public int cullingMask = -1;
            public bool orthographic;
            public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
            public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
            public RenderTexture targetTexture;
            public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
            public Matrix4x4? projectionMatrix, worldToCameraMatrix;
        }

        internal State s;

        public Camera()
        {
            s = new State();
        }

        public Camera(IntPtr pointer) : base(pointer)
        {
            s = (core.primary as Camera)?.s ?? new State();
        }

        internal override void CloneState(Dictionary<Object, Object> map) => s = (State)s.MemberwiseCloneState();

        public static Camera[] allCameras => live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();

        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));

        public float fieldOfView { get => s.fieldOfView; set => s.fieldOfView = value; }
        public float nearClipPlane { get => s.nearClipPlane; set => s.nearClipPlane = value; }
        public float farClipPlane { get => s.farClipPlane; set => s.farClipPlane = value; }
        public float depth { get => s.depth; set => s.depth = value; }
        public int cullingMask { get => s.cullingMask; set => s.cullingMask = value; }
        public bool orthographic { get => s.orthographic; set => s.orthographic = value; }
        public float orthographicSize { get => s.orthographicSize; set => s.orthographicSize = value; }
        public CameraClearFlags clearFlags { get => s.clearFlags; set => s.clearFlags = value; }
        public Color backgroundColor { get => s.backgroundColor; set => s.backgroundColor = value; }
        public RenderTexture targetTexture { get => s.targetTexture; set => s.targetTexture = value; }
        public RenderingPath renderingPath { get => s.renderingPath; set => s.renderingPath = value; }

        public int pixelWidth => s.targetTexture != null ? s.targetTexture.width : Screen.width;
        public int pixelHeight => s.targetTexture != null ? s.targetTexture.height : Screen.height;

        public float aspect
        {
            get => s.aspect ?? (float)pixelWidth / pixelHeight;
            set => s.aspect = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (s.projectionMatrix.HasValue) return s.projectionMatrix.Value;
                if (!s.orthographic) return Matrix4x4.Perspective(s.fieldOfView, aspect, s.nearClipPlane, s.farClipPlane);
                float h = s.orthographicSize, w = h * aspect, n = s.nearClipPlane, f = s.farClipPlane;
                return new Matrix4x4 { m00 = 1f / w, m11 = 1f / h, m22 = -2f / (f - n), m23 = -(f + n) / (f - n), m33 = 1f };
            }
            set => s.projectionMatrix = value;
        }

        public void ResetProjectionMatrix() => s.projectionMatrix = null;

        public Matrix4x4 worldToCameraMatrix
        {
            get => s.worldToCameraMatrix ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => s.worldToCameraMatrix = value;
        }

        public void CopyFrom(Camera other)
        {
            s = (State)other.s.MemberwiseCloneState();
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        internal void RaiseRender(ScriptableRenderContext context)
        {
            RenderPipelineManager.beginCameraRendering?.Invoke(context, this);
            RenderPipelineManager.endCameraRendering?.Invoke(context, this);
        }
    }

    internal static class StateCloning
    {
        private static readonly System.Reflection.MethodInfo clone =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        internal static object MemberwiseCloneState(this object state) => clone.Invoke(state, null);
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public Texture cookie { get; set; }
    }

    public enum MotionVectorGenerationMode
    {
        Object = 1,
        ForceNoMotion = 2
    }

    public partial class Renderer : Component
    {
        internal sealed class State
        {
            public Material[] materials = new Material[0];
            public int sortingOrder;
            public bool receiveShadows = true, forceRenderingOff;
            public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
            public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
            public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            public MaterialPropertyBlock block;
        }

        internal State r;

        public Renderer()
        {
            r = new State();
        }

        public Renderer(IntPtr pointer) : base(pointer)
        {
            r = (core.primary as Renderer)?.r ?? new State();
        }

        internal override void CloneState(Dictionary<Object, Object> map)
        {
            r = (State)r.MemberwiseCloneState();
            r.materials = (Material[])r.materials.Clone();
        }

        public bool enabled
        {
            get => core.enabled;
            set => core.enabled = value;
        }

        public Material sharedMaterial
        {
            get => r.materials.FirstOrDefault();
            set => r.materials = new[] { value };
        }

        /// <summary>
        /// Reading this returns the shared first material itself, whereas Unity gives the renderer
        /// its own copy of the material on first access, so changes made through this property here
        /// reach every renderer that shares that material.
        /// </summary>
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Material[] sharedMaterials
        {
            get => (Material[])r.materials.Clone();
            set => r.materials = (Material[])value.Clone();
        }

        public int sortingOrder { get => r.sortingOrder; set => r.sortingOrder = value; }
        public bool receiveShadows { get => r.receiveShadows; set => r.receiveShadows = value; }
        public bool forceRenderingOff { get => r.forceRenderingOff; set => r.forceRenderingOff = value; }
        public ShadowCastingMode shadowCastingMode { get => r.shadowCastingMode; set => r.shadowCastingMode = value; }
        public LightProbeUsage lightProbeUsage { get => r.lightProbeUsage; set => r.lightProbeUsage = value; }
        public ReflectionProbeUsage reflectionProbeUsage { get => r.reflectionProbeUsage; set => r.reflectionProbeUsage = value; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get => r.motionVectorGenerationMode; set => r.motionVectorGenerationMode = value; }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(r.block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            r.block = new MaterialPropertyBlock();
            r.block.CopyFrom(properties);
        }

        public Bounds localBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public bool allowOcclusionWhenDynamic { get; set; } = true;
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class LineRenderer : Renderer
    {
        internal sealed class LineState
        {
            public Vector3[] positions = new Vector3[0];
            public bool useWorldSpace = true, loop;
            public float startWidth = 1f, endWidth = 1f;
            public int numCapVertices;
        }

        internal LineState line;

        public LineRenderer()
        {
            line = new LineState();
        }

        public LineRenderer(IntPtr pointer) : base(pointer)
        {
            line = (core.primary as LineRenderer)?.line ?? new LineState();
        }

        internal override void CloneState(Dictionary<Object, Object> map)
        {
            base.CloneState(map);
            line = (LineState)line.MemberwiseCloneState();
            line.positions = (Vector3[])line.positions.Clone();
        }

        public bool useWorldSpace { get => line.useWorldSpace; set => line.useWorldSpace = value; }
        public bool loop { get => line.loop; set => line.loop = value; }
        public float startWidth { get => line.startWidth; set => line.startWidth = value; }
        public float endWidth { get => line.endWidth; set => line.endWidth = value; }
        public int numCapVertices { get => line.numCapVertices; set => line.numCapVertices = value; }

        public int positionCount
        {
            get => line.positions.Length;
            set => Array.Resize(ref line.positions, value);
        }

        public void SetPosition(int index, Vector3 position) => line.positions[index] = position;

        public Vector3 GetPosition(int index) => line.positions[index];
    }

    public partial class TrailRenderer : Renderer
    {
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
        public Font font { get; set; }
    }

    public partial class Font : Object
    {
        public Font(string name) => core.name = name;

        public Material material { get; set; }
    }

    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
        /// <summary>
        /// These arrays are handed out as they are, whereas Unity's Mesh.vertices, triangles and uv
        /// return copies and check triangle indices when set, so editing a returned array here
        /// changes the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];

        public void Clear()
        {
            vertices = new Vector3[0];
            triangles = new int[0];
            uv = new Vector2[0];
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var vertex in vertices) b.Encapsulate(vertex);
            bounds = b;
        }

        /// <summary>
        /// Does nothing, whereas Unity uploads the data to the GPU here and, when
        /// markNoLongerReadable is true, drops the CPU copy; this stub keeps the mesh readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly string[] builtIn = { "UI/Default", "Sprites/Default", "Hidden/Internal-Colored", "GUI/Text Shader", "Skybox/Procedural", "Universal Render Pipeline/" };

        internal Shader(string name)
        {
            core.name = name;
        }

        /// <summary>
        /// Always true here, while in Unity this depends on the graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name) =>
            live.OfType<Shader>().FirstOrDefault(s => s.name == name)
            ?? (builtIn.Any(b => b.EndsWith("/") ? name.StartsWith(b) : name == b) ? new Shader(name) : null);

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(name, out int id)) propertyIds[name] = id = propertyIds.Count + 1;
                return id;
            }
        }

        internal static string PropertyName(int id)
        {
            lock (propertyIds)
            {
                return propertyIds.FirstOrDefault(p => p.Value == id).Key ?? id.ToString();
            }
        }
    }

    public partial class Material : Object
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        private HashSet<string> disabledPasses = new HashSet<string>();
        private int renderQueueValue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            core.name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            core.name = source.name;
            CopyValues(source);
        }

        internal override void CloneState(Dictionary<Object, Object> map) => CopyValues(this);

        private void CopyValues(Material source)
        {
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            disabledPasses = new HashSet<string>(source.disabledPasses);
            renderQueueValue = source.renderQueueValue;
        }

        public Shader shader { get; set; }

        public bool enableInstancing { get; set; }

        public int renderQueue
        {
            // An unset queue (-1) reads as 2000 here, while Unity reports the shader's own queue.
            get => renderQueueValue >= 0 ? renderQueueValue : 2000;
            set => renderQueueValue = value;
        }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set => keywords = new HashSet<string>(value);
        }

        /// <summary>
        /// Unity reads and writes only the main color property, which is _Color unless the shader
        /// marks another as [MainColor]; this stub writes both _BaseColor and _Color and reads
        /// _BaseColor unless only _Color has been set.
        /// </summary>
        public Color color
        {
            get => GetColor(values.ContainsKey("_BaseColor") || !values.ContainsKey("_Color") ? "_BaseColor" : "_Color");
            set
            {
                SetColor("_BaseColor", value);
                SetColor("_Color", value);
            }
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        private T Get<T>(string name, T fallback) => values.TryGetValue(name, out var value) && value is T typed ? typed : fallback;

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.PropertyName(nameID), value);
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.PropertyName(nameID), value);
        public Color GetColor(string name) => Get(name, Color.white);
        public Color GetColor(int nameID) => GetColor(Shader.PropertyName(nameID));
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.PropertyName(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.PropertyName(nameID));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) disabledPasses.Remove(passName);
            else disabledPasses.Add(passName);
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => values[name] = value;

        internal void CopyFrom(MaterialPropertyBlock other) => values = other == null ? new Dictionary<string, object>() : new Dictionary<string, object>(other.values);
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public enum RenderTextureReadWrite
    {
        Linear = 1
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D black;
        private Color32[] pixels;

        /// <summary>
        /// The format, mip chain and linear arguments are ignored; pixels are always kept as
        /// Color32 values, all zero at first.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D blackTexture => black ??= new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "BlackTexture" };

        // Nothing is drawn, so the active render target reads back blank.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int px = destX + x, py = destY + y;
                    if (px < width && py < height) pixels[py * width + px] = new Color32(0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// Does nothing, unlike Unity, which uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        internal override void CloneState(Dictionary<Object, Object> map) => pixels = (Color32[])pixels.Clone();
    }

    public partial struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
            depthStencilFormat = GraphicsFormat.None;
            sRGB = false;
            dimension = TextureDimension.Tex2D;
            volumeDepth = 1;
        }

        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public bool sRGB { get; set; }
        public TextureDimension dimension { get; set; }
        public int volumeDepth { get; set; }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(RenderTextureDescriptor desc)
        {
            width = desc.width;
            height = desc.height;
            dimension = desc.dimension;
            volumeDepth = desc.volumeDepth;
        }

        /// <summary>
        /// Depth, format and readWrite are ignored; only the width and height reach the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height))
        {
        }

        public static RenderTexture active { get; set; }

        public int volumeDepth { get; set; }

        /// <summary>
        /// Create allocates nothing and always reports success, and Release frees nothing, where
        /// Unity creates and frees GPU memory.
        /// </summary>
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public partial class Cubemap : Texture
    {
    }

    public static partial class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();
    }

    public static partial class GL
    {
        // Direct3D conventions: depth 0..1 reversed, and y flipped when rendering into a texture.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            var m = proj;
            if (renderIntoTexture)
            {
                for (int c = 0; c < 4; c++) m[1, c] = -m[1, c];
            }
            for (int c = 0; c < 4; c++) m[2, c] = -0.5f * proj[2, c] + 0.5f * proj[3, c];
            return m;
        }
    }

    public static partial class QualitySettings
    {
        private static int level = 3;

        public static float lodBias { get; set; } = 1f;

        public static int GetQualityLevel() => level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = index;
    }

    public static partial class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, whereas Unity reports the real screen or window size;
        /// Camera.pixelWidth and pixelHeight fall back to these values when no target texture is
        /// set.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// Chosen only by whether a -force-d3d11 argument is present, with Direct3D12 otherwise,
        /// rather than by the device actually in use as in Unity.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Any(a => string.Equals(a, "-force-d3d11", StringComparison.OrdinalIgnoreCase))
                ? GraphicsDeviceType.Direct3D11
                : GraphicsDeviceType.Direct3D12;

        public static bool supportsRenderTargetArrayIndexFromVertexShader => true;
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();

        private static Font legacyRuntimeFont;

        // Unity's built-in legacy font, with the text material its glyphs draw with.
        public static T GetBuiltinResource<T>(string path) where T : Object => path == "LegacyRuntime.ttf"
            ? (T)(Object)(legacyRuntimeFont ??= new Font(path) { material = new Material(Shader.Find("GUI/Text Shader")) })
            : null;
    }
}
