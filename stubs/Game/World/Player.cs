/*
 * Stand-in for the game's player character: PlayerCharacter with its plain data parts (sitter,
 * poser, pose, collision, registry, tunings, dreamer, camera references) and Create, which builds
 * the player object the way the world's player prefab is laid out: the root is the body (kernal)
 * with the rigidbody and colliders, a head bone holding the camera point, a grasper for held
 * props, world and first-person arm splines with hands, three pocket homes and a grab trigger.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public partial class PlayerCharacter : NetworkBehaviour
{
    public const uint AssetId = 0x504C4159;
    public static List<PlayerCharacter> allPlayerCharacters = new List<PlayerCharacter>();

    public Rigidbody rb;
    public Transform kernal;
    public Transform cameraTransform;
    public PlayerHands hands;
    public PlayerActions actions;
    public PlayerDecisions decisions;
    public PlayerGestures gestures;
    public PlayerArms arms;
    public PlayerHighlighter highlighter;
    public PlayerCameraMinder cameraMinder;
    public PlayerHead head;
    public PlayerGrease grease;
    public PlayerNetworking playerNetworking;
    public PlayerCroucher croucher = new PlayerCroucher();
    public PlayerSitter sitter = new PlayerSitter();
    public PlayerPoser poser = new PlayerPoser();
    public PlayerCollision collision = new PlayerCollision();
    public PlayerRegistry registry = new PlayerRegistry();
    public PlayerTunings tunings = new PlayerTunings();
    public PlayerDreamer dreamer = new PlayerDreamer();
    public float lookPitch;

    private void Awake() => allPlayerCharacters.Add(this);

    public override void OnStartLocalPlayer()
    {
        Console.WriteLine($"[Game] PlayerCharacter.OnStartLocalPlayer {name} netId {netId}");
        WorldManager.localPlayerCharacter = this;
        cameraMinder.listenerMover.enabled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopClient()
    {
        Console.WriteLine($"[Game] PlayerCharacter.OnStopClient {name}");
        if (WorldManager.localPlayerCharacter == this) WorldManager.localPlayerCharacter = null;
        allPlayerCharacters.Remove(this);
    }

    // Physics for the body runs in PlayerMover; this is the character's own fixed step.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }

    // The local player's look: the camera point faces along the body yaw at the look pitch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (isLocalPlayer) cameraTransform.rotation = Quaternion.Euler(lookPitch, kernal.eulerAngles.y, 0f);
    }

    public static PlayerCharacter Create(string name, Vector3 position, Quaternion rotation)
    {
        var root = new GameObject(name);
        root.transform.SetPositionAndRotation(position, rotation);
        Transform Child(string childName, Transform parent, Vector3 localPosition)
        {
            Transform child = new GameObject(childName).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        root.AddComponent<NetworkIdentity>().assetId = AssetId;
        var networking = root.AddComponent<PlayerNetworking>();
        var player = root.AddComponent<PlayerCharacter>();
        networking.playerCharacter = player;
        player.playerNetworking = networking;
        player.kernal = root.transform;
        player.rb = root.AddComponent<Rigidbody>();
        player.collision.bodyCollider = root.AddComponent<CapsuleCollider>();
        player.collision.bodyCollider.center = new Vector3(0f, 0.9f, 0f);
        player.collision.bodyCollider.height = 1.8f;
        player.collision.bodyCollider.radius = 0.25f;
        player.collision.footCollider = root.AddComponent<SphereCollider>();
        player.collision.footCollider.center = new Vector3(0f, 0.25f, 0f);
        player.collision.footCollider.radius = 0.25f;
        var grab = Child("GrabCollider", root.transform, new Vector3(0f, 1.2f, 0f)).gameObject.AddComponent<SphereCollider>();
        grab.isTrigger = true;
        grab.radius = 0.3f;
        player.registry.grabCollider = grab;
        player.registry.headBone = Child("HeadBone", root.transform, new Vector3(0f, 1.6f, 0f));
        player.cameraTransform = Child("CameraPoint", player.registry.headBone, Vector3.zero);
        player.registry.blindfoldPocket = Child("BlindfoldPocket", player.registry.headBone, new Vector3(0f, 0f, 0.1f)).gameObject.AddComponent<PropHome>();
        player.registry.backpackPocket = Child("BackpackPocket", root.transform, new Vector3(0f, 1.2f, -0.3f)).gameObject.AddComponent<PropHome>();
        player.registry.holsterPocket = Child("HolsterPocket", root.transform, new Vector3(0.25f, 0.9f, 0f)).gameObject.AddComponent<PropHome>();

        player.hands = root.AddComponent<PlayerHands>();
        player.hands.player = player;
        player.hands.grasperGuide = Child("GrasperGuide", root.transform, new Vector3(0.25f, 1.2f, 0.4f));
        player.hands.grasper = Child("Grasper", root.transform, new Vector3(0.25f, 1.2f, 0.4f));
        player.actions = root.AddComponent<PlayerActions>();
        player.actions.player = player;
        player.decisions = root.AddComponent<PlayerDecisions>();
        player.decisions.player = player;
        player.gestures = root.AddComponent<PlayerGestures>();
        player.gestures.player = player;
        player.highlighter = root.AddComponent<PlayerHighlighter>();
        player.highlighter.player = player;
        player.head = root.AddComponent<PlayerHead>();
        player.grease = root.AddComponent<PlayerGrease>();
        player.grease.player = player;
        root.AddComponent<PlayerMover>().player = player;
        player.cameraMinder = root.AddComponent<PlayerCameraMinder>();
        player.cameraMinder.player = player;
        player.cameraMinder.listenerMover = player.cameraTransform.gameObject.AddComponent<ListenerMover>();
        player.cameraMinder.listenerMover.enabled = false;

        player.arms = root.AddComponent<PlayerArms>();
        LimbSpline Arm(string armName, float side, out Transform hand)
        {
            var arm = new GameObject(armName).AddComponent<LimbSpline>();
            arm.transform.SetParent(root.transform, false);
            arm.meshRenderer = arm.gameObject.AddComponent<MeshRenderer>();
            arm.startTransform = Child(armName + " Shoulder", root.transform, new Vector3(0.2f * side, 1.45f, 0f));
            arm.handleTransform = Child(armName + " Elbow", root.transform, new Vector3(0.3f * side, 1.15f, 0f));
            arm.endTransform = Child(armName + " Wrist", root.transform, new Vector3(0.25f * side, 0.9f, 0.1f));
            hand = Child(armName + " Hand", arm.endTransform, Vector3.zero);
            Child(armName + " Hand Mesh", hand, Vector3.zero).gameObject.AddComponent<MeshRenderer>();
            arm.Refresh();
            return arm;
        }
        player.arms.leftArmLimbSpline = Arm("LeftArm", -1f, out player.arms.leftHand);
        player.arms.rightArmLimbSpline = Arm("RightArm", 1f, out player.arms.rightHand);
        player.arms.localLeftArmSpline = Arm("LocalLeftArm", -1f, out player.arms.localLeftHand);
        player.arms.localRightArmSpline = Arm("LocalRightArm", 1f, out player.arms.localRightHand);
        return player;
    }
}

[Serializable]
public partial class PlayerSitter
{
    public bool isSittingCorrected;
    public Vector3 cameraOffset = new Vector3(0f, -0.6f, 0f);
}

[Serializable]
public partial class PlayerPoser
{
    public PlayerCharacter playerHoldingMe;
    public PlayerPose currentPose;
}

[Serializable]
public partial class PlayerPose
{
    public string name;
    public bool noHolding;
    public bool leaveWithJump;
}

[Serializable]
public partial class PlayerCollision
{
    public CapsuleCollider bodyCollider;
    public SphereCollider footCollider;
}

[Serializable]
public partial class PlayerRegistry
{
    public Collider grabCollider;
    public Transform headBone;
    public PropHome blindfoldPocket;
    public PropHome backpackPocket;
    public PropHome holsterPocket;
}

[Serializable]
public partial class PlayerTunings
{
    public ThrowSettings throwSettings = new ThrowSettings();
}

[Serializable]
public partial class ThrowSettings
{
    public float maxForce = 12f;
}

[Serializable]
public partial class PlayerDreamer
{
    public RentaNex.Dream.Dream currentDream;
}

[Serializable]
public partial class PlayerCameraReferences
{
    public Camera playerCamera;
}
