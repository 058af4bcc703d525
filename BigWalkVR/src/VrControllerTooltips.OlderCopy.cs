/*
 * Shows two temporary labels, TRIGGER on the left controller and STICK CLICK on the right, for 20
 * seconds after a new player appears, with both controllers' SteamVR render models drawn and the
 * player's arm and hand renderers hidden. Update works through stages and stops at the first one
 * not yet finished: left model, then right model, then the positions of the two controls, then
 * creating the labels. Each model poll or position lookup is retried on later frames while it is
 * pending. Any failure logs a warning and ends the labels for the current player. Reset hides
 * everything but keeps what was loaded, while Destroy frees it all so the next window loads again.
 */
using UnityEngine;

namespace BigWalkVR;

/// <summary>
/// Temporary first-run cues for controls that have already been confirmed.
/// They hand off from normal VR correction to tracked SteamVR controller
/// geometry after the tutorial reports its final VR origin.
/// </summary>
internal sealed class VrControllerTooltips
{
    /// <summary>
    /// Measured in unscaled seconds from the frame a new player is seen.
    /// </summary>
    private const float VisibleSeconds = 20f;
    private static readonly Color LeftTriggerColor = new(0.25f, 1.0f, 1.0f);
    private static readonly Color RecenterColor = new(1.0f, 0.8f, 0.2f);

    private readonly OpenVrClient openVr;
    private readonly SteamVrControllerModel leftModel;
    private readonly SteamVrControllerModel rightModel;
    /// <summary>
    /// A side of -1 puts this label to the controller's left with right-aligned text; the right
    /// label's 0.045 lifts it along the head's up axis.
    /// </summary>
    private readonly Callout leftTrigger = new("BigWalkVR Left Trigger Tooltip", "TRIGGER", "INTERACT / DISTANCE GRAB", LeftTriggerColor, -1.0f, 0.0f);
    private readonly Callout rightJoystick = new("BigWalkVR Right Joystick Tooltip", "STICK CLICK", "RECALIBRATE HEIGHT", RecenterColor, 1.0f, 0.045f);

    /// <summary>
    /// A change in this reference starts a new 20-second window.
    /// </summary>
    private PlayerCharacter player;
    private float visibleUntil;
    private bool active;
    private bool calloutsInitialized;
    private bool componentPositionsLoaded;
    /// <summary>
    /// Lets SetBodyHidden skip walking the renderers when the state is unchanged.
    /// </summary>
    private bool bodyHidden;
    /// <summary>
    /// Points in the controller model's local space, turned into world points by TransformPoint on
    /// each pose update.
    /// </summary>
    private Vector3 leftTriggerPosition;
    private Vector3 rightJoystickPosition;

    internal VrControllerTooltips(OpenVrClient openVr)
    {
        this.openVr = openVr;
        leftModel = new SteamVrControllerModel(
            openVr,
            TrackedControllerRole.LeftHand,
            "BigWalkVR Tutorial Left Controller");
        rightModel = new SteamVrControllerModel(
            openVr,
            TrackedControllerRole.RightHand,
            "BigWalkVR Tutorial Right Controller");
    }

