/*
 * Adjusts Unity's Universal Render Pipeline and the loaded game assets for headset rendering.
 * Initialize must run first, because it loads the occlusion shader and finds the URP Lit shader
 * that later calls rely on. UpdateGlassMaterials turns the game's glass into transparent Lit
 * materials, and it does this once per session. DisableFoliageLodFading removes dither fading from
 * foliage. UpdateOcclusionMeshShader keeps the XR system's occlusion material on the loaded
 * shader.
 */
using MA.Flora;
using System.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BigWalkVR;

internal static class XrRenderPipeline
{
  /// <summary>
  /// Loaded once in Initialize and reused for every replacement occlusion material.
  /// </summary>
  private static Shader occlusionShader;
  private static Shader glassShader;
  /// <summary>
  /// Set only after a full pass, so glass materials that load later are not converted.
  /// </summary>
  private static bool glassMaterialsUpdated = false;

  internal static void Initialize(HarmonyLib.Harmony harmony)
  {
    // Single throws unless exactly one GrabGlassRendererFeature asset is loaded.
    Resources.FindObjectsOfTypeAll<GrabGlassRendererFeature>().Single().SetActive(false);

    // Setting this to true will break sphere shadows in flat bigger levels.
    // There are a few reflective surfaces that will need mirrored transforms, e.g. the ice in Frozen Hulk (iceSurface), mirror objects.
    // Mirror image rendering is also going to be wonky except maybe on Vista.
    var renderObjects = Resources.FindObjectsOfTypeAll<RenderObjects>();
    foreach (var renderObject in renderObjects)
    {
      // Unintuitively, this doesn't just let us change the camera type, it's redundant with setting the RenderObjects to use the PostProcessing setting instead.
      if (renderObject.settings.cameraSettings.overrideCamera)
      {
        renderObject.settings.cameraSettings.overrideCamera = false;
      }
    }

    occlusionShader = VrShaderAssets.Load("Assets/XrOcclusionMesh.shader");
    occlusionShader.hideFlags = HideFlags.HideAndDontSave;

    glassShader = Shader.Find("Universal Render Pipeline/Lit");
  }

  internal static void UpdateGlassMaterials()
  {
    // Returns early after the one-time pass and before CameraCapture.IsWorld is true, so callers
    // can invoke it repeatedly.
    if (glassMaterialsUpdated || !CameraCapture.IsWorld)
      return;

    var materials = Resources.FindObjectsOfTypeAll<Material>();
    foreach (var material in materials)
    {
      if (material.shader.name != "househouse/Glass")
        continue;

      // The tint is read while the original glass shader is still assigned, and only its RGB is
      // kept.
      var tint = material.GetColor("_Tint");

      if (material.name == "hhGlass_maproomWater")
      {
        // The normal texture is fetched before the shader swap and reapplied as the Lit shader's
        // _BumpMap, which the _NORMALMAP keyword turns on.
        var normals = material.GetTexture("_BrushedMetalNormal");
        ConfigureTransparentMaterial(material, tint, alpha: 0.45f, smoothness: 0.9f);
        material.SetTexture("_BumpMap", normals);
        material.SetFloat("_BumpScale", 0.35f);
        material.EnableKeyword("_NORMALMAP");
      }
      else
      {
        // Ordinary glass gets alpha 0.18, so a tint of (0.5, 0.6, 0.7, 1) becomes base color (0.5,
        // 0.6, 0.7, 0.18), while the map-room water uses 0.45.
        ConfigureTransparentMaterial(material, tint, alpha: 0.18f, smoothness: 0.9f);
      }
    }

    glassMaterialsUpdated = true;
  }

