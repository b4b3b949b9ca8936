/*
 * Places a second, non-stereo camera on the player's avatar and shows it on the flat screen. Each
 * frame it takes the pose of the head or torso bones, applies user offsets, frame-rate-independent
 * smoothing, walking bob, roll and Perlin shake, and writes the result to the camera. A
 * one-per-frame guard lets either a hooked caller or OnLateUpdate drive the update. The same speed
 * values feed looping wind, rustle and breath volumes and trigger footsteps. Preferences are
 * created first, then the menu reads them and writes every change straight back to disk.
 */
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.IO;
using System.Text;

// MelonLoader loads the mod's class that this attribute names.
[assembly: MelonInfo(typeof(HelmetCam.Main), "HelmetCam", "1.0.0", "HelmetCam developers")]

namespace HelmetCam;

public class Main : MelonMod
{
    /// <summary>
    /// All values are stored in one preferences category, and each menu callback saves the whole
    /// category to file after changing a value.
    /// </summary>
    private MelonPreferences_Category cat;
    private MelonPreferences_Entry<bool> enabled, autoFlip, flipManual;
    private MelonPreferences_Entry<int> mount;
    private MelonPreferences_Entry<float> offX, offY, offZ, pitch, yaw, fov;
    private MelonPreferences_Entry<float> lag, posLag, posLagMax, bobAmount, rollAmount, handheld;
    private MelonPreferences_Entry<string> camName;
    private MelonPreferences_Entry<int> stepMode;
    private MelonPreferences_Entry<float> mVol, wVol, rVol, bVol, sVol, windStart, sprintSpeed;

    /// <summary>
    /// Each menu float element paired with its base step; ApplyStepMode multiplies these base steps
    /// and never compounds earlier scaled values.
    /// </summary>
    private readonly System.Collections.Generic.List<(FloatElement el, float step)> steppers = new();
    /// <summary>
    /// Elements flagged as offsets, paired with their entries so ResetOffsets can zero both the
    /// stored value and the on-screen value.
    /// </summary>
    private readonly System.Collections.Generic.List<(FloatElement el, MelonPreferences_Entry<float> entry)> resettable = new();

    private Camera cam, sourceCam;
    private UniversalAdditionalCameraData camData;
    private Vector3 smoothPos;
    private Quaternion smoothRot = Quaternion.identity;
    /// <summary>
    /// Rotation from the head bone's frame to the VR head's frame, captured when the camera
    /// attaches; boneHead.rotation * headBasis then reproduces the headset orientation.
    /// </summary>
    private Quaternion headBasis = Quaternion.identity;
    private Vector3 lastHeadPos;
    private float bobPhase, smoothSpeed;
    private bool init;
    /// <summary>
    /// Avatar the cached bones belong to; a different avatar forces a fresh bone search and a new
    /// camera.
    /// </summary>
    private Object avatarRef;

    private Transform boneChest, boneHips, boneHead, boneL, boneR;
    /// <summary>
    /// nextSearch throttles reattach attempts to one per second of unscaled time; nextErr limits
    /// camera error logs to one every 5 seconds.
    /// </summary>
    private float nextSearch, nextErr;

    private bool flipped;
    private bool stepWarned;
    /// <summary>
    /// Slowly averaged dot product between mount forward and headset forward, starting at 1
    /// (aligned); it drives the auto-flip hysteresis.
    /// </summary>
    private float dotAvg = 1f;
    internal static Main Instance;
    /// <summary>
    /// Starts far in the past so OnLateUpdate runs immediately until a hooked call records a frame.
    /// </summary>
    private int hookFrame = -100;
    /// <summary>
    /// Frame of the last Tick, so the hook and LateUpdate paths never both tick in one frame.
    /// </summary>
    private int lastTickFrame = -1;

    private AudioSource windSrc, rustleSrc, breathSrc, stepSrc;
    private AudioClip windClip, rustleClip, breathClip;
    private readonly System.Collections.Generic.List<AudioClip> stepClips = new();
    private GameObject audioGO;
    /// <summary>
    /// Current faded volumes, plus smoothFullSpeed, which is head speed including vertical motion,
    /// unlike smoothSpeed.
    /// </summary>
    private float windCur, rustleCur, breathCur, smoothFullSpeed;
    /// <summary>
    /// Index of the current half-cycle of bobPhase; a change marks one footstep.
    /// </summary>
    private int lastStepIdx;

