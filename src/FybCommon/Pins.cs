using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.AvatarFramework.Animation;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityObject = UnityEngine.Object;

namespace FybCommon;

/// <summary>
/// Holds an NPC in place: while held, its warps are skipped, its position always counts as valid,
/// its velocity reads zero and its movement animation is frozen.
/// </summary>
internal static class Pins
{
    /// <summary>
    /// Keyed by the native pointer of the movement component, so any wrapper around the same object
    /// matches. Entries stay until Set(false) or Reset.
    /// </summary>
    private static readonly HashSet<nint> Held = new();

    public static void Set(NPC npc, bool on)
    {
        try
        {
            // A null NPC or missing Movement is ignored, and errors are swallowed.
            var m = npc != null ? npc.Movement : null;
            if (m == null) return;
            if (on) Held.Add(m.Pointer);
            else Held.Remove(m.Pointer);
        }
        catch { }
    }

    public static bool IsHeld(NPC npc)
    {
        try
        {
            var m = npc != null ? npc.Movement : null;
            return m != null && Held.Contains(m.Pointer);
        }
        catch { return false; }
    }

    public static void Reset() => Held.Clear();

    public static void Patch(Harmony h)
    {
        if (h == null) return;
        var mt = typeof(NPCMovement);
        // Each target is patched inside its own try, so one missing member does not stop the
        // others. Calling Patch twice applies the prefixes twice.
        foreach (var m in AccessTools.GetDeclaredMethods(mt))
        {
            try
            {
                // Every declared overload with either name gets the prefix.
                if (m.Name == "Warp" || m.Name == "Warp_Client")
                    h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), nameof(WarpPrefix)));
                // a held NPC's position always counts as valid, so it is not corrected
                else if (m.Name == "IsNPCPositionValid" && m.ReturnType == typeof(bool))
                    h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), nameof(ValidPrefix)));
            }
            catch { }
        }
        // a held NPC's velocity reads zero
        try
        {
            var vget = AccessTools.DeclaredPropertyGetter(mt, "Velocity");
            if (vget != null) h.Patch(vget, postfix: new HarmonyMethod(typeof(Pins), nameof(VelocityPostfix)));
        }
        catch { }
        // a held NPC's movement animation is frozen
        try
        {
            var ma = AccessTools.DeclaredMethod(typeof(NPCAnimation), nameof(NPCAnimation.UpdateMovementAnimation));
            if (ma != null) h.Patch(ma, prefix: new HarmonyMethod(typeof(Pins), nameof(AnimPrefix)));
        }
        catch { }
    }

    private static bool WarpPrefix(NPCMovement __instance)
    {
        // Returning false skips the original warp. On error the warp still runs.
        try { return __instance == null || !Held.Contains(__instance.Pointer); }
        catch { return true; }
    }

    private static void VelocityPostfix(NPCMovement __instance, ref Vector3 __result)
    {
        try { if (__instance != null && Held.Contains(__instance.Pointer)) __result = Vector3.zero; }
        catch { }
    }

    // Held NPCs get zero motion, direction and strafe instead of the normal update.
    private static bool AnimPrefix(NPCAnimation __instance)
    {
        try
        {
            var npc = __instance != null ? __instance.npc : null;
            // NPCs that are not held run the normal update. Returning false below skips it.
            if (npc == null || !IsHeld(npc)) return true;
            var a = npc.Avatar != null ? npc.Avatar.Animation : null;
            if (a != null) { a.SetMotion(Vector3.zero, false); a.SetDirection(0f); a.SetStrafe(0f); }
            return false;
        }
        catch { return true; }
    }

    private static bool ValidPrefix(NPCMovement __instance, ref bool __result)
    {
        try
        {
            // Fails open: on error or for an NPC that is not held, the original check runs.
            if (__instance == null || !Held.Contains(__instance.Pointer)) return true;
            __result = true;
            return false;
        }
        catch { return true; }
    }
}
