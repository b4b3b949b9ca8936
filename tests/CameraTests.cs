/*
 * The helmet camera is made, follows the body, fixes a backwards mount, and is driven
 * once a frame by the rig's hook or by OnLateUpdate.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using HelmetCam.Example;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

namespace HelmetCam.Tests;

public class CameraTests : ModTest
{
    /// <summary>
    /// The zero vector passed to every Frame, Run and Advance call in this class.
    /// </summary>
    private static readonly Vector3 Still = Vector3.zero;

    /// <summary>
    /// Passes when the distance between the two vectors is strictly below the tolerance: with the
    /// default 0.005, an expected (0, 0, 1) accepts (0, 0, 1.004) but rejects (0, 0, 1.006).
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.005f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    [Fact]
    public void CameraIsAFlatCopyOfTheSpectatorCamera()
    {
        var scene = Start();
        // These spectator values are set before the first frame so the asserts show that the
        // helmet camera does not take them: it stays on display 0 with FOV 85.
        scene.Spectator.fieldOfView = 70f;
        scene.Spectator.targetDisplay = 1;
        scene.Frame(Still);

        var cam = scene.HelmetCam;
        Assert.NotNull(cam);
        // The camera must be flat. That means not stereo, no XR rendering and an empty camera
        // stack.
        Assert.False(cam.stereoEnabled);
        Assert.Equal(11f, cam.depth);
        Assert.Equal(0, cam.targetDisplay);
        Assert.Equal(85f, cam.fieldOfView);
        var data = cam.GetComponentInChildren<UniversalAdditionalCameraData>();
        Assert.False(data.allowXRRendering);
        Assert.Empty(data.cameraStack);
        Assert.Contains("Camera attached (source: Spectator Camera", Log);
        // Exactly one camera with this name may exist after the frame.
        Assert.Single(Object.FindObjectsOfType<Camera>(), c => c.name == "HelmetCam cam");
    }

    [Fact]
    public void WithoutASourceItRetriesOnceASecond()
    {
        var scene = Start();
        scene.Spectator.enabled = false;
        scene.Run(0.5f, Still);
        Assert.Null(scene.HelmetCam);

        // With the spectator back, one frame is not enough, but half a second more is. Attaching
        // runs on a timer rather than every frame.
        scene.Spectator.enabled = true;
        scene.Frame(Still);
        Assert.Null(scene.HelmetCam);
        scene.Run(0.5f, Still);
        Assert.NotNull(scene.HelmetCam);
    }

    [Fact]
    public void NameOverridePicksTheExactName()
    {
        Directory.CreateDirectory(UserData);
        // The preferences file is written before Start so the override is in place when the mod
        // loads.
        File.WriteAllText(Path.Combine(UserData, "MelonPreferences.cfg"), "[HelmetCam]\nCameraNameOverride = \"Cinema\"\n");
        var scene = Start();
        // Neither candidate is named exactly "Cinema". "cinema" differs only in case and must win
        // over "Cinema 2", which only begins with the override.
        foreach (var (name, depth) in new[] { ("Cinema 2", 3f), ("cinema", 5f) })
        {
            var c = new GameObject(name).AddComponent<Camera>();
            c.stereoTargetEye = StereoTargetEyeMask.None;
            c.depth = depth;
        }
        scene.Frame(Still);

        // Depth 15 here, against 11 with the spectator, together with the logged source, confirms
        // which camera was used.
        Assert.Equal(15f, scene.HelmetCam.depth);
        Assert.Contains("source: cinema", Log);
    }

    [Fact]
    public void SceneDropsTheCameraAndAnotherAvatarGetsANewOne()
    {
        var scene = Start();
        scene.Frame(Still);
        scene.Mod.OnSceneWasInitialized(1, "Next");
        Assert.Null(scene.HelmetCam);
        // The 1.1 s is just over the one-second retry, so the camera attaches again after the
        // scene change.
        scene.Run(1.1f, Still);
        var first = scene.HelmetCam;
        Assert.NotNull(first);

        // The other avatar has no upper chest and no shoulders: its chest and upper arms serve.
        var other = new GameObject("Other avatar").AddComponent<Animator>();
        // Every bone except UpperChest is copied. The switch moves the shoulder transforms onto
        // the upper-arm keys.
        foreach (var (bone, t) in scene.Avatar.bones)
            if (bone != HumanBodyBones.UpperChest)
                other.bones[bone switch { HumanBodyBones.LeftShoulder => HumanBodyBones.LeftUpperArm, HumanBodyBones.RightShoulder => HumanBodyBones.RightUpperArm, _ => bone }] = t;
        Player.Avatar = other;
        scene.Run(1.1f, Still);

        Assert.NotNull(scene.HelmetCam);
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null on the live
        // C# reference would not.
        Assert.True(first == null);
        // Three attaches are expected: the first frame, after the scene change, and after the
        // avatar swap.
        Assert.Equal(3, Count(Log, "Camera attached"));
    }

    [Fact]
    public void HelmetAndChestMountsFollowTheirFramesAndOffsets()
    {
        var scene = Start();
        scene.Run(0.5f, Still);
        var head = scene.HeadBone.position;
        // At rest, the helmet mount sits 0.15 above and 0.12 in front of the head bone, facing +Z.
        Near(head + new Vector3(0f, 0.15f, 0.12f), scene.HelmetCam.transform.position);
        Near(Vector3.forward, scene.HelmetCam.transform.forward, 0.02f);

        // The player turns 90 degrees right: the helmet turns with the head bone into the headset's frame.
        var turn = Quaternion.Euler(0f, 90f, 0f);
        scene.HeadBone.rotation = turn * scene.HeadBone.rotation;
        scene.Headset.transform.rotation = turn;
        Press("Right / Left (cm)", 10f);
        scene.Run(1.5f, Still);
        // After a 90° right yaw, local forward maps to world +X and local right to world −Z. The
        // offset (right 0.10, up 0.15, forward 0.12) becomes (0.12, 0.15, −0.10).
        Near(head + new Vector3(0.12f, 0.15f, -0.1f), scene.HelmetCam.transform.position);
        Near(new Vector3(1f, 0f, 0f), scene.HelmetCam.transform.forward, 0.02f);

        Press<Enum>("Mount", MountPoint.Chest);
        scene.Run(1.5f, Still);
        // The 0.1 in x matches the 10 cm right offset set earlier.
        Near(scene.Chest.position + new Vector3(0.1f, 0.11f, 0.2f), scene.HelmetCam.transform.position);
        // The chest view is pitched 12° down: (0, −sin 12°, cos 12°) ≈ (0, −0.208, 0.978).
        Near(new Vector3(0f, -Mathf.Sin(12f * Mathf.Deg2Rad), MathF.Cos(12f * Mathf.Deg2Rad)), scene.HelmetCam.transform.forward, 0.02f);
    }

    [Fact]
    public void BackwardsTorsoFlipsAndTurnsBack()
    {
        var mod = Loader.Load();
        // Mount is switched to Chest after load but before the scene exists, so the first camera
        // is already chest-mounted.
        Press<Enum>("Mount", MountPoint.Chest);
        var scene = new Scene(mod);
        scene.Run(0.5f, Still);
        Assert.True(scene.HelmetCam.transform.forward.z > 0.9f);

        // Swapped shoulders make a torso frame that faces away from the headset.
        (scene.LeftShoulder.position, scene.RightShoulder.position) = (scene.RightShoulder.position, scene.LeftShoulder.position);
        // After 0.3 s the camera faces backwards with no flip logged. After 2.8 s in total it has
        // flipped, so the flip waits somewhere between those times.
        scene.Run(0.3f, Still);
        Assert.True(scene.HelmetCam.transform.forward.z < 0f);
        Assert.DoesNotContain("flipping 180", Log);
        scene.Run(2.5f, Still);
        Assert.Contains("Camera was facing backwards, flipping 180.", Log);
        Assert.True(scene.HelmetCam.transform.forward.z > 0.9f);

        (scene.LeftShoulder.position, scene.RightShoulder.position) = (scene.RightShoulder.position, scene.LeftShoulder.position);
        scene.Run(3f, Still);
        Assert.Contains("Camera facing forward again, un-flipping.", Log);
        Assert.True(scene.HelmetCam.transform.forward.z > 0.9f);

        // With the torso correct again, the manual flip turns the camera to −Z.
        Press("Flip camera 180", true);
        scene.Run(1.5f, Still);
        Assert.True(scene.HelmetCam.transform.forward.z < -0.9f);
    }

    [Fact]
    public void HookTicksForTheLocalRigOnlyAndLateUpdateTakesOver()
    {
        var scene = Start();
        var other = new GameObject("Other rig").AddComponent<RigManager>();
        // Advance is followed by explicit LateUpdate calls, and those calls are what tick the mod
        // here.
        scene.Advance(Still);
        // LateUpdate on a rig other than the local one must not attach the camera.
        other.LateUpdate();
        Assert.Null(scene.HelmetCam);
        scene.Rig.LateUpdate();
        Assert.NotNull(scene.HelmetCam);

        // A tick shows as the new FOV on the camera: none comes twice in a frame, nor from
        // OnLateUpdate within 3 frames of a hooked call.
        Press("FOV", 90f);
        scene.Rig.LateUpdate();
        scene.Mod.OnLateUpdate();
        // These three frames fall within 3 frames of the hooked call, so OnLateUpdate stays
        // skipped. The fourth frame ticks and applies 90.
        for (var i = 0; i < 3; i++)
        {
            scene.Advance(Still);
            scene.Mod.OnLateUpdate();
        }
        Assert.Equal(85f, scene.HelmetCam.fieldOfView);
        scene.Advance(Still);
        scene.Mod.OnLateUpdate();
        Assert.Equal(90f, scene.HelmetCam.fieldOfView);
    }

    [Fact]
    public void AnErrorReleasesTheCameraAndIsLoggedOnceInFiveSeconds()
    {
        // A wind sound is written so that an audio source exists to destroy.
        WriteSound("wind.wav", Tone());
        var scene = Start();
        scene.Frame(Still);
        // With the first audio source destroyed, the next frame's tick fails. The camera is
        // released and the error is logged.
        Object.Destroy(Scene.AudioSources[0]);
        scene.Frame(Still);
        Assert.Null(scene.HelmetCam);
        Assert.Contains("Camera error: ", Log);

        // It attaches again each second and fails again; the log stays quiet for 5 s.
        scene.Run(4.5f, Still);
        Assert.Equal(1, Count(Log, "Camera error"));
        Assert.True(Count(Log, "Camera attached") > 3);
        scene.Run(1f, Still);
        Assert.Equal(2, Count(Log, "Camera error"));
    }
}