    internal void Update(
        PlayerCharacter currentPlayer,
        Transform rig,
        Quaternion headRotation,
        bool controllerPosesValid)
    {
        // The old player's body is unhidden before the field is replaced, because SetBodyHidden
        // works on the stored player and would otherwise touch the new one.
        if (player != currentPlayer)
        {
            SetBodyHidden(false);
            player = currentPlayer;
            visibleUntil = Time.unscaledTime + VisibleSeconds;
            active = true;
        }

        // Once the window ends, active stays false until another player is seen.
        if (active && Time.unscaledTime >= visibleUntil)
            active = false;

        // Lost controller poses hide the models and labels and show the body, but active stays
        // set, so everything returns if tracking comes back within the window.
        if (!active || !controllerPosesValid)
        {
            SetBodyHidden(false);
            SetVisible(false, rig);
            return;
        }

        SetBodyHidden(true);

        // Each model Update polls once; while its load is pending LoadError stays 0, so the labels
        // stay hidden and the next frame polls again.
        if (!leftModel.IsReady)
        {
            leftModel.Update(true, rig);
            if (leftModel.LoadError != EVRRenderModelError.None)
            {
                Disable(
                    $"left controller render model failed with error {leftModel.LoadError}",
                    rig);
            }
            else
            {
                SetCalloutsVisible(false);
            }
            return;
        }

        // The right model loads only after the left is ready.
        if (!rightModel.IsReady)
        {
            rightModel.Update(true, rig);
            if (rightModel.LoadError != EVRRenderModelError.None)
            {
                Disable(
                    $"right controller render model failed with error {rightModel.LoadError}",
                    rig);
            }
            else
            {
                // Keep the loaded left controller tracking while the right
                // handset finishes loading.
                leftModel.ApplyTrackedPose(false);
                SetCalloutsVisible(false);
            }
            return;
        }

        if (!componentPositionsLoaded)
        {
            // A negative result is an error; 0 means the component poses are not available yet and
            // is retried next frame; a positive result means both positions are stored.
            int result = LoadComponentPositions();
            if (result < 0)
            {
                Disable(
                    $"controller component lookup failed with error {result}",
                    rig);
                return;
            }

            if (result == 0)
            {
                SetCalloutsVisible(false);
                return;
            }
        }

        // The labels are created once, after the positions are known, and survive Reset; only
        // Destroy clears this flag.
        if (!calloutsInitialized)
        {
            leftTrigger.Initialize(rig);
            rightJoystick.Initialize(rig);
            calloutsInitialized = true;
        }

        // Update smooths label movement; a later call in the same frame can pass false to refresh
        // the leader lines without moving the labels again.
        ApplyTrackedPoses(headRotation, true);
    }

    /// <summary>
    /// Does nothing until every stage is done and the window is open. With smoothPositions false, a
    /// label already placed stays where it is and only its leader line's start point follows the
    /// new pose.
    /// </summary>
    internal void ApplyTrackedPoses(Quaternion headRotation, bool smoothPositions)
    {
        if (!active || !componentPositionsLoaded || !calloutsInitialized)
            return;

        // Apply the newest SteamVR pose after Unity head tracking changes. This
        // prevents the label leader from trailing the handset during turns.
        // Both components are refreshed before geometry so the two-point leader
        // lines do not visibly separate.
        bool leftValid = leftModel.ApplyTrackedPose(true);
        // Passing true hides a model whose pose is invalid.
        bool rightValid = rightModel.ApplyTrackedPose(true);

        if (leftValid)
        {
            // The control's world point comes from the model transform just posed above, so the
            // leader line starts at the newest controller pose.
            leftTrigger.SetPose(
                leftModel.Transform.TransformPoint(leftTriggerPosition),
                leftModel.Transform,
                headRotation,
                smoothPositions);
        }
        else
        {
            // Hiding resets the label's smoothing, so it snaps into place when tracking returns.
            leftTrigger.SetVisible(false);
        }

        if (rightValid)
        {
            rightJoystick.SetPose(
                rightModel.Transform.TransformPoint(rightJoystickPosition),
                rightModel.Transform,
                headRotation,
                smoothPositions);
        }
        else
        {
            rightJoystick.SetVisible(false);
        }
    }

    internal void Reset()
    {
        // OpenVR controller models remain in the body hierarchy. Destroying
        // them every time the mod turns off would needlessly reload models when
        // the user turns it back on.
        SetBodyHidden(false);
        // The body is unhidden before the player is cleared, since SetBodyHidden needs the player.
        player = null;
        active = false;
        // A null rig makes each model Update only hide and never build.
        SetVisible(false, null);
    }

    internal void Destroy()
    {
        Reset();
        // The models' Destroy also clears their LoadError, so a failed load is tried again in a
        // later window.
        leftModel.Destroy();
        rightModel.Destroy();
        leftTrigger.Destroy();
        rightJoystick.Destroy();
        // Clearing both flags makes the next window look up the positions and create the labels
        // again.
        calloutsInitialized = false;
        componentPositionsLoaded = false;
    }

