/*
 * Prepares per-frame stereo data for one camera by reading both eyes from the XR provider and
 * queuing a native plugin packet through a command buffer. Update fills the shared buffers: eye
 * matrices, clip remaps, and rotated eye offsets. It then records itself in the static
 * preparedState for that camera and frame. BindInputMatrices, SelectTargetOrientation and
 * TryGetScreenToWorld act only while that record matches the current frame, so Update must run
 * first each frame. GetMonoProjection builds a symmetric culling frustum that encloses both eyes.
 * InitializeMode must run before construction, because each instance captures IsRequested once.
 */
using System;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace BigWalkVR;

internal sealed class VrStereoShaderState
{
    /// <summary>
    /// Captured at construction, so later changes to IsRequested do not affect this instance.
    /// </summary>
    private readonly bool enabled = IsRequested;
    private readonly float[] projectionValues = new float[16];
    private readonly float[] poseValues = new float[7];
    /// <summary>
    /// Two row-major 4x4 matrices: right eye in 0–15, left eye in 16–31.
    /// </summary>
    private readonly float[] remapValues = new float[32];
    /// <summary>
    /// Indices 3 and 7 are never written and stay zero.
    /// </summary>
    private readonly float[] cameraOffsets = new float[8]; // vec4 + vec4 (W padding)
    /// <summary>
    /// Three transposed pairs (left, then right): world-to-eye-view in 0–31, GPU clip from world in
    /// 32–63, and world from GPU clip in 64–95.
    /// </summary>
    private readonly float[] eyeMatrices = new float[96];
    private readonly float[] unflippedRemapValues = new float[32];
    private readonly float[] unflippedEyeMatrices = new float[96];
    /// <summary>
    /// Shared by the static helpers; it points at the last instance whose Update read both eyes.
    /// </summary>
    private static VrStereoShaderState? preparedState;
    private Camera? preparedCamera;
    /// <summary>
    /// A value of -1 marks no valid preparation; otherwise it is compared with Time.frameCount.
    /// </summary>
    private int preparedFrame = -1;
    private Matrix4x4 leftInverseViewProjection;
    private Matrix4x4 rightInverseViewProjection;
    private Matrix4x4 inputView;
    private Matrix4x4 inputProjection;
    private CommandBuffer? upload;
    private IntPtr renderEvent;
    /// <summary>
    /// The last uploaded right and left remaps, kept for change detection.
    /// </summary>
    private Matrix4x4 previousRight;
    private Matrix4x4 previousLeft;
    private bool initialized;

    internal static bool IsRequested { get; private set; }

    internal static void InitializeMode()
    {
        var args = Environment.GetCommandLineArgs();
        // All three must hold: the launch flag, the environment variable set exactly to "spi", and
        // GPU support for selecting the layer from the vertex shader.
        IsRequested = BigWalkVrLaunch.IsSpiRoutingRequested(args) &&
                      Environment.GetEnvironmentVariable("BIGWALKVR_RENDER_MODE") == "spi" &&
                      SystemInfo.supportsRenderTargetArrayIndexFromVertexShader;
        VrLog.Info(IsRequested
            ? "Rendering mode: single pass instanced."
            : "Rendering mode: multipass or explicit SPI diagnostic.");
    }

