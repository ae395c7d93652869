/*
 * Update tests the camera position against the registered shelter predicates at a throttled rate,
 * and calls Hide or Restore only when the covered state flips. Hide records everything it switches
 * off in Hidden and HiddenFeatures. Restore turns those back on and empties both lists. Reset runs
 * Restore first, then forgets the shelters and the cached renderer scan.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Weather;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityObject = UnityEngine.Object;

namespace FybCommon;

/// <summary>
/// Hides the vanilla rain while any registered shelter covers the camera: the rain controllers'
/// renderers and the active renderer features named or typed "rain" are switched off, and exactly
/// those are switched back on when the camera leaves cover.
/// </summary>
internal static class RainCover
{
    private static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new();
    /// <summary>
    /// Renderers found under RainController objects, filled by the first Hide after startup or
    /// Reset.
    /// </summary>
    private static readonly List<Renderer> Rain = new();
    /// <summary>
    /// Only renderers that were enabled at hide time are listed, so renderers that were already off
    /// stay off on Restore.
    /// </summary>
    private static readonly List<Renderer> Hidden = new();
    private static readonly List<ScriptableRendererFeature> HiddenFeatures = new();
    private static bool _scanned, _inside;
    // Shelter checks run at most every 0.2 s.
    private static float _next;

    public static void Add(string key, Func<Vector3, bool> inside)
    {
        // Reusing a key replaces its predicate; a null key or predicate is ignored.
        if (key != null && inside != null) Shelters[key] = inside;
    }

    public static void Remove(string key)
    {
        if (key != null) Shelters.Remove(key);
    }

    public static void Update()
    {
        // Update still runs with no shelters while _inside is set, so removing the last shelter
        // while covered leads to one pass where any is false and Restore runs.
        if ((Shelters.Count == 0 && !_inside) || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.2f;
        Vector3 p;
        try
        {
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            var camT = cam != null && cam.Camera != null ? cam.Camera.transform
                : (Camera.main != null ? Camera.main.transform : null);
            if (camT == null) return;
            p = camT.position;
        }
        catch { return; }

        bool any = false;
        foreach (var s in Shelters.Values)
        {
            // A predicate that throws counts as not covering; the first true one ends the search.
            try { if (s(p)) { any = true; break; } }
            catch { }
        }

        if (any != _inside)
        {
            _inside = any;
            if (any) Hide(); else Restore();
        }
    }

    private static void Hide()
    {
        // If this throws part-way, whatever was already disabled is still listed for Restore.
        try
        {
            // RainController objects created after the scan are not picked up until Reset clears
            // _scanned.
            if (!_scanned)
            {
                _scanned = true;
                // Deduplicates by instance ID so a renderer under nested controllers is listed
                // once.
                var seen = new HashSet<int>();
                foreach (var rc in UnityObject.FindObjectsOfType<RainController>())
                    foreach (var r in rc.GetComponentsInChildren<Renderer>(true))
                        if (r != null && seen.Add(r.GetInstanceID())) Rain.Add(r);
            }

            foreach (var r in Rain)
                if (r != null && r.enabled) { r.enabled = false; Hidden.Add(r); }

            // Rain also draws through URP renderer features: any active feature whose name or
            // type contains "rain" is switched off.
            var asset = GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>();
            Il2CppReferenceArray<ScriptableRendererData> datas = asset != null ? asset.m_RendererDataList : null;
            for (int i = 0; datas != null && i < datas.Length; i++)
            {
                var data = datas[i];
                if (data == null || data.rendererFeatures == null) continue;
                var e = data.rendererFeatures.GetEnumerator();
                while (e.MoveNext())
                {
                    var f = e.Current;
                    if (f == null || !f.isActive) continue;
                    string tn = f.GetIl2CppType().Name;
                    // The test ignores case, so a type named RainFeature matches.
                    if ((f.name + " " + tn).IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0)
                    { f.SetActive(false); HiddenFeatures.Add(f); }
                }
            }
        }
        catch { }
    }

    private static void Restore()
    {
        foreach (var r in Hidden)
            if (r != null) r.enabled = true;
        Hidden.Clear();
        foreach (var f in HiddenFeatures)
            try { if (f != null) f.SetActive(true); } catch { }
        HiddenFeatures.Clear();
    }

    public static void Reset()
    {
        Restore();
        _inside = false;
        _scanned = false;
        Rain.Clear();
        Shelters.Clear();
    }
}
