/*
 * Declares two enums: where the camera mounts on the body, and how large each adjustment step is.
 */
using System;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using BoneLib;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow.Warehouse;
using Object = UnityEngine.Object;

namespace HelmetCam
{
    /// <summary>
    /// Explicit values pin each option's integer, independent of declaration order.
    /// </summary>
    public enum MountPoint { Helmet = 0, Head = 1, Chest = 2, Shoulder = 3 }
    public enum StepMode   { Coarse = 0, Normal = 1, Fine = 2, Ultra = 3 }
}
