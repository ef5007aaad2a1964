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

    /// <summary>ModNet's port in this test, a free one on this machine.</summary>
    public readonly int Port;

    public TestGame(string config = "", bool menuFirst = false)
    {
        Paths.BepInExRootPath = Path.Combine(Folder, "BepInEx");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), "[General]\n" + config);
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        Port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.belretec.modnet.cfg"), $"[Network]\nHost = localhost\nPort = {Port}\n");
        Steamworks.Data.Lobby.LobbyFolder = Path.Combine(Folder, "lobbies");
        // A hot reload in the game brings a fresh assembly; here the same one is loaded again.
        typeof(WaveNet).GetField("_unloaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        UnityEngine.Random.InitState(7);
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

    public static void Until(Func<bool> condition)
    {
        for (var i = 0; i < 600 && !condition(); i++) { Frames(1); Thread.Sleep(5); }
        Assert.True(condition(), "never got there");
    }

    public static Root Battle => NetworkingManager.Instance.NetworkManager.Root;

    public static List<Character> Enemies() => Battle.CharactersInBattle.Where(c => c.TeamIndex == 1 && !c.IsDead).ToList();

    /// <summary>From the Wave Defense button to wave 1 with the party placed.</summary>
    public static Character StartRun()
    {
        var hero = Hero("Aria");
        Click(MainMenu.Instance.gameModeControlsSinglePlayer, WaveMenu.Label);
        CharacterChoiceManager.Instance.ChooseTile(hero);
        CharacterChoiceManager.Instance.AcceptButtonPressed();
        Until(() => Waves.Active);
        GameLogic.instance.EndPlacement();
        Frames(3);
        return hero;
    }

    /// <summary>The player kills every enemy standing; the next wave comes, or the run ends.</summary>
    public static void ClearWave()
    {
        var wave = Waves.Wave;
        foreach (var enemy in Enemies()) enemy.Kill();
        Until(() => Waves.Wave > wave || !Waves.Active);
    }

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
