/*
 * Stand-in for the members of UnityEngine's Mesh and Texture2D that the controller render model
 * (SteamVrControllerModel) uses beyond the others: per-vertex normals, and raw RGBA32 pixel data
 * loaded row by row from the bottom.
 */
namespace UnityEngine
{
    public partial class Mesh
    {
        public Vector3[] normals { get; set; } = new Vector3[0];
    }

    public partial class Texture2D
    {
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < pixels.Length * 4)
                throw new System.ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
    }
}
