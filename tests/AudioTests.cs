/*
 * WAV files from the Sounds folder fill the sound slots, and the looping sounds and
 * footsteps follow the player's speed.
 */
using System.IO;
using BoneLib;
using HelmetCam.Example;
using UnityEngine;
using Xunit;

namespace HelmetCam.Tests;

public class AudioTests : ModTest
{
    [Fact]
    public void SoundFilesFillTheirSlotsAndReloadTakesInChanges()
    {
        WriteSound("Wind_Loop.wav", Tone());
        WriteSound("rustle.wav", Tone());
        WriteSound("step1.wav", Tone());
        WriteSound("step2.wav", Tone());
        WriteSound("music.wav", Tone());
        WriteSound("breath_adpcm.wav", Wav(2, 4, new byte[8]));
        WriteSound("step_broken.wav", Tone()[..30]);
        var scene = Start();
        scene.Run(1f, new Vector3(0f, 0f, 6f));

        var src = Scene.AudioSources;
        Assert.Equal(new[] { "Wind_Loop", "rustle" }, new[] { src[0].clip.name, src[1].clip.name });
        Assert.True(src[0].loop && src[0].isPlaying);
        Assert.Null(src[2].clip);
        // A slot with no clip stays silent at a speed that makes the others heard.
        Assert.True(src[1].volume > 0f);
        Assert.Equal(0f, src[2].volume);
        Assert.Contains("Loaded sound: step2", Log);
        Assert.Contains("Ignored music.wav", Log);
        Assert.Contains("Unsupported WAV (use PCM 8/16/24/32-bit or 32-bit float): breath_adpcm.wav", Log);
        Assert.Contains("Failed to load step_broken.wav", Log);
        Assert.All(src[3].oneShots, s => Assert.StartsWith("step", s.clip.name));

        File.Delete(Path.Combine(Sounds, "rustle.wav"));
        WriteSound("breath.wav", Tone());
        Press("Reload Sound Files");
        scene.Frame(Vector3.zero);
        var reloaded = Scene.AudioSources;
        Assert.Equal(4, reloaded.Length);
        Assert.DoesNotContain(src[0], reloaded);
        Assert.Null(reloaded[1].clip);
        Assert.Equal("breath", reloaded[2].clip.name);
    }

    [Fact]
    public void OldSoundFolderServesOnlyWhenTheNewOneIsMissing()
    {
        var old = Path.Combine(UserData, "SpectatorSway", "Sounds");
        Directory.CreateDirectory(old);
        File.WriteAllBytes(Path.Combine(old, "wind.wav"), Tone());
        Loader.Load();
        Assert.Contains("Loaded sound: wind", Log);
        Assert.False(Directory.Exists(Sounds));

        Directory.CreateDirectory(Sounds);
        Loader.Load();
        Assert.Equal(1, Count(Log, "Loaded sound"));
    }

    /// <summary>
    /// 8-bit is unsigned around 128, 24-bit carries its sign in the top byte, an extensible header
    /// holds the real format code, and a data length past the file's end is cut to what is there,
    /// dropping a partial frame.
    /// </summary>
    [Theory]
    [InlineData(1, 8, false, new byte[] { 0, 128, 255 }, new[] { -1f, 0f, 127 / 128f })]
    [InlineData(1, 16, false, new byte[] { 0, 0x80, 0xFF, 0x7F }, new[] { -1f, 32767 / 32768f })]
    [InlineData(1, 24, false, new byte[] { 0, 0, 0x80, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x7F }, new[] { -1f, -1 / 8388608f, 8388607 / 8388608f })]
    [InlineData(1, 32, false, new byte[] { 0, 0, 0, 0x80 }, new[] { -1f })]
    [InlineData(3, 32, false, new byte[] { 0, 0, 0, 0x3F }, new[] { 0.5f })]
    [InlineData(1, 24, true, new byte[] { 0, 0, 0x80 }, new[] { -1f })]
    [InlineData(3, 32, true, new byte[] { 0, 0, 0x80, 0x3E }, new[] { 0.25f })]
    [InlineData(1, 16, false, new byte[] { 0, 0x40, 0, 0xC0, 0, 0x20 }, new[] { 0.5f, -0.5f }, 2, 1000)]
    public void WavDecodesToTheRightSamples(int format, int bits, bool extensible, byte[] data, float[] expected, int channels = 1, int dataLength = -1)
    {
        WriteSound("wind.wav", Wav((short)format, (short)bits, data, extensible, (short)channels, dataLength));
        Start().Frame(Vector3.zero);

        var clip = Scene.AudioSources[0].clip;
        var samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        Assert.Equal(expected, samples);
        Assert.Equal((channels, 22050), (clip.channels, clip.frequency));
    }