  internal static void DisableFoliageLodFading()
  {
    // Disables
    // a) Foliage fading in/out based on who knows what condition outside of flat mode. Note: House materials seem to always have the keywords disabled.
    // Fixes trees and plants visibly popping in the lower right and upper right quadrants as we pitch our head around
    // b) Upper quadrants popping in and out depending on IPD rendered resolution? - seems to be more L/R shading differences
    // c) Foliage shadows are not reprojected e.g. the ground shadow of trees
    var materials = Resources.FindObjectsOfTypeAll<Material>();
    foreach (var material in materials)
    {
      if (IsFoliageMaterial(material))
      {
        material.DisableKeyword("TVE_DITHER");
        material.DisableKeyword("TVE_DITHER_SHADOW");
      }
    }

    var lodGroups = Resources.FindObjectsOfTypeAll<LODGroup>();
    foreach (var lodGroup in lodGroups)
    {
      if (IsFoliageLodGroup(lodGroup))
      {
        lodGroup.fadeMode = LODFadeMode.None;
        lodGroup.animateCrossFading = false;
      }
    }

    FloraSystem.Instance.RefreshTemplates();
  }

  /// <summary>
  /// Returns true at the first foliage material in any LOD and skips null renderers and materials,
  /// so a group with no LODs yields false.
  /// </summary>
  private static bool IsFoliageLodGroup(LODGroup lodGroup)
  {
    var lods = lodGroup.GetLODs();
    foreach (var lod in lods)
    {
      foreach (var renderer in lod.renderers)
      {
        if (renderer == null)
          continue;

        foreach (var material in renderer.sharedMaterials)
        {
          if (material != null && IsFoliageMaterial(material))
            return true;
        }
      }
    }

    return false;
  }

  private static bool IsFoliageMaterial(Material material)
  {
    // We aren't concerned with Geometry/Outline as this is just selection outlines, and our Bark normal directions are misaligned from the LOD0 Bark mesh so we don't want to create them anyway.
    // All Geometry/ (Leaves, Bark, Cap)
    // Impostors/ (Spherical, Octa on some trees, Spherical/WindCap, Spherical/WindLeaves) all have dithering issues
    // "Geometry/URP/GeometryShader(Geometry)" variant with keywords disabled is used for SuperSimpleTree and trees out of dither range so no fading.
    if (material.shader == null)
      return false;
    var shaderName = material.shader.name;
    // The match needs a slash on both sides, so "Pack/Impostors/Octa" matches but a name that
    // begins with "Geometry/" and has no earlier slash does not.
    return shaderName.Contains("/Geometry/") || shaderName.Contains("/Impostors/");
  }

  /// <summary>
  /// Sets the surface, blend factors, depth write, tag, keyword and queue by hand so the Lit shader
  /// draws alpha-blended, and disables ShadowCaster so the glass casts no shadow.
  /// </summary>
  private static void ConfigureTransparentMaterial(Material material, Color tint, float alpha, float smoothness)
  {
    material.shader = glassShader;
    material.SetColor("_BaseColor", new Color(tint.r, tint.g, tint.b, alpha));
    material.SetFloat("_Surface", 1);
    material.SetFloat("_Blend", 0);
    material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
    material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
    material.SetFloat("_ZWrite", 0);
    material.SetFloat("_Smoothness", smoothness);
    material.SetFloat("_Metallic", 0);
    material.SetOverrideTag("RenderType", "Transparent");
    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
    material.SetShaderPassEnabled("ShadowCaster", false);
    material.renderQueue = (int)RenderQueue.Transparent;
  }

  /// This is called every frame.
  /// OpenXR doesn't care about this, but SteamVR requires a shader using a specific texture layout for setting the occlusion stencil.
  internal static void UpdateOcclusionMeshShader()
  {
    // Returns unchanged when the material already uses occlusionShader, and otherwise destroys it
    // and replaces it, so rebuilding happens only after the material changes.
    var material = XRSystem.s_OcclusionMeshMaterial;
    if (material != null && material.shader == occlusionShader)
      return;

    Object.Destroy(material);
    XRSystem.s_OcclusionMeshMaterial = new Material(occlusionShader);
  }
}