    public override void OnInitializeMelon()
    {
        // Entries are created before LoadSounds and BuildMenu because the menu is built from their
        // current values.
        cat = MelonPreferences.CreateCategory("HelmetCam");
        enabled = cat.CreateEntry("Enabled", true);
        autoFlip = cat.CreateEntry("AutoFixBackwards", true);
        flipManual = cat.CreateEntry("FlipCamera180", false);
        mount = cat.CreateEntry("Mount", 0);
        offX = cat.CreateEntry("OffsetX_cm", 0f);
        offY = cat.CreateEntry("OffsetY_cm", 0f);
        offZ = cat.CreateEntry("OffsetZ_cm", 0f);
        stepMode = cat.CreateEntry("StepMode", 1);
        pitch = cat.CreateEntry("PitchOffset", 0f);
        yaw = cat.CreateEntry("YawOffset", 0f);
        fov = cat.CreateEntry("FOV", 85f);
        lag = cat.CreateEntry("RotationLag", 8f);
        posLag = cat.CreateEntry("PositionLag", 18f);
        posLagMax = cat.CreateEntry("PositionLagMax_cm", 4f);
        bobAmount = cat.CreateEntry("BobAmount", 0.025f);
        rollAmount = cat.CreateEntry("RollAmount", 1.2f);
        handheld = cat.CreateEntry("HandheldNoise", 0.6f);
        camName = cat.CreateEntry("CameraNameOverride", "");
        mVol = cat.CreateEntry("Vol_Master", 1f);
        wVol = cat.CreateEntry("Vol_Wind", 0.6f);
        rVol = cat.CreateEntry("Vol_Rustle", 0.5f);
        bVol = cat.CreateEntry("Vol_Breath", 0.5f);
        sVol = cat.CreateEntry("Vol_Steps", 0.6f);
        windStart = cat.CreateEntry("WindStartSpeed", 3.5f);
        sprintSpeed = cat.CreateEntry("SprintSpeed", 4.5f);
        LoadSounds();
        // Instance is set only after sounds load, so static callers see a fully configured object.
        Instance = this;
        BuildMenu();
    }

    /// <summary>
    /// Multiplier for every menu step; for example, Fine turns the Walk Bob step of 0.005 into
    /// 0.0005, and Coarse turns the FOV step of 1 into 5.
    /// </summary>
    private static float StepScale(StepMode m) => m switch
    {
        StepMode.Coarse => 5f,
        StepMode.Fine => 0.1f,
        StepMode.Ultra => 0.01f,
        _ => 1f
    };

