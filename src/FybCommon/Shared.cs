using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Variables;

namespace FybCommon;

/// <summary>
/// State and requests between the host and the guests, carried by the game's networked variables.
/// The host publishes a value under a key for every player to read; a player asks the host through a
/// request log under a key, which the host collects from once it listens to that key.
/// </summary>
internal static class Shared
{
    private const string StatePrefix = "FybShared_", RequestPrefix = "FybRequests_";

    /// <summary>Requests collected for each listened key, oldest first, until Take hands them out.</summary>
    private static readonly Dictionary<string, Queue<string>> Queues = new();

    /// <summary>The IDs of requests already collected, so that none is taken twice.</summary>
    private static readonly HashSet<string> Seen = new();

    /// <summary>Each listened key's log as last read, so an unchanged log is not parsed again.</summary>
    private static readonly Dictionary<string, string> LastRead = new();

    private static VariableDatabase Database => NetworkSingleton<VariableDatabase>.Instance;

    public static void Set(string key, string value)
    {
        try { Database?.SetVariableValue(StatePrefix + key, value ?? "", network: true); } catch { }
    }

    /// <summary>Null for a key that was never set.</summary>
    public static string Get(string key)
    {
        try { return Database?.GetValue<string>(StatePrefix + key); } catch { return null; }
    }

    /// <summary>
    /// Each request is appended to the key's log as an [id, value] pair; the random ID tells requests
    /// with the same value apart.
    /// </summary>
    public static void Request(string key, string value)
    {
        try
        {
            var log = Parse(Database?.GetValue<string>(RequestPrefix + key));
            log.Add(new[] { Guid.NewGuid().ToString("N"), value ?? "" });
            Database?.SetVariableValue(RequestPrefix + key, JsonSerializer.Serialize(log), network: true);
        }
        catch { }
    }

    public static void Listen(string key)
    {
        if (key != null && !Queues.ContainsKey(key)) Queues[key] = new Queue<string>();
    }

    /// <summary>Never null: an empty list for a key with nothing waiting or not listened to.</summary>
    public static List<string> Take(string key)
    {
        var taken = new List<string>();
        if (key == null || !Queues.TryGetValue(key, out var queue)) return taken;
        taken.AddRange(queue);
        queue.Clear();
        return taken;
    }

    /// <summary>
    /// Every frame, requests that arrived under listened keys are moved into their queues, so none is
    /// lost when they come faster than Take is called.
    /// </summary>
    public static void Update()
    {
        foreach (var pair in Queues)
        {
            try
            {
                var text = Database?.GetValue<string>(RequestPrefix + pair.Key);
                if (LastRead.TryGetValue(pair.Key, out var last) && last == text) continue;
                LastRead[pair.Key] = text;
                foreach (var entry in Parse(text))
                    if (entry.Length == 2 && Seen.Add(entry[0])) pair.Value.Enqueue(entry[1]);
            }
            catch { }
        }
    }

    public static void Reset()
    {
        Queues.Clear();
        Seen.Clear();
        LastRead.Clear();
    }

    private static List<string[]> Parse(string text)
    {
        return string.IsNullOrEmpty(text) ? new List<string[]>() : JsonSerializer.Deserialize<List<string[]>>(text) ?? new List<string[]>();
    }
}
