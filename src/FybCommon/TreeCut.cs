using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Collections.Generic;
using UnityEngine;

namespace FybCommon;

/// <summary>
/// Clears trees without Fortify: on each active terrain, the trees within a clearing's radius of its
/// centre, measured flat, are taken out, and exactly those come back when the clearing goes.
/// </summary>
internal static class TreeCut
{
    /// <summary>
    /// One entry per key. Adding an existing key replaces its clearing.
    /// </summary>
    private static readonly Dictionary<string, (Vector3 Centre, float Radius)> Clearings = new();

    /// <summary>
    /// Each terrain's own trees, kept the first time it is cut and keyed by its native pointer.
    /// </summary>
    private static readonly Dictionary<nint, (Terrain Terrain, TreeInstance[] Trees)> Original = new();
    private static bool _changed;
    // Terrains are cut at most every 0.2 s.
    private static float _next;

    public static void Add(string key, Vector3 centre, float radius)
    {
        if (key == null) return;
        Clearings[key] = (centre, radius);
        _changed = true;
    }

    public static void Remove(string key)
    {
        if (key != null && Clearings.Remove(key)) _changed = true;
    }

    public static void Update()
    {
        // Only a change of the clearings acts; unscaledTime keeps it going while the game is paused.
        if (!_changed || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.2f;
        _changed = false;
        try
        {
            var terrains = Terrain.activeTerrains;
            for (int i = 0; terrains != null && i < terrains.Length; i++)
            {
                var t = terrains[i];
                var data = t != null ? t.terrainData : null;
                if (data == null) continue;
                if (!Original.TryGetValue(t.Pointer, out var kept))
                {
                    var now = data.treeInstances;
                    var copy = new TreeInstance[now.Length];
                    for (int j = 0; j < copy.Length; j++) copy[j] = now[j];
                    Original[t.Pointer] = kept = (t, copy);
                }
                // Tree positions run 0..1 across the terrain's size, from its corner.
                Vector3 origin = t.GetPosition(), size = data.size;
                var left = new List<TreeInstance>();
                foreach (var tree in kept.Trees)
                {
                    float x = origin.x + tree.position.x * size.x, z = origin.z + tree.position.z * size.z;
                    bool cut = false;
                    foreach (var c in Clearings.Values)
                    {
                        float dx = x - c.Centre.x, dz = z - c.Centre.z;
                        if (dx * dx + dz * dz <= c.Radius * c.Radius) { cut = true; break; }
                    }
                    if (!cut) left.Add(tree);
                }
                data.treeInstances = new Il2CppStructArray<TreeInstance>(left.ToArray());
            }
        }
        catch { }
    }

    public static void Reset()
    {
        // Every terrain gets its own trees back before the clearings are forgotten.
        foreach (var (t, trees) in Original.Values)
        {
            try { if (t != null && t.terrainData != null) t.terrainData.treeInstances = new Il2CppStructArray<TreeInstance>(trees); }
            catch { }
        }
        Original.Clear();
        Clearings.Clear();
        _changed = false;
    }
}
