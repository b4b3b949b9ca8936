/*
 * MelonLoader loads the mod, and the menu is built from the preferences.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using HelmetCam.Example;
using Xunit;

namespace HelmetCam.Tests;

public class LoadTests : ModTest
{
    [Fact]
    public void FreshLoadBuildsTheMenuFromDefaults()
    {
        // The load runs with no preferences file, so every value comes from the defaults.
        Loader.Load();

        var page = Assert.Single(Page.Root.Elements.OfType<Page>(), p => p.Name == "Helmet Cam");
        // Sub-pages must appear in this order.
        Assert.Equal(new[] { "Mount Offset (cm / deg)", "Sway", "Audio" }, page.Elements.OfType<Page>().Select(p => p.Name));
        Assert.Equal(85f, Assert.Single(page.Elements.OfType<FloatElement>(), e => e.Name == "FOV").Value);
        Assert.True(El<ValueElement<bool>>("Enabled").Value);
        Assert.Equal(MountPoint.Helmet, El<ValueElement<Enum>>("Mount").Value);
        // Loading creates the Sounds folder under UserData.
        Assert.True(Directory.Exists(Sounds));
    }

    [Fact]
    public void SavedValuesAreWhatTheMenuShows()
    {
        Directory.CreateDirectory(UserData);
        File.WriteAllText(Path.Combine(UserData, "MelonPreferences.cfg"),
            "[Other]\nFOV = 1.0\n\n[HelmetCam]\nEnabled = false\nMount = 2\nStepMode = 0\nFOV = 100.0\nOffsetX_cm = -5.5\nVol_Wind = 0.25\n");

        Loader.Load();

        Assert.False(El<ValueElement<bool>>("Enabled").Value);
        Assert.Equal(MountPoint.Chest, El<ValueElement<Enum>>("Mount").Value);
        Assert.Equal(StepMode.Coarse, El<ValueElement<Enum>>("Precision (step size)").Value);
        Assert.Equal(100f, El<FloatElement>("FOV").Value);
        Assert.Equal(-5.5f, El<FloatElement>("Right / Left (cm)").Value);
        Assert.Equal(0.25f, El<FloatElement>("Wind Volume").Value);
        // The saved precision applies to the elements as they are made.
        Assert.Equal(5f, El<FloatElement>("FOV").Increment);
        // Walk Roll is absent from the file, so it keeps its default of 1.2.
        Assert.Equal(1.2f, El<FloatElement>("Walk Roll (deg)").Value);
    }
}
