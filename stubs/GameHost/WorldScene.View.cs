/*
 * The world's view as the plugin's headset view looks it up: the Enviro sky with its quality
 * assets (a "High"/"Low" pair per family), the Crest ocean, the screen-space AO pass, the foliage
 * (Flora system with templates, scene density settings, tree LOD groups whose leaf and impostor
 * materials dither, beside a house LOD group that is no foliage) and the map room's water glass.
 * Before building, it prints the sky and the XR camera's clear mode the menus left behind.
 * A report prints what the view holds every 100 frames from the world's entry, also after leaving
 * it, and once more at quit, after the plugin has shut down.
 */
using System.Globalization;
using Enviro;
using MA.Flora;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using WaveHarmonic.Crest;
using static GameHost.Printing;

namespace GameHost;

internal static partial class WorldScene
{
    static partial void BuildView()
    {
        Console.WriteLine($"[GameHost] view menu sky: {RenderSettings.skybox?.name ?? "none"}, XR camera clears {ViewReport.XrClear()}");
        var shaders = MenuScene.Bundle("world_shaders");
        Material Material(string name, string shader) => new(shaders.LoadAsset<Shader>(shader)) { name = name };

        EnviroQuality Quality(string name)
        {
            var quality = ScriptableObject.CreateInstance<EnviroQuality>();
            quality.name = name;
            return quality;
        }
        var enviro = new GameObject("Enviro 3").AddComponent<EnviroManagerBase>();
        enviro.Quality.Settings.defaultQuality = Quality("High Clouds");
        Quality("Low Fog");
        Quality("Low Clouds");
        RenderSettings.skybox = Material("Enviro Sky", "Enviro/Sky");
        new GameObject("Ocean").AddComponent<WaterRenderer>();
        ((UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).scriptableRenderer.rendererFeatures
            .Add(ScriptableObject.CreateInstance<ScreenSpaceAmbientOcclusion>());

        var flora = new GameObject("Flora").AddComponent<FloraSystem>();
        flora.templates.Add(new FloraTemplate());
        flora.templates.Add(new FloraTemplate { hasShadowCasters = false });
        new GameObject("Flora Scene Settings").AddComponent<FloraSceneSettings>();
        var leaves = Material("Birch Leaves", "BOXOPHOBIC/The Vegetation Engine/Geometry/Leaves");
        var impostor = Material("Birch Impostor", "BOXOPHOBIC/The Vegetation Engine/Impostors/Octahedral");
        foreach (var material in new[] { leaves, impostor })
        {
            material.EnableKeyword("TVE_DITHER");
            material.EnableKeyword("TVE_DITHER_SHADOW");
        }
        LodGroup("Birch", leaves, impostor);
        LodGroup("House", Material("House Walls", "househouse/Lit"));

        var water = Material("hhGlass_maproomWater", "househouse/Glass");
        water.SetColor("_Tint", new Color(0.2f, 0.4f, 0.5f, 1f));
        water.SetTexture("_BrushedMetalNormal", new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "BrushedMetalNormal" });
        new GameObject("Map Room Water").AddComponent<MeshRenderer>().sharedMaterial = water;

        var report = new GameObject("GameHost View Report");
        UnityEngine.Object.DontDestroyOnLoad(report);
        report.AddComponent<ViewReport>();
    }

    // A LOD group fading by cross-fade, one renderer per level.
    private static void LodGroup(string name, params Material[] levels)
    {
        var group = new GameObject(name).AddComponent<LODGroup>();
        group.fadeMode = (LODFadeMode)1;
        group.animateCrossFading = true;
        group.SetLODs(levels.Select((material, level) =>
        {
            var renderer = new GameObject($"{name} LOD{level}").AddComponent<MeshRenderer>();
            renderer.transform.SetParent(group.transform, false);
            renderer.sharedMaterial = material;
            return new LOD(0.5f / (level + 1), new Renderer[] { renderer });
        }).ToArray());
    }

    private sealed class ViewReport : MonoBehaviour
    {
        private int frames;

        private void Update()
        {
            if (++frames % 100 == 0) Print("+" + frames);
        }

        private void OnApplicationQuit() => Print("at quit");

        private static void Print(string when)
        {
            Console.WriteLine($"[GameHost] view {when} body: {Body()}");
            Console.WriteLine($"[GameHost] view {when} materials: {Materials()}");
            Console.WriteLine($"[GameHost] view {when} quality: {Quality()}");
        }

