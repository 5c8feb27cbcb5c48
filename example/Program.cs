/*
 * Picks host or client from the arguments and gives each its own config folder and local player,
 * so both can run from one working directory. The world and plug-ins are set up before the netcode
 * starts. A background thread queues standard-input lines. The main loop takes at most one command
 * per pass, and otherwise steps the engine by the real time since the last frame.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using ModMenu;
using Example;
using UnityEngine;

// The host's part: `host [port]` or `client [port]`. Lays out the ship, loads the plug-ins, starts
// the netcode, then runs the commands on standard input with frames in real time between them.
bool host = args.Length == 0 || args[0] != "client";
int port = args.Length > 1 ? int.Parse(args[1]) : 7777;
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", host ? "config" : "config-client");
var ship = Ship.Build(host ? 0 : 1);
Ship.Load();
var config = Chainloader.PluginInfos[ShipMedbay.Plugin.Guid].Instance.Config;
Console.WriteLine($"example: {config.ConfigFilePath} holds {config.Entries.Count()} settings; the store sells "
    + string.Join(", ", Unlockables.Registered.Select(u => $"the {u.unlockableName} for ${u.shopSelectionNode.itemCost}"))
    + $"; Mod Menu has {MenuApi.Rows.Count} rows");
if (host) ship.Net.StartHost(port); else ship.Net.StartClient(port);
Engine.Step(0f);
Console.WriteLine($"example: {(host ? "host" : "client")} on port {port}, local player {(host ? 0 : 1)}");

var lines = new BlockingCollection<string>();
new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
double last = 0, waitUntil = 0;
while (true)
{
    double now = clock.Elapsed.TotalSeconds;
    if (now >= waitUntil && lines.TryTake(out var line))
    {
        Console.WriteLine("> " + line);
        var w = line.Trim().Split(' ');
        // 'wait 1.5' read at 2.0 s sets waitUntil to 3.5 s. No command is taken before then, but
        // frames keep stepping.
        if (w[0] == "wait") waitUntil = now + double.Parse(w[1], CultureInfo.InvariantCulture);
        else Console.WriteLine(ship.Run(line));
        continue;
    }
    // Ends only after input has closed and the last wait has run out.
    if (now >= waitUntil && lines.IsCompleted) break;
    Engine.Step((float)(now - last));
    last = now;
    Thread.Sleep(20);
}
