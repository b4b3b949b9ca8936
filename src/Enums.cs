/*
 * Declares two enums: where the camera mounts on the body, and how large each adjustment step is.
 */
using System;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppSLZ.Marrow;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Object = UnityEngine.Object;

namespace HelmetCam
{
    /// <summary>
    /// Explicit values pin each option's integer, independent of declaration order.
    /// </summary>
    public enum MountPoint { Helmet = 0, Head = 1, Chest = 2, Shoulder = 3 }
    public enum StepMode   { Coarse = 0, Normal = 1, Fine = 2, Ultra = 3 }
}
