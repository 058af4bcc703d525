/*
 * The world's landmarks as the plugin's capture poses look them up: a teleport point for each
 * landmark (music garden, gourd monument, map room, boardwalk), the buoy lamp with its cookie, the
 * torch prop by the intro walkway, the map room's nine lamps (some off), the balloon whose NoFog
 * material the interaction pose borrows, the flare gun's smoke effect and the lobby flare lamp,
 * the dream, and particle effects for the shader audit (two chimneys share one material).
 */
using UnityEngine;

namespace GameHost;

internal static partial class WorldScene
{
    static partial void BuildLandmarks()
    {
        var shaders = MenuScene.Bundle("landmark_shaders");
        Material Material(string name, string shader, params string[] keywords)
        {
            var material = new Material(shaders.LoadAsset<Shader>(shader)) { name = name };
            foreach (var keyword in keywords) material.EnableKeyword(keyword);
            return material;
        }
        GameObject Place(string name, Transform? parent, Vector3 position, float yaw = 0f)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            return child;
        }
        void Point(string name, Vector3 position, float yaw) => Place(name, null, position, yaw).AddComponent<TeleportPoint>().customName = name;
        ParticleSystem Effect(string name, Transform? parent, Vector3 position, Material material)
        {
            var effect = Place(name, parent, position);
            effect.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
            return effect.AddComponent<ParticleSystem>();
        }

        Point("Music Garden", new Vector3(40f, 2f, 60f), 30f);
        Point("002 Intro Gourd Monument", new Vector3(-300f, 1f, -680f), 0f);
        Point("720 MapRoom", new Vector3(120f, 10f, -40f), 180f);
        Point("002b Boardwalk", new Vector3(-250f, 1f, -600f), 90f);

        var buoy = Place("bouyLight", Place("Lamp", Place("BuoyLight", null, new Vector3(-330f, 0f, -660f)).transform, new Vector3(0f, 1.5f, 0f)).transform, Vector3.zero)
            .AddComponent<Light>();
        buoy.cookie = new Texture2D(64, 64, TextureFormat.RGBA32, false, false) { name = "Buoy Cookie" };
        var landmarks = Place("LandmarksNonChallenge", null, Vector3.zero).transform;
        var torch = Place("Torch Light", Place("TorchProp", Place("Walkway-IntroExit", landmarks, new Vector3(-310f, 1f, -650f)).transform, Vector3.zero).transform, new Vector3(0f, 0.5f, 0f));
        torch.AddComponent<Light>().type = LightType.Spot;
        torch.SetActive(false);
        var mapRoom = Place("MapRoom", landmarks, new Vector3(120f, 10f, -45f)).transform;
        for (var index = 0; index < 9; index++)
        {
            var light = Place($"Map Lamp {index + 1}", mapRoom, new Vector3(index - 4f, 3f, 0f)).AddComponent<Light>();
            light.enabled = index != 8;
            light.gameObject.SetActive(index < 3);
        }

        Place("CartonPlaza_Balloon_upper", null, new Vector3(60f, 12f, 70f)).AddComponent<MeshRenderer>().sharedMaterials =
            new[] { Material("Balloon Paper", "Universal Render Pipeline/Lit"), Material("Balloon Glow", "NoFog") };
        var flare = Place("FlareGunFlare", null, new Vector3(0f, -20f, 0f)).AddComponent<PeckEffectParticleNetworked>();
        flare.targetParticleSystem = Effect("Flare Smoke", flare.transform, Vector3.zero, Material("Flare Smoke", "Particles/Smoke", "_SOFTPARTICLES_ON"));
        Effect("Flare Sparks", flare.targetParticleSystem.transform, Vector3.zero, Material("Flare Sparks", "Particles/Additive"));
        var lobbyFlare = Place("LobbyFlare", null, new Vector3(461.8704f, 126.914f, -447.6724f)).AddComponent<FlareDriver>();
        var lamp = Place("LobbyFlareMesh", lobbyFlare.transform, Vector3.zero);
        lamp.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "FlareLamp", bounds = new Bounds(Vector3.zero, Vector3.one * 0.4f) };
        lobbyFlare.propertyBlockHelper.targetRenderer = lamp.AddComponent<MeshRenderer>();
        lobbyFlare.propertyBlockHelper.targetRenderer.sharedMaterial = Material("Flare Lamp", "househouse/FlareLamp");
        var chimneySmoke = Material("Chimney Smoke", "Particles/Smoke", "_SOFTPARTICLES_ON", "_FADING_ON");
        Effect("Chimney Smoke", Place("Cottage", null, new Vector3(80f, 0f, 20f)).transform, new Vector3(0f, 6f, 0f), chimneySmoke);
        Effect("Chimney Smoke", Place("Lighthouse", null, new Vector3(-200f, 0f, -500f)).transform, new Vector3(0f, 20f, 0f), chimneySmoke);
        new GameObject("Dream").AddComponent<RentaNex.Dream.Dream>();
    }
}
