/*
 * The renderer's start and stop, and the XR camera set-up it runs every frame. Initialize opens the
 * OpenVR client, hooks UpdateCameraBeforeRender to URP's beginCameraRendering and creates the
 * menu sky that CreateRig shows behind menus. Shutdown tears down the rig and undoes each of those
 * steps that actually ran, so it is safe after a partial start and when called twice.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace BigWalkVR;

internal sealed partial class VrRenderer
{
    internal void Initialize()
    {
        openVr.Initialize();
        beforeRenderCallback = new Action<ScriptableRenderContext, Camera>(UpdateCameraBeforeRender);
        RenderPipelineManager.beginCameraRendering += beforeRenderCallback;
        // A dim procedural sky without a sun; if the shader is not in the build the menus show
        // over the camera's background instead.
        menuSkyShader = Shader.Find("Skybox/Procedural");
        if (menuSkyShader != null)
        {
            menuSkyMaterial = new Material(menuSkyShader) { name = "BigWalkVR Menu Sky", hideFlags = HideFlags.HideAndDontSave };
            menuSkyMaterial.SetColor("_SkyTint", new Color(0.32f, 0.4f, 0.55f, 1f));
            menuSkyMaterial.SetColor("_GroundColor", new Color(0.1f, 0.11f, 0.14f, 1f));
            menuSkyMaterial.SetFloat("_SunSize", 0f);
            menuSkyMaterial.SetFloat("_Exposure", 0.8f);
        }
        else VrLog.Warning("Menu sky shader Skybox/Procedural not found; menus use the camera background.");
        VrLog.Info($"VR renderer initialized; vertical field of view {openVr.VerticalFieldOfView:F1} degrees.");
    }

    internal void Shutdown()
    {
        // DestroyRig restores the game camera, skybox and menus, and is safe without a rig.
        DestroyRig();
        if (beforeRenderCallback != null)
        {
            RenderPipelineManager.beginCameraRendering -= beforeRenderCallback;
            beforeRenderCallback = null;
        }
        if (menuSkyMaterial != null) UnityEngine.Object.Destroy(menuSkyMaterial);
        menuSkyMaterial = null;
        menuSkyShader = null;
        stereoShaderState.Shutdown();
        // OpenVrClient.Shutdown does nothing unless its Initialize succeeded.
        openVr.Shutdown();
    }

    internal void ConfigureXrCamera(Vector3 headPosition, Quaternion headRotation)
    {
        xrCamera.CopyFrom(sourceCamera);
        xrCamera.transform.SetLocalPositionAndRotation(headPosition, headRotation);
        xrCamera.targetTexture = null;
        xrCamera.cullingMask |= VrViewTakeover.OverlayLayerMask | CameraCapture.MenuCullingMask;
        if (!CameraCapture.IsWorld)
        {
            xrCamera.clearFlags = CameraClearFlags.Skybox;
        }
        xrCamera.fieldOfView = openVr.VerticalFieldOfView;
        xrCamera.nearClipPlane = 0.01f;
        xrCamera.enabled = true;
    }
}
