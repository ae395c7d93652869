/*
 * Checks three rules through the in-game test base: key names parse to Unity key codes with a
 * fallback, each save folder maps to one JSON file under the mod's Saves folder, and a save file
 * counts as stale only when it belongs to another loaded game.
 */
using System;
using System.IO;
using FybCommon;
using UnityEngine;
using Xunit;

namespace SellProperty.Tests
{
    /// <summary>The rules the jobs rest on: key names, the save file's name and the save-per-game guard.</summary>
    public class RuleTests : InGame
    {
        /// <summary>
        /// Names are trimmed and matched without regard to case, so "f" gives F and " Return "
        /// gives Return; an empty, null or unmatched name gives the fallback passed in, here E.
        /// </summary>
        [Theory]
        [InlineData("f", KeyCode.F)]
        [InlineData(" Return ", KeyCode.Return)]
        [InlineData("", KeyCode.E)]
        [InlineData(null, KeyCode.E)]
        [InlineData("NoSuchKey", KeyCode.E)]
        public void Parse_IgnoresCaseAndSpaces_AndFallsBackOnBlankOrUnknown(string name, KeyCode expected)
            => Assert.Equal(expected, Keys.Parse(name, KeyCode.E));

        [Fact]
        public void FileFor_OneFileASlotWhateverTheSeparatorsCaseOrTrailingSlash_AnotherForAnotherFolderOfTheSameName()
        {
            // Both spellings name the same folder, so their last 14 characters must match: an
            // underscore, eight hex digits and ".json".
            var a = FileFor(@"C:\S\Slot 1\");
            var b = FileFor("c:/s/slot 1");
            // The hash is the same; the readable part comes from the folder's name as the system splits it.
            Assert.Equal(a.Substring(a.Length - 14), b.Substring(b.Length - 14));
            Assert.Equal(Path.Combine(Root, "UserData", "SellProperty", "Saves"), Path.GetDirectoryName(b));
            Assert.Matches("^slot_1_[0-9a-f]{8}\\.json$", Path.GetFileName(b));
            // Same folder name on another drive: the readable part still reads slot_1, but the
            // full path must differ.
            var other = FileFor("d:/other/slot 1/");
            Assert.Matches("^slot_1_[0-9a-f]{8}\\.json$", Path.GetFileName(other));
            Assert.NotEqual(b, other);
            // A path of only a space yields no file at all.
            Assert.Null(FileFor(" "));
        }

        [Fact]
        public void IsStale_AForeignStampOrAnUnstampedFileOlderThanTheSaveByTwoMinutes()
        {
            // No game is loaded yet, so there is no save to compare against and the file is not
            // stale.
            var file = Path.Combine(Root, "stamp.json");
            File.WriteAllText(file, "{}");
            Assert.False(SaveStamp.IsStale(file, "123"));
            Load();
            var created = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            // Once a game is loaded, the current stamp is the save's creation time in ticks; a
            // file carrying that stamp is fresh and one carrying any other stamp is stale.
            Assert.Equal(created.Ticks.ToString(), SaveStamp.Current());
            Assert.False(SaveStamp.IsStale(file, SaveStamp.Current()));
            Assert.True(SaveStamp.IsStale(file, "123"));
            // An unstamped file is judged by its write time: one minute older than the save
            // passes, three minutes older crosses the two-minute limit.
            File.SetLastWriteTimeUtc(file, created.AddMinutes(-1));
            Assert.False(SaveStamp.IsStale(file, null));
            File.SetLastWriteTimeUtc(file, created.AddMinutes(-3));
            Assert.True(SaveStamp.IsStale(file, null));
            // A file that does not exist is not reported stale.
            Assert.False(SaveStamp.IsStale(file + ".missing", "123"));
        }
    }
}
