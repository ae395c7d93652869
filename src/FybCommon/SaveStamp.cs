using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;

namespace FybCommon;

/// <summary>
/// Save-per-game guard: slot names recur across saves, so files are stamped with the loaded save's
/// creation ticks. A file stamped with a different save (or unstamped while the save is at least
/// two minutes newer than the file) belongs to a prior game.
/// </summary>
internal static class SaveStamp
{
    /// <summary>The loaded save's creation ticks as a string, or "" when unknown.</summary>
    public static string Current()
    {
        try
        {
            var si = Singleton<LoadManager>.Instance?.ActiveSaveInfo;
            if (si == null) return "";
            var t = si.DateCreated.Ticks;
            // Zero ticks, a default date, counts as unknown.
            return t > 0 ? t.ToString() : "";
        }
        catch { return ""; }
    }

    /// <summary>True iff the file is the prior game's (foreign stamp, or unstamped and last written
    /// more than 2 min before the save was created). No save loaded → false.</summary>
    public static bool IsStale(string path, string stored)
    {
        try
        {
            var cur = Current();
            // With no save, a null path or a missing file, the answer is "not stale", so nothing
            // gets retired.
            if (cur.Length == 0 || path == null || !System.IO.File.Exists(path)) return false;
            if (!string.IsNullOrEmpty(stored)) return stored != cur;

            // Unstamped: stale when last written more than two minutes before the save's creation.
            var si = Singleton<LoadManager>.Instance.ActiveSaveInfo;
            // new DateTime(ticks) has an Unspecified kind. The save's own kind picks UTC or local
            // file time, so both sides use the same clock.
            var created = new DateTime(si.DateCreated.Ticks);
            bool utc = false;
            try { utc = si.DateCreated.Kind == Il2CppSystem.DateTimeKind.Utc; } catch { }
            var mtime = utc ? System.IO.File.GetLastWriteTimeUtc(path)
                            : System.IO.File.GetLastWriteTime(path);
            // Two minutes of slack: a file written 1 min before creation is kept, one written 3
            // min before is stale.
            return mtime < created - TimeSpan.FromMinutes(2);
        }
        catch { return false; }
    }

    /// <summary>Moves a foreign file aside to path + ".previous-game", replacing any earlier one.
    /// Failures are ignored.</summary>
    public static void Retire(string path)
    {
        try
        {
            var prior = path + ".previous-game";
            // File.Move throws if the target exists, so the old copy is deleted first. If the move
            // then fails, that copy is already gone.
            if (System.IO.File.Exists(prior)) System.IO.File.Delete(prior);
            System.IO.File.Move(path, prior);
        }
        catch { }
    }
}
