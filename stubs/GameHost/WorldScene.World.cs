/*
 * The world's core as the hands and the renderer look it up: the WorldManager with the player
 * camera ("PlayerCamera", which the spawned local player's camera minder moves), the audio
 * manager, teleport points, and in front of the spawn (players stand at the origin facing +z) a
 * table row of props of each kind the hands handle (plain ones, one with an authored crosshair
 * point, a cowbell, a flare gun, binoculars, a text sign, a cannonball), a free prop home, a lamp
 * switch with an up switch, a bench to sit on (castable target), a fixed telescope, and a pocket
 * watch that the local player carries in the holster from the start.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using static GameHost.Printing;

namespace GameHost;

internal static partial class WorldScene
{
    static partial void BuildWorld()
    {
        var manager = new GameObject("WorldManager").AddComponent<WorldManager>();
        var camera = new GameObject("PlayerCamera").AddComponent<Camera>();
        camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        manager.playerCameraReferences.playerCamera = camera;
        new GameObject("AudioManager").AddComponent<AudioManager>();
        Child<TeleportPoint>("Start", null, Vector3.zero).customName = "Start";
        Child<TeleportPoint>("Lookout", null, new Vector3(0f, 5f, 20f)).customName = "Lookout";

        PeckSwitch HeldSwitch(Prop prop)
        {
            prop.useHeldSwitch = Child<PeckSwitch>(prop.name + " Switch", prop.transform, Vector3.zero);
            return prop.useHeldSwitch;
        }
        Child<CowbellAudio>("Cowbell Audio", HeldSwitch(Prop.Create("Cowbell", new Vector3(-0.6f, 1f, 0.6f))).transform, Vector3.zero);
        Child<PeckEffectTimer>("Flare Timer", HeldSwitch(Prop.Create("FlareGunProp", new Vector3(-0.4f, 1f, 0.6f))).transform, Vector3.zero).duration = 1f;
        var lantern = Prop.Create("Lantern", new Vector3(-0.2f, 1f, 0.6f));
        lantern.customCrosshairPoint = Child<Transform>("Lantern Handle", lantern.transform, new Vector3(0f, 0.08f, 0f));
        Prop.Create("Apple", new Vector3(0f, 1f, 0.6f));
        Prop.Create("Mug", new Vector3(0.2f, 1f, 0.6f));
        Child<PeckEffectTelescope>("Binocular Lens", HeldSwitch(Prop.Create("Binoculars", new Vector3(0.4f, 1f, 0.6f))).transform, Vector3.zero)
            .maskType = PeckEffectTelescope.MaskType.Binocular;
        var sign = Prop.Create("Sign", new Vector3(0.6f, 1f, 0.6f));
        sign.useHeldSwitch = sign.gameObject.AddComponent<PeckSwitch>();
        sign.gameObject.AddComponent<PeckEffectTextInput>().text = "Hello";
        Prop.Create("Cannonball", new Vector3(0f, 0.5f, 0.6f), 0.08f).group = PropGroup.cannonBall;

        Child<BoxCollider>("Shelf Home", null, new Vector3(0.5f, 1.3f, 0.1f)).gameObject.AddComponent<PropHome>();
        var lamp = Child<PeckSwitch>("Lamp Switch", null, new Vector3(0.6f, 1.2f, -0.4f));
        lamp.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
        lamp.upSwitch = Child<PeckSwitch>("Lamp Switch Up", null, lamp.transform.position);
        lamp.upSwitch.specificState = 0;
        Child<PeckEffectAudio>("Lamp Click", lamp.transform, Vector3.zero);
        var bench = Child<CastableTarget>("Bench", null, new Vector3(-0.7f, 0.5f, 0f));
        bench.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        bench.outcomes.Add(new CastableOutcome
        {
            playerPose = new PlayerPose { name = "Sitting", noHolding = true, leaveWithJump = true },
            peckSwitch = Child<PeckSwitch>("Bench Seat", bench.transform, Vector3.zero)
        });
        var telescope = Child<TelescopeRotator>("Telescope", null, new Vector3(-0.7f, 1.4f, 0.4f));
        telescope.swivlerTransform = Child<Transform>("Telescope Swivel", telescope.transform, Vector3.zero);
        telescope.swivlerTransform.rotation = Quaternion.Euler(0f, 30f, 0f);
        var eyepiece = Child<PeckSwitch>("Telescope Eyepiece", telescope.swivlerTransform, Vector3.zero);
        eyepiece.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
        var view = Child<PeckEffectTelescope>("Telescope View", eyepiece.transform, Vector3.zero);
        view.setHeadFixed = true;
        view.fixedYCenter = 5f;
        view.fixedHeadRange = 10f;
        SettingsWardrobe.toggleCrouchHanger.value = 1; // the player's game setting: crouch toggles
        new GameObject("Starting Pocket").AddComponent<StartingPocket>().Prop = Prop.Create("Pocket Watch", new Vector3(0f, -10f, 0f));
        new GameObject("GameHost World Report").AddComponent<WorldReport>().Camera = camera;
    }

    private static T Child<T>(string name, Transform? parent, Vector3 position) where T : Component
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = position;
        return typeof(T) == typeof(Transform) ? (T)(Component)child.transform : child.AddComponent<T>();
    }

    // Prints, when they change, the player camera and the XR camera in world space, the optical
    // (binocular/telescope) view camera and its lenses, and what the local player holds: where the
    // hand (grasper) is, how the prop sits in it and whether it is hidden.
    private sealed class WorldReport : MonoBehaviour
    {
        public Camera? Camera;

        private void Update()
        {
            var xr = GameObject.Find("BigWalkVR XR Camera");
            Changed("world view", $"world view: PlayerCamera {(Camera != null && Camera.enabled ? "on" : "off")} at {(Camera != null ? Vector(Camera.transform.position) : "none")}, " +
                (xr == null ? "no XR camera" : $"XR camera at {Vector(xr.transform.position)} turned {Angles(xr.transform.eulerAngles)}"));
            var lens = GameObject.Find("BigWalkVR Optical View Camera")?.GetComponent<Camera>();
            var lenses = FindObjectsOfType<MeshFilter>().Count(filter => filter.name.StartsWith("BigWalkVR Optical View") && filter.sharedMesh.vertices.Length > 0);
            Changed("optical view", lens == null || !lens.enabled ? "optical view off" : $"optical view from {Vector(lens.transform.position)} turned " +
                $"{Angles(lens.transform.eulerAngles)}, field of view {lens.fieldOfView:F0}, lenses {lenses}");
            var player = WorldManager.localPlayerCharacter;
            var prop = player != null ? player.hands.heldProp : null;
            if(player == null) return;
            for(var index = 0; index < 2; index++)
            {
                var side = index == 0 ? "left" : "right";
                var laser = GameObject.Find($"BigWalkVR {(index == 0 ? "Left" : "Right")} Distance Grab Laser");
                var line = laser != null ? laser.GetComponent<LineRenderer>() : null;
                var prompt = GameObject.Find($"BigWalkVR {(index == 0 ? "Left" : "Right")} Interaction Bubble Trigger Prompt") != null ? ", TRIGGER prompt" : "";
                Changed(side + " beam", (line == null ? $"{side} beam off" :
                    $"{side} beam from {Vector(line.GetPosition(0))} to {Vector(line.GetPosition(1))} {(line.material.color.r < 1f ? "on a target" : "on nothing")}") + prompt);
            }
            var grasper = player.hands.grasper;
            Changed("holding", prop == null ? "holding nothing" : $"holding {prop.name} at {Vector(grasper.position)}, prop in hand at " +
                $"{Vector(grasper.InverseTransformPoint(prop.kernal.position))} turned {Angles((Quaternion.Inverse(grasper.rotation) * prop.kernal.rotation).eulerAngles)}" +
                (prop.renderers.All(renderer => !renderer.enabled) ? ", hidden" : ""));
        }
    }

    // Puts the prop in the local player's holster once the player has spawned.
    private sealed class StartingPocket : MonoBehaviour
    {
        public Prop? Prop;

        private void Update()
        {
            var player = WorldManager.localPlayerCharacter;
            if(player == null || Prop == null) return;
            player.actions.ActionPlaceInHome(Prop, player.registry.holsterPocket);
            Prop = null;
        }
    }
}
