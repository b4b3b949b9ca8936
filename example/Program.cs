/*
 * Starts the mod as MelonLoader and the game would, with UserData under the current directory, and
 * prints the helmet camera and the movement audio while the player stands, walks and runs.
 */
using System;
using System.Linq;
using HelmetCam.Example;
using UnityEngine;

var scene = new Scene(Loader.Load());
for (var frame = 1; frame <= 7 * Scene.Fps; frame++)
{
    var t = frame / Scene.Fps;
    var speed = t <= 2f ? 0f : t <= 4.5f ? 2f : 6f;
    scene.Frame(new Vector3(0f, 0f, speed));
    if (frame % (Scene.Fps / 2) != 0) continue;
    var cam = scene.HelmetCam;
    // With the mod disabled there are no sources.
    var src = Scene.AudioSources;
    var audio = src.Length < 4 ? "no audio" :
        $"wind={src[0].volume:F2} rustle={src[1].volume:F2} breath={src[2].volume:F2} steps={src[3].oneShots.Count}";
    Console.WriteLine($"t={t:F1}s speed={speed:F1}m/s cam={cam?.transform.position} fwd={cam?.transform.forward} fov={cam?.fieldOfView} {audio}");
}