    private int LoadComponentPositions()
    {
        // Returns the first status that is not positive, unchanged. Both lookups must succeed
        // before either position is stored.
        int result = openVr.GetControllerActionComponentPose(
            ControllerTooltipControl.LeftTrigger,
            out TrackedDevicePose leftPose);
        if (result <= 0)
            return result;

        result = openVr.GetControllerActionComponentPose(
            ControllerTooltipControl.RightJoystickClick,
            out TrackedDevicePose rightPose);
        if (result <= 0)
            return result;

        // The translations of the component poses are stored and later used as points in the
        // model's local space.
        leftTriggerPosition = VrRenderer.GetPosition(leftPose.DeviceToAbsoluteTracking);
        rightJoystickPosition = VrRenderer.GetPosition(rightPose.DeviceToAbsoluteTracking);
        componentPositionsLoaded = true;
        return 1;
    }

    /// <summary>
    /// Leaves the player unchanged, so the labels do not restart until a different player appears.
    /// </summary>
    private void Disable(string failure, Transform rig)
    {
        active = false;
        SetBodyHidden(false);
        SetVisible(false, rig);
        VrLog.Warning($"Controller tooltips disabled because {failure}. Normal VR rendering will continue.");
    }

    /// <summary>
    /// The class calls this only with false, so the model Updates only hide and never start a
    /// build.
    /// </summary>
    private void SetVisible(bool visible, Transform rig)
    {
        leftModel.Update(visible, rig);
        rightModel.Update(visible, rig);
        SetCalloutsVisible(visible);
    }

    private void SetBodyHidden(bool hidden)
    {
        // The early return also means player is dereferenced only when the state changes, so it
        // must be set whenever bodyHidden would flip.
        if (bodyHidden == hidden)
            return;

        PlayerArms arms = player.arms;

        // Hide all body layers together: both arm spline sets and both sets
        // of hands.
        arms.leftArmLimbSpline.meshRenderer.forceRenderingOff = hidden;
        arms.rightArmLimbSpline.meshRenderer.forceRenderingOff = hidden;
        arms.localLeftArmSpline.meshRenderer.forceRenderingOff = hidden;
        arms.localRightArmSpline.meshRenderer.forceRenderingOff = hidden;

        // The true argument includes inactive children, so renderers that are inactive now also
        // keep the flag once they are shown.
        foreach (Renderer renderer in arms.leftHand.GetComponentsInChildren<Renderer>(true))
            renderer.forceRenderingOff = hidden;

        foreach (Renderer renderer in arms.rightHand.GetComponentsInChildren<Renderer>(true))
            renderer.forceRenderingOff = hidden;

        foreach (Renderer renderer in arms.localLeftHand.GetComponentsInChildren<Renderer>(true))
            renderer.forceRenderingOff = hidden;

        foreach (Renderer renderer in arms.localRightHand.GetComponentsInChildren<Renderer>(true))
            renderer.forceRenderingOff = hidden;

        bodyHidden = hidden;
    }

    private void SetCalloutsVisible(bool visible)
    {
        leftTrigger.SetVisible(visible);
        rightJoystick.SetVisible(visible);
    }

    /// <summary>
    /// One label: a root under the rig holding a world-space leader line, with a text object under
    /// it that carries a dark background quad and a slightly larger border quad.
    /// </summary>
    private sealed class Callout
    {
        private const float HorizontalOffset = 0.09f;
        private const float ForwardOffset = 0.08f;
        private const float UpOffset = 0.06f;
        private const float PositionSmoothTime = 0.12f;

        private readonly string name;
        private readonly string text;
        private readonly Color color;
        private readonly float side;
        private readonly float verticalOffset;

        private GameObject root;
        private GameObject textRoot;
        private GameObject backgroundRoot;
        private GameObject borderRoot;
        private TextMesh textMesh;
        private LineRenderer line;
        private Material lineMaterial;
        private Material backgroundMaterial;
        private Material borderMaterial;
        private MeshRenderer textRenderer;
        private Vector3 smoothedPosition;
        private Vector3 positionVelocity;
        private bool hasSmoothedPosition;
        private bool backgroundSized;

