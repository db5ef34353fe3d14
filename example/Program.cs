// Plays the loader's and the game's part: loads the plugin, generates one level, runs the seconds of
// game time given as the argument at 60 frames a second, and types each line of standard input into
// the chat once the level is generated. Prints the plugin's log and the local player's health.
using System;
using System.Globalization;
using System.Linq;
using Example;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 30f;
Host.LoadPlugin();

// Points every 6 m across a 48 x 48 m floor; the truck and the start room at the near corner.
var grid = Enumerable.Range(0, 9).SelectMany(x => Enumerable.Range(0, 9).Select(z => new Vector3(x * 6f, 0f, z * 6f)));
PlayerAvatar player = Host.BuildLevel(new Vector3(2f, 0f, 2f), grid);
foreach (LevelPoint p in SemiFunc.LevelPointsGetAll())
{
    Vector3 at = p.transform.position;
    p.Truck = at.x == 0f && at.z == 0f;
    p.inStartRoom = !p.Truck && at.x <= 6f && at.z <= 6f;
}

string[] chat = Console.IsInputRedirected ? Console.In.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
// The director takes up the level in its first frame; chat typed from then on reaches it.
Engine.RunFrame(Host.Frame);
foreach (string line in chat)
    Console.WriteLine($"> {line.Trim()}: {(DebugCommandHandler.Run(line) ? "ran" : "unknown command")}");
Host.Run(seconds - Host.Frame);
Console.WriteLine($"Local player health after {seconds.ToString(CultureInfo.InvariantCulture)} s: {player.playerHealth.health}");
