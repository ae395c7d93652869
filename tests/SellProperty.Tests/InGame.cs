using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SellProperty.Tests
{
    /// <summary>
    /// Runs the mod as the start does: loaded once by its MelonInfo, then each test loads a save of its
    /// own, drives it through the phone and the frames, and leaves to the menu at the end.
    /// </summary>
    public abstract class InGame : IDisposable
    {
        private static readonly TextWriter Console0 = Console.Out;
        protected static readonly string Root = Directory.CreateTempSubdirectory("sellproperty").FullName;
        protected static readonly string Sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json"));
        /// <summary>What the mod printed while it started.</summary>
        protected static readonly string StartLog;
        protected readonly StringWriter Out = new StringWriter();
        protected string Save;

        static InGame()
        {
            Directory.SetCurrentDirectory(Root);
            var start = new StringWriter();
            Console.SetOut(start);
            Game.LoadMod(Path.Combine(AppContext.BaseDirectory, "SellProperty.dll"));
            StartLog = start.ToString();
        }

        protected InGame() { Console.SetOut(Out); }

        public void Dispose()
        {
            if (LoadManager.Instance != null) Game.ExitToMenu();
            Game.SetRole(true);
            Console.SetOut(Console0);
        }

        protected string Log => Out.ToString();
        protected static string Screen => string.Join("\n", Game.Screen());
        protected static Property Place(string code) => Property.Properties.First(p => p.PropertyCode == code);

        /// <summary>Loads a save folder of this test's own (a new one unless given) holding world.json.</summary>
        protected void Load(string world = null, string folder = null)
        {
            Save = folder ?? Path.Combine(Directory.CreateTempSubdirectory("save").FullName, "SaveGame_1");
            Directory.CreateDirectory(Save);
            File.WriteAllText(Path.Combine(Save, "world.json"), world ?? Sample);
            Game.Load(Save);
            Game.Frame();
        }

        /// <summary>Loads a new save and opens the app on the phone.</summary>
        protected void OpenApp(string world = null)
        {
            Load(world);
            Game.Open();
            Game.Frame();
        }

        /// <summary>Taps the button of the row whose text starts with name.</summary>
        protected static void Ask(string name)
        {
            var lines = Game.Screen();
            int row = lines.FindIndex(l => l.StartsWith(name + "\n") || l.StartsWith(name + "  car"));
            Assert.True(row >= 0, name + " is not listed");
            Game.Tap(int.Parse(lines.Skip(row).First(l => l.StartsWith("[")).Split(']')[0].TrimStart('[')));
        }

        /// <summary>Taps the button with this label.</summary>
        protected static void Press(string label)
            => Assert.True(Game.Tap(int.Parse(Game.Screen().Single(l => l.EndsWith("] " + label)).Split(']')[0].TrimStart('['))));

        protected static string FileFor(string save)
            => (string)typeof(FybCommon.FortifyApi).GetMethod("FileFor", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { save });

        /// <summary>Runs the start in a process of its own, in a new folder, with this input.</summary>
        protected static string Start(string input, string preferences = null, bool fortify = false)
        {
            var dir = Directory.CreateTempSubdirectory("start").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            if (preferences != null) File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), preferences);
            var save = Path.Combine(dir, "SaveGame_1");
            Directory.CreateDirectory(save);
            File.WriteAllText(Path.Combine(save, "world.json"), Sample);
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            psi.ArgumentList.Add(save);
            if (fortify) psi.ArgumentList.Add("--fortify");
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
