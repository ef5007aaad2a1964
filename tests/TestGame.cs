using System.Reflection;
using BepInEx;
using Burst2Flame;
using TMPro;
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
        if (!menuFirst) { Boot.Up(Path.Combine(Folder, "data")); Frames(1); }
    }

    public static void Frames(int count) => Engine.RunFrames(count);

    /// <summary>A hero of the player's save.</summary>
    public static Character Hero(string name, int level = 30, bool roguelike = false, bool dead = false)
    {
        var hero = new Character { CharacterName = name, Level = level, IsRoguelikeCharacter = roguelike, HardcoreDeath = dead };
        GameLogic.instance.AllMyCharacters.Add(hero);
        return hero;
    }

    /// <summary>The button of a menu page that carries this label.</summary>
    public static UnityEngine.UI.Button Button(GameObject page, string label) =>
        page.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.text == label).transform.Parent.GetComponent<UnityEngine.UI.Button>();

    /// <summary>The player opens a page and clicks a button on it.</summary>
    public static void Click(GameObject page, string label)
    {
        MainMenu.Instance.OpenPage(page);
        Frames(11);
        Button(page, label).Press();
        Frames(1);
    }

    public void Dispose()
    {
        Plugin.DevUnload();
        Engine.RunFrame();
        Engine.Reset();
        Directory.Delete(Folder, true);
    }
}
