// Stand-in for the companion mod: the members of its API that FybCommon's FybLink calls, and its
// InputUtil.Suppressed flag. It keeps what it is handed and answers from that. Its own use key and
// dev keys come from its preferences category, "HoldTheFort", in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace HoldTheFort
{
    public static class FortifyApi
    {
        private static readonly MelonPreferences_Category Prefs = MelonPreferences.CreateCategory("HoldTheFort", "Hold The Fort");
        private static readonly MelonPreferences_Entry<bool> DevKeysEntry = Prefs.CreateEntry("DevKeys", false, "Developer keys", "Test keys.");
        private static readonly MelonPreferences_Entry<string> UseKeyEntry = Prefs.CreateEntry("UseKey", "E", "Use key", "Key for using things.");

        public static readonly Dictionary<string, (Vector3 Centre, float Radius, float Lot)> Reserved = new Dictionary<string, (Vector3, float, float)>();
        public static readonly Dictionary<string, (Func<Vector3, bool> Inside, Transform Frame)> BuildAreas = new Dictionary<string, (Func<Vector3, bool>, Transform)>();
        public static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new Dictionary<string, Func<Vector3, bool>>();
        public static readonly Dictionary<string, (Vector3 Centre, float Radius)> Clearings = new Dictionary<string, (Vector3, float)>();
        public static readonly Dictionary<string, (Vector3 Position, float Yaw)> FoodTrucks = new Dictionary<string, (Vector3, float)>();
        public static readonly List<string> Events = new List<string>();
        public static readonly List<(string Name, AudioClip Clip)> Songs = new List<(string, AudioClip)>();
        public static (Vector3 From, Vector3 At)? View;

        public static int Level => 3;
        public static string Version => "3.0.0";
        public static bool DevKeys => DevKeysEntry.Value;
        public static KeyCode UseKey => Enum.TryParse<KeyCode>(UseKeyEntry.Value, true, out var k) ? k : KeyCode.E;
        public static IReadOnlyList<(string Name, AudioClip Clip)> YourSongs => Songs;

        public static void LogEvent(string kind, string place, int crew, string outcome) => Events.Add($"{kind} at {place} ({crew}): {outcome}");
        public static void ReserveArea(string key, Vector3 centre, float radius, float lot) => Reserved[key] = (centre, radius, lot);
        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform frame) => BuildAreas[key] = (inside, frame);
        public static void RemoveBuildArea(string key) => BuildAreas.Remove(key);
        public static void AddShelter(string key, Func<Vector3, bool> inside) => Shelters[key] = inside;
        public static void RemoveShelter(string key) => Shelters.Remove(key);
        public static void AddTreeClearing(string key, Vector3 centre, float radius) => Clearings[key] = (centre, radius);
        public static void RemoveTreeClearing(string key) => Clearings.Remove(key);
        public static bool ParkFoodTruck(string key, Vector3 position, float yaw) { FoodTrucks[key] = (position, yaw); return true; }
        public static void ReleaseFoodTruck(string key) => FoodTrucks.Remove(key);
        public static bool FoodTruckParkedBy(string key) => FoodTrucks.ContainsKey(key);
        public static void DevView(Vector3 from, Vector3 at) => View = (from, at);
        public static void DevViewEnd() => View = null;
    }

    public static class InputUtil
    {
        /// <summary>While set, the companion's hotkeys are off.</summary>
        public static bool Suppressed;
    }
}
