/*
 * Stand-in for the game's props and what the hands use them with: Prop (laid out as a body
 * "kernal" with the rigidbody, holding the prop object with its collider, renderer and network
 * identity; Create builds one), prop groups, PropHome, PeckSwitch/PeckContext (a peck records the
 * switch's state and runs every peck effect below it), the peck effects (timer, sign text input,
 * telescope, audio, networked particles), castable targets and their outcomes, and the small
 * world parts the plugin reads (telescope rotator, salon brush, flare driver, teleport points).
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public enum PropGroup
{
    none,
    cannonBall
}

public partial class Prop : MonoBehaviour
{
    public static List<Prop> allProps = new List<Prop>();

    public Rigidbody rb;
    public Transform kernal;
    public float launchMultiplier = 1f;
    public NetworkIdentity networkIdentity;
    public Transform customCrosshairPoint;
    public PeckSwitch useHeldSwitch;
    public List<Collider> propColliders = new List<Collider>();
    public Renderer[] renderers = new Renderer[0];
    public PropHome currentHome;
    public PropGroup group;

    private void Awake() => allProps.Add(this);

    public Transform GetCrosshairTransform() => customCrosshairPoint != null ? customCrosshairPoint : transform;

    public bool MatchesGroup(PropGroup propGroup) => group == propGroup;

    private void PlayPropSound()
    {
        CowbellAudio cowbell = GetComponentInChildren<CowbellAudio>(true);
        if (cowbell != null) cowbell.OnChangePinOrHold();
        AudioManager.Play(transform, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHeld(PlayerCharacter player)
    {
        Console.WriteLine($"[Game] Prop.SetHeld {name} by {player.name}");
        rb.isKinematic = true;
        PlayPropSound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDropped(PlayerCharacter player, Vector3 position, Vector3 velocity)
    {
        Console.WriteLine($"[Game] Prop.SetDropped {name} at {position} velocity {velocity}");
        rb.isKinematic = false;
        rb.position = position;
        rb.linearVelocity = velocity;
        PlayPropSound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChangePropHome(PropHome home) => Console.WriteLine($"[Game] Prop.OnChangePropHome {name} {(home != null ? home.name : "none")}");

    // The asset id is a hash of the name, the same for every copy named alike.
    public static Prop Create(string name, Vector3 position, float radius = 0.05f)
    {
        var kernal = new GameObject(name + " Kernal");
        kernal.transform.position = position;
        var item = new GameObject(name);
        item.transform.SetParent(kernal.transform, false);
        uint assetId = 2166136261;
        foreach (char c in name) assetId = (assetId ^ c) * 16777619;
        NetworkIdentity identity = item.AddComponent<NetworkIdentity>();
        identity.assetId = assetId;
        var collider = item.AddComponent<SphereCollider>();
        collider.radius = radius;
        var prop = item.AddComponent<Prop>();
        prop.rb = kernal.AddComponent<Rigidbody>();
        prop.kernal = kernal.transform;
        prop.networkIdentity = identity;
        prop.propColliders.Add(collider);
        prop.renderers = new Renderer[] { item.AddComponent<MeshRenderer>() };
        return prop;
    }
}

public partial class PropHome : MonoBehaviour
{
    public static List<PropHome> allPropHomes = new List<PropHome>();

    public Prop pinnedProp;
    public Prop parentProp;

    private void Awake() => allPropHomes.Add(this);

    public bool IsSafeToPlace(Prop prop) => prop != null && pinnedProp == null && prop != parentProp;
}

public partial class PeckContext
{
    public PlayerCharacter player;
    public Prop prop;
    public int state;

    public PeckContext(PlayerCharacter player, Prop prop)
    {
        this.player = player;
        this.prop = prop;
    }
}

[Serializable]
public partial class TrackedStateSystem
{
    public PeckContext currentPeckContext = new PeckContext(null, null);
}

public partial class PeckSwitch : MonoBehaviour
{
    public TrackedStateSystem trackedStateSystem = new TrackedStateSystem();
    public int specificState = 1;
    public PeckSwitch upSwitch;
    public bool isNotBlocked = true;

    public Transform GetCrosshairTransform() => transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Peck(PeckContext context)
    {
        Console.WriteLine($"[Game] PeckSwitch.Peck {name} state {specificState}");
        context.state = specificState;
        trackedStateSystem.currentPeckContext = context;
        foreach (PeckEffect effect in GetComponentsInChildren<PeckEffect>(true)) effect.Peck(context);
    }
}

public partial class PeckEffect : MonoBehaviour
{
    public virtual void Peck(PeckContext context)
    {
    }
}

public partial class PeckEffectTimer : PeckEffect
{
    public float duration = 5f;
    private float endTime;
    private bool running;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Peck(PeckContext context)
    {
        Console.WriteLine($"[Game] PeckEffectTimer.Peck {name} for {duration} s");
        endTime = Time.time + duration;
        running = true;
    }

    public float GetTimeRemaining() => running ? Mathf.Max(0f, endTime - Time.time) : 0f;

    // Ends a running timer whose time is up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OccasionalUpdate()
    {
        if (!running || GetTimeRemaining() > 0f) return;
        running = false;
        Console.WriteLine($"[Game] PeckEffectTimer.OccasionalUpdate {name} finished");
    }

    private void Update()
    {
        if (Time.frameCount % 10 == 0) OccasionalUpdate();
    }
}

public partial class PeckEffectTextInput : PeckEffect
{
    public bool isInputting;
    public string text = "";

    // Opens the sign text input with this sign's text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Peck(PeckContext context)
    {
        Console.WriteLine($"[Game] PeckEffectTextInput.Peck {name}");
        isInputting = true;
        SignTextInput input = SignTextInput.instance;
        if (input == null) return;
        input.gameObject.SetActive(true);
        if (input.inputField != null) input.inputField.text = text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSignTextClosed(bool submit)
    {
        isInputting = false;
        SignTextInput input = SignTextInput.instance;
        if (submit && input != null && input.inputField != null) text = input.inputField.text;
        Console.WriteLine($"[Game] PeckEffectTextInput.SetSignTextClosed {name} submit {submit}: '{text}'");
        if (input == null) return;
        input.gameObject.SetActive(false);
    }

    // Closes without saving when "text cancel" is pressed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (isInputting && PlayerMover.Controls.GetButtonDown(RewiredConsts.Action.TextCancel)) SetSignTextClosed(false);
    }
}

public partial class PeckEffectTelescope : PeckEffect
{
    public enum MaskType
    {
        Telescope,
        Binocular
    }

    public MaskType maskType;
    public float zoomLevel = 0.25f;
    public float fixedYCenter;
    public float fixedHeadRange = 30f;
    public bool setHeadFixed;
    public AudioClip moveLoop;
    public PlayerCharacter activeFor;

    public override void Peck(PeckContext context) => SetActiveFor(context.player, activeFor == null);

    // Shows the game's own optical mask for the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveFor(PlayerCharacter player, bool active)
    {
        Console.WriteLine($"[Game] PeckEffectTelescope.SetActiveFor {name} {active}");
        activeFor = active ? player : null;
        if (player != WorldManager.localPlayerCharacter || WorldMenuManager.instance == null) return;
        if (maskType == MaskType.Binocular) WorldMenuManager.instance.SetBinocularsMask(active);
        else WorldMenuManager.instance.SetTelescopeMask(active);
    }
}

public partial class PeckEffectAudio : PeckEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Peck(PeckContext context) => PlayAction(transform);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAction(Transform targetTransform)
    {
        Console.WriteLine($"[Game] PeckEffectAudio.PlayAction {name}");
        AudioManager.Play(targetTransform, 1f);
    }
}

public partial class PeckEffectParticleNetworked : PeckEffect
{
    public ParticleSystem targetParticleSystem;

    public override void Peck(PeckContext context)
    {
        Console.WriteLine($"[Game] PeckEffectParticleNetworked.Peck {name}");
        if (targetParticleSystem != null) targetParticleSystem.Emit(10);
    }
}

public partial class CastableTarget : MonoBehaviour
{
    public List<CastableOutcome> outcomes = new List<CastableOutcome>();

    public Transform GetCrosshairTransform() => transform;
}

[Serializable]
public partial class CastableOutcome
{
    public PlayerPose playerPose;
    public PeckSwitch peckSwitch;

    public bool MatchesConditions(PlayerCharacter player) => true;
}

public partial class TelescopeRotator : MonoBehaviour
{
    public Transform swivlerTransform;
}

public partial class SalonBrush : MonoBehaviour
{
    public ParticleSystem onChangeParticle;
}

public partial class FlareDriver : MonoBehaviour
{
    public PropertyBlockHelper propertyBlockHelper = new PropertyBlockHelper();
}

[Serializable]
public partial class PropertyBlockHelper
{
    public MeshRenderer targetRenderer;
}

public partial class TeleportPoint : MonoBehaviour
{
    public static List<TeleportPoint> allPoints = new List<TeleportPoint>();

    public string customName;

    private void Awake() => allPoints.Add(this);
}
