/*
 * Gives a mod optional access to Fortify's FortifyApi. Present scans the loaded assemblies for one
 * named HoldTheFort, reads FortifyApi.Level through a guarded call, and caches the answer for the
 * rest of the session. The other members are one-line pass-throughs to FortifyApi. Suppress
 * reaches Fortify's input flag by reflection instead and makes no Present check.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HoldTheFort;
using UnityEngine;

namespace FybCommon;

/// <summary>
/// Optional door into Fortify. Detection looks for the assembly by name (no Fortify types touched),
/// so a mod runs unchanged when Fortify is absent: every method is NoInlining and only ever called
/// behind Present. Fortify counts as present only at FortifyApi.Level >= 3.
/// </summary>
internal static class FybLink
{
    /// <summary>
    /// Tri-state cache: -1 means not yet checked, 0 means absent or below level 3, and 1 means
    /// usable.
    /// </summary>
    private static int _present = -1;

    public static bool Present
    {
        get
        {
            if (_present >= 0) return _present == 1;
            // Marked absent before scanning, so an exception anywhere below leaves 0 and the check
            // is never repeated. An assembly loaded after the first read of Present is not
            // noticed.
            _present = 0;
            try
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "HoldTheFort")
                    {
                        // An assembly that reports Level 2 gives 0, the same as no assembly at
                        // all.
                        _present = Level() >= 3 ? 1 : 0;
                        break;
                    }
            }
            catch { _present = 0; }
            return _present == 1;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Level()
    {
        // LevelInner is a separate non-inlined method, so a failure to resolve FortifyApi is
        // raised at this call and caught here, giving level 0.
        try { return LevelInner(); } catch { return 0; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int LevelInner() => HoldTheFort.FortifyApi.Level;

    /// <summary>
    /// None of these pass-throughs catch exceptions, so anything FortifyApi throws reaches the
    /// caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static string Version() => HoldTheFort.FortifyApi.Version;

    [MethodImpl(MethodImplOptions.NoInlining)] public static bool DevKeys() => HoldTheFort.FortifyApi.DevKeys;

    [MethodImpl(MethodImplOptions.NoInlining)] public static KeyCode UseKey() => HoldTheFort.FortifyApi.UseKey;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LogEvent(string kind, string place, int crew, string outcome)
        => HoldTheFort.FortifyApi.LogEvent(kind, place, crew, outcome);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IReadOnlyList<(string Name, AudioClip Clip)> Songs() => HoldTheFort.FortifyApi.YourSongs;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReserveArea(string key, Vector3 c, float r, float lot)
        => HoldTheFort.FortifyApi.ReserveArea(key, c, r, lot);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform frame)
        => HoldTheFort.FortifyApi.AddBuildArea(key, inside, frame);

    [MethodImpl(MethodImplOptions.NoInlining)] public static void RemoveBuildArea(string key)
        => HoldTheFort.FortifyApi.RemoveBuildArea(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddShelter(string key, Func<Vector3, bool> inside)
        => HoldTheFort.FortifyApi.AddShelter(key, inside);

    [MethodImpl(MethodImplOptions.NoInlining)] public static void RemoveShelter(string key)
        => HoldTheFort.FortifyApi.RemoveShelter(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddTreeClearing(string key, Vector3 c, float r)
        => HoldTheFort.FortifyApi.AddTreeClearing(key, c, r);

    [MethodImpl(MethodImplOptions.NoInlining)] public static void RemoveTreeClearing(string key)
        => HoldTheFort.FortifyApi.RemoveTreeClearing(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ParkFoodTruck(string key, Vector3 p, float yaw) => HoldTheFort.FortifyApi.ParkFoodTruck(key, p, yaw);

    [MethodImpl(MethodImplOptions.NoInlining)] public static void ReleaseFoodTruck(string key)
        => HoldTheFort.FortifyApi.ReleaseFoodTruck(key);

    [MethodImpl(MethodImplOptions.NoInlining)] public static bool FoodTruckParkedBy(string key)
        => HoldTheFort.FortifyApi.FoodTruckParkedBy(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DevView(Vector3 from, Vector3 at) => HoldTheFort.FortifyApi.DevView(from, at);

    [MethodImpl(MethodImplOptions.NoInlining)] public static void DevViewEnd() => HoldTheFort.FortifyApi.DevViewEnd();

    /// <summary>
    /// Sets Fortify's static InputUtil.Suppressed flag by reflection, so Fortify's hotkeys stop
    /// while a line is being typed.
    /// </summary>
    public static void Suppress(bool on)
    {
        // Unlike Present, this rescans the assemblies on every call and does not check Level.
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            if (a.GetName().Name == "HoldTheFort")
            {
                // A missing type or field gives null, and the null-conditionals then make the
                // whole call a no-op.
                var f = a.GetType("HoldTheFort.InputUtil")?.GetField("Suppressed",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // The field is static, so the target object is null.
                f?.SetValue(null, on);
                // Only the first assembly named HoldTheFort is touched.
                break;
            }
    }
}
