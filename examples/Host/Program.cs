// The example host: does the loader's part and no more. It roots the loader's folders in a game
// folder, prints the log, starts the plug-in as BepInEx would, loads a scene, ticks frames and
// presses the keys named on the command line.
//   dotnet run --project examples/Host -- [--game DIR] [--scene NAME] [--frames N] [--press KEY]...
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

string game = Path.Combine(Path.GetTempPath(), "stitchwork-host");
string scene = "Menu_Title";
int frames = 10;
var keys = new List<KeyCode>();
for (int i = 0; i < args.Length - 1; i++)
{
    switch (args[i])
    {
        case "--game": game = args[++i]; break;
        case "--scene": scene = args[++i]; break;
        case "--frames": frames = int.Parse(args[++i]); break;
        case "--press": keys.Add(Enum.Parse<KeyCode>(args[++i], true)); break;
    }
}

Paths.SetRoot(Path.GetFullPath(game));
BepInEx.Logging.Logger.LogEvent += (_, e) => Console.WriteLine(e);

Chainloader.Start(typeof(Stitchwork.Plugin));
SceneManager.LoadScene(scene);
StandInEngine.Tick(frames);
foreach (var key in keys)
{
    Console.WriteLine("[Host] press " + key);
    StandInEngine.Tap(key);
    StandInEngine.Tick(frames);
}
Console.WriteLine("[Host] done after " + Time.frameCount + " frames.");