    [Fact]
    public void MovementAudioFollowsSpeed()
    {
        foreach (var name in new[] { "wind", "rustle", "breath", "step" }) WriteSound(name + ".wav", Tone());
        var scene = Start();
        scene.Run(1f, Vector3.zero);
        var src = Scene.AudioSources;
        Assert.All(src, s => Assert.Equal(0f, s.volume));
        // Creeping at 0.5 m/s stays under the 0.6 m/s that footsteps need.
        scene.Run(2f, new Vector3(0f, 0f, 0.5f));
        Assert.Empty(src[3].oneShots);

        // Walking at 2 m/s: rustle at 2/5 of its 0.5, a step every π/7.2 s, no wind or breath yet.
        scene.Run(3f, new Vector3(0f, 0f, 2f));
        Assert.Equal(new[] { 0f, 0.2f, 0f }, new[] { src[0].volume, src[1].volume, src[2].volume }, new Near(0.01f));
        Assert.Equal(0.9f + 2f / 6f * 0.2f, src[1].pitch, 0.01f);
        Assert.InRange(src[3].oneShots.Count, 5, 8);
        Assert.All(src[3].oneShots, s => Assert.InRange(s.pitch, 0.94f, 1.06f));
        Assert.Equal(0.6f * (0.4f + 2f / 6f), src[3].oneShots[^1].volume, 0.02f);

        // Running at 6 m/s: wind half way up its ramp, rustle and breath full.
        scene.Run(3f, new Vector3(0f, 0f, 6f));
        Assert.Equal(new[] { 0.3f, 0.5f, 0.5f }, new[] { src[0].volume, src[1].volume, src[2].volume }, new Near(0.01f));
        Assert.Equal(0.9f + 6f / 14f * 0.3f, src[0].pitch, 0.01f);

        // Losing the headset or the avatar, as a scene load may, silences the loops with the camera.
        Player.Head = null;
        scene.Frame(new Vector3(0f, 0f, 6f));
        Assert.All(new[] { src[0], src[1], src[2] }, s => Assert.Equal(0f, s.volume));
        Player.Head = scene.Headset.transform;
        scene.Run(2f, new Vector3(0f, 0f, 6f));
        Player.Avatar = null;
        scene.Frame(new Vector3(0f, 0f, 6f));
        Assert.All(new[] { src[0], src[1], src[2] }, s => Assert.Equal(0f, s.volume));
        Player.Avatar = scene.Avatar;

        Press("Master Volume", 0.5f);
        scene.Run(2f, new Vector3(0f, 0f, 6f));
        Assert.Equal(new[] { 0.15f, 0.25f, 0.25f }, new[] { src[0].volume, src[1].volume, src[2].volume }, new Near(0.01f));

        scene.Run(3f, Vector3.zero);
        Assert.All(new[] { src[0], src[1], src[2] }, s => Assert.True(s.volume < 0.01f));
    }

    private class Near : System.Collections.Generic.IEqualityComparer<float>
    {
        private readonly float tolerance;
        public Near(float tolerance) => this.tolerance = tolerance;
        public bool Equals(float a, float b) => System.MathF.Abs(a - b) <= tolerance;
        public int GetHashCode(float f) => 0;
    }
}
