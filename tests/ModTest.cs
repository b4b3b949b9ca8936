/*
 * What every test shares: a fresh UserData folder, the mod's log, the menu pressed as a user presses
 * it, and WAV files written as bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using HelmetCam.Example;
using MelonLoader.Utils;
using Xunit;

// The stand-ins hold static state, as the hosts do, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HelmetCam.Tests;

public abstract class ModTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();
    protected readonly string UserData = Path.Combine(Path.GetTempPath(), "helmetcam-" + Guid.NewGuid().ToString("N"));
    protected string Log => log.ToString();
    protected string Sounds => Path.Combine(UserData, "HelmetCam", "Sounds");

    protected ModTest()
    {
        MelonEnvironment.UserDataDirectory = UserData;
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        if (Directory.Exists(UserData)) Directory.Delete(UserData, true);
    }

    /// <summary>MelonLoader loads the mod, then the game's scene starts.</summary>
    protected static Scene Start() => new(Loader.Load());

    protected static int Count(string text, string part) => text.Split(part).Length - 1;

    protected static IEnumerable<Element> All(Page page) =>
        page.Elements.SelectMany(e => e is Page sub ? All(sub).Prepend(e) : new[] { e });

    /// <summary>The element of that name in the latest "Helmet Cam" page.</summary>
    protected static T El<T>(string name) where T : Element => All(Page.Root).OfType<T>().Single(e => e.Name == name);

    /// <summary>As BoneMenu does: the element takes the value, then its callback runs.</summary>
    protected static void Press<T>(string name, T value)
    {
        var el = El<ValueElement<T>>(name);
        el.Value = value;
        el.Callback(value);
    }

    protected static void Press(string name) => El<FunctionElement>(name).Callback();

    protected void WriteSound(string name, byte[] bytes)
    {
        Directory.CreateDirectory(Sounds);
        File.WriteAllBytes(Path.Combine(Sounds, name), bytes);
    }

    /// <summary>
    /// A RIFF WAV at 22050 Hz; an extensible header carries the format code in its sub-format, and
    /// dataLength, when given, is what the data chunk claims.
    /// </summary>
    protected static byte[] Wav(short format, short bits, byte[] data, bool extensible = false, short channels = 1, int dataLength = -1)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8);
        w.Write(0);
        w.Write("WAVEfmt "u8);
        w.Write(extensible ? 40 : 16);
        w.Write(extensible ? unchecked((short)0xFFFE) : format);
        w.Write(channels);
        w.Write(22050);
        w.Write(22050 * channels * bits / 8);
        w.Write((short)(channels * bits / 8));
        w.Write(bits);
        if (extensible)
        {
            w.Write((short)22);
            w.Write(bits);
            w.Write(0);
            w.Write(format);
            w.Write(new byte[14]);
        }
        w.Write("data"u8);
        w.Write(dataLength < 0 ? data.Length : dataLength);
        w.Write(data);
        var bytes = ms.ToArray();
        BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
        return bytes;
    }

    /// <summary>A short 16-bit mono tone.</summary>
    protected static byte[] Tone() => Wav(1, 16, Enumerable.Range(0, 400).SelectMany(i => BitConverter.GetBytes((short)(i * 50))).ToArray());
}
