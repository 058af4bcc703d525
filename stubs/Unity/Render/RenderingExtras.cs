/*
 * Stand-in for the render-graph and XR pieces of Unity's scriptable render pipeline core that the
 * plug-in touches: RasterCommandBuffer (records into a CommandBuffer) and XRSystem (the occlusion
 * mesh material and the XR render scale).
 */
using System;
using UnityEngine.Rendering;
using UnityEngine.XR;

namespace UnityEngine.Rendering
{
    public partial class RasterCommandBuffer
    {
        internal readonly CommandBuffer buffer;

        internal RasterCommandBuffer(CommandBuffer buffer)
        {
            this.buffer = buffer;
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => buffer.SetViewProjectionMatrices(view, proj);

        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) =>
            buffer.IssuePluginEventAndData(callback, eventID, data);
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public static partial class XRSystem
    {
        public static Material s_OcclusionMeshMaterial;

        // Scales every XR display's render targets, which is what XRSettings.eyeTextureResolutionScale reads.
        public static void SetRenderScale(float renderScale) => XRSettings.eyeTextureResolutionScale = renderScale;
    }
}