    /// <summary>
    /// Sets the step size of a menu element by reflection, trying each candidate name as a float
    /// field and then as a writable float property. The first match wins; if none match, the step
    /// stays as it was and the member list is logged once.
    /// </summary>
    private void SetStep(object el, float v)
    {
        var t = el.GetType();
        foreach (var n in new[] { "increment", "Increment", "_increment", "step", "Step", "incrementValue", "IncrementValue" })
        {
            var f = t.GetField(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(float)) { f.SetValue(el, v); return; }
            var p = t.GetProperty(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (p != null && p.CanWrite && p.PropertyType == typeof(float)) { p.SetValue(el, v); return; }
        }
        if (!stepWarned)
        {
            stepWarned = true;
            string s = "";
            foreach (var m in t.GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                s += m.Name + ", ";
            // Logs the element's member names so the matching name can be found by reading the
            // log.
            LoggerInstance.Warning("Couldn't find a step setting on " + t.Name + ". Members: " + s);
        }
    }

    private void ApplyStepMode()
    {
        // Reads the saved precision each time, so changing it in the menu rescales every
        // registered element at once.
        float scale = StepScale((StepMode)stepMode.Value);
        foreach (var (el, baseStep) in steppers)
            SetStep(el, baseStep * scale);
    }

    /// <summary>
    /// Builds the menu; every callback writes its entry and saves immediately, so nothing is lost
    /// if the game closes.
    /// </summary>
    private void BuildMenu()
    {
        var page = Page.Root.CreatePage("Helmet Cam", Color.cyan);

        page.CreateBool("Enabled", Color.white, enabled.Value, v => { enabled.Value = v; cat.SaveToFile(false); });
        page.CreateBool("Auto-fix backwards camera", Color.white, autoFlip.Value,
            v => { autoFlip.Value = v; cat.SaveToFile(false); });
        page.CreateBool("Flip camera 180", Color.white, flipManual.Value,
            v => { flipManual.Value = v; cat.SaveToFile(false); });
        page.CreateEnum("Mount", Color.yellow, (MountPoint)mount.Value,
            v => { mount.Value = System.Convert.ToInt32(v); cat.SaveToFile(false); });
        page.CreateEnum("Precision (step size)", Color.white, (StepMode)stepMode.Value,
            v => { stepMode.Value = System.Convert.ToInt32(v); ApplyStepMode(); cat.SaveToFile(false); });

        var off = page.CreatePage("Mount Offset (cm / deg)", Color.green);
        Float(off, "Right / Left (cm)", offX, 1f, -100f, 100f, true);
        Float(off, "Up / Down (cm)", offY, 1f, -100f, 100f, true);
        Float(off, "Fwd / Back (cm)", offZ, 1f, -100f, 100f, true);
        // Pitch and yaw are flagged as offsets too, so Reset Offsets zeroes them along with the
        // position offsets.
        Float(off, "Pitch (deg)", pitch, 1f, -90f, 90f, true);
        Float(off, "Yaw (deg)", yaw, 1f, -180f, 180f, true);
        off.CreateFunction("Reset Offsets", Color.red, ResetOffsets);
        off.CreateFunction("Log Current Values", Color.yellow, LogValues);

        var sway = page.CreatePage("Sway", Color.magenta);
        Float(sway, "Rotation Lag (low = floppy)", lag, 0.5f, 1f, 40f);
        Float(sway, "Position Lag", posLag, 0.5f, 1f, 40f);
        Float(sway, "Max Position Lag (cm)", posLagMax, 0.5f, 0f, 30f);
        Float(sway, "Walk Bob", bobAmount, 0.005f, 0f, 0.15f);
        Float(sway, "Walk Roll (deg)", rollAmount, 0.1f, 0f, 8f);
        Float(sway, "Handheld Noise", handheld, 0.05f, 0f, 4f);

        var aud = page.CreatePage("Audio", Color.blue);
        Float(aud, "Master Volume", mVol, 0.05f, 0f, 1f);
        Float(aud, "Wind Volume", wVol, 0.05f, 0f, 1f);
        Float(aud, "Rustle (cam bob) Volume", rVol, 0.05f, 0f, 1f);
        Float(aud, "Breathing Volume", bVol, 0.05f, 0f, 1f);
        Float(aud, "Footstep Volume", sVol, 0.05f, 0f, 1f);
        Float(aud, "Wind Start Speed (m/s)", windStart, 0.25f, 0f, 15f);
        Float(aud, "Sprint Speed (m/s)", sprintSpeed, 0.25f, 0f, 15f);
        aud.CreateFunction("Reload Sound Files", Color.yellow, ReloadSounds);

        Float(page, "FOV", fov, 1f, 40f, 140f);

        // Must run after every Float call, so that the saved precision applies to all elements
        // just created.
        ApplyStepMode();
    }

    /// <summary>
    /// Creates a float element and registers it for precision scaling and, when isOffset is set,
    /// for Reset Offsets.
    /// </summary>
    private void Float(Page p, string name, MelonPreferences_Entry<float> e,
        float step, float min, float max, bool isOffset = false)
    {
        var el = p.CreateFloat(name, Color.white, e.Value, step, min, max, v => { e.Value = v; cat.SaveToFile(false); });
        steppers.Add((el, step));
        if (isOffset) resettable.Add((el, e));
    }

    /// <summary>
    /// A new scene invalidates the avatar and cameras, so the camera is dropped and rebuilt on a
    /// later tick.
    /// </summary>
    public override void OnSceneWasInitialized(int buildIndex, string sceneName) => ReleaseCam();

    private void ResetOffsets()
    {
        foreach (var (el, e) in resettable)
        {
            e.Value = 0f;
            // Setting the element's displayed value may throw, so it is attempted separately and
            // the stored value is zeroed first regardless.
            try { el.Value = 0f; } catch { }
        }
        cat.SaveToFile(false);
    }

    private void LogValues()
    {
        LoggerInstance.Msg($"Mount={(MountPoint)mount.Value} X={offX.Value:0.###}cm Y={offY.Value:0.###}cm Z={offZ.Value:0.###}cm " +
                           $"Pitch={pitch.Value:0.###} Yaw={yaw.Value:0.###} FOV={fov.Value:0.#}");
    }

    /// <summary>
    /// Drives Tick from either path. A hooked call records its frame. The LateUpdate path yields
    /// for 3 frames after any hooked call: with a hook at frame 100, LateUpdate returns at 102 and
    /// runs again at 104. Any exception releases the camera, so the next tick reattaches from
    /// scratch.
    /// </summary>
    internal void AfterRig(bool fromHook)
    {
        if (fromHook) hookFrame = Time.frameCount;
        else if (Time.frameCount - hookFrame <= 3) return;
        if (Time.frameCount == lastTickFrame) return;
        lastTickFrame = Time.frameCount;
        try { Tick(); }
        catch (System.Exception ex)
        {
            ReleaseCam();
            if (Time.time > nextErr) { nextErr = Time.time + 5; LoggerInstance.Warning("Camera error: " + ex.Message); }
        }
    }

    public override void OnLateUpdate() => AfterRig(false);

    /// <summary>
    /// Unity's null comparison also counts destroyed or missing bones as null, so callers get a
    /// plain null in those cases.
    /// </summary>
    private static Transform Bone(Animator a, HumanBodyBones b)
    {
        var t = a.GetBoneTransform(b);
        return t != null ? t : null;
    }

    /// <summary>
    /// Picks the camera to copy settings from. Disabled cameras, stereo (headset) cameras and this
    /// code's own HelmetCam cameras are skipped. With a name override, only an exact
    /// case-insensitive name match counts; otherwise the first camera whose name contains
    /// "Spectator" is chosen. Returns null when nothing matches, which makes EnsureCamera retry a
    /// second later.
    /// </summary>
    private Camera FindSource()
    {
        string want = camName.Value;
        foreach (Camera c in Object.FindObjectsOfType<Camera>())
        {
            if (c == null || !c.enabled || c.stereoEnabled) continue;
            string n = c.name;
            if (n.StartsWith("HelmetCam")) continue;
            if (!string.IsNullOrEmpty(want))
            {
                if (string.Equals(n, want, System.StringComparison.OrdinalIgnoreCase)) return c;
                continue;
            }
            if (n.IndexOf("Spectator", System.StringComparison.OrdinalIgnoreCase) >= 0) return c;
        }
        return null;
    }

    private void ReleaseCam()
    {
        // The camera is disabled and deactivated before Destroy, so it stops rendering at once
        // rather than when the destroy takes effect.
        if (cam != null) { cam.enabled = false; var go = cam.gameObject; go.SetActive(false); Object.Destroy(go); }
        cam = null; camData = null; sourceCam = null; avatarRef = null;
        boneChest = boneHips = boneHead = boneL = boneR = null;
        // Clearing init makes the next successful tick snap to the target instead of smoothing
        // from a stale pose.
        init = false;
    }

    /// <summary>
    /// Returns true when a camera is ready for the current avatar. The fast path needs a cached
    /// camera, source, bones and the same avatar. Otherwise at most one search per second looks up
    /// the humanoid bones with fallbacks, captures headBasis, finds a source camera and builds a
    /// new camera.
    /// </summary>
    private bool EnsureCamera(Transform vrHead)
    {
        var avatar = Player.Avatar;
        if (avatar == null) { ReleaseCam(); return false; }

        if (cam != null && sourceCam != null && boneChest != null && avatarRef == avatar) return true;

        if (Time.unscaledTime < nextSearch) return false;
        nextSearch = Time.unscaledTime + 1f;

        // Drops any partial state from an earlier failed attempt before searching again.
        ReleaseCam();

        Animator animator = avatar.GetComponentInChildren<Animator>();
        if (animator == null || !animator.isHuman) return false;

        boneChest = Bone(animator, HumanBodyBones.UpperChest);
        if (boneChest == null) boneChest = Bone(animator, HumanBodyBones.Chest);
        if (boneChest == null) boneChest = Bone(animator, HumanBodyBones.Spine);
        boneHips = Bone(animator, HumanBodyBones.Hips);
        boneHead = Bone(animator, HumanBodyBones.Head);
        boneL = Bone(animator, HumanBodyBones.LeftShoulder);
        boneR = Bone(animator, HumanBodyBones.RightShoulder);
        if (boneL == null) boneL = Bone(animator, HumanBodyBones.LeftUpperArm);
        if (boneR == null) boneR = Bone(animator, HumanBodyBones.RightUpperArm);
        // All five bones are required, because the chest mount builds its frame from the hips,
        // head and both shoulders.
        if (boneChest == null || boneHips == null || boneHead == null || boneL == null || boneR == null) return false;

        headBasis = Quaternion.Inverse(boneHead.rotation) * vrHead.rotation;

        sourceCam = FindSource();
        if (sourceCam == null) return false;

        var go = new GameObject("HelmetCam cam");
        // The object is created inactive so the camera is fully configured before it first
        // renders.
        go.SetActive(false);
        cam = go.AddComponent<Camera>();
        cam.CopyFrom(sourceCam);
        cam.enabled = false;
        camData = go.AddComponent<UniversalAdditionalCameraData>();
        // XR rendering is turned off and the camera stack is cleared, so this camera renders one
        // plain view of its own instead of a headset pair.
        camData.allowXRRendering = false;
        camData.renderType = CameraRenderType.Base;
        if (camData.cameraStack != null) camData.cameraStack.Clear();
        cam.stereoTargetEye = StereoTargetEyeMask.None;
        cam.targetTexture = null;          // falls back to the active output display (screen shows this)
        cam.targetDisplay = 0;
        // A higher depth than the source makes this camera render after the source, so its image
        // is the one on the display.
        cam.depth = sourceCam.depth + 10f;
        go.SetActive(true);
        cam.enabled = true;

        avatarRef = avatar;
        init = false;
        LoggerInstance.Msg($"Camera attached (source: {sourceCam.name}, stereo={cam.stereoTargetEye}, allowXR={camData.allowXRRendering})");
        return true;
    }

    private void Tick()
    {
        // Disabling, or losing the headset, rig, avatar or bones, mutes the looping sounds before
        // the camera is removed, so nothing stays audible while it is off.
        if (!enabled.Value) { MuteAudio(); ReleaseCam(); return; }

        Transform vrHead = Player.Head;
        if (vrHead == null || Player.RigManager == null) { MuteAudio(); ReleaseCam(); return; }
        if (!EnsureCamera(vrHead)) { MuteAudio(); return; }
        if (boneChest == null || boneHips == null || boneHead == null || boneL == null || boneR == null)
        { MuteAudio(); ReleaseCam(); return; }

        // A floor on dt keeps the velocity division and the exponential smoothing finite on a
        // zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);

        Quaternion baseRot;
        Vector3 mountPos;
        Vector3 mountLocal;
        float mountTilt = 0f;

        MountPoint mp = (MountPoint)mount.Value;
        // Helmet and Head both follow the head bone turned into headset orientation, and differ only
        // in local offset in metres: Helmet sits 15 cm up and 12 cm forward, while Head sits 19 cm
        // to the right.
        if (mp == MountPoint.Helmet || mp == MountPoint.Head)
        {
            baseRot = boneHead.rotation * headBasis;
            mountPos = boneHead.position;
            mountTilt = 0f;
            mountLocal = mp == MountPoint.Helmet
                ? new Vector3(0f, 0.15f, 0.12f)
                : new Vector3(0.19f, 0.12f, 0.10f);
        }
        else
        {
            // Builds a torso frame: up runs from the hips to the head and right runs between the
            // shoulders, so Cross(right, up) points forward in Unity's left-handed axes.
            Vector3 up = (boneHead.position - boneHips.position).normalized;
            Vector3 right = (boneR.position - boneL.position).normalized;
            Vector3 fwd = Vector3.Cross(right, up).normalized;
            // A near-zero cross product means up and right are nearly parallel; the frame is
            // skipped and the camera keeps its last pose.
            if (fwd.sqrMagnitude < 0.5f) return;
            baseRot = Quaternion.LookRotation(fwd, up);
            mountPos = boneChest.position;
            // Positive tilt about X pitches the camera down: 12 degrees on the chest mount, 8
            // degrees otherwise.
            if (mp == MountPoint.Chest) { mountLocal = new Vector3(0f, 0.11f, 0.20f); mountTilt = 12f; }
            else { mountLocal = new Vector3(0.22f, 0.12f, 0.10f); mountTilt = 8f; }
        }

        // Fix "camera facing backwards": compare where the mount faces vs where
        // the VR player's head faces, then turn the mount by 180.
        if (autoFlip.Value)
        {
            // A negative dot product means the mount faces away from where the headset looks.
            float dot = Vector3.Dot(baseRot * Vector3.forward, vrHead.forward);
            // On the first frame the flip is chosen directly from the sign, so the camera does not
            // start backwards and wait for the average.
            if (!init) { dotAvg = dot; flipped = dot < 0f; }
            // Exponential average with a 1.5 s time constant. Together with the ±0.3 hysteresis
            // band below, brief head turns past 90 degrees do not toggle the flip.
            dotAvg += (dot - dotAvg) * (1f - Mathf.Exp(-dt / 1.5f));
            bool prev = flipped;
            if (dotAvg < -0.3f) flipped = true;
            else if (dotAvg > 0.3f) flipped = false;
            if (flipped != prev)
                LoggerInstance.Msg(flipped ? "Camera was facing backwards, flipping 180." : "Camera facing forward again, un-flipping.");
        }
        else flipped = false;
        // Auto and manual flips add, so both together make 360 degrees, which faces forward again.
        float flipDeg = (flipped ? 180f : 0f) + (flipManual.Value ? 180f : 0f);
        if (flipDeg != 0f) baseRot = baseRot * Quaternion.Euler(0f, flipDeg, 0f);

        // User offsets are in centimetres, so 5 cm becomes 0.05 m. The flip is already in baseRot,
        // so the local offset turns with the flip.
        Vector3 mountOffset = mountLocal + new Vector3(offX.Value, offY.Value, offZ.Value) * 0.01f;
        Vector3 targetPos = mountPos + baseRot * mountOffset;
        Quaternion targetRot = baseRot * Quaternion.Euler(mountTilt + pitch.Value, yaw.Value, 0f);

        // A first frame or a jump of more than 2 m (squared distance 4), such as a teleport, snaps
        // straight to the target instead of sweeping across.
        if (!init || (smoothPos - targetPos).sqrMagnitude > 4f)
        {
            smoothPos = targetPos;
            smoothRot = targetRot;
            lastHeadPos = vrHead.position;
            init = true;
        }
        Vector3 vel = (vrHead.position - lastHeadPos) / dt;
        lastHeadPos = vrHead.position;
        // Speeds above 40 m/s are treated as 0, so a teleport does not spike the wind. fullSpeed
        // includes vertical motion; vel.y is zeroed afterwards, so bob speed is horizontal only.
        float fullSpeed = vel.sqrMagnitude > 40f * 40f ? 0f : vel.magnitude;
        vel.y = 0f;
        smoothFullSpeed = Mathf.Lerp(smoothFullSpeed, fullSpeed, 1f - Mathf.Exp(-4f * dt));
        // Horizontal speed is capped at 6 m/s, which limits the bob amplitude, the step rate and
        // the rustle and breath targets.
        smoothSpeed = Mathf.Lerp(smoothSpeed, Mathf.Min(vel.magnitude, 6f), 1f - Mathf.Exp(-6f * dt));

        // The phase advances at 4 + 1.6·speed radians per second, so at 2 m/s it moves 7.2 rad/s
        // and a step falls every π/7.2 ≈ 0.44 s.
        bobPhase += dt * (4f + smoothSpeed * 1.6f);
        // Each half-cycle of sin(bobPhase) counts as one step, so one full lateral sway holds two
        // footsteps.
        int stepIdx = Mathf.FloorToInt(bobPhase / Mathf.PI);
        if (stepIdx != lastStepIdx) { lastStepIdx = stepIdx; if (smoothSpeed > 0.6f) PlayStep(); }
        // Vertical bob uses twice the phase, so it peaks once per step while sideways sway and
        // roll complete one cycle per two steps.
        float bobY = Mathf.Sin(bobPhase * 2f) * bobAmount.Value * smoothSpeed * 0.35f;
        float bobX = Mathf.Sin(bobPhase) * bobAmount.Value * smoothSpeed * 0.25f;
        float roll = Mathf.Sin(bobPhase) * rollAmount.Value * Mathf.Clamp01(smoothSpeed / 3f);

        float t = Time.time;
        // Perlin samples are centred by subtracting 0.5 and scaled to degrees; each axis samples a
        // different line of the noise field, so the axes move independently.
        float noisePitch = (Mathf.PerlinNoise(t * 0.9f, 0.1f) - 0.5f) * handheld.Value;
        float noiseYaw = (Mathf.PerlinNoise(0.3f, t * 0.8f) - 0.5f) * handheld.Value;
        float noiseRoll = (Mathf.PerlinNoise(t * 0.7f, 7.7f) - 0.5f) * handheld.Value;

        UpdateAudio(dt);

        // Blend factor 1 − exp(−rate·dt) makes smoothing independent of frame rate; for example,
        // rate 8 at 90 fps gives about 0.085 per frame.
        smoothRot = Quaternion.Slerp(smoothRot, targetRot, 1f - Mathf.Exp(-lag.Value * dt));
        smoothPos = Vector3.Lerp(smoothPos, targetPos, 1f - Mathf.Exp(-posLag.Value * dt));
        Vector3 lagVec = smoothPos - targetPos;
        float maxLag = posLagMax.Value * 0.01f;
        // Caps how far smoothed position can trail the target; the default of 4 cm allows 0.04 m
        // of lag, and the lag direction is kept when it is clamped.
        if (lagVec.sqrMagnitude > maxLag * maxLag) smoothPos = targetPos + lagVec.normalized * maxLag;

        // Shake and roll are applied after smoothing, so they are never lagged, and the bob offset
        // is applied in the camera's own axes.
        Quaternion outRot = smoothRot * Quaternion.Euler(noisePitch, noiseYaw, roll + noiseRoll);
        Vector3 outPos = smoothPos + outRot * new Vector3(bobX, bobY, 0f);

        cam.transform.SetPositionAndRotation(outPos, outRot);
        cam.fieldOfView = fov.Value;
    }

    // ---------- audio ----------

    private void LoadSounds()
    {
        // Sounds load from the user data folder, which is created if missing so the user has a
        // place to put files.
        string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "HelmetCam", "Sounds");
        string old = Path.Combine(MelonEnvironment.UserDataDirectory, "SpectatorSway", "Sounds");
        if (!Directory.Exists(dir) && Directory.Exists(old)) dir = old;          // upgrade path
        Directory.CreateDirectory(dir);

        // The lower-case file name prefix decides the slot. A later wind, rustle or breath file
        // replaces an earlier one, while every step file is kept for random choice.
        foreach (string f in Directory.GetFiles(dir, "*.wav"))
        {
            string n = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
            AudioClip clip = LoadWav(f);
            if (clip == null) continue;
            if (n.StartsWith("wind")) windClip = clip;
            else if (n.StartsWith("rustle")) rustleClip = clip;
            else if (n.StartsWith("breath")) breathClip = clip;
            else if (n.StartsWith("step")) stepClips.Add(clip);
            else { LoggerInstance.Warning("Ignored " + n + ".wav (name must start with wind/rustle/breath/step)"); continue; }
            LoggerInstance.Msg("Loaded sound: " + n);
        }
    }

    /// <summary>
    /// Destroying the audio object makes EnsureAudio build new sources with the reloaded clips on
    /// the next tick.
    /// </summary>
    private void ReloadSounds()
    {
        if (audioGO != null) Object.Destroy(audioGO);
        audioGO = null;
        // The old clips are flagged never to unload, so only destroying them frees their samples.
        stepClips.AddRange(new[] { windClip, rustleClip, breathClip });
        foreach (AudioClip c in stepClips) if (c != null) Object.Destroy(c);
        windClip = rustleClip = breathClip = null;
        stepClips.Clear();
        LoadSounds();
    }

    /// <summary>
    /// Parses a RIFF WAV by hand into a Unity clip. The chunk walk starts past the 12-byte RIFF
    /// header and stops at the data chunk. Supports integer PCM and 32-bit float, and returns null
    /// with a warning for anything else or any exception.
    /// </summary>
    private AudioClip LoadWav(string path)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Channel count, rate and bits stay 0 when no fmt chunk appears, which the check below
            // rejects.
            int at = 12, fmt = 0, ch = 0, sr = 0, bits = 0;
            int dataOfs = -1, dataLen = 0;
            while (at + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, at, 4);
                int len = System.BitConverter.ToInt32(bytes, at + 4);
                int body = at + 8;
                if (id == "fmt ")
                {
                    fmt = System.BitConverter.ToInt16(bytes, body);
                    ch = System.BitConverter.ToInt16(bytes, body + 2);
                    sr = System.BitConverter.ToInt32(bytes, body + 4);
                    // In the fmt chunk body the format tag is at 0, channels at 2, sample rate at
                    // 4 and bits per sample at 14.
                    bits = System.BitConverter.ToInt16(bytes, body + 14);
                    // For the extensible format tag, the real format code is read from the
                    // sub-format field at body + 24 when the chunk is long enough.
                    if (fmt == unchecked((short)0xFFFE) && len >= 26) fmt = System.BitConverter.ToInt16(bytes, body + 24);
                }
                else if (id == "data")
                {
                    int avail = bytes.Length - body;
                    dataOfs = body;
                    // A data length that is negative or longer than the file is cut to the bytes
                    // actually present.
                    dataLen = len < 0 || len > avail ? avail : len;
                    break;
                }
                if (len < 0) break;
                // RIFF chunks are padded to an even length, so an odd chunk skips one extra byte.
                at = body + len + (len & 1);
            }
            bool pcmOk = fmt == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool floatOk = fmt == 3 && bits == 32;
            if (dataOfs < 0 || ch < 1 || sr <= 0 || !(pcmOk || floatOk))
            { LoggerInstance.Warning("Unsupported WAV (use PCM 8/16/24/32-bit or 32-bit float): " + Path.GetFileName(path)); return null; }