        internal Callout(
            string name,
            string title,
            string description,
            Color color,
            float side,
            float verticalOffset)
        {
            this.name = name;
            // Rich-text sizes override the mesh's base font size of 48 for the title and
            // description lines.
            text = $"<size=53><b>{title}</b></size>\n<size=37>{description}</size>";
            this.color = color;
            this.side = side;
            this.verticalOffset = verticalOffset;
        }

        internal void Initialize(Transform rig)
        {
            root = new GameObject(name);
            root.transform.SetParent(rig, false);

            line = root.AddComponent<LineRenderer>();
            // World-space positions let SetPose give the line's two ends directly as world points.
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.003f;
            line.endWidth = 0.003f;
            line.numCapVertices = 4;
            // 32767 is the highest sorting order. The line and text use it, the background 32766
            // and the border 32765, and the render queues 3000, 2999 and 2998 keep the same order.
            line.sortingOrder = 32767;

            lineMaterial = CreateWorldMaterial(color, 3000);
            line.sharedMaterial = lineMaterial;

            textRoot = new GameObject(name + " Text");
            textRoot.transform.SetParent(root.transform, false);

            // World-space UI canvases render through Unity's partially
            // transparent UI overlay path in VR. Use direct transparent world
            // geometry instead.
            textMesh = textRoot.AddComponent<TextMesh>();
            textMesh.text = text;
            // For the left label, right alignment and a middle-right anchor make the text grow
            // away from the controller.
            textMesh.alignment = side < 0f ? TextAlignment.Right : TextAlignment.Left;
            textMesh.anchor = side < 0f ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            textMesh.fontSize = 48;
            textMesh.characterSize = 0.0018f;
            textMesh.color = Color.white;
            textMesh.richText = true;
            textRenderer = textRoot.GetComponent<MeshRenderer>();
            // A text mesh made from script has no font, and draws nothing until one and its material are set.
            textMesh.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            textRenderer.sharedMaterial = textMesh.font.material;
            textRenderer.sortingOrder = 32767;

            // Dark card drawn behind the glyphs.
            backgroundRoot = GameObject.CreatePrimitive(PrimitiveType.Quad);
            backgroundRoot.name = name + " Background";
            backgroundRoot.transform.SetParent(textRoot.transform, false);
            // Zero scale keeps both quads invisible until SizeBackground has measured the text.
            backgroundRoot.transform.localScale = Vector3.zero;
            // Object.Destroy removes the primitive's collider at the end of the frame, so the
            // label takes part in no physics.
            Object.Destroy(backgroundRoot.GetComponent<Collider>());

            backgroundMaterial = CreateWorldMaterial(
                new Color(0.012f, 0.016f, 0.020f, 0.82f),
                2999);
            MeshRenderer backgroundRenderer = backgroundRoot.GetComponent<MeshRenderer>();
            backgroundRenderer.sharedMaterial = backgroundMaterial;
            backgroundRenderer.sortingOrder = 32766;

            // One light-gray frame is enough to divide label from scene.
            borderRoot = GameObject.CreatePrimitive(PrimitiveType.Quad);
            borderRoot.name = name + " Border";
            borderRoot.transform.SetParent(textRoot.transform, false);
            borderRoot.transform.localScale = Vector3.zero;
            Object.Destroy(borderRoot.GetComponent<Collider>());

            borderMaterial = CreateWorldMaterial(new Color(0.32f, 0.35f, 0.38f, 0.9f), 2998);
            MeshRenderer borderRenderer = borderRoot.GetComponent<MeshRenderer>();
            borderRenderer.sharedMaterial = borderMaterial;
            borderRenderer.sortingOrder = 32765;

            // Hidden until the first SetPose activates it.
            root.SetActive(false);
        }

