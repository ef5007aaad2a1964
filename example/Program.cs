// The host's part, and no more: BepInEx loads the plugins, the engine runs frames, and a player plays.
// dotnet run --project example [-- Key=value ...]   (each Key=value goes into the plugin's .cfg, as a player sets it)
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using WaveDefense;

var home = Path.Combine(AppContext.BaseDirectory, "game");
Paths.BepInExRootPath = Path.Combine(home, "BepInEx");
Directory.CreateDirectory(Paths.ConfigPath);
File.WriteAllLines(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"),
    new[] { "[General]" }.Concat(args.Where(a => a.Contains('=')).Select(a => a.Replace("=", " = "))));

Chainloader.Start(typeof(StolenRealmModAPI.StolenRealmMod).Assembly, typeof(Plugin).Assembly);
var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)).ToList();
Console.WriteLine($"> {patched.Count} methods patched under {Plugin.PluginGuid}: {string.Join(", ", patched.Select(m => m.DeclaringType.Name + "." + m.Name))}");
Boot.Up(Path.Combine(home, "data"));
Screen.Frames(2);
Console.WriteLine("> the runner: " + (GameObject.Find("WaveDefense") ? "on the scene, ticking every frame" : "missing"));

Console.WriteLine("> hot reload: Plugin.DevUnload()");
Plugin.DevUnload();
Screen.Frames(1);
var left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
Console.WriteLine($"> after the unload: {left} patches of {Plugin.PluginGuid} left; the runner: " + (GameObject.Find("WaveDefense") ? "still there" : "gone"));