    internal void Update(Camera camera, ScriptableRenderContext context)
    {
        if (!enabled)
            return;
        // If either eye fails, the frame is marked unprepared so the static helpers skip it this
        // frame.
        if (!ReadEye(0, camera, out var left, out var leftOffset) ||
            !ReadEye(1, camera, out var right, out var rightOffset))
        {
            preparedFrame = -1;
            return;
        }

        preparedCamera = camera;
        preparedFrame = Time.frameCount;
        preparedState = this;
        // Only the rotation is applied, so the offsets become world-oriented directions relative
        // to the camera position.
        var rotation = camera.transform.rotation;
        leftOffset = rotation * leftOffset;
        rightOffset = rotation * rightOffset;
        cameraOffsets[0] = leftOffset.x; cameraOffsets[1] = leftOffset.y; cameraOffsets[2] = leftOffset.z;
        cameraOffsets[4] = rightOffset.x; cameraOffsets[5] = rightOffset.y; cameraOffsets[6] = rightOffset.z;
        inputView = camera.worldToCameraMatrix;
        inputProjection = camera.projectionMatrix;

        // The Z scale is applied to points first, so backend takes +Z-forward camera space to GPU
        // clip space, and its inverse maps the camera's clip space back there.
        var backend = GL.GetGPUProjectionMatrix(inputProjection, true) * Matrix4x4.Scale(new Vector3(1, 1, -1)); // To NDC
        var inverse = backend.inverse;
        // Each product maps the camera's own clip space into that eye's clip space.
        var rightTransform = right * inverse; // Maps NDC back to view space to apply the real per-eye provider translation
        var leftTransform = left * inverse;
        // The first frame always counts as changed; after that, any element moving by more than
        // 1e-6 triggers a rewrite of remapValues.
        var changed = !initialized;
        for (var row = 0; row < 4; row++)
            for (var column = 0; column < 4; column++)
                changed |= Mathf.Abs(rightTransform[row, column] - previousRight[row, column]) > 0.000001f ||
                           Mathf.Abs(leftTransform[row, column] - previousLeft[row, column]) > 0.000001f;
        if (changed)
        {
            for (var row = 0; row < 4; row++)
                for (var column = 0; column < 4; column++)
                {
                    remapValues[row * 4 + column] = rightTransform[row, column];
                    remapValues[16 + row * 4 + column] = leftTransform[row, column];
                }

            previousRight = rightTransform;
            previousLeft = leftTransform;
        }

        // Player rigid pose and camera rotation changed this frame; queue only the small native per-frame bindings.
        if (upload is null)
        {
            upload = new() { name = "BigWalkVR eye constants" };
            renderEvent = GetSpiFrameRenderEvent();
        }
        // This step must follow ReadEye and the remap update, because it derives the Y-negated
        // copies from both buffers.
        StoreUnflipped();
        upload.Clear();
        // Each issue takes a new packet from the native pool; QueuePacket throws if the pool is
        // exhausted.
        upload.IssuePluginEventAndData(renderEvent, 0, QueuePacket(remapValues, eyeMatrices));
        context.ExecuteCommandBuffer(upload);
        // The identity control is set only once, on the first successful frame.
        if (!initialized)
        {
            SetSpiIdentityControl(0);
            VrLog.Info("Native SPI bilateral routing enabled with provider eye-local clip transform.");
        }
        initialized = true;
    }

    /// <summary>
    /// Restores the camera's own view and projection only when Update prepared this camera in this
    /// frame, then issues the packet for the target's orientation.
    /// </summary>
    internal static void BindInputMatrices(
        RasterCommandBuffer cmd,
        Camera camera,
        bool isTargetFlipped)
    {
        var state = preparedState;
        if (state is null || state.preparedCamera != camera || state.preparedFrame != Time.frameCount)
            return;
        cmd.SetViewProjectionMatrices(state.inputView, state.inputProjection);
        SelectTargetOrientation(cmd, isTargetFlipped);
    }

