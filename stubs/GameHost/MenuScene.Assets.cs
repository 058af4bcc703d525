/*
 * The assets the game has loaded from the start: the URP pipeline asset with its renderer
 * features (the grab-glass pass and HBAO), the game's glass shader and a glass material, and the
 * objects that live the whole run: the global audio effects (which play the menu stinger) and the
 * event system.
 */
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GameHost
{
    internal static partial class MenuScene
    {
        static partial void BuildAssets()
        {
            var pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            pipeline.name = "URP Pipeline";
            pipeline.scriptableRenderer.rendererFeatures.Add(ScriptableObject.CreateInstance<GrabGlassRendererFeature>());
            pipeline.scriptableRenderer.rendererFeatures.Add(ScriptableObject.CreateInstance<HorizonBasedAmbientOcclusion.Universal.HBAORendererFeature>());
            GraphicsSettings.defaultRenderPipeline = pipeline;
            QualitySettings.renderPipeline = pipeline;
            var glass = new Material(Bundle("househouse_shaders").LoadAsset<Shader>("househouse/Glass")) { name = "hhGlass_window" };
            glass.SetColor("_Tint", new Color(0.5f, 0.6f, 0.7f, 1f));
            var effects = new GameObject("GlobalAudioEffects").AddComponent<GlobalAudioEffects>();
            Object.DontDestroyOnLoad(effects.gameObject);
            Object.DontDestroyOnLoad(new GameObject("EventSystem").AddComponent<EventSystem>().gameObject);
        }

        // The game's shaders come from its data files; the stand-in bundle only needs the file.
        internal static AssetBundle Bundle(string name)
        {
            var path = Path.Combine(Paths.GameRootPath, name);
            File.WriteAllText(path, "");
            return AssetBundle.LoadFromFile(path);
        }
    }
}

namespace HorizonBasedAmbientOcclusion.Universal
{
    internal sealed class HBAORendererFeature : ScriptableRendererFeature
    {
    }
}
