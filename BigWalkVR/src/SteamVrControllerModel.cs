/*
 * Shows one controller's SteamVR render model under the rig. While shown and not yet built, each
 * Update polls OpenVrClient once: a pending model is polled again on the next call, a negative
 * result is kept in LoadError and stops the polling, and a ready model is built into a mesh object
 * on layer 31 (always drawn by the XR camera). The model's vertices are mirrored from OpenVR's
 * right-handed space to Unity's, with the triangle winding reversed to match. ApplyTrackedPose
 * moves the object to the controller's render pose in rig space. Destroy removes the object, mesh,
 * texture and material; the loaded data is kept, so a later Update rebuilds without loading again.
 */
using UnityEngine;

namespace BigWalkVR;

internal sealed class SteamVrControllerModel
{
    /// <summary>
    /// Objects on this layer are drawn by the XR camera, whose culling mask always includes it.
    /// </summary>
    private const int ModelLayer = 31;

    private readonly OpenVrClient openVr;
    private readonly TrackedControllerRole role;
    private readonly string objectName;
    private ControllerRenderModelData? data;
    private GameObject? root;
    private Mesh? mesh;
    private Texture2D? texture;
    private Material? material;

    internal SteamVrControllerModel(OpenVrClient openVr, TrackedControllerRole role, string objectName)
    {
        this.openVr = openVr;
        this.role = role;
        this.objectName = objectName;
    }

    internal bool IsReady => root != null;

    /// <summary>
    /// The negative render-model error from the native poll, or 0 while loading or loaded.
    /// </summary>
    internal int LoadError { get; private set; }

    internal Transform? Transform => root == null ? null : root.transform;

    /// <summary>
    /// A null rig only hides; building needs a rig to parent the model to.
    /// </summary>
    internal void Update(bool visible, Transform? rig)
    {
        if (visible && root == null && rig != null && LoadError == 0)
        {
            if (data == null && !openVr.TryLoadControllerRenderModel(role, out data, out var error))
            {
                LoadError = error;
                return;
            }
            Build(rig);
        }
        if (root == null) return;
        if (rig != null && root.transform.parent != rig) root.transform.SetParent(rig, false);
        root.SetActive(visible);
    }

    /// <summary>
    /// Returns whether the controller's render pose is valid. An invalid pose leaves the model where
    /// it was, and hides it only when hideWhenUntracked is set.
    /// </summary>
    internal bool ApplyTrackedPose(bool hideWhenUntracked)
    {
        if (root == null) return false;
        var pose = openVr.GetControllerRenderPose(role);
        if (pose.PoseIsValid)
            root.transform.SetLocalPositionAndRotation(
                VrRenderer.GetPosition(pose.DeviceToAbsoluteTracking),
                VrRenderer.GetRotation(pose.DeviceToAbsoluteTracking));
        if (hideWhenUntracked) root.SetActive(pose.PoseIsValid);
        return pose.PoseIsValid;
    }

    internal void Destroy()
    {
        if (root != null) Object.Destroy(root);
        if (mesh != null) Object.Destroy(mesh);
        if (material != null) Object.Destroy(material);
        if (texture != null) Object.Destroy(texture);
        root = null;
        mesh = null;
        material = null;
        texture = null;
        LoadError = 0;
    }

    private void Build(Transform rig)
    {
        var vertices = new Vector3[data!.Vertices.Length];
        var normals = new Vector3[vertices.Length];
        var uv = new Vector2[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            var vertex = data.Vertices[i];
            vertices[i] = new Vector3(vertex.PositionX, vertex.PositionY, -vertex.PositionZ);
            normals[i] = new Vector3(vertex.NormalX, vertex.NormalY, -vertex.NormalZ);
            uv[i] = new Vector2(vertex.U, vertex.V);
        }
        var triangles = new int[data.Indices.Length];
        for (var i = 0; i + 2 < triangles.Length; i += 3)
        {
            triangles[i] = data.Indices[i + 2];
            triangles[i + 1] = data.Indices[i + 1];
            triangles[i + 2] = data.Indices[i];
        }
        mesh = new Mesh { name = objectName };
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        // OpenVR's first texture row pairs with v = 0, as Unity's first row does, so rows are
        // loaded in their given order.
        texture = new Texture2D(data.TextureWidth, data.TextureHeight, TextureFormat.RGBA32, false, false);
        texture.LoadRawTextureData(data.Texture);
        texture.Apply(false, false);
        material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { mainTexture = texture };
        root = new GameObject(objectName) { layer = ModelLayer };
        root.transform.SetParent(rig, false);
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        root.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
}
