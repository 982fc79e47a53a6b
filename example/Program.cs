/*
 * Parses host or client with optional --port and --without, loads the plug-ins and opens a
 * real-time lobby. It then feeds each typed line to Game.Run, stepping 0.05 s frames while no line
 * is waiting, until quit or end of input, and finally shuts the network down.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Example;

// The start: `host` or `client` [--port N] [--without heavy,vault,newship,modmenu,dawnlib].
bool host = args.Length > 0 && args[0] == "host";
int port = 7777;
string[] without = Array.Empty<string>();
for (int i = 1; i < args.Length; i++)
{
    // A --port without a numeric value, or any other option, clears args, so the usage prints and
    // the exit code is 2.
    if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port)) i++;
    else if (args[i] == "--without" && i + 1 < args.Length) without = args[++i].Split(',');
    else { args = Array.Empty<string>(); break; }
}
if (args.Length == 0 || (args[0] != "host" && args[0] != "client"))
{
    Console.WriteLine("Usage: dotnet run --project example -- host|client [--port N] [--without heavy,vault,newship,modmenu,dawnlib]");
    return 2;
}

Game.Load(without);
Game.RealTime = true;
Game.Open(host, port);
Console.WriteLine($"{(host ? "Hosting" : "Joined")} on port {port}. Type a command; a wrong line prints the usage.");

// Lines are read aside, so the game keeps running between them.
var lines = new BlockingCollection<string>();
// End of input completes the collection, which ends the loop as quit does; IsBackground lets the
// process exit while ReadLine still waits.
new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
while (!lines.IsCompleted)
{
    if (!lines.TryTake(out var line)) { Game.Wait(0.05f); continue; }
    if (line.Trim() == "quit") break;
    Game.Run(line);
}
Unity.Netcode.NetworkManager.Singleton?.Shutdown();
return 0;