        private static string Body()
        {
            string Arms(PlayerArms arms) =>
                $"hands L {Vector(arms.leftArmLimbSpline.endTransform.position)} R {Vector(arms.rightArmLimbSpline.endTransform.position)}, " +
                $"elbows L {Vector(arms.leftArmLimbSpline.handleTransform.position)} R {Vector(arms.rightArmLimbSpline.handleTransform.position)}";
            var remote = PlayerCharacter.allPlayerCharacters.Where(player => player != null && !player.isLocalPlayer)
                .Select(player => $"; remote {player.name} {Arms(player.arms)}");
            var rig = Named("BigWalkVR Rig");
            var local = WorldManager.localPlayerCharacter;
            if (rig == null || local == null) return "no rig or player" + string.Concat(remote);
            var arms = local.arms;
            var devCamera = Named("BigWalkVR Dev Camera");
            var desktop = Shown("BigWalkVR Dev Camera Desktop Output");
            return Invariant($"rig {Vector(rig.transform.position)} yaw {rig.transform.eulerAngles.y:F0}; head {Vector(Named("BigWalkVR XR Camera")!.transform.position)}; ") +
                $"{Arms(arms)}, local L {Vector(arms.localLeftArmSpline.endTransform.position)} R {Vector(arms.localRightArmSpline.endTransform.position)}, " +
                $"arms {(arms.leftArmLimbSpline.meshRenderer.forceRenderingOff ? "hidden" : "shown")}; " +
                $"tooltip models L {Shown("BigWalkVR Tutorial Left Controller")} R {Shown("BigWalkVR Tutorial Right Controller")}, " +
                $"callouts {Shown("BigWalkVR Left Trigger Tooltip")}; calibration model {Shown("BigWalkVR Calibration Controller")}; " +
                (devCamera != null && devCamera.activeInHierarchy
                    ? Invariant($"dev camera {Vector(devCamera.transform.position)} fov {Named("BigWalkVR Dev Capture Camera")!.GetComponent<Camera>().fieldOfView:F1}, ") +
                        $"preview {Shown("BigWalkVR Handheld Camera Preview")}, desktop {desktop}"
                    : $"dev camera off, desktop {desktop}") + string.Concat(remote);
        }

        private static string Materials()
        {
            var glass = Resources.FindObjectsOfTypeAll<Material>().Where(material => material.name.StartsWith("hhGlass"))
                .Select(material => Invariant($"{material.name} {material.shader.name} alpha {material.GetColor("_BaseColor").a:F2} queue {material.renderQueue}") +
                    (material.GetTexture("_BumpMap") is { } bump ? $" bump {bump.name}" : ""));
            var foliage = Resources.FindObjectsOfTypeAll<Material>().Where(material => material.name.StartsWith("Birch"))
                .Select(material => $"{material.name} keywords [{string.Join(" ", material.shaderKeywords.OrderBy(keyword => keyword))}]");
            var lods = Resources.FindObjectsOfTypeAll<LODGroup>().Select(group => $"{group.name} {(group.fadeMode == LODFadeMode.None ? "no fade" : "cross-fade")}{(group.animateCrossFading ? " animated" : "")}");
            return $"{string.Join(", ", glass)}; {string.Join(", ", foliage)}; LODs {string.Join(", ", lods)}; " +
                $"occlusion {XRSystem.s_OcclusionMeshMaterial?.shader?.name ?? "none"}; sky {RenderSettings.skybox?.name ?? "none"}, XR camera clears {XrClear()}";
        }

        private static string Quality()
        {
            var pipeline = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
            var water = Resources.FindObjectsOfTypeAll<WaterRenderer>().SingleOrDefault(); // none once the world is left
            var camera = Named("BigWalkVR XR Camera")?.GetComponent<UniversalAdditionalCameraData>();
            return Invariant($"render scale {pipeline.renderScale:F2} xr {XRSettings.eyeTextureResolutionScale:F2}, shadows {pipeline.mainLightShadowmapResolution} x{pipeline.shadowCascadeCount}") +
                $"{(pipeline.supportsSoftShadows ? " soft" : "")}, post {(camera == null ? "-" : camera.renderPostProcessing + " " + camera.antialiasingQuality)}, " +
                $"SSAO {Resources.FindObjectsOfTypeAll<ScreenSpaceAmbientOcclusion>().Single().isActive}, glass pass {Resources.FindObjectsOfTypeAll<GrabGlassRendererFeature>().Single().isActive}, " +
                $"water {(water == null ? "-" : $"{water.LodResolution}/{water.LodLevels}/{water.GeometryDownSampleFactor}")}, " +
                $"enviro {Resources.FindObjectsOfTypeAll<EnviroManagerBase>().SingleOrDefault()?.Quality.Settings.defaultQuality.name ?? "-"}, " +
                Invariant($"flora density {FloraSceneSettings.Instance.densitySettings.GlobalDensity.value:F2}, LOD bias {QualitySettings.lodBias:F2}, ") +
                $"flora shadows {string.Join("/", FloraSystem.Instance.templates.Select(template => template.maxShadowDistance))}";
        }

        internal static string XrClear() => Named("BigWalkVR XR Camera")?.GetComponent<Camera>().clearFlags.ToString() ?? "-";

        private static GameObject? Named(string name) => Resources.FindObjectsOfTypeAll<GameObject>().LastOrDefault(o => o.name == name);

        private static string Shown(string name) => Named(name) is { } gameObject ? gameObject.activeInHierarchy ? "on" : "off" : "none";

        private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
