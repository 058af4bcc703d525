/*
 * Shows labelled controller models with callouts for a fixed time after a new player appears, and
 * hides that player's arm and hand renderers while they are shown. Each Update moves through
 * stages, one per frame at most: it loads the left model, then the right model, then looks up the
 * component positions, then builds the callouts, and then poses everything. ApplyTrackedPoses can
 * also be called on its own and does nothing until all stages are done. Any load error turns the
 * display off through Disable and restores the body. Reset and Destroy put the arms back before
 * dropping the player reference.
 */
using MA.Flora;
using UnityEngine;
using UnityEngine.Rendering;

namespace BigWalkVR;

/// <summary>
/// Displays labelled SteamVR controller component models when the player first spawns the current save.
/// The replaced body must not render in VR because it sits at the camera-derived locomotion point
/// and would cover the controllers. Normal VR rendering is left intact if SteamVR component data
/// cannot be loaded.
/// </summary>
sealed class VrControllerTooltips
{
    /// <summary>
    /// Tints of the guide lines for the left trigger and right stick-click callouts.
    /// </summary>
    static readonly Color LeftTriggerColor = new Color(0.2500f, 1.0000f, 1.0000f);
    static readonly Color RecenterColor = new Color(1.0000f, 0.8000f, 0.2000f);
    /// <summary>
    /// Measured in unscaled time, so pausing or slowing the game does not stretch the display.
    /// </summary>
    const float VisibleSeconds = 20f;

    readonly OpenVrClient openVr;
    readonly SteamVrControllerModel leftModel;
    readonly SteamVrControllerModel rightModel;
    /// <summary>
    /// The side argument -1 puts the label to the controller's left with right-aligned text. The
    /// 0.045 vertical offset on the right callout lifts it along the head's up axis.
    /// </summary>
    readonly Callout leftTrigger = new Callout("BigWalkVR Left Trigger Tooltip", "TRIGGER", "INTERACT / DISTANCE GRAB", LeftTriggerColor, -1f, 0f);
    readonly Callout rightJoystick = new Callout("BigWalkVR Right Joystick Tooltip", "STICK CLICK", "RECALIBRATE HEIGHT", RecenterColor, 1f, 0.045f);

    /// <summary>
    /// The player the display timer was started for. SetBodyHidden changes this player's arms, so
    /// it must still hold the player whose arms were hidden.
    /// </summary>
    PlayerCharacter player;
    float visibleUntil;
    bool active;
    bool calloutsInitialized;
    /// <summary>
    /// Both flags are set only once and are cleared only by Destroy, so lookup and callout building
    /// happen once per lifetime.
    /// </summary>
    bool componentPositionsLoaded;
    bool bodyHidden;
    /// <summary>
    /// Component offsets in the local space of each controller model, from LoadComponentPositions.
    /// </summary>
    Vector3 leftTriggerPosition;
    Vector3 rightJoystickPosition;

    internal VrControllerTooltips(OpenVrClient openVr)
    {
        this.openVr = openVr;
        leftModel = new SteamVrControllerModel(openVr, TrackedControllerRole.LeftHand, "BigWalkVR Tutorial Left Controller");
        rightModel = new SteamVrControllerModel(openVr, TrackedControllerRole.RightHand, "BigWalkVR Tutorial Right Controller");
    }