    /// <summary>
    /// Reuses the projectionValues and poseValues buffers and throws if either eye has no data. The
    /// result's half tangents are the largest needed over both eyes' corners.
    /// </summary>
    internal Matrix4x4 GetMonoProjection(float nearClip, float farClip)
    {
        // Culling is intentionally the union of both providers' exact asymmetric frusta. The per-eye frusta
        // remain exact in the depth-independent eye matrices used for VRS and SPI clip-space remapping.
        float horizontal = 0f, vertical = 0f;
        for (var eye = 0; eye < 2; eye++)
        {
            if (BigWalkVR_GetEyeRenderData(eye, nearClip, farClip, projectionValues, poseValues) == 0)
                throw new InvalidOperationException("The XR provider has no eye render data.");

            // Rigid eye translation/rotation cannot be represented by culling planes. Their zero-depth offset requires
            // an exact centre margin plus the rotation swing at the near plane; the exact matrices still provide the
            // true split once the camera has been transformed into either eye's local space.
            var rotation = new Quaternion(poseValues[3], poseValues[4], poseValues[5], poseValues[6]);
            // Each corner takes the tangent (m02 ± 1) / m00 horizontally and (m12 ± 1) / m11
            // vertically, at unit depth and rotated by the eye pose. For a symmetric eye (m00 = 1,
            // m02 = 0) the tangents are ±1. A 0.032 offset then adds 0.032 / 0.1 = 0.32 of margin.
            for (var corner = 0; corner < 4; corner++)
            {
                var eyeSpace = rotation * new Vector3(
                    (projectionValues[2] + (corner % 2 == 0 ? -1f : 1f)) / projectionValues[0],
                    (projectionValues[6] + (corner < 2 ? -1f : 1f)) / projectionValues[5],
                    1f);
                horizontal = Mathf.Max(horizontal, Mathf.Abs(eyeSpace.x) / eyeSpace.z + Mathf.Abs(poseValues[0]) / 0.1f);
                vertical = Mathf.Max(vertical, Mathf.Abs(eyeSpace.y) / eyeSpace.z + Mathf.Abs(poseValues[1]) / 0.1f);
            }
        }

        // Matrix4x4.Perspective intentionally produces a centered, opposed FOV.
        return Matrix4x4.Perspective(2f * Mathf.Atan(vertical) * Mathf.Rad2Deg, horizontal / vertical, nearClip, farClip);
    }
    /// <summary>
    /// Unlike BindInputMatrices, this checks only the frame, not the camera. Flipped targets get
    /// the buffers as built; other targets get the Y-negated copies.
    /// </summary>
    internal static void SelectTargetOrientation(RasterCommandBuffer cmd, bool isTargetFlipped)
    {
        var state = preparedState;
        if (state is null || state.preparedFrame != Time.frameCount)
            return;
        // XRGraphicsBlit rebinds its staging and final targets after the SPI start. Re-issue the same per-frame
        // packet as the target enters a flipped view; normal eyes retain their native clip transform.
        var packet = isTargetFlipped ? state.QueuePacket(state.remapValues, state.eyeMatrices) : state.QueuePacket(state.unflippedRemapValues, state.unflippedEyeMatrices);
        cmd.IssuePluginEventAndData(state.renderEvent, 0, packet);
    }
    /// <summary>
    /// Every packet carries the current cameraOffsets together with the chosen remap and matrix
    /// buffers.
    /// </summary>
    private IntPtr QueuePacket(float[] remaps, float[] matrices)
    {
        var packet = QueueSpiFrame(remaps, cameraOffsets, matrices);
        if (packet == IntPtr.Zero) throw new InvalidOperationException("The native SPI frame packet pool is exhausted.");
        return packet;
    }

    /// <summary>
    /// In the remaps, entries where exactly one of row or column is 1 are negated, which gives
    /// F·M·F with F = diag(1, −1, 1, 1). The eye matrices are stored transposed, so i % 4 == 1 in
    /// 32–63 negates clip Y output, and stored row 1 in 64–95 negates clip Y input.
    /// </summary>
    private void StoreUnflipped()
    {
        for (var i = 0; i < 32; i++)
        {
            var row = i % 16 / 4;
            var column = i % 4;
            unflippedRemapValues[i] = row == 1 != (column == 1) ? -remapValues[i] : remapValues[i];
        }
        for (var i = 0; i < 96; i++)
        {
            var negate = i >= 64 ? i % 16 / 4 == 1 : i >= 32 && i % 4 == 1;
            unflippedEyeMatrices[i] = negate ? -eyeMatrices[i] : eyeMatrices[i];
        }
    }

    /// <summary>
    /// The initialized flag is left set, so the identity control is not re-issued if Update runs
    /// again. A later Update creates a new buffer and fetches the render event again.
    /// </summary>
    internal void Shutdown()
    {
        if (preparedState == this)
            preparedState = null;
        preparedCamera = null;
        preparedFrame = -1;
        upload?.Release();
        upload = null;
    }

