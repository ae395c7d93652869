// The start: does the mod loader's, the game's and the player's part, so that the mod runs here as it
// does in the game. Usage, from the folder that should hold UserData/:
//   dotnet run --project stubs/Host -- <save folder> [--fortify]
// then one command a line: open, close, tap N, wait SECONDS, save, menu, load, buy CODE,
// role guest, role host, quit. It prints what the mod logs, each notification, each bank payment and,
// while the app is open, the app's screen.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Host <save folder> [--fortify]");
    return 2;
}
var folder = Path.GetFullPath(args[0]);
// The companion mod is loaded first, as if installed, before anything looks for it.
if (args.Contains("--fortify")) Console.WriteLine("[host] Loaded " + Assembly.Load("HoldTheFort").GetName().Name + ".");
Game.LoadMod(Path.Combine(AppContext.BaseDirectory, "SellProperty.dll"));
Load();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var arg = words.Length > 1 ? words[1].Trim() : "";
    Console.WriteLine("> " + line.Trim());
    switch (words[0])
    {
        case "open": Game.Open(); break;
        case "close": Game.Close(); break;
        case "tap": if (!int.TryParse(arg, out var n) || !Game.Tap(n)) Console.WriteLine("[host] No button " + arg + "."); break;
        case "wait": Game.Wait(float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 1f); break;
        case "save": Game.Save(); break;
        case "menu": Game.ExitToMenu(); break;
        case "load": Load(); break;
        case "buy": if (!Game.Buy(arg)) Console.WriteLine("[host] Can't buy " + arg + "."); break;
        case "role": Game.SetRole(arg != "guest"); Console.WriteLine("[host] Playing as " + (arg == "guest" ? "a guest." : "the host.")); break;
        case "quit": return 0;
        default: Console.WriteLine("[host] Unknown command."); break;
    }
    Game.Frame();
    foreach (var text in Game.Screen()) Console.WriteLine("  | " + text.Replace("\n", "\n  | "));
}
return 0;

void Load()
{
    Game.Load(folder);
    Game.Frame();
    Console.WriteLine("[phone] Home screen: " + string.Join(", ", Game.HomeScreen()));
}
