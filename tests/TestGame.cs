using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using WaveDefense;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game up and the plugins loaded as the loader loads them, in a folder of the test's own; gone at Dispose.</summary>
sealed class TestGame : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "wavedefense-test-" + Guid.NewGuid().ToString("N"));

    public TestGame(string config = "", bool menuFirst = false)
    {
        Paths.BepInExRootPath = Path.Combine(Folder, "BepInEx");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), "[General]\n" + config);
        // A hot reload in the game brings a fresh assembly; here the same one is loaded again.
        typeof(WaveNet).GetField("_unloaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        if (menuFirst) Boot.Up(Path.Combine(Folder, "data"));
        Chainloader.Start(typeof(StolenRealmModAPI.StolenRealmMod).Assembly, typeof(Plugin).Assembly);
        if (!menuFirst) Boot.Up(Path.Combine(Folder, "data"));
    }

    public static void Frames(int count) => Engine.RunFrames(count);

    public void Dispose()
    {
        Plugin.DevUnload();
        Engine.RunFrame();
        Engine.Reset();
        Directory.Delete(Folder, true);
    }
}
