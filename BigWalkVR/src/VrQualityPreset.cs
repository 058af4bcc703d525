/*
 * Records a world's graphics state once its XR camera appears, applies one low-quality profile at
 * a time on top of it, and writes every recorded value back. EnterWorld sets a pending camera.
 * UpdatePending, called repeatedly, tries a capture once per second until
 * QualitySnapshot.TryCapture succeeds and fills the shared static snapshot. BeginProfile restores
 * the baseline, records the quality level and applies one QualityToggle; EndProfile restores again
 * and has AssertRestored throw with a list of mismatches. ExitWorld restores and clears all state,
 * and both profile calls return an anonymous summary of live values beside baseline ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Enviro;
using HarmonyLib;
using MA.Flora;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using WaveHarmonic.Crest;

namespace BigWalkVR;

internal static class VrQualityPreset
{
    /// <summary>
    /// Holds the live objects whose settings the toggles change, together with the values they had
    /// at capture, so RestoreAll can write those values back and AssertRestored can compare against
    /// them.
    /// </summary>
    private sealed class QualitySnapshot
    {
        internal UniversalRenderPipelineAsset Pipeline = null!;
        internal float PipelineRenderScale;
        internal int MainShadowResolution;
        internal int ShadowCascades;
        internal bool SoftShadows;
        internal UniversalAdditionalCameraData CameraData = null!;
        internal bool PostProcessing;
        internal AntialiasingQuality AntialiasingQuality;
        internal List<RendererFeatureState> SsaoFeatures = null!;
        internal GrabGlassRendererFeature GlassFeature = null!;
        internal bool GlassActive;
        internal List<WaterState> Water = null!;
        internal List<EnviroState> Enviro = null!;
        internal FloraDensitySettings FloraDensity = null!;
        internal float FloraDensityValue;
        internal bool FloraDensityOverride;
        internal float LodBias;
        internal List<FloraTemplateState> FloraTemplates = null!;
        internal float XrRenderScale;

        /// <summary>
        /// Throws when URP, the camera data or the Flora settings are missing. It returns false
        /// with a null result when no Flora shadow templates can be read yet, and UpdatePending
        /// treats that as a reason to retry later.
        /// </summary>
        internal static bool TryCapture(Camera xrCamera, out QualitySnapshot? result)
        {
            result = null;
            var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline
                .TryCast<UniversalRenderPipelineAsset>();
            if (pipeline == null)
                throw new InvalidOperationException("The active render pipeline is not URP.");
            var camera = xrCamera.GetComponent<UniversalAdditionalCameraData>();
            if (camera == null) throw new InvalidOperationException("The XR camera has no URP camera data.");
            var sceneSettings = FloraSceneSettings.Instance
                ?? throw new InvalidOperationException("The World has no Flora scene settings.");
            var flora = sceneSettings.GetGlobalDensitySettings();
            if (flora == null) throw new InvalidOperationException("The World has no Flora density settings.");
            if (!TryCaptureFloraTemplates(out var floraTemplates)) return false;
            // Enviro quality assets whose names start with Low, ignoring case, are the candidates
            // for each manager's low setting.
            var lowQualities = Resources.FindObjectsOfTypeAll<EnviroQuality>()
                .Where(quality => quality != null && quality.name.StartsWith("Low", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Each manager with quality settings is paired with the Low quality of the same
            // family: a default named "High Clouds" has family "Clouds" and picks "Low Clouds".
            // With no family match the first Low quality is used, and with none at all LowQuality
            // is null, so the Enviro toggle leaves that manager alone.
            var enviro = Resources.FindObjectsOfTypeAll<EnviroManagerBase>()
                .Where(manager => manager != null && manager.Quality?.Settings != null)
                .Select(manager => new EnviroState(manager, manager.Quality.Settings.defaultQuality,
                    lowQualities.FirstOrDefault(quality =>
                        QualityFamily(quality.name) == QualityFamily(manager.Quality.Settings.defaultQuality?.name)) ??
                    lowQualities.FirstOrDefault()))
                .ToList();
            // Single throws unless exactly one GrabGlassRendererFeature is loaded, so capture
            // needs exactly one.
            var glassFeature = Resources.FindObjectsOfTypeAll<GrabGlassRendererFeature>().Single();
            result = new QualitySnapshot
            {
                Pipeline = pipeline, GlassFeature = glassFeature,
                GlassActive = glassFeature.isActive,
                PipelineRenderScale = pipeline.renderScale, XrRenderScale = XRSettings.eyeTextureResolutionScale,
                MainShadowResolution = pipeline.mainLightShadowmapResolution,
                ShadowCascades = pipeline.shadowCascadeCount,
                SoftShadows = pipeline.supportsSoftShadows,
                CameraData = camera, PostProcessing = camera.renderPostProcessing,
                AntialiasingQuality = camera.antialiasingQuality,
                SsaoFeatures = Resources.FindObjectsOfTypeAll<ScreenSpaceAmbientOcclusion>()
                    .Where(feature => feature != null)
                    .Select(feature => new RendererFeatureState(feature, feature.isActive)).ToList(),
                Water = Resources.FindObjectsOfTypeAll<WaterRenderer>().Where(water => water != null)
                    .Select(water => new WaterState(water, water.LodLevels, water.LodResolution,
                        water.GeometryDownSampleFactor)).ToList(),
                Enviro = enviro,
                FloraDensity = flora, FloraDensityValue = flora.GlobalDensity.value,
                FloraDensityOverride = flora.GlobalDensity.overrideState,
                LodBias = QualitySettings.lodBias,
                FloraTemplates = floraTemplates,
            };
            return true;
        }

        /// <summary>
        /// Returns the text after the first space, so "Low Clouds" gives "Clouds". A null, blank or
        /// space-free name gives an empty string, which puts all such names in one shared family.
        /// </summary>
        private static string QualityFamily(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            var start = name.IndexOf(' ');
            return start < 0 ? string.Empty : name[(start + 1)..];
        }
    }

    private sealed class RendererFeatureState
    {
        internal readonly ScreenSpaceAmbientOcclusion Feature;
        internal readonly bool Active;
        internal RendererFeatureState(ScreenSpaceAmbientOcclusion feature, bool active)
        { Feature = feature; Active = active; }
    }

    private sealed class WaterState
    {
        internal readonly WaterRenderer Water;
        internal readonly int LodLevels, LodResolution, GeometryDownsample;
        internal WaterState(WaterRenderer water, int lodLevels, int lodResolution, int geometryDownsample)
        { Water = water; LodLevels = lodLevels; LodResolution = lodResolution; GeometryDownsample = geometryDownsample; }
    }

    private sealed class EnviroState
    {
        internal readonly EnviroManagerBase Manager;
        internal readonly EnviroQuality DefaultQuality;
        internal readonly EnviroQuality LowQuality;
        internal EnviroState(EnviroManagerBase manager, EnviroQuality defaultQuality, EnviroQuality lowQuality)
        { Manager = manager; DefaultQuality = defaultQuality; LowQuality = lowQuality; }
    }

    private sealed class FloraTemplateState
    {
        /// <summary>
        /// Boxed MA.Flora.TemplateIndex with its Index already set, passed back to the reflected
        /// property to read or write that one template's shadow distance.
        /// </summary>
        internal readonly object TemplateIndex;
        internal readonly PropertyInfo ShadowDistanceProperty;
        internal readonly float ShadowDistance;

        internal FloraTemplateState(object templateIndex, PropertyInfo shadowDistanceProperty,
            float shadowDistance)
        {
            TemplateIndex = templateIndex;
            ShadowDistanceProperty = shadowDistanceProperty;
            ShadowDistance = shadowDistance;
        }
    }

    /// <summary>
    /// Profile names for BeginProfile, parsed ignoring case. Preset combines the six per-system
    /// toggles listed before it. None changes nothing, so ending it only checks a plain restore
    /// round trip. Low and VeryLow change the global quality level.
    /// </summary>
    private enum QualityToggle
    {
        RenderScale, Shadows, PostProcessing, Crest, Enviro, Flora,
        Preset, None, Glass, Low, VeryLow
    }

    private static readonly PropertyInfo SoftShadowsProperty =
        AccessTools.Property(typeof(UniversalRenderPipelineAsset), "supportsSoftShadows");
    /// <summary>
    /// Ceilings for the Flora toggle: density and LOD bias are only ever lowered, never raised,
    /// while the template shadow distance is set outright.
    /// </summary>
    private const float LowFloraDensity = .5f;
    private const float LowLodBias = .75f;
    private const float LowFloraShadowDistance = 50f;
    /// <summary>
    /// Scales the captured pipeline render scale rather than replacing it.
    /// </summary>
    private const int ProfileRenderScalePercent = 75;

    /// <summary>
    /// Baseline shared by every method; it is null before a capture succeeds and after the world is
    /// left, and every profile call requires it.
    /// </summary>
    private static QualitySnapshot? snapshot;
    /// <summary>
    /// Name of the applied QualityToggle in its ToString form. RestoreAll reads it to decide
    /// whether the quality level must go back, so callers clear it only after restoring.
    /// </summary>
    private static string? activeProfileToggle;
    /// <summary>
    /// Quality level read by BeginProfile before applying a toggle; RestoreAll and AssertRestored
    /// both compare against it.
    /// </summary>
    private static int profileQualityLevel;
    /// <summary>
    /// Camera still waiting for a successful capture, cleared only once one succeeds.
    /// </summary>
    private static Camera? pendingCamera;
    private static float nextCaptureAttemptTime;

    /// <summary>
    /// Restores and drops any earlier world's baseline first, then waits at least one second of
    /// unscaled time before the first capture attempt.
    /// </summary>
    internal static void EnterWorld(Camera xrCamera)
    {
        ExitWorld();
        pendingCamera = xrCamera;
        nextCaptureAttemptTime = Time.unscaledTime + 1f;
    }

    internal static void UpdatePending()
    {
        // Returns at once when a baseline exists, no camera is pending or the retry time has not
        // yet come.
        if (snapshot != null || pendingCamera == null || Time.unscaledTime < nextCaptureAttemptTime) return;
        // The next attempt is scheduled before trying, so a false result, or an exception thrown
        // out of TryCapture, waits another second.
        nextCaptureAttemptTime = Time.unscaledTime + 1f;
        if (!QualitySnapshot.TryCapture(pendingCamera, out snapshot)) return;
        // Keeping the camera until success lets retries continue while the Flora templates are not
        // yet readable.
        pendingCamera = null;
        VrLog.Info($"Captured quality baseline with {snapshot.FloraTemplates.Count} Flora shadow templates.");
    }

    internal static void ExitWorld()
    {
        // With no baseline there is nothing to restore, so only the pending camera and profile
        // name are cleared.
        if (snapshot == null)
        {
            pendingCamera = null;
            activeProfileToggle = null;
            return;
        }
        // The finally block clears state even when a restore step throws, so a failed restore is
        // not attempted again on the next exit.
        try { RestoreAll(); }
        finally
        {
            snapshot = null;
            pendingCamera = null;
            activeProfileToggle = null;
        }
    }

    internal static object BeginProfile(string toggle)
    {
        if (snapshot == null) throw new InvalidOperationException("A populated World XR rig is required for quality profiling.");
        if (activeProfileToggle != null) throw new InvalidOperationException("Quality profile " + activeProfileToggle + " is already active.");
        // Case-insensitive, so "renderscale" gives RenderScale; an unknown name throws before any
        // setting is touched.
        var id = Enum.Parse<QualityToggle>(toggle, true);
        // Runs while activeProfileToggle is still null, so it returns every captured setting to
        // baseline without touching the quality level.
        RestoreAll();
        // Recorded before Apply so that Low and VeryLow can later be undone and checked against
        // it.
        profileQualityLevel = QualitySettings.GetQualityLevel();
        activeProfileToggle = id.ToString();
        Apply(id);
        return Describe(id, "applied");
    }

    internal static object EndProfile()
    {
        if (snapshot == null || activeProfileToggle == null) throw new InvalidOperationException("No quality profile is active.");
        // The stored name came from ToString, so an exact, case-sensitive parse is enough.
        var id = Enum.Parse<QualityToggle>(activeProfileToggle);
        // Runs while the profile name is still set, which lets RestoreAll put the quality level
        // back after Low or VeryLow. If AssertRestored throws, the profile stays marked active.
        RestoreAll();
        AssertRestored();
        activeProfileToggle = null;
        return Describe(id, "restored");
    }

    /// <summary>
    /// Compares every live value with the snapshot, floats through Mathf.Approximately, and
    /// collects a readable name for each mismatch, so one exception reports every setting that
    /// failed to return.
    /// </summary>
    private static void AssertRestored()
    {
        var failures = new List<string>();
        if (QualitySettings.GetQualityLevel() != profileQualityLevel) failures.Add("quality level");
        if (!Mathf.Approximately(snapshot!.Pipeline.renderScale, snapshot.PipelineRenderScale))
            failures.Add("pipeline render scale");
        if (!Mathf.Approximately(XRSettings.eyeTextureResolutionScale, snapshot.XrRenderScale))
            failures.Add("XR render scale");
        if (snapshot.Pipeline.mainLightShadowmapResolution != snapshot.MainShadowResolution) failures.Add("main shadow resolution");
        if (snapshot.Pipeline.shadowCascadeCount != snapshot.ShadowCascades) failures.Add("shadow cascades");
        if (snapshot.Pipeline.supportsSoftShadows != snapshot.SoftShadows) failures.Add("soft shadows");
        if (snapshot.CameraData.renderPostProcessing != snapshot.PostProcessing) failures.Add("post processing");
        if (snapshot.CameraData.antialiasingQuality != snapshot.AntialiasingQuality)
            failures.Add("antialiasing quality");
        if (snapshot.SsaoFeatures.Any(value => value.Feature.isActive != value.Active)) failures.Add("SSAO feature state");
        if (snapshot.GlassFeature.isActive != snapshot.GlassActive) failures.Add("glass feature state");
        // Water renderers and Enviro managers that Unity has since destroyed compare equal to null
        // and are skipped rather than reported.
        if (snapshot.Water.Any(value => value.Water != null && (value.Water.LodResolution != value.LodResolution ||
            value.Water.LodLevels != value.LodLevels || value.Water.GeometryDownSampleFactor != value.GeometryDownsample)))
            failures.Add("Crest quality");
        if (snapshot.Enviro.Any(value => value.Manager != null &&
            value.Manager.Quality?.Settings?.defaultQuality != value.DefaultQuality))
            failures.Add("Enviro quality");
        if (!Mathf.Approximately(snapshot.FloraDensity.GlobalDensity.value, snapshot.FloraDensityValue) ||
            snapshot.FloraDensity.GlobalDensity.overrideState != snapshot.FloraDensityOverride)
            failures.Add("Flora density");
        if (!Mathf.Approximately(QualitySettings.lodBias, snapshot.LodBias)) failures.Add("LOD bias");
        if (snapshot.FloraTemplates.Any(value =>
            !Mathf.Approximately((float)value.ShadowDistanceProperty.GetValue(value.TemplateIndex), value.ShadowDistance)))
            failures.Add("Flora template shadow distance");
        if (failures.Count != 0)
            throw new InvalidOperationException("Quality profile restoration failed: " +
                string.Join(", ", failures) + ".");
    }

    private static void Apply(QualityToggle toggle)
    {
        switch (toggle)
        {
            case QualityToggle.Preset:
                // Recurses into RenderScale, Shadows, PostProcessing, Crest, Enviro and Flora in
                // enum order. Glass, None and the quality-level toggles are left out of the
                // preset.
                foreach (var nested in Enum.GetValues<QualityToggle>())
                {
                    if (nested is not QualityToggle.Preset and not (QualityToggle.None or QualityToggle.Glass
                        or QualityToggle.Low or QualityToggle.VeryLow))
                        Apply(nested);
                }
                break;
            case QualityToggle.Low:
                // Passes true as SetQualityLevel's second argument, so expensive changes are
                // applied too; RestoreAll uses the same flag when going back.
                QualitySettings.SetQualityLevel(1, true);
                break;
            case QualityToggle.VeryLow:
                QualitySettings.SetQualityLevel(0, true);
                break;
            case QualityToggle.Glass:
                snapshot!.GlassFeature.SetActive(false);
                break;
            case QualityToggle.RenderScale:
                ApplyRenderScale();
                break;
            case QualityToggle.Shadows:
                snapshot!.Pipeline.mainLightShadowmapResolution = 1024;
                snapshot.Pipeline.shadowCascadeCount = 2;
                SoftShadowsProperty.SetValue(snapshot.Pipeline, false);
                break;
            case QualityToggle.PostProcessing:
                snapshot!.CameraData.renderPostProcessing = false;
                snapshot.CameraData.antialiasingQuality = AntialiasingQuality.Low;
                foreach (var feature in snapshot.SsaoFeatures) feature.Feature.SetActive(false);
                break;
            case QualityToggle.Crest:
                foreach (var value in snapshot!.Water)
                {
                    // Caps are taken against the captured values: a resolution of 512 becomes 256
                    // while 128 stays 128, and a downsample factor of 2 becomes 4 while 8 stays 8.
                    value.Water.LodResolution = Math.Min(value.LodResolution, 256);
                    value.Water.LodLevels = Math.Min(value.LodLevels, 4);
                    value.Water.GeometryDownSampleFactor = Math.Max(value.GeometryDownsample, 4);
                }
                break;
            case QualityToggle.Enviro:
                foreach (var value in snapshot!.Enviro)
                {
                    // Managers without a matched Low quality keep their current default.
                    if (value.LowQuality != null)
                        value.Manager.Quality.Settings.defaultQuality = value.LowQuality;
                }
                break;
            case QualityToggle.Flora:
                // Turns the override on and lowers density to at most 0.5: 0.8 becomes 0.5 while
                // 0.3 stays. LOD bias is capped at 0.75 the same way.
                snapshot!.FloraDensity.GlobalDensity.overrideState = true;
                snapshot.FloraDensity.GlobalDensity.value = Math.Min(snapshot.FloraDensityValue, LowFloraDensity);
                QualitySettings.lodBias = Math.Min(snapshot.LodBias, LowLodBias);
                // Every captured shadow-casting template gets 50, whatever its baseline distance
                // was.
                foreach (var value in snapshot.FloraTemplates)
                    value.ShadowDistanceProperty.SetValue(value.TemplateIndex,
                        LowFloraShadowDistance);
                break;
        }
    }

    private static void ApplyRenderScale()
    {
        // A baseline of 1.0 gives 0.75, and 0.8 gives 0.6. The XR system receives that same value
        // here, while RestoreAll gives it the separately captured eye-texture scale.
        snapshot!.Pipeline.renderScale = snapshot.PipelineRenderScale * ProfileRenderScalePercent / 100f;
        XRSystem.SetRenderScale(snapshot.Pipeline.renderScale);
    }

    /// <summary>
    /// Writes every snapshot value back whichever toggle was applied, so this one routine undoes
    /// any profile, including Preset's combination.
    /// </summary>
    private static void RestoreAll()
    {
        // Profiles other than Low and VeryLow never change the quality level, so it is left alone
        // for them.
        if (activeProfileToggle is "Low" or "VeryLow") QualitySettings.SetQualityLevel(profileQualityLevel, true);
        snapshot!.Pipeline.renderScale = snapshot.PipelineRenderScale;
        XRSystem.SetRenderScale(snapshot.XrRenderScale);
        snapshot.Pipeline.mainLightShadowmapResolution = snapshot.MainShadowResolution;
        snapshot.Pipeline.shadowCascadeCount = snapshot.ShadowCascades;
        SoftShadowsProperty.SetValue(snapshot.Pipeline, snapshot.SoftShadows);
        snapshot.CameraData.renderPostProcessing = snapshot.PostProcessing;
        snapshot.CameraData.antialiasingQuality = snapshot.AntialiasingQuality;
        foreach (var feature in snapshot.SsaoFeatures) feature.Feature.SetActive(feature.Active);
        snapshot.GlassFeature.SetActive(snapshot.GlassActive);
        foreach (var value in snapshot.Water)
        {
            if (value.Water == null) continue;
            value.Water.LodResolution = value.LodResolution;
            value.Water.LodLevels = value.LodLevels;
            value.Water.GeometryDownSampleFactor = value.GeometryDownsample;
        }
        foreach (var value in snapshot.Enviro)
        {
            if (value.Manager != null && value.Manager.Quality?.Settings != null)
                value.Manager.Quality.Settings.defaultQuality = value.DefaultQuality;
        }
        snapshot.FloraDensity.GlobalDensity.value = snapshot.FloraDensityValue;
        snapshot.FloraDensity.GlobalDensity.overrideState = snapshot.FloraDensityOverride;
        QualitySettings.lodBias = snapshot.LodBias;
        foreach (var value in snapshot.FloraTemplates)
            value.ShadowDistanceProperty.SetValue(value.TemplateIndex, value.ShadowDistance);
    }

    /// <summary>
    /// Builds an anonymous result with the toggle name, the state word, and live values beside the
    /// stored baseline ones. Min and Max over the Flora templates always have elements, because a
    /// capture succeeds only with at least one template.
    /// </summary>
    private static object Describe(QualityToggle toggle, string state) => new
    {
        toggle = toggle.ToString(),
        state,
        qualityLevel = QualitySettings.GetQualityLevel(),
        pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline.name,
        glassActive = snapshot!.GlassFeature.isActive,
        baselineGlassActive = snapshot.GlassActive,
        xrRenderScale = XRSettings.eyeTextureResolutionScale,
        pipelineRenderScale = snapshot.Pipeline.renderScale,
        baselinePipelineRenderScale = snapshot.PipelineRenderScale,
        shadowResolution = snapshot.Pipeline.mainLightShadowmapResolution,
        shadowCascades = snapshot.Pipeline.shadowCascadeCount,
        softShadows = snapshot.Pipeline.supportsSoftShadows,
        postProcessing = snapshot.CameraData.renderPostProcessing,
        antialiasing = snapshot.CameraData.antialiasing.ToString(),
        antialiasingQuality = snapshot.CameraData.antialiasingQuality.ToString(),
        crest = snapshot.Water.Select(value =>
            new { value.Water.LodResolution, value.Water.LodLevels,
                value.Water.GeometryDownSampleFactor }).ToArray(),
        enviro = snapshot.Enviro.Select(value => value.Manager.Quality?.Settings?.defaultQuality?.name).ToArray(),
        floraDensity = snapshot.FloraDensity.GlobalDensity.value,
        lodBias = QualitySettings.lodBias,
        floraShadowMinimum = snapshot.FloraTemplates.Min(value =>
            (float)value.ShadowDistanceProperty.GetValue(value.TemplateIndex)),
        floraShadowMaximum = snapshot.FloraTemplates.Max(value =>
            (float)value.ShadowDistanceProperty.GetValue(value.TemplateIndex)),
        floraTemplateCount = snapshot.FloraTemplates.Count,
    };

    /// <summary>
    /// Follows the pointer from the Flora instance manager's GetUnsafePtr to native structures,
    /// walks a bitmask of template indices and records the shadow distance of each set template
    /// that casts shadows. Returns false, so the caller retries, when a pointer is zero, the count
    /// is zero, the mask is too short or no template casts shadows. Throws when a required member
    /// is missing or the count falls outside 0 to 65536.
    /// </summary>
    private static unsafe bool TryCaptureFloraTemplates(out List<FloraTemplateState> result)
    {
        result = null!;
        var system = FloraSystem.Instance;
        var type = typeof(FloraSystem);
        // The getter is looked up as a method with non-public flags, so it is found even when the
        // accessor is not public.
        var instanceManagerProperty = type.GetMethod("get_InstanceManager",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            ?? throw new InvalidOperationException("Could not resolve FloraSystem.InstanceManager.");
        var instanceManager = instanceManagerProperty.Invoke(system, null)!;
        var unsafePointerMethod = instanceManager.GetType().GetMethod("GetUnsafePtr",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            ?? throw new InvalidOperationException("Flora InstanceManager does not expose GetUnsafePtr().");
        // Fixed byte offsets for the reads below. The first leads from the manager structure to a
        // second structure, the next two give that structure's template count and mask array, and
        // the last two give the mask pointer and word count inside that array.
        const int flagsOffset = 616, countOffset = 24, bitmasksOffset = 56;
        const int bitmasksPointerOffset = 0, bitmasksCountOffset = 8;
        // Calling a pointer-returning method through reflection yields a boxed Pointer, which
        // Pointer.Unbox turns back into an address.
        var structure = (IntPtr)Pointer.Unbox(unsafePointerMethod.Invoke(instanceManager, null));
        var flags = Marshal.ReadIntPtr(structure, flagsOffset);
        if (flags == IntPtr.Zero) return false;
        var count = Marshal.ReadInt32(flags, countOffset);
        var maskArray = Marshal.ReadIntPtr(flags, bitmasksOffset);
        if (count is < 0 or > 65_536)
            throw new InvalidOperationException("The installed Flora TemplateManager layout changed.");
        if (count == 0 || maskArray == IntPtr.Zero) return false;
        var nativeMasks = Marshal.ReadIntPtr(maskArray, bitmasksPointerOffset);
        var maskCount = Marshal.ReadInt32(maskArray, bitmasksCountOffset);
        // The mask needs one 64-bit word per 64 templates, rounded up: a count of 100 needs 2
        // words, and fewer means some bits could not be read.
        if (nativeMasks == IntPtr.Zero || maskCount < (count + 63) / 64) return false;
        var templateIndexType = type.Assembly.GetType("MA.Flora.TemplateIndex", true)!;
        var indexField = templateIndexType.GetField("Index")
            ?? throw new InvalidOperationException("The installed Flora TemplateIndex.Index contract changed.");
        var shadowCastersProperty = templateIndexType.GetProperty("HasShadowCasters")
            ?? throw new InvalidOperationException("The installed Flora TemplateIndex.HasShadowCasters contract changed.");
        var shadowDistanceProperty = templateIndexType.GetProperty("MaxShadowDistance")
            ?? throw new InvalidOperationException("The installed Flora TemplateIndex.MaxShadowDistance contract changed.");
        if (!shadowDistanceProperty.CanWrite)
            throw new InvalidOperationException("Flora template shadow distance is not writable.");
        result = new List<FloraTemplateState>();
        for (var index = 0; index < count; index++)
        {
            // For template index 70, this reads the word at byte 8 (70 / 64 * 8) and tests bit 6
            // (70 % 64); a clear bit skips the index.
            var word = Marshal.ReadInt64(nativeMasks, index / 64 * 8);
            if ((word & 1L << (index % 64)) == 0) continue;
            // Each template gets its own boxed TemplateIndex, because each FloraTemplateState
            // keeps its instance to read and write later.
            var templateIndex = Activator.CreateInstance(templateIndexType)!;
            indexField.SetValue(templateIndex, index);
            // Templates without shadow casters are not recorded, so the Flora toggle and restore
            // never touch them.
            if (!(bool)shadowCastersProperty.GetValue(templateIndex)) continue;
            result.Add(new FloraTemplateState(templateIndex, shadowDistanceProperty,
                (float)shadowDistanceProperty.GetValue(templateIndex)));
        }
        return result.Count != 0;
    }
}