    internal void Update(PlayerCharacter currentPlayer, Transform rig, Quaternion headRotation, bool controllerPosesValid)
    {
        // A different player, including the first one or a change from null, restarts the timer.
        // The old player's arms are unhidden before the reference is replaced.
        if (player != currentPlayer)
        {
            SetBodyHidden(false);
            player = currentPlayer;
            visibleUntil = Time.unscaledTime + VisibleSeconds;
            active = true;
        }

        // Once expired, active stays false until the player changes again.
        if (active && Time.unscaledTime >= visibleUntil)
            active = false;
        if (!active || !controllerPosesValid)
        {
            SetBodyHidden(false);
            SetVisible(false, rig);
            return;
        }
        // Reached every frame while shown. SetBodyHidden returns early if the arms are already
        // hidden.
        SetBodyHidden(true);

        // Only one model loads per call. The right model waits until the left one is ready, and
        // callouts stay hidden until both are ready.
        if (!leftModel.IsReady)
        {
            leftModel.Update(true, rig);
            // Any nonzero error ends the display for this player. Zero with IsReady still false
            // means the model is still loading and is retried next frame.
            if (leftModel.LoadError != 0)
            {
                Disable($"left controller render model failed with error {leftModel.LoadError}", rig);
                return;
            }
            SetCalloutsVisible(false);
            return;
        }
        if (!rightModel.IsReady)
        {
            rightModel.Update(true, rig);
            if (rightModel.LoadError != 0)
            {
                Disable($"right controller render model failed with error {rightModel.LoadError}", rig);
                return;
            }
            // Keeps the already loaded left model following the controller while the right one
            // loads.
            leftModel.ApplyTrackedPose(false);
            SetCalloutsVisible(false);
            return;
        }

        if (!componentPositionsLoaded)
        {
            // Returns a negative error, 0 when the data is not yet available (retried next frame),
            // or 1 on success.
            int loaded = LoadComponentPositions();
            if (loaded < 0)
                Disable($"controller component lookup failed with error {loaded}", rig);
            else if (loaded == 0)
                SetCalloutsVisible(false);
            if (loaded <= 0) return;
        }
        if (!calloutsInitialized)
        {
            leftTrigger.Initialize(rig!);
            rightJoystick.Initialize(rig!);
            calloutsInitialized = true;
        }
        // With smoothing on, callouts ease toward their targets. The first pose after being hidden
        // snaps straight to the target.
        ApplyTrackedPoses(headRotation, true);
    }

    /// <summary>
    /// Does nothing until Update has finished every stage. It can then be called again later in the
    /// frame, for example with smoothPositions false, which keeps each callout's smoothed position
    /// but still refreshes its guide line and rotation.
    /// </summary>
    internal void ApplyTrackedPoses(Quaternion headRotation, bool smoothPositions)
    {
        if (!active || !componentPositionsLoaded || !calloutsInitialized) return;
        bool leftTracked = leftModel.ApplyTrackedPose(true);
        bool rightTracked = rightModel.ApplyTrackedPose(true);

        // TransformPoint turns the stored component offset into a world point on the current model
        // pose. That point is where the guide line starts.
        if (leftTracked)
            leftTrigger.SetPose(leftModel.Transform!.TransformPoint(leftTriggerPosition), leftModel.Transform, headRotation, smoothPositions);
        else leftTrigger.SetVisible(false);

        if (rightTracked)
            rightJoystick.SetPose(rightModel.Transform!.TransformPoint(rightJoystickPosition), rightModel.Transform, headRotation, smoothPositions);
        else rightJoystick.SetVisible(false);
    }

    /// <summary>
    /// Unhides the arms before clearing player, because SetBodyHidden reads player.arms. A null rig
    /// is passed to the models when hiding.
    /// </summary>
    internal void Reset()
    {
        SetBodyHidden(false);
        player = null;
        active = false;
        SetVisible(false, null);
    }

    /// <summary>
    /// Clearing both flags makes a later Update look up component positions again and rebuild the
    /// callouts, since Callout.Destroy nulls its objects.
    /// </summary>
    internal void Destroy()
    {
        Reset();
        leftModel.Destroy();
        rightModel.Destroy();
        leftTrigger.Destroy();
        rightJoystick.Destroy();
        calloutsInitialized = false;
        componentPositionsLoaded = false;
    }

    /// <summary>
    /// Stops at the first result that is zero or negative and returns it. Nothing is stored unless
    /// both lookups succeed. Only the translation of each component's pose matrix is kept.
    /// </summary>
    int LoadComponentPositions()
    {
        int status = openVr.GetControllerActionComponentPose(ControllerTooltipControl.LeftTrigger, out TrackedDevicePose leftPose);
        if (status <= 0) return status;
        status = openVr.GetControllerActionComponentPose(ControllerTooltipControl.RightJoystickClick, out TrackedDevicePose rightPose);
        if (status <= 0) return status;
        leftTriggerPosition = VrRenderer.GetPosition(leftPose.DeviceToAbsoluteTracking);
        rightJoystickPosition = VrRenderer.GetPosition(rightPose.DeviceToAbsoluteTracking);
        componentPositionsLoaded = true;
        return 1;
    }

    /// <summary>
    /// Leaves player unchanged, so the display stays off until a different player appears.
    /// </summary>
    void Disable(string failure, Transform rig)
    {
        active = false;
        SetBodyHidden(false);
        SetVisible(false, rig);
        VrLog.Warning("Controller tooltips disabled because " + failure + ". Normal VR rendering will continue.");
    }

