/*
 * Menu items pressed as a user presses them: Enabled, precision, reset and log
 * offsets, and settings kept in UserData/MelonPreferences.cfg.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using HelmetCam.Example;
using UnityEngine;
using Xunit;

namespace HelmetCam.Tests;

public class MenuTests : ModTest
{
    /// <summary>
    /// The file is read again on each access, so every assert sees what was saved at that moment.
    /// </summary>
    private string Cfg => File.ReadAllText(Path.Combine(UserData, "MelonPreferences.cfg"));

    [Fact]
    public void EnabledOffMutesAndRemovesTheCameraAndOnBringsItBack()
    {
        foreach (var name in new[] { "wind", "rustle", "breath" }) WriteSound(name + ".wav", Tone());
        var scene = Start();
        var run = new Vector3(0f, 0f, 6f);
        scene.Run(2f, run);
        // The first three sources are checked, and each must be louder than 0.2 while running.
        var looping = Scene.AudioSources[..3];
        Assert.All(looping, s => Assert.True(s.volume > 0.2f));

        Press("Enabled", false);
        scene.Run(1f, run);
        Assert.Null(scene.HelmetCam);
        // Disabling must set each looping sound to exactly zero, not just fade it.
        Assert.All(looping, s => Assert.Equal(0f, s.volume));

        Press("Enabled", true);
        scene.Frame(run);
        Assert.NotNull(scene.HelmetCam);
        // The sounds fade in again from silence.
        Assert.All(looping, s => Assert.InRange(s.volume, 0.001f, 0.05f));
    }

    [Fact]
    public void PrecisionScalesEveryBaseStepWithoutCompounding()
    {
        Loader.Load();
        var floats = All(Page.Root).OfType<FloatElement>().ToList();
        // Base steps are taken before any change, at Normal precision.
        var baseSteps = floats.Select(e => e.Increment).ToList();
        Assert.Equal(0.005f, El<FloatElement>("Walk Bob").Increment);

        // Coarse appears twice and the sequence ends on Normal, so every scale must apply to the
        // base step, not the current one. Walk Bob's 0.005 goes to 0.025, then 0.00005, 0.025,
        // 0.0005 and back to 0.005.
        foreach (var (mode, scale) in new[] { (StepMode.Coarse, 5f), (StepMode.Ultra, 0.01f), (StepMode.Coarse, 5f), (StepMode.Fine, 0.1f), (StepMode.Normal, 1f) })
        {
            Press<Enum>("Precision (step size)", mode);
            Assert.Equal(baseSteps.Select(b => b * scale), floats.Select(e => e.Increment));
        }
    }

    [Fact]
    public void ResetZeroesOffsetsAndLogShowsTheValues()
    {
        Loader.Load();
        var offsets = new[] { "Right / Left (cm)", "Up / Down (cm)", "Fwd / Back (cm)", "Pitch (deg)", "Yaw (deg)" };
        // Sets the five offsets to 1.5, 2.5, 3.5, 4.5 and 5.5 in order, matching the logged X, Y,
        // Z, Pitch and Yaw.
        for (var i = 0; i < offsets.Length; i++) Press(offsets[i], i + 1.5f);
        Press("FOV", 90f);
        Press("Log Current Values");
        Assert.Contains("Mount=Helmet X=1.5cm Y=2.5cm Z=3.5cm Pitch=4.5 Yaw=5.5 FOV=90", Log);

        // Reset zeroes the five offsets in the menu and in the saved file, and leaves FOV at 90.
        Press("Reset Offsets");
        Assert.All(offsets, name => Assert.Equal(0f, El<FloatElement>(name).Value));
        Assert.All(new[] { "OffsetX_cm", "OffsetY_cm", "OffsetZ_cm", "PitchOffset", "YawOffset" }, e => Assert.Contains(e + " = 0.0\n", Cfg));
        Press("Log Current Values");
        Assert.Contains("X=0cm Y=0cm Z=0cm Pitch=0 Yaw=0 FOV=90", Log);
    }

    [Fact]
    public void EveryChangeIsSavedAtOnceAndTheNextLoadStartsFromIt()
    {
        Loader.Load();
        // Each press must already be written to the file before the next line runs.
        Press("Auto-fix backwards camera", false);
        Assert.Contains("AutoFixBackwards = false", Cfg);
        Press<Enum>("Mount", MountPoint.Shoulder);
        Assert.Contains("Mount = 3", Cfg);
        Press("Walk Bob", 0.03f);
        Assert.Contains("BobAmount = 0.03\n", Cfg);
        // The saved file holds 25 settings.
        Assert.Equal(25, Cfg.Split('\n').Count(l => l.Contains(" = ")));

        // The second load reads the file written by the presses above.
        Loader.Load();
        Assert.False(El<ValueElement<bool>>("Auto-fix backwards camera").Value);
        Assert.Equal(MountPoint.Shoulder, El<ValueElement<Enum>>("Mount").Value);
        Assert.Equal(0.03f, El<FloatElement>("Walk Bob").Value);
    }
}
