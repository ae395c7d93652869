/*
 * Drives the mod the way a player does: each test, built on InGame, loads a game, opens the app on
 * the phone, presses its buttons and then checks the screen text, the log, the bank balance, the
 * save files and the game objects a sale changes. Money checks compare the balance against a value
 * read before the sale, and several tests move game time on with Game.Wait before reading results.
 * The list of sold places is followed through a save, a reload, a new game in a used slot, a file
 * that can't be read and the companion's older file. The last test loads the mod and the companion
 * into a context of their own, so their loaded copies stay apart from those the other tests use.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Il2CppScheduleOne.Variables;
using Il2CppScheduleOne.Vehicles;
using S1API.Money;
using StandIn;
using Xunit;

namespace SellProperty.Tests
{
    /// <summary>Jobs 1 to 10: the mod as the player meets it, through the phone.</summary>
    public class ProgramTests : InGame
    {
        [Fact]
        public void Start_LoadsByMelonInfoAndPutsTheDrawnIconOnThePhone()
        {
            // StartLog already holds the line written when the mod starts. The phone's home screen
            // is checked only after Load has loaded a game, and it must hold exactly one entry.
            Assert.Contains("[Sell Property] Sell Property loaded.", StartLog);
            Load();
            Assert.Equal(new[] { "Sell It (icon 128 px)" }, Game.HomeScreen());
        }

        [Fact]
        public void List_ShowsOwnedPlacesByNameLeavingOutHomeAndUnpriced_ThenTheEmptyNotice()
        {
            OpenApp("""
                { "properties": [ { "code": "zoo", "name": "Zoo", "price": 100, "owned": true },
                    { "code": "free", "name": "Free", "price": 0, "owned": true },
                    { "code": "shack", "name": "Shack", "price": 75, "owned": true, "home": true },
                    { "code": "attic", "name": "attic", "price": 10, "owned": true },
                    { "code": "shop", "name": "Shop", "price": 10, "owned": false } ],
                  "cars": [ { "name": "Van", "price": 12000 } ] }
                """);
            // Of the five places only attic and Zoo qualify: Free has price 0, Shack is the home
            // and Shop is not owned. Their order, attic before Zoo, shows names are sorted without
            // regard to case, and the car comes after the places.
            Assert.Equal(new[] { "attic", "Zoo", "Van  car" }, Game.Screen().Where(l => l.Contains("\nPaid")).Select(l => l.Split('\n')[0]));
            // The car was paid 12,000 and sells for 9,000, which is 75% of that price.
            Assert.Contains("Van  car\nPaid $12,000.  Sells for $9,000\n[3] Sell $9,000", Screen);

            OpenApp("""{ "properties": [ { "code": "shack", "name": "Shack", "price": 75, "owned": true, "home": true } ] }""");
            // With only the home in the data nothing can be sold, so the notice is shown instead
            // of a list.
            Assert.Contains("You don't own anything you can sell right now.", Screen);
        }

        [Fact]
        public void SellPlace_PromptKeepAndSell_PaysClearsAndPutsItBackOnTheMarket()
        {
            OpenApp();
            Ask("Barn");
            // The 37,500 for the Barn is 75% of the $50,000 it cost, a price the menu test shows.
            // The two pieces of equipment add 1,500, giving 39,000.
            Assert.Contains("You get $39,000 in your bank account: $37,500 for the place and $1,500 for the 2 piece(s) of equipment inside.", Screen);
            Assert.Contains("Your 2 worker(s) there will be let go.", Screen);
            Assert.Contains("Still stored inside: 5 item(s).", Screen);
            // The balance is read before any press, so each check below compares the change rather
            // than a fixed total.
            float before = Money.Balance;
            Press("Keep it");
            Assert.DoesNotContain("Sell Barn?", Screen);
            // Keep it closed the prompt, so this button from the list opens it again. Only the
            // Sell it confirmation then moves the money.
            Press("Sell $39,000");
            Press("Sell it");
            var barn = Place("barn");
            Assert.Equal(39000f, Money.Balance - before);
            Assert.False(barn.IsOwned);
            Assert.Empty(barn.Employees);
            Assert.Empty(barn.BuildableItems);
            Assert.Contains(barn, Il2CppScheduleOne.Property.Property.UnownedProperties);
            // A sold place is put back as if never bought: not owned, no staff or built items,
            // listed as unowned, its sign, poster and point of interest shown, and its game
            // variable set to false.
            Assert.True(barn.ForSaleSign.activeSelf && barn.ListingPoster.gameObject.activeSelf && barn.PoI.gameObject.activeSelf);
            Assert.Equal("false", VariableDatabase.Instance.GetValue<string>("barn_owned"));
            Assert.Contains("[notification] Property sold: Barn: $39,000 paid into your bank account.", Log);
            Assert.StartsWith("Sold Barn. $39,000 went into your bank account.", Game.Screen()[1]);
            // Selling a place that is no longer owned returns a message and pays nothing.
            Assert.Equal("You don't own that place any more.", Realty.Sell(barn));

            Ask("Laundry");
            Assert.Contains("The $500 being laundered there is paid in first.", Screen);
            Press("Sell it");
            // The laundry adds the 500 being laundered and another 3,000, so the total since
            // before is 39,000 + 500 + 3,000 = 42,500.
            Assert.Equal(39000f + 500f + 3000f, Money.Balance - before);
            Assert.Contains((Il2CppScheduleOne.Property.Business)Place("laundry"), Il2CppScheduleOne.Property.Business.UnownedBusinesses);
        }

        [Fact]
        public void SellCar_PaysForAFreeCar_RefusesAnOccupiedOneOrAFullTrunk()
        {
            OpenApp();
            var van = VehicleManager.Instance.PlayerOwnedVehicles.First(v => v.VehicleName == "Van");
            float before = Money.Balance;
            Ask("Van");
            Assert.Contains("You get $9,000 in your bank account (75% of the $12,000 it cost).", Screen);
            Press("Sell it");
            Assert.Equal(9000f, Money.Balance - before);
            // The van variable still refers to the sold car, and comparing it to null checks that
            // the car is gone. The call below shows a gone car is answered with a message.
            Assert.True(van == null);
            Assert.DoesNotContain(van, VehicleManager.Instance.PlayerOwnedVehicles);
            Assert.Equal("That car is gone already.", Cars.Sell(van));

            Ask("Coupe");
            Assert.Contains("Someone's in it: everyone has to get out first.", Screen);
            Press("Sell it");
            Assert.StartsWith("Get everyone out of the Coupe first.", Game.Screen()[1]);
            Ask("Pickup");
            Press("Sell it");
            Assert.StartsWith("Empty the Pickup's trunk first (3 item(s) still inside).", Game.Screen()[1]);
            // The occupied Coupe and the Pickup with 3 items in its trunk are both refused, so
            // only the van's 9,000 has been paid.
            Assert.Equal(9000f, Money.Balance - before);
        }

        /// <summary>
        /// The van cost 12,000. At 50% it pays 6,000; 150 is clamped to 100 and pays the full
        /// 12,000; and -20 is clamped to 0 and pays $0.
        /// </summary>
        [Theory]
        [InlineData("50", "+$6,000 Sold Van")]
        [InlineData("150", "+$12,000 Sold Van")]
        [InlineData("-20", "$0 Sold Van")]
        public void SellPercent_FromThePreferencesFile_ClampedTo0To100(string percent, string paid)
        {
            // The percent goes under the [SellProperty] section of the preferences text that Start
            // is given along with its command script.
            var output = Start("open\ntap 3\ntap 6\n", "[SellProperty]\nSellPercent = " + percent + "\n");
            Assert.Contains("[bank] " + paid, output);
        }

        [Fact]
        public void SoldStaysSold_SaveWritesTheListAndTheNextLoadKeepsThePlaceOnTheMarketUnpaid()
        {
            OpenApp();
            Ask("Barn");
            Press("Sell it");
            Game.Save();
            Assert.Contains("\"SoldProperties\": \"[\\u0022barn\\u0022]\"", File.ReadAllText(FileFor(Save)));
            // The file sits in SellProperty/Saves and is named after the save folder with eight
            // lowercase hex digits added.
            Assert.Matches(@"SellProperty[/\\]Saves[/\\]SaveGame_1_[0-9a-f]{8}\.json$", FileFor(Save));
            Game.ExitToMenu();
            float before = Money.Balance;
            Load(folder: Save);
            Assert.False(Place("barn").IsOwned);
            Assert.Contains("Kept 1 sold place(s) on the market.", Log);
            // The reload keeps the barn on the market without paying for it a second time, so the
            // balance is unchanged.
            Assert.Equal(before, Money.Balance);

            // A file that can't be read at load is not saved over with nothing.
            using (File.Open(FileFor(Save), FileMode.Open, FileAccess.Read, FileShare.None)) Load(folder: Save);
            Assert.Contains("Couldn't read the save", Log);
            Game.Save();
            Assert.Contains("[\\u0022barn\\u0022]", File.ReadAllText(FileFor(Save)));
        }

        [Fact]
        public void SoldList_AnEarlierGamesFileIsSetAside_AndTheCompanionsOlderSaveIsPickedUpOnce()
        {
            OpenApp();
            Ask("Barn");
            Press("Sell it");
            Game.Save();
            var file = FileFor(Save);
            // Replacing Sample's timestamp with a later one makes this a new game in the same
            // slot. The earlier game's file is renamed with .previous-game, and the barn is owned
            // again.
            Load(Sample.Replace("2026-12-01T10:00:00Z", "2026-12-10T10:00:00Z"), Save);
            Assert.Contains("This is a new game in a save slot that was used before", Log);
            Assert.True(File.Exists(file + ".previous-game") && !File.Exists(file));
            Assert.True(Place("barn").IsOwned);

            var other = Path.Combine(Directory.CreateTempSubdirectory("save").FullName, "SaveGame_1");
            // A fresh folder has no file from this mod, so the one to pick up is the file with the
            // same name that the companion keeps under UserData/HoldTheFort/Saves.
            var old = Path.Combine(Root, "UserData", "HoldTheFort", "Saves", Path.GetFileName(FileFor(other)));
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(old, """{ "Addons": { "SoldProperties": "[\"barn\"]" } }""");
            // While it can't be read, a save writes nothing that would stop the next load from trying again.
            using (File.Open(old, FileMode.Open, FileAccess.Read, FileShare.None)) Load(folder: other);
            Game.Save();
            Load(folder: other);
            Assert.Contains("Picked up this save's progress from Fortify Your Base's save file.", Log);
            Assert.False(Place("barn").IsOwned);
            Game.Save();
            // Clearing the captured output leaves Log with only the third load. That load must
            // read the mod's own file saved just before and not pick up the companion's file
            // again.
            Out.GetStringBuilder().Clear();
            Load(folder: other);
            Assert.DoesNotContain("Picked up", Log);
            Assert.Contains("Kept 1 sold place(s) on the market.", Log);
        }

        [Fact]
        public void BoughtBack_ASoldPlaceBoughtAgainLeavesTheSoldList()
        {
            OpenApp();
            Ask("Barn");
            Press("Sell it");
            // Buying the sold barn back returns true, and the mod's message is looked for after
            // 3.5 seconds of game time.
            Assert.True(Game.Buy("barn"));
            Game.Wait(3.5f);
            Assert.Contains("[Sell Property] Barn is yours again.", Log);
            Game.Save();
            // Once bought back, the barn is gone from the saved list, which is written as an empty
            // array.
            Assert.Contains("\"SoldProperties\": \"[]\"", File.ReadAllText(FileFor(Save)));
        }

        [Fact]
        public void Multiplayer_AGuestsCarSaleGoesToTheHost_AndAGuestCantSellPlaces()
        {
            OpenApp();
            var van = VehicleManager.Instance.PlayerOwnedVehicles.First(v => v.VehicleName == "Van");
            float before = Money.Balance;
            // With SetRole(false) the car sale becomes a request to the host. A second later the
            // van is still there and nothing has been paid.
            Game.SetRole(false);
            Ask("Van");
            Press("Sell it");
            Assert.StartsWith("Asked the host to sell the Van.", Game.Screen()[1]);
            Game.Wait(1f);
            Assert.False(van == null);
            Assert.Equal(before, Money.Balance);
            Ask("Barn");
            Press("Sell it");
            Assert.StartsWith("Only the host can sell properties.", Game.Screen()[1]);

            // Back as host, one more second lets the waiting request go through: the van is
            // destroyed and 9,000 is paid.
            Game.SetRole(true);
            Game.Wait(1f);
            Assert.True(van == null);
            Assert.Equal(9000f, Money.Balance - before);
        }

        [Fact]
        public void BackToTheMenu_DropsThePendingSaleAndTheUnsavedSale()
        {
            OpenApp();
            Ask("Barn");
            Press("Sell it");
            Ask("Laundry");
            // The barn was sold but never saved, and the laundry prompt is open. After reloading
            // the save, the barn is owned, nothing is kept on the market and no prompt is left.
            Game.ExitToMenu();
            Load(folder: Save);
            Game.Open();
            // One frame after opening lets the app draw its screen before it is read.
            Game.Frame();
            Assert.DoesNotContain("Sell Laundry?", Screen);
            Assert.True(Place("barn").IsOwned);
            Assert.DoesNotContain("Kept", Log);
            Assert.Contains("Barn\nPaid $50,000.", Screen);
        }

        [Fact]
        public void WithTheCompanion_TheAppSellsCarsOnlyAndSaysSoOnce()
        {
            var output = Start("open\nwait 2\n", fortify: true);
            Assert.Contains("[Sell Property] Linked up with Fortify Your Base 3.0.0.", output);
            // Single requires the notice exactly once in the whole output, even though the open
            // app refills during the wait.
            Assert.Single(output.Split('\n'), l => l.Contains("this Realty app only sells your cars."));
            // The open app refills once a second, so the screen after the wait is the one to read.
            var screen = output.Substring(output.LastIndexOf("> wait"));
            Assert.Contains("Your cars sell for 75% of what you paid. Sell your places in Fortify Your Base's Realty app.", screen);
            Assert.DoesNotContain("Barn", screen);
            Assert.Contains("Van  car", screen);
        }

        /// <summary>Loads the mod, the stand-ins and the companion into a context of their own, as if installed.</summary>
        private sealed class WithCompanion : AssemblyLoadContext
        {
            /// <summary>
            /// Passing true makes the context collectible, so it can be unloaded once nothing
            /// refers to it.
            /// </summary>
            public WithCompanion() : base(true) { }
            /// <summary>
            /// Only these three assemblies are loaded from the build folder. Returning null for any
            /// other name lets the default context supply it, so framework and test assemblies are
            /// shared rather than loaded twice.
            /// </summary>
            protected override Assembly Load(AssemblyName name) => name.Name is "Game" or "HoldTheFort" or "SellProperty"
                ? LoadFromAssemblyPath(Path.Combine(System.AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }

        [Fact]
        public void WithTheCompanion_ItsUseKeyAndDevKeysWin()
        {
            // Read here first, so this context's answer stays "not linked" whatever is loaded below.
            Assert.False(FybCommon.FortifyApi.Linked);
            var preferences = Path.Combine(Root, "UserData", "MelonPreferences.cfg");
            // The companion's section sets UseKey to F and DevKeys to true, while this mod's own
            // section sets UseKey to G. Reading F and true below shows the companion's values win.
            File.WriteAllText(preferences, "[HoldTheFort]\nUseKey = F\nDevKeys = true\n[SellProperty]\nUseKey = G\n");
            // The try makes sure the preferences file is deleted even if an assertion fails, so no
            // later test reads these settings.
            try
            {
                var context = new WithCompanion();
                context.LoadFromAssemblyName(new AssemblyName("HoldTheFort"));
                var mod = context.LoadFromAssemblyName(new AssemblyName("SellProperty"));
                // Starts the mod through MelonLoader.MelonMod.Load from this context's Game
                // assembly, so it runs beside the companion loaded in the same context.
                context.LoadFromAssemblyName(new AssemblyName("Game")).GetType("MelonLoader.MelonMod").GetMethod("Load").Invoke(null, new object[] { mod });
                // This is the mod's FortifyApi type as loaded in the new context, a different type
                // from the one read at the start of the test.
                var api = mod.GetType("FybCommon.FortifyApi");
                Assert.Equal("F", api.GetProperty("UseKey").GetValue(null).ToString());
                Assert.True((bool)api.GetProperty("DevKeys").GetValue(null));
            }
            finally { File.Delete(preferences); }
        }
    }
}
