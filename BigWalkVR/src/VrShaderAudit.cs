/*
 * Audits the scene's shaders in two steps that share static state. WriteInventory reports every
 * renderer, groups particle renderers by material signature and keeps one representative per group
 * in sources. CreateEffect clones the representative chosen by SelectedEffect onto layer 29,
 * freezes it at EffectTime, computes a camera pose and keeps a summary in ProbeState. WriteProbe
 * saves that summary only when the player camera culls everything but layer 29. WriteInventory
 * must run before CreateEffect, and CreateEffect before WriteProbe.
 */
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace BigWalkVR;

public static class VrShaderAudit
{
    /// <summary>
    /// One representative per particle group, in the same order as the effect indexes written by
    /// WriteInventory; null until it runs.
    /// </summary>
    private static ParticleSystemRenderer[] sources;
    public static int SelectedEffect { get; set; }
    public static float EffectTime { get; set; }
    public static object ProbeState { get; private set; }

    /// <summary>
    /// Walks up the parents to the root, so a child Smoke under FX gives /FX/Smoke; the scene name
    /// is not part of the path.
    /// </summary>
    static string PathOf(Transform transform)
    {
        var path = transform.name;
        while (transform.parent != null)
        {
            transform = transform.parent;
            path = transform.name + "/" + path;
        }
        return "/" + path;
    }

    /// <summary>
    /// Shader name, material name, sorted keywords and render mode joined with |; sorting makes
    /// keyword order irrelevant, and a non-null sharedMaterial is required.
    /// </summary>
    static string Key(ParticleSystemRenderer renderer)
    {
        var material = renderer.sharedMaterial;
        return string.Join("|", material.shader.name, material.name,
            string.Join(",", material.shaderKeywords.OrderBy(k => k)), renderer.renderMode);
    }

    public static int WriteInventory(string path)
    {
        var renderers = Resources.FindObjectsOfTypeAll<Renderer>();
        // Stops before writing anything if a renderer already uses layer 29, because the capture
        // and the probe check count on that layer holding only the clone.
        if (renderers.Any(r => r.gameObject.layer == 29))
            throw new System.InvalidOperationException("Shader audit layer is occupied.");
        // Renderers without a material are dropped, and ordering by key keeps effect indexes
        // stable for the same scene contents.
        var particleGroups = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>()
            .Where(r => r.sharedMaterial != null)
            .GroupBy(Key)
            .OrderBy(g => g.Key)
            .ToArray();
        // Picks the first member by name and then by path, so repeated runs choose the same
        // object; entry i matches group i.
        sources = particleGroups.Select(g => g.OrderBy(r => r.name).ThenBy(r => PathOf(r.transform)).First()).ToArray();
        var rendererCases = renderers.Select(r => new {
            path = PathOf(r.transform),
            scene = r.gameObject.scene.name,
            active = r.gameObject.activeInHierarchy,
            materials = r.sharedMaterials.Where(m => m != null).Select(m => new {
                name = m.name, shader = m.shader.name, keywords = m.shaderKeywords.ToArray(), instance = m.GetInstanceID()
            }).ToArray()
        }).ToArray();
        // Labels are zero-padded, so index 7 becomes Effect007; owners lists each distinct path
        // sharing this signature.
        var effects = particleGroups.Select((group, index) => new {
            index,
            label = $"Effect{index:D3}",
            key = group.Key,
            source = PathOf(sources[index].transform),
            shader = sources[index].sharedMaterial.shader.name,
            material = sources[index].sharedMaterial.name,
            owners = group.Select(r => PathOf(r.transform)).Distinct().OrderBy(p => p).ToArray()
        }).ToArray();
        File.WriteAllText(path, JsonSerializer.Serialize(
            new { schemaVersion = 1, owners = rendererCases, cases = effects }));
        VrLog.Info($"Shader audit indexed {rendererCases.Length} renderer owners and {effects.Length} particle material cases.");
        // The returned count bounds SelectedEffect, from 0 to count minus one.
        return effects.Length;
    }

