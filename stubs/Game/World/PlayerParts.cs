/*
 * Stand-in for the parts of the game's player: hands (pick up, drop, what may be picked up),
 * actions (the player's verbs: props, homes, switches, carrying players, leaving a pose or a
 * telescope), decisions (casting at switches and targets, releasing a held-down switch when "use"
 * is let go), gestures, the crouch toggle, arms and their limb splines, the crosshair highlighter,
 * the camera minder that moves the world camera to the local player's camera point, head sounds,
 * teleporting ("grease") and the mover that turns Rewired input into walking, sprinting, jumping,
 * sitting and the pause menu.
 * Every verb prints one line naming the call.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerHands : MonoBehaviour
{
    public PlayerCharacter player;
    public Prop heldProp;
    public Transform grasper;
    public Transform grasperGuide;

    public bool IsSafeToPickUp(Prop prop) => prop != null && prop != heldProp && prop.isActiveAndEnabled;

    // Takes the prop from another player's hand or from its home and hangs it under the grasper.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUp(Prop prop, bool predicted)
    {
        if (prop == heldProp) return;
        Console.WriteLine($"[Game] PlayerHands.PickUp {prop.name} by {player.name}{(predicted ? " (predicted)" : "")}");
        foreach (PlayerCharacter other in PlayerCharacter.allPlayerCharacters)
            if (other != player && other.hands.heldProp == prop) other.hands.heldProp = null;
        if (prop.currentHome != null)
        {
            prop.currentHome.pinnedProp = null;
            prop.currentHome = null;
            prop.OnChangePropHome(null);
        }
        heldProp = prop;
        prop.kernal.SetParent(grasper, true);
        prop.SetHeld(player);
    }

    // A throw leaves along its rotation at charge x maxForce x the prop's launch multiplier.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop(PlayerHeldInformation heldInformation)
    {
        Prop prop = heldProp;
        if (prop == null) return;
        Console.WriteLine($"[Game] PlayerHands.Drop {prop.name} by {player.name}{(heldInformation.hasDropData ? $" (throw charge {heldInformation.charge:F2})" : "")}");
        heldProp = null;
        prop.kernal.SetParent(null, true);
        Vector3 velocity = heldInformation.hasDropData
            ? heldInformation.rotation * Vector3.forward * (heldInformation.charge * player.tunings.throwSettings.maxForce * prop.launchMultiplier)
            : Vector3.zero;
        prop.SetDropped(player, heldInformation.hasDropData ? heldInformation.position : prop.rb.position, velocity);
    }
}

public partial class PlayerActions : MonoBehaviour
{
    public PlayerCharacter player;
    public int heldActionNumber;
    public bool predictiveDrop = true;

    private static void Log(string call, string detail) => Console.WriteLine($"[Game] PlayerActions.{call} {detail}");

    private PeckContext Context() => new PeckContext(player, player.hands.heldProp);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionPickUpProp(Prop prop, Vector3 grabPoint)
    {
        Log(nameof(ActionPickUpProp), prop.name);
        player.hands.PickUp(prop, true);
        player.playerNetworking.CmdPickUp(new PlayerHeldInformation
        {
            propNetId = prop.networkIdentity.netId, position = grabPoint, rotation = Quaternion.identity, actionNumber = ++heldActionNumber
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionDropPropOrPlayer()
    {
        Log(nameof(ActionDropPropOrPlayer), player.hands.heldProp != null ? player.hands.heldProp.name : "player");
        if (player.hands.heldProp == null)
        {
            ActionDropPlayer();
            return;
        }
        var drop = new PlayerHeldInformation { rotation = Quaternion.identity, actionNumber = ++heldActionNumber };
        player.playerNetworking.CmdPickUp(drop);
        if (predictiveDrop) player.hands.Drop(drop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionPlaceInHome(Prop prop, PropHome home)
    {
        Log(nameof(ActionPlaceInHome), $"{prop.name} in {home.name}");
        if (player.hands.heldProp == prop) player.hands.heldProp = null;
        prop.kernal.SetParent(home.transform, false);
        prop.kernal.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        prop.rb.isKinematic = true;
        prop.currentHome = home;
        home.pinnedProp = prop;
        prop.OnChangePropHome(home);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionUseHeldSwitch()
    {
        Prop prop = player.hands.heldProp;
        Log(nameof(ActionUseHeldSwitch), prop != null ? prop.name : "nothing");
        if (prop != null && prop.useHeldSwitch != null && prop.useHeldSwitch.isNotBlocked) prop.useHeldSwitch.Peck(Context());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionUseHeldUpSwitch()
    {
        Prop prop = player.hands.heldProp;
        Log(nameof(ActionUseHeldUpSwitch), prop != null ? prop.name : "nothing");
        if (prop != null && prop.useHeldSwitch != null && prop.useHeldSwitch.upSwitch != null) prop.useHeldSwitch.upSwitch.Peck(Context());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionDudUseHeld() => Log(nameof(ActionDudUseHeld), player.hands.heldProp != null ? player.hands.heldProp.name : "nothing");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionUseWorldSwitch(PeckContext context, PeckSwitch peckSwitch)
    {
        Log(nameof(ActionUseWorldSwitch), peckSwitch.name);
        peckSwitch.Peck(context);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionReleaseWorldSwitch(PeckSwitch upSwitch, PeckContext context)
    {
        Log(nameof(ActionReleaseWorldSwitch), upSwitch.name);
        upSwitch.Peck(context);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionPickUpPlayer(PlayerCharacter target)
    {
        Log(nameof(ActionPickUpPlayer), target.name);
        target.poser.playerHoldingMe = player;
        player.playerNetworking.CmdSetHolder(target, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionDropPlayer()
    {
        Log(nameof(ActionDropPlayer), player.name);
        foreach (PlayerCharacter held in PlayerCharacter.allPlayerCharacters.Where(other => other.poser.playerHoldingMe == player).ToList())
        {
            held.poser.playerHoldingMe = null;
            player.playerNetworking.CmdSetHolder(held, null);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionExitPose()
    {
        Log(nameof(ActionExitPose), player.poser.currentPose != null ? player.poser.currentPose.name : player.poser.playerHoldingMe != null ? "carried" : "no pose");
        player.poser.currentPose = null;
        if (player.poser.playerHoldingMe != null) player.playerNetworking.CmdSetHolder(player, null);
        player.poser.playerHoldingMe = null;
        foreach (PeckEffectTelescope telescope in FindObjectsOfType<PeckEffectTelescope>())
            if (telescope.activeFor == player) telescope.SetActiveFor(player, false);
    }
}

public partial class PlayerDecisions : MonoBehaviour
{
    public PlayerCharacter player;
    public PeckSwitch heldDownSwitch;

    public bool IsSafeToUseSwitch(PeckSwitch peckSwitch) => peckSwitch != null && peckSwitch.isActiveAndEnabled && peckSwitch.isNotBlocked;

    public bool IsSafeToUseCastableTarget(CastableTarget target, bool fromCrosshair) => target != null && target.isActiveAndEnabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UseCastSwitch(PeckSwitch peckSwitch)
    {
        Console.WriteLine($"[Game] PlayerDecisions.UseCastSwitch {peckSwitch.name}");
        heldDownSwitch = peckSwitch;
        player.actions.ActionUseWorldSwitch(new PeckContext(player, player.hands.heldProp), peckSwitch);
    }

    // Takes the first outcome whose conditions hold: its pose is taken and its switch pecked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UseCastableTarget(CastableTarget target)
    {
        CastableOutcome outcome = target.outcomes.FirstOrDefault(candidate => candidate.MatchesConditions(player));
        Console.WriteLine($"[Game] PlayerDecisions.UseCastableTarget {target.name}");
        if (outcome == null) return;
        if (outcome.playerPose != null) player.poser.currentPose = outcome.playerPose;
        if (outcome.peckSwitch == null) return;
        heldDownSwitch = outcome.peckSwitch;
        outcome.peckSwitch.Peck(new PeckContext(player, player.hands.heldProp));
    }

    // A switch stays held down while "use" is held; letting go releases it through its up switch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (heldDownSwitch == null || !player.isLocalPlayer || PlayerMover.Controls.GetButton(RewiredConsts.Action.use)) return;
        Console.WriteLine($"[Game] PlayerDecisions.Update released {heldDownSwitch.name}");
        PeckSwitch released = heldDownSwitch;
        heldDownSwitch = null;
        if (released.upSwitch != null) player.actions.ActionReleaseWorldSwitch(released.upSwitch, new PeckContext(player, player.hands.heldProp));
    }
}

public partial class PlayerGestures : MonoBehaviour
{
    public PlayerCharacter player;
    public bool leftWave;
    public bool leftPoint;
    public bool rightWave;
    public bool rightPoint;
    public bool holdRaised;

    public bool isHoldingRaised
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => holdRaised && player.hands.heldProp != null;
    }
}

[Serializable]
public partial class PlayerCroucher
{
    public float crouchCameraOffset = -0.5f;
    public bool isCrouching;

    // Toggle setting (1): a press flips crouching; hold setting (0): crouching while held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLocal()
    {
        Rewired.Player controls = PlayerMover.Controls;
        bool crouching = SettingsWardrobe.toggleCrouchHanger.value == 1
            ? isCrouching != controls.GetButtonDown(RewiredConsts.Action.crouch)
            : controls.GetButton(RewiredConsts.Action.crouch);
        if (crouching == isCrouching) return;
        isCrouching = crouching;
        Console.WriteLine($"[Game] PlayerCroucher.UpdateLocal crouching {crouching}");
    }
}

public partial class PlayerArms : MonoBehaviour
{
    public LimbSpline leftArmLimbSpline;
    public LimbSpline rightArmLimbSpline;
    public LimbSpline localLeftArmSpline;
    public LimbSpline localRightArmSpline;
    public Transform leftHand;
    public Transform rightHand;
    public Transform localLeftHand;
    public Transform localRightHand;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        leftArmLimbSpline.Refresh();
        rightArmLimbSpline.Refresh();
        localLeftArmSpline.Refresh();
        localRightArmSpline.Refresh();
    }
}

// An arm drawn as a quadratic curve from the start (shoulder) through the handle (elbow) to the end.
public partial class LimbSpline : MonoBehaviour
{
    public Transform startTransform;
    public Transform handleTransform;
    public Transform endTransform;
    public Renderer meshRenderer;
    public Vector3[] points = new Vector3[8];

    public void Refresh()
    {
        Vector3 start = startTransform.position, handle = handleTransform.position, end = endTransform.position;
        for (int i = 0; i < points.Length; i++)
        {
            float t = i / (points.Length - 1f);
            points[i] = (1f - t) * (1f - t) * start + 2f * (1f - t) * t * handle + t * t * end;
        }
    }
}

public partial class PlayerHighlighter : MonoBehaviour
{
    public PlayerCharacter player;
    public Component worldCrosshairTarget;

    public void ClearWorldCrosshair() => worldCrosshairTarget = null;

    // Highlights the nearest prop or switch up to 2 m ahead of the local player's camera point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!player.isLocalPlayer) return;
        foreach (RaycastHit hit in Physics.RaycastAll(new Ray(player.cameraTransform.position, player.cameraTransform.forward), 2f, -1, QueryTriggerInteraction.Ignore)
                     .OrderBy(hit => hit.distance))
        {
            Component target = (Component)hit.collider.GetComponentInParent<Prop>(true) ?? hit.collider.GetComponentInParent<PeckSwitch>(true);
            if (target == null || hit.collider.GetComponentInParent<PlayerCharacter>(true) == player) continue;
            worldCrosshairTarget = target;
            return;
        }
    }
}

public partial class PlayerCameraMinder : MonoBehaviour
{
    public PlayerCharacter player;
    public PlayerCameraReferences playerCameraReferences = new PlayerCameraReferences();
    public ListenerMover listenerMover;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Camera camera = playerCameraReferences.playerCamera;
        if (player.isLocalPlayer && camera != null)
            camera.transform.SetPositionAndRotation(player.cameraTransform.position, player.cameraTransform.rotation);
    }
}

public partial class PlayerHead : MonoBehaviour
{
    public AudioClip telescopeMoveLoop;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayTelescopeMoveSound(AudioClip loop)
    {
        Console.WriteLine($"[Game] PlayerHead.PlayTelescopeMoveSound {(loop != null ? loop.name : "none")}");
        telescopeMoveLoop = loop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopTelescopeMoveSound()
    {
        Console.WriteLine("[Game] PlayerHead.StopTelescopeMoveSound");
        telescopeMoveLoop = null;
    }
}

public partial class PlayerGrease : MonoBehaviour
{
    public PlayerCharacter player;

    public void Teleport(Transform target) => Teleport(target.position, target.rotation, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Vector3 position, Quaternion rotation, bool fade)
    {
        Console.WriteLine($"[Game] PlayerGrease.Teleport {player.name} to {position}");
        player.transform.SetPositionAndRotation(position, rotation);
        player.rb.linearVelocity = Vector3.zero;
    }
}

public partial class PlayerMover : MonoBehaviour
{
    private const float WalkSpeed = 2.5f;
    private const float SprintSpeed = 5f;

    public PlayerCharacter player;
    private string gait = "stopped";
    private float? jumpFloor; // the height a jump left the ground from, while in the air

    public static Rewired.Player Controls => Rewired.ReInput.players.GetPlayer(0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!player.isLocalPlayer) return;
        Rewired.Player controls = Controls;
        player.croucher.UpdateLocal();
        if (controls.GetButtonDown(RewiredConsts.Action.jump))
        {
            Console.WriteLine($"[Game] PlayerMover jump {player.name}");
            jumpFloor ??= player.rb.position.y;
            player.rb.linearVelocity += Vector3.up * 4f;
        }
        if (controls.GetButtonDown(RewiredConsts.Action.sit))
        {
            player.sitter.isSittingCorrected = !player.sitter.isSittingCorrected;
            Console.WriteLine($"[Game] PlayerMover sitting {player.sitter.isSittingCorrected}");
        }
        if (controls.GetButtonDown(RewiredConsts.Action.start) && WorldMenuManager.instance != null) WorldMenuManager.instance.OpenMenu();
    }

    // Walks the body along its own yaw at the walking velocity (sprint doubles it); a jump rises and
    // falls back under gravity, and its upward velocity ends on the ground it left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!player.isLocalPlayer || player.poser.playerHoldingMe != null) return;
        Rewired.Player controls = Controls;
        var input = new Vector3(controls.GetAxis(RewiredConsts.Action.moveX), 0f, controls.GetAxis(RewiredConsts.Action.moveY));
        bool moving = input.sqrMagnitude > 0.0001f, sprinting = moving && controls.GetButton(RewiredConsts.Action.sprint);
        string now = sprinting ? "sprinting" : moving ? "walking" : "stopped";
        if (now != gait) Console.WriteLine($"[Game] PlayerMover {gait = now} {player.name}");
        float speed = sprinting ? SprintSpeed : WalkSpeed;
        var velocity = moving ? Quaternion.Euler(0f, player.kernal.eulerAngles.y, 0f) * Vector3.ClampMagnitude(input, 1f) * speed : Vector3.zero;
        velocity.y = player.rb.linearVelocity.y - (jumpFloor == null ? 0f : 9.81f * Time.fixedDeltaTime);
        var position = player.rb.position + velocity * Time.fixedDeltaTime;
        if (jumpFloor is float floor && position.y <= floor)
        {
            (position.y, velocity.y, jumpFloor) = (floor, 0f, null);
            Console.WriteLine($"[Game] PlayerMover landed {player.name}");
        }
        (player.rb.linearVelocity, player.rb.position) = (velocity, position);
    }
}
