/*
 * Harmony postfix on RigManager.LateUpdate that calls Main.AfterRig(true) each frame, only for the
 * local player's rig.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace HelmetCam
{
    [HarmonyPatch(typeof(RigManager), "LateUpdate")]
    internal static class RigLateHook
    {
        static void Postfix(RigManager __instance)
        {
            var m = Main.Instance;
            if (m == null) return;
            // If the player lookup throws, the frame is skipped.
            try { if (__instance != BoneLib.Player.RigManager) return; }
            catch { return; }
            m.AfterRig(true);
        }
    }
}
