// The start: plays the host's part (BepInEx, the game, SteamVR and the engine's frame loop) around the
// plug-in, which BepInEx loads from Game/BepInEx/plugins/SulfurVR beside this program.
// Usage: dotnet run --project example -- [--vr | --novr] [--frames N]
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using UnityEngine;
using Valve.VR;

var root = Path.Combine(AppContext.BaseDirectory, "Game");
int i = Array.IndexOf(args, "--frames");
int frames = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : -1;

// SteamVR: the runtime is up, the headset tracked at standing eye height.
Application.streamingAssetsPath = Path.Combine(root, "Game_Data", "StreamingAssets");
OpenVRStandIn.RuntimeUp = true;
OpenVRStandIn.Head.Set(new Vector3(0f, 1.7f, 0f), Quaternion.identity);

// BepInEx loads the plug-in; the game boots to its main menu and continues its save.
Chainloader.Start(root);
var game = GameBoot.Boot();
UnityEngine.Object.FindFirstObjectByType<MenuManager>().LaunchGameForSlot(1, false, null, null);

// The engine's frame loop, about 90 frames a second, until Application.Quit or --frames.
var clock = Stopwatch.StartNew();
for (int n = 0; n != frames && !Engine.QuitRequested; n++)
{
    if (game.awaitingStartLevel) game.ContinueFromTransition();   // the player leaves the transition screen
    Engine.RunFrame();
    int wait = (int)((n + 1) * 1000 * Engine.FrameDelta - clock.ElapsedMilliseconds);
    if (wait > 0) Thread.Sleep(wait);
}
Console.WriteLine("Log: " + Path.Combine(root, "BepInEx", "LogOutput.log"));