    /// <summary>
    /// Returns false with identity and zero outputs when the provider has no data. The pose is the
    /// eye's position and rotation in the camera's local space.
    /// </summary>
    private bool ReadEye(int eye, Camera camera, out Matrix4x4 viewProjection, out Vector3 eyeOffset)
    {
        viewProjection = Matrix4x4.identity;
        eyeOffset = Vector3.zero;
        if (BigWalkVR_GetEyeRenderData(eye, camera.nearClipPlane, camera.farClipPlane, projectionValues, poseValues) == 0)
            return false;

        var projection = new Matrix4x4();
        for (var row = 0; row < 4; row++)
            for (var column = 0; column < 4; column++)
                projection[row, column] = projectionValues[row * 4 + column];
        var rigid = Matrix4x4.TRS(
            new Vector3(poseValues[0], poseValues[1], poseValues[2]),
            new Quaternion(poseValues[3], poseValues[4], poseValues[5], poseValues[6]),
            Vector3.one);
        eyeOffset = new Vector3(poseValues[0], poseValues[1], poseValues[2]);
        // Flips Z so that eye space follows Unity's −Z-forward view convention that the projection
        // expects.
        var view = Matrix4x4.Scale(new Vector3(1, 1, -1)) * rigid.inverse;
        var gpu = GL.GetGPUProjectionMatrix(projection, true);
        viewProjection = gpu * view;
        var clipFromCameraLocal = view * camera.transform.worldToLocalMatrix;
        var clipFromCameraLocalGpu = gpu * clipFromCameraLocal;

        StoreMatrix(clipFromCameraLocal, eye * 16);
        StoreMatrix(clipFromCameraLocalGpu, 32 + eye * 16);

        // Chains camera local-to-world, the eye pose, the Z flip and the inverse GPU projection,
        // so GPU clip coordinates map back to world space.
        var inverse = camera.transform.localToWorldMatrix * rigid * Matrix4x4.Scale(new Vector3(1, 1, -1)) * gpu.inverse;
        if (eye == 0)
            leftInverseViewProjection = inverse;
        else
            rightInverseViewProjection = inverse;
        StoreMatrix(inverse, 64 + eye * 16);

        return true;
    }

    /// <summary>
    /// Valid only after Update prepared this camera this frame, and only for positive sizes.
    /// </summary>
    internal static bool TryGetScreenToWorld(Camera camera, int width, int height, out Matrix4x4 left, out Matrix4x4 right)
    {
        left = right = new Matrix4x4();
        var state = preparedState;
        if (state is null || state.preparedCamera != camera || state.preparedFrame != Time.frameCount ||
            width <= 0 || height <= 0)
            return false;

        // UI's pointer coordinates are top-left pixels, while Unity's NDC has bottom-left Y. The matrices are already
        // view-to-world, and inverse camera-relative clipping reproduces each provider's tracked world eye position.
        var screen = Matrix4x4.identity;
        // Maps top-left pixels to NDC. With a width of 1000, x = 0 maps to −1 and x = 1000 maps to
        // 1. With height h, y = 0 maps to 1 and y = h maps to −1, or the other way round where the
        // render-texture GPU projection behind the inverses flips Y. The results are homogeneous
        // and need a divide by w.
        var flipY = GL.GetGPUProjectionMatrix(Matrix4x4.identity, true).m11 < 0f ? -1f : 1f;
        screen.m00 = 2f / width;
        screen.m11 = -2f / height * flipY;
        screen.m03 = -1f;
        screen.m13 = flipY;
        left = state.leftInverseViewProjection * screen;
        right = state.rightInverseViewProjection * screen;
        return true;
    }

    /// <summary>
    /// Writes the transpose, so each stored block is column-major.
    /// </summary>
    private void StoreMatrix(Matrix4x4 matrix, int offset)
    {
        for (var row = 0; row < 4; row++)
            for (var column = 0; column < 4; column++)
                eyeMatrices[offset + row * 4 + column] = matrix[column, row]; // shader multiplies p * M
    }

    /// <summary>
    /// Fills 16 row-major projection floats, plus pose position xyz and quaternion xyzw. A return
    /// of 0 means no data.
    /// </summary>
    [DllImport("XRSDKOpenVR", CallingConvention = CallingConvention.StdCall)]
    private static extern int BigWalkVR_GetEyeRenderData(
        int eye,
        float nearClip,
        float farClip,
        [Out] float[] projection,
        [Out] float[] pose);

    /// <summary>
    /// Receives the 32 remap floats, 8 offsets and 96 matrix floats; a zero return means no packet
    /// was available.
    /// </summary>
    [DllImport("BigWalkVR.Native", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr QueueSpiFrame(
        [In] float[] matrix,
        [In] float[] offsets,
        [In] float[] matrices);

    [DllImport("BigWalkVR.Native", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetSpiFrameRenderEvent();

    [DllImport("BigWalkVR.Native", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetSpiIdentityControl(int enabled);
}