        internal void SetPose(
            Vector3 target,
            Transform controller,
            Quaternion headRotation,
            bool smoothPosition)
        {
            // Retried on each call until the text has a measurable width.
            if (!backgroundSized)
                SizeBackground();

            // For the left trigger label, the point is 0.08 m behind the controller, 0.06 m above
            // it and 0.09 m to its left (side -1 times 0.09), with no head-space lift; the right
            // label goes 0.09 m to the right and 0.045 m up along the head's up axis.
            Vector3 targetPosition = controller.position
                - controller.forward * ForwardOffset
                + controller.up * UpOffset
                + controller.right * (side * HorizontalOffset)
                + headRotation * new Vector3(0f, verticalOffset, 0f);

            // Smooth only this visual label. The physical inputs have already
            // been resolved from the newest controller pose.
            if (!hasSmoothedPosition)
            {
                // The first placement after being shown snaps to the target instead of sliding in
                // from an old position.
                smoothedPosition = targetPosition;
                hasSmoothedPosition = true;
            }
            else if (smoothPosition)
            {
                // Unscaled delta time keeps the 0.12-second smoothing running when the game's time
                // scale changes.
                smoothedPosition = Vector3.SmoothDamp(
                    smoothedPosition,
                    targetPosition,
                    ref positionVelocity,
                    PositionSmoothTime,
                    Mathf.Infinity,
                    Time.unscaledDeltaTime);
            }

            // Text faces the same way as the head.
            textRoot.transform.SetPositionAndRotation(smoothedPosition, headRotation);

            // World-space leader line from the control to the label.
            line.SetPosition(0, target);
            // The line ends at the label's centre, so it follows the smoothed position rather than
            // the raw target.
            line.SetPosition(1, smoothedPosition);
            root.SetActive(true);
        }

        internal void SetVisible(bool visible)
        {
            if (root != null)
                root.SetActive(visible);

            if (!visible)
            {
                // Clearing the velocity as well as the flag keeps the next smoothing from carrying
                // old momentum.
                positionVelocity = Vector3.zero;
                hasSmoothedPosition = false;
            }
        }

        private static Material CreateWorldMaterial(Color color, int renderQueue)
        {
            // Material colour alpha gives the see-through card; renderQueue orders the three
            // layers.
            return new Material(Shader.Find("Sprites/Default"))
            {
                color = color,
                renderQueue = renderQueue
            };
        }

        private void SizeBackground()
        {
            // Bounds are in the text object's local space; a zero width means no glyphs have been
            // generated yet, so sizing waits for a later call.
            Bounds textBounds = textRenderer.localBounds;
            if (textBounds.size.x <= 0f)
                return;

            // Padding example: text bounds 0.200 by 0.050 give a background of 0.216 by 0.062 and
            // a border of 0.220 by 0.066. Local z offsets of 0.004 and 0.005 put the background
            // behind the text and the border behind that, because the text faces the same way as
            // the head.
            Vector2 size = new Vector2(
                textBounds.size.x + 0.016f,
                textBounds.size.y + 0.012f);
            Vector3 localPosition = new Vector3(
                textBounds.center.x,
                textBounds.center.y,
                0.004f);

            backgroundRoot.transform.localPosition = localPosition;
            backgroundRoot.transform.localScale = new Vector3(size.x, size.y, 1f);
            borderRoot.transform.localPosition = localPosition + new Vector3(0f, 0f, 0.001f);
            borderRoot.transform.localScale = new Vector3(
                size.x + 0.004f,
                size.y + 0.004f,
                1f);
            backgroundSized = true;
        }

        internal void Destroy()
        {
            // Materials are not part of the object tree, so they are destroyed separately;
            // destroying root removes its child objects.
            if (lineMaterial != null)
                Object.Destroy(lineMaterial);

            if (backgroundMaterial != null)
                Object.Destroy(backgroundMaterial);

            if (borderMaterial != null)
                Object.Destroy(borderMaterial);

            if (root != null)
                Object.Destroy(root);

            // Every reference and flag is cleared so Initialize can build a fresh label, and the
            // new text is measured again.
            root = null;
            textRoot = null;
            backgroundRoot = null;
            borderRoot = null;
            textMesh = null;
            line = null;
            lineMaterial = null;
            backgroundMaterial = null;
            borderMaterial = null;
            textRenderer = null;
            positionVelocity = Vector3.zero;
            hasSmoothedPosition = false;
            // Without this reset, a rebuilt label would keep zero-scale quads and show no
            // background.
            backgroundSized = false;
        }
    }
}
