/*
 * Loads a shader by asset name from the bundle file beside the plugin assembly, then unloads the
 * bundle while keeping the loaded shader.
 */
using System.IO;
using UnityEngine;

namespace BigWalkVR;

internal static class VrShaderAssets
{
    internal static Shader Load(string assetName)
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(VrShaderAssets).Assembly.Location)!, "bigwalkvr_binocular_lens");
        var bundle = AssetBundle.LoadFromFile(path);
        var shader = bundle.LoadAsset<Shader>(assetName);
        bundle.Unload(false);
        return shader;
    }
}
