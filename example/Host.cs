/*
 * The hosts' part, played here because neither MelonLoader nor the game can be had: MelonLoader loads
 * the mod, and the game runs one scene with the player's avatar, headset and cameras at 90 frames a
 * second. The tests join the mod through these same classes.
 */
using System;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HelmetCam.Example;

/// <summary>MelonLoader's part.</summary>
public static class Loader
{
    /// <summary>
    /// Applies the Harmony patches of the mod's assembly (once a process, as MelonLoader does at its
    /// start), then creates the class that the assembly's MelonInfo names and initialises it. Each load
    /// is a fresh start of the game, so the menu starts empty.
    /// </summary>
    public static MelonMod Load()
    {
        var asm = Assembly.Load("HelmetCam");
        var info = asm.GetCustomAttribute<MelonInfoAttribute>();
        if (!Harmony.HasAnyPatches(info.Name)) new Harmony(info.Name).PatchAll(asm);
        Page.Root.Elements.Clear();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.OnInitializeMelon();
        return mod;
    }
}

/// <summary>The game's part: one scene, the player standing at the origin facing +Z.</summary>
public class Scene
{
    public const float Fps = 90f;
    public readonly MelonMod Mod;
    public readonly Animator Avatar;
    public readonly Transform Hips, Chest, HeadBone, LeftShoulder, RightShoulder;
    public readonly RigManager Rig;
    public readonly Camera Headset, Spectator;

    public Scene(MelonMod mod)
    {
        // Objects of an earlier scene are gone, and the game's clock starts again.
        foreach (var t in Object.FindObjectsOfType<Transform>()) Object.Destroy(t.gameObject);
        Time.frameCount = 0;
        Time.time = Time.unscaledTime = 0f;
        Mod = mod;
        Avatar = new GameObject("Avatar").AddComponent<Animator>();
        Hips = Bone(HumanBodyBones.Hips, 0f, 1.0f);
        Bone(HumanBodyBones.Spine, 0f, 1.15f);
        Bone(HumanBodyBones.Chest, 0f, 1.3f);
        Chest = Bone(HumanBodyBones.UpperChest, 0f, 1.4f);
        HeadBone = Bone(HumanBodyBones.Head, 0f, 1.65f);
        // A head bone's axes are not the headset's: here its Z runs up the neck.
        HeadBone.rotation = Quaternion.Euler(-90f, 0f, 0f);
        LeftShoulder = Bone(HumanBodyBones.LeftShoulder, -0.18f, 1.45f);
        RightShoulder = Bone(HumanBodyBones.RightShoulder, 0.18f, 1.45f);
        Rig = new GameObject("[RigManager]").AddComponent<RigManager>();
        Headset = new GameObject("Head").AddComponent<Camera>();
        Headset.transform.position = new Vector3(0f, 1.7f, 0.05f);
        Spectator = new GameObject("Spectator Camera").AddComponent<Camera>();
        Spectator.stereoTargetEye = StereoTargetEyeMask.None;
        Spectator.depth = 1f;
        Player.RigManager = Rig;
        Player.Head = Headset.transform;
        Player.Avatar = Avatar;
        mod.OnSceneWasInitialized(0, "Example");
    }

    private Transform Bone(HumanBodyBones bone, float x, float y)
    {
        var t = new GameObject(bone.ToString()).transform;
        t.position = new Vector3(x, y, 0f);
        Avatar.bones[bone] = t;
        return t;
    }

    /// <summary>The helmet camera, or null while there is none.</summary>
    public Camera HelmetCam => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "HelmetCam cam");

    /// <summary>The mod's sources, in the order it adds them: wind, rustle, breath, footsteps.</summary>
    public static AudioSource[] AudioSources => Object.FindObjectsOfType<AudioSource>();

    /// <summary>One frame: the rig's LateUpdate with the mod's postfix, then MelonLoader's OnLateUpdate.</summary>
    public void Frame(Vector3 velocity)
    {
        Advance(velocity);
        Rig.LateUpdate();
        Mod.OnLateUpdate();
    }

    /// <summary>Frames for the given seconds of game time, the player moving at a steady velocity.</summary>
    public void Run(float seconds, Vector3 velocity)
    {
        for (var i = 0; i < Mathf.FloorToInt(seconds * Fps + 0.5f); i++) Frame(velocity);
    }

    /// <summary>Moves the clock on one frame, and the headset and every bone with the player.</summary>
    public void Advance(Vector3 velocity)
    {
        Time.frameCount++;
        Time.deltaTime = 1f / Fps;
        Time.time += Time.deltaTime;
        Time.unscaledTime = Time.time;
        foreach (var t in Avatar.bones.Values.Append(Headset.transform)) t.position += velocity * Time.deltaTime;
    }
}