            int bytesPerSample = bits / 8;
            // Integer division drops any trailing partial frame; for example, 176400 bytes of
            // 16-bit stereo give 44100 frames.
            int frames = dataLen / bytesPerSample / ch;
            float[] data = new float[frames * ch];
            for (int i = 0; i < data.Length; i++)
            {
                int o = dataOfs + i * bytesPerSample;
                if (fmt == 3) data[i] = System.BitConverter.ToSingle(bytes, o);
                else if (bits == 8) data[i] = (bytes[o] - 128) / 128f;
                else if (bits == 16) data[i] = System.BitConverter.ToInt16(bytes, o) / 32768f;
                else if (bits == 24) data[i] = ((bytes[o + 2] << 24 | bytes[o + 1] << 16 | bytes[o] << 8) >> 8) / 8388608f;
                else data[i] = System.BitConverter.ToInt32(bytes, o) / 2147483648f;
            }

            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, ch, sr, false);
            clip.SetData(new Il2CppStructArray<float>(data), 0);
            // The flag keeps the clip from being unloaded as an unused asset.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning("Failed to load " + Path.GetFileName(path) + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Sources are non-spatial and start silent; looped clips begin playing at once, so later only
    /// volume and pitch decide what is heard.
    /// </summary>
    private AudioSource MakeSource(AudioClip clip, bool loop)
    {
        var s = audioGO.AddComponent<AudioSource>();
        s.spatialBlend = 0f;
        s.playOnAwake = false;
        s.loop = loop;
        s.volume = 0f;
        s.clip = clip;
        if (loop && clip != null) s.Play();
        return s;
    }

    private void EnsureAudio()
    {
        if (audioGO != null) return;
        audioGO = new GameObject("HelmetCamAudio");
        audioGO.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // The audio object survives scene loads, so sources and playback continue across scenes.
        Object.DontDestroyOnLoad(audioGO);
        windSrc = MakeSource(windClip, true);
        rustleSrc = MakeSource(rustleClip, true);
        breathSrc = MakeSource(breathClip, true);
        // The footstep source has no clip of its own; PlayStep passes a clip for each step.
        stepSrc = MakeSource(null, false);
    }

    /// <summary>
    /// Fades toward speed-based targets. Wind ramps over 5 m/s of full speed from its start value:
    /// at the default 3.5, 6 m/s gives half. Breath ramps over 1.5 m/s of capped horizontal speed,
    /// so with the default 4.5 it reaches full at exactly the 6 m/s cap.
    /// </summary>
    private void UpdateAudio(float dt)
    {
        EnsureAudio();
        float master = mVol.Value;
        float windTarget = Mathf.InverseLerp(windStart.Value, windStart.Value + 5f, smoothFullSpeed) * wVol.Value * master;
        float rustleTarget = Mathf.Clamp01(smoothSpeed / 5f) * rVol.Value * master;
        float breathTarget = Mathf.InverseLerp(sprintSpeed.Value, sprintSpeed.Value + 1.5f, smoothSpeed) * bVol.Value * master;
        float k = 1f - Mathf.Exp(-5f * dt);
        windCur = Mathf.Lerp(windCur, windTarget, k);
        rustleCur = Mathf.Lerp(rustleCur, rustleTarget, k);
        breathCur = Mathf.Lerp(breathCur, breathTarget, k);
        // Sources without a clip are never adjusted and stay at volume 0.
        if (windClip != null)
        {
            windSrc.volume = windCur;
            // Wind pitch rises from 0.9 to 1.2 as full speed goes from 0 to 14 m/s.
            windSrc.pitch = 0.9f + Mathf.Clamp01(smoothFullSpeed / 14f) * 0.3f;
        }
        if (rustleClip != null)
        {
            rustleSrc.volume = rustleCur;
            rustleSrc.pitch = 0.9f + Mathf.Clamp01(smoothSpeed / 6f) * 0.2f;
        }
        if (breathClip != null) breathSrc.volume = breathCur;
    }

    private void MuteAudio()
    {
        if (audioGO == null) return;
        // Current levels are zeroed too, so sound fades back in from silence when enabled again.
        windCur = rustleCur = breathCur = 0f;
        if (windSrc != null) windSrc.volume = 0f;
        if (rustleSrc != null) rustleSrc.volume = 0f;
        if (breathSrc != null) breathSrc.volume = 0f;
    }

    private void PlayStep()
    {
        if (stepSrc == null || stepClips.Count == 0) return;
        // Footstep loudness scales with speed from 40% up to full at 3.6 m/s; the pitch jitter of
        // ±6% keeps repeated clips from sounding identical.
        float vol = sVol.Value * mVol.Value * Mathf.Clamp(0.4f + smoothSpeed / 6f, 0.4f, 1f);
        stepSrc.pitch = Random.Range(0.94f, 1.06f);
        stepSrc.PlayOneShot(stepClips[Random.Range(0, stepClips.Count)], vol);
    }
}