    void SetVisible(bool visible, Transform rig)
    {
        leftModel.Update(visible, rig);
        rightModel.Update(visible, rig);
        SetCalloutsVisible(visible);
    }

    /// <summary>
    /// The early return keeps repeated calls cheap, and it means player is only read when the state
    /// actually changes. The true argument also reaches renderers on inactive children.
    /// </summary>
    void SetBodyHidden(bool hidden)
    {
        if (bodyHidden == hidden) return;

        PlayerArms arms = player.arms;
        arms.leftArmLimbSpline.meshRenderer.forceRenderingOff = hidden;
        arms.rightArmLimbSpline.meshRenderer.forceRenderingOff = hidden;
        arms.localLeftArmSpline.meshRenderer.forceRenderingOff = hidden;
        arms.localRightArmSpline.meshRenderer.forceRenderingOff = hidden;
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

    void SetCalloutsVisible(bool visible)
    {
        leftTrigger.SetVisible(visible);
        rightJoystick.SetVisible(visible);
    }

    /// <summary>Billboarded world text with a short guide line to its tracked component.</summary>
    sealed class Callout
    {
        const float HorizontalOffset = 0.09f;
        const float ForwardOffset = 0.08f;
        const float UpOffset = 0.06f;
        const float PositionSmoothTime = 0.12f;

        readonly string name;
        readonly string text;
        readonly Color color;
        /// <summary>
        /// -1 for the left side and +1 for the right. It sets the text anchor and the direction of
        /// the horizontal offset.
        /// </summary>
        readonly float side;
        readonly float verticalOffset;

        GameObject? root;
        GameObject? textRoot;
        GameObject? backgroundRoot;
        GameObject? borderRoot;
        TextMesh? textMesh;
        LineRenderer? line;
        Material? lineMaterial;
        Material? backgroundMaterial;
        Material? borderMaterial;
        MeshRenderer? textRenderer;
        Vector3 smoothedPosition;
        bool hasSmoothedPosition;
        Vector3 positionVelocity;
        bool backgroundSized;

        internal Callout(string name, string title, string description, Color color, float side, float verticalOffset)
        {
            this.name = name;
            // Unity rich text tags, whose sizes a text mesh takes in pixels only. The title is bold at
            // 53 (110% of fontSize 48), and the description sits on a second line at 37 (78%).
            text = "<size=53><b>" + title + "</b></size>\n<size=37>" + description + "</size>";
            this.color = color;
            this.side = side;
            this.verticalOffset = verticalOffset;
        }

        /// <summary>
        /// Builds a new object tree each time it is called. Destroy must run first to avoid leaving
        /// the previous tree behind. The tree starts inactive, and SetPose activates it.
        /// </summary>
        internal void Initialize(Transform rig)
        {
            root = new GameObject(name);
            root.transform.SetParent(rig, false);

            line = root.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.003f;
            line.endWidth = 0.003f;
            line.numCapVertices = 4;
            // Each piece uses the highest sorting orders, and the render queues run 2998 (border),
            // 2999 (background) and 3000 (line). The border draws first, then the background, then
            // the line.
            line.sortingOrder = 32767;
            lineMaterial = CreateWorldMaterial(color, 3000);
            line.sharedMaterial = lineMaterial;

            textRoot = new GameObject(name + " Text") { layer = 31 };
            textRoot.transform.SetParent(root.transform, false);
            textMesh = textRoot.AddComponent<TextMesh>();
            textMesh.text = text;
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

            backgroundRoot = GameObject.CreatePrimitive(PrimitiveType.Quad);
            backgroundRoot.name = name + " Background";
            backgroundRoot.transform.SetParent(textRoot.transform, false);
            // The quads start at zero scale so nothing shows before SizeBackground runs. Their
            // colliders are removed.
            backgroundRoot.transform.localScale = Vector3.zero;
            Object.Destroy(backgroundRoot.GetComponent<Collider>());
            backgroundMaterial = CreateWorldMaterial(new Color(0.012f, 0.016f, 0.020f, 0.82f), 2999);
            MeshRenderer backgroundRenderer = backgroundRoot.GetComponent<MeshRenderer>();
            backgroundRenderer.sharedMaterial = backgroundMaterial;
            backgroundRenderer.sortingOrder = 32766;

            borderRoot = GameObject.CreatePrimitive(PrimitiveType.Quad);
            borderRoot.name = name + " Border";
            borderRoot.transform.SetParent(textRoot.transform, false);
            borderRoot.transform.localScale = Vector3.zero;
            Object.Destroy(borderRoot.GetComponent<Collider>());
            borderMaterial = CreateWorldMaterial(new Color(0.32f, 0.35f, 0.38f, 0.9f), 2998);
            MeshRenderer borderRenderer = borderRoot.GetComponent<MeshRenderer>();
            borderRenderer.sharedMaterial = borderMaterial;
            borderRenderer.sortingOrder = 32765;
            root.SetActive(false);
        }

        internal void SetPose(Vector3 target, Transform? controller, Quaternion headRotation, bool smoothPosition)
        {
            // The text mesh may report zero width until it is built. SizeBackground then returns
            // without setting the flag, so it is tried again on the next pose.
            if (!backgroundSized) SizeBackground();
            // With side -1 the label sits 0.08 behind the controller, 0.06 above it and 0.09 to
            // its left, then shifts by verticalOffset along the head's up axis.
            Vector3 rawPosition = controller!.position
                - controller.forward * ForwardOffset
                + controller.up * UpOffset
                + controller.right * (side * HorizontalOffset)
                + headRotation * new Vector3(0f, verticalOffset, 0f);
            if (!hasSmoothedPosition)
            {
                smoothedPosition = rawPosition;
                hasSmoothedPosition = true;
            }
            else if (smoothPosition)
            {
                // Time constant 0.12 s, no speed cap and unscaled delta, so smoothing ignores game
                // time scale. positionVelocity carries over between frames.
                smoothedPosition = Vector3.SmoothDamp(smoothedPosition, rawPosition, ref positionVelocity,
                    PositionSmoothTime, float.PositiveInfinity, Time.unscaledDeltaTime);
            }
            // Using the head rotation keeps the label facing the viewer.
            textRoot!.transform.SetPositionAndRotation(smoothedPosition, headRotation);
            line!.SetPosition(0, target);
            line.SetPosition(1, smoothedPosition);
            root!.SetActive(true);
        }

        internal void SetVisible(bool visible)
        {
            if (root != null) root.SetActive(visible);
            // Hiding clears the smoothing state, so the next SetPose snaps to its raw position.
            if (!visible)
            {
                positionVelocity = Vector3.zero;
                hasSmoothedPosition = false;
            }
        }

        /// <summary>
        /// The Sprites/Default shader is tinted by the material colour. The render queue sets draw
        /// order among the callout pieces.
        /// </summary>
        static Material CreateWorldMaterial(Color color, int renderQueue)
            => new Material(Shader.Find("Sprites/Default"))
            {
                color = color,
                renderQueue = renderQueue,
            };

        void SizeBackground()
        {
            Bounds textBounds = textRenderer!.localBounds;
            if (textBounds.size.x <= 0f) return;

            const float horizontalPadding = 0.008f;
            const float verticalPadding = 0.006f;
            const float borderPadding = 0.0020f;
            const float backgroundZ = 0.004f;
            const float borderZ = 0.001f;

            // Example: text 0.10 × 0.04 gives a background of 0.116 × 0.052 and a border of 0.120
            // × 0.056.
            Vector2 size = new Vector2(textBounds.size.x + horizontalPadding * 2f,
                textBounds.size.y + verticalPadding * 2f);
            // The quads sit at the text centre and are pushed along local +z: the background to
            // 0.004 and the border to 0.005. With the head rotation, +z points away from the
            // viewer, so both sit behind the text and the border is the furthest back.
            Vector3 center = new Vector3(textBounds.center.x, textBounds.center.y, backgroundZ);
            backgroundRoot!.transform.localPosition = center;
            backgroundRoot.transform.localScale = new Vector3(size.x, size.y, 1f);
            borderRoot!.transform.localPosition = center + new Vector3(0f, 0f, borderZ);
            borderRoot.transform.localScale = new Vector3(size.x + borderPadding * 2f, size.y + borderPadding * 2f, 1f);
            backgroundSized = true;
        }

        internal void Destroy()
        {
            // Materials made with new Material are separate objects and are not removed with root,
            // so each is destroyed on its own. Destroying root takes its child objects with it.
            if (lineMaterial != null) Object.Destroy(lineMaterial);
            if (backgroundMaterial != null) Object.Destroy(backgroundMaterial);
            if (borderMaterial != null) Object.Destroy(borderMaterial);
            if (root != null) Object.Destroy(root);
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
            backgroundSized = false;
        }
    }
}