    /// <summary>
    /// Requires WriteInventory first and a SelectedEffect within its count; the returned clone owns
    /// the backdrop as well.
    /// </summary>
    public static GameObject CreateEffect(Vector3 origin, Quaternion heading,
        Material backdropMaterial, out Vector3 cameraPosition, out Quaternion cameraRotation)
    {
        var source = sources[SelectedEffect];
        VrLog.Info("Shader effect clone: " + source.name + ".");
        var clone = UnityEngine.Object.Instantiate(source.gameObject);
        clone.name = "BigWalkVR Shader Effect Capture";
        // Puts the clone 500 units above the origin and copies the source's world scale, since the
        // clone has no parent.
        clone.transform.SetPositionAndRotation(origin + Vector3.up * 500f, heading);
        clone.transform.localScale = source.transform.lossyScale;
        // Every child moves to layer 29 and all scripts are disabled, so game behaviours cannot
        // alter the frozen effect.
        foreach (var transform in clone.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 29;
        foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
        clone.SetActive(true);
        var systems = clone.GetComponentsInChildren<ParticleSystem>(true);
        // Seeds 11, 12, 13 and so on, one per system, make each capture repeat exactly. A system that
        // played on awake is stopped first, since Unity refuses seed changes while one plays.
        uint seed = 11;
        foreach (var system in systems) { system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); system.useAutoRandomSeed = false; system.randomSeed = seed++; }
        var root = clone.GetComponent<ParticleSystem>();
        // Restarts at time zero, emits 16 particles from the root, advances to EffectTime without
        // restarting, then pauses the children too.
        root.Simulate(0f, true, true, true);
        root.Emit(16);
        root.Simulate(EffectTime, true, false, true);
        root.Pause(true);
        VrLog.Info("Shader effect simulation complete.");
        // Starts as a unit box at the clone and grows with each system holding particles, so an
        // empty effect still yields that box.
        var bounds = new Bounds(clone.transform.position, Vector3.one);
        var activeParticles = systems.Sum(system => system.particleCount);
        foreach (var system in systems.Where(system => system.particleCount > 0))
            bounds.Encapsulate(system.GetComponent<ParticleSystemRenderer>().bounds);
        cameraRotation = heading * Quaternion.Euler(15f, 0f, 0f);
        // Pitched 15 degrees from heading and backed off twice the extent, at least 3; a unit box
        // has extent about 0.87, giving distance 3.
        cameraPosition = bounds.center - cameraRotation * Vector3.forward * Mathf.Max(3f, bounds.extents.magnitude * 2f);
        var backdrop = GameObject.CreatePrimitive(PrimitiveType.Cube);
        backdrop.name = "BigWalkVR Shader Depth Backdrop";
        backdrop.layer = 29;
        // The wall sits beyond the effect along heading, at least 2 units away, scaled 30 by 30 by
        // 0.1 times the extent with factor at least 1, and parented so it goes with the clone.
        backdrop.transform.SetPositionAndRotation(bounds.center + heading * Vector3.forward * Mathf.Max(2f, bounds.extents.magnitude), heading);
        backdrop.transform.localScale = new Vector3(30f, 30f, .1f) * Mathf.Max(1f, bounds.extents.magnitude);
        backdrop.transform.SetParent(clone.transform, true);
        backdrop.GetComponent<MeshRenderer>().sharedMaterial = backdropMaterial;
        UnityEngine.Object.Destroy(backdrop.GetComponent<Collider>());
        ProbeState = new { index = SelectedEffect, time = EffectTime, source = PathOf(source.transform),
            key = Key(source), isolationLayer = 29,
            shader = sources[SelectedEffect].sharedMaterial.shader.name,
            material = sources[SelectedEffect].sharedMaterial.name, particleCount = activeParticles,
            systems = systems.Select(p => new { name = p.name, count = p.particleCount }).ToArray() };
        VrLog.Info($"Shader effect {SelectedEffect} at {EffectTime}: {activeParticles} particles, {sources[SelectedEffect].sharedMaterial.shader.name}.");
        return clone;
    }

    public static void WriteProbe(string path)
    {
        var camera = WorldManager.localPlayerCharacter.cameraMinder.playerCameraReferences.playerCamera;
        // The probe is written only while the camera renders layer 29 alone.
        if (camera.cullingMask != 1 << 29)
            throw new System.InvalidOperationException("Shader effect camera is not isolated.");
        File.WriteAllText(path, JsonSerializer.Serialize(ProbeState));
    }
}
