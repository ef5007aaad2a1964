/*
 * Plays multiplayer Wave Defense against a Peer that speaks ModNet's line protocol over loopback.
 * As host, the plugin marks the Steam lobby and refuses to start until each connected player has
 * the matching plugin version and each party hero qualifies, then sends wave and end messages. As
 * guest, it follows the host's mode, wave, end and leave messages. A lobby that carries
 * srm_wavedefense set to 1 makes a joining guest choose the mode, and after DevUnload the messages
 * no longer choose it.
 */
using Burst2Flame;
using Steamworks.Data;
using UnityEngine;
using WaveDefense;
using Xunit;
using static TestGame;

public class NetTests
{
    static MainMenu Menu => MainMenu.Instance;
    static CharacterChoiceManager Chooser => CharacterChoiceManager.Instance;
    static NetworkingManager Net => NetworkingManager.Instance;
    static ConfirmWindow Popup => ConfirmWindow.Instance;
    /// <summary>
    /// CannotStart gives this reason before anyone has joined, and again once the player without
    /// the plugin has left.
    /// </summary>
    const string NotReady = "Multiplayer isn't ready yet: wait a few seconds.";

    /// <summary>The plugin's player joins the test's host by IP with Bram, a level 18 hero, and is in town.</summary>
    static Peer JoinByIP(TestGame game, string hostPlugins)
    {
        var bram = Hero("Bram", level: 18);
        var host = Peer.Host(game.Port);
        Menu.JoinGame(null);
        Chooser.ChooseTile(bram);
        Chooser.AcceptButtonPressed();
        // AwaitGuest must come before Hello, because a host Peer has no writer until it has
        // accepted the plugin's connection.
        host.AwaitGuest();
        host.Hello("Host", hostPlugins);
        return host;
    }

    [Fact]
    public void Host_MarksTheLobby_RefusesStartWithTheReasonInOrder_SendsTheRunAndLeavesLast()
    {
        using var game = new TestGame();
        var aria = Hero("Aria");
        Click(Menu.gameModeControlsOnline, WaveMenu.Label);
        Chooser.ChooseTile(aria);
        Chooser.AcceptButtonPressed();
        Until(() => Popup.gameObject.activeSelf && Popup.Buttons.Any(b => b.label == "Start"));
        Until(() => SteamManager.instance.CurrentLobby.Value.GetData("srm_wavedefense") == "1");
        Assert.Equal(NotReady, WaveNet.CannotStart());

        using (var without = Peer.Join(game.Port))
        {
            // Nomad announces only ModNet; the host still sends it the mode with its version but
            // names it as the reason it cannot start.
            without.Hello("Nomad", "com.belretec.modnet=1.2.0");
            Assert.Equal("mode|0.9.1", without.Await("mode"));
            Assert.Equal("Not everyone is ready: Nomad (still joining, or without Wave Defense 0.9.1).", WaveNet.CannotStart());
        }
        Until(() => WaveNet.CannotStart() == NotReady);
        using var guest = Peer.Join(game.Port);
        guest.Hello("Guest", "com.belretec.wavedefense=0.9.1");
        guest.Await("mode");
        // A party hero owned by another player counts too: Eve blocks the start at level 18 and no
        // longer does at 30.
        var eve = new Character { CharacterName = "Eve", Level = 18, Owned = false };
        Net.PartyCharacters.Add(eve);
        Assert.Equal("Only level 30 campaign heroes can play Wave Defense, not Eve.", WaveNet.CannotStart());
        eve.Level = 30;
        Assert.Null(WaveNet.CannotStart());
        Until(() => Popup.Text.Contains("Heroes here: Aria, Eve"));
        Popup.Press("Start");

        Until(() => Waves.Active);
        Assert.Equal("wave|1|", guest.Await("wave"));
        // The guest's leave does not stop the host from sending it the end message below.
        guest.Send("leave");
        GameLogic.instance.EndPlacement();
        var left = Enemies();
        aria.Kill();
        eve.Kill();
        var end = guest.Await("end").Split('|');
        // After the fields for the wave, a number and the reason, the fifth field holds one
        // comma-separated entry for each enemy still alive when the party fell.
        Assert.Equal(new[] { "end", "1", "0", "the party fell" }, end.Take(4));
        Assert.Equal(left.Count, end[4].Split(',').Length);
        Until(() => PostBattleManager.Instance.Shown != null);
        PostBattleManager.Instance.Continue();
        Until(() => Popup.gameObject.activeSelf && Popup.Text.StartsWith("The party fell"));
        Popup.Press("Main Menu");
        // The time is taken before the leave message is awaited; the range expects about one and a
        // half seconds between it and the return to the game mode screen.
        var told = Time.unscaledTime;
        guest.Await("leave");
        Until(() => GUIManager.instance.CurrentGuiState == GUIState.GameMode);
        Assert.InRange(Time.unscaledTime - told, 1.45f, 1.65f);
    }

    [Fact]
    public void Guest_FollowsTheHost_WarnedOnce_FlagsTheRemoved_NotesItsRecords_ResultsOnTheIsland()
    {
        using var game = new TestGame();
        using var host = JoinByIP(game, "com.belretec.wavedefense=0.9.1");
        // The host's mode message makes the guest choose the mode and warn that Bram does not
        // qualify; once OK is pressed, the warning must stay closed.
        host.Send("mode|0.9.1");
        Until(() => WaveMode.Chosen && Popup.gameObject.activeSelf);
        Assert.Contains("not Bram.", Popup.Text);
        Popup.Press("OK");
        Frames(5);
        Assert.False(Popup.gameObject.activeSelf);

        host.Send("wave|5|Lich");
        // A wave message naming a boss shows the boss in capitals without reopening the warning.
        Until(() => GUIManager.instance.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text.Contains("LICH")));
        Assert.False(Popup.gameObject.activeSelf);
        // Had the guest's game a copy of the battle: only ids that name its own characters are flagged.
        var root = Net.NetworkManager.Root = new Root();
        var (a, b) = (new Character(), new Character());
        root.AllCharacters.AddRange(new[] { a, b });
        host.Send($"end|5|12|the party fell|x,9:ab,-1:ab,1:zz,0:{a.CharacterInfoGuidString[..8]},1");
        Until(() => WaveMode.Phase == WaveMode.Step.Over);
        Assert.True(a.DespawnedNoRewards);
        Assert.False(b.DespawnedNoRewards);
        // The guest notes its own record for Bram from the wave in the end message.
        Assert.Equal(new[] { "Bram: wave 5, a first record" }, Records.Last.Lines);

        // A late mode message after the run leaves the phase at Over, and the result popup appears
        // only once the state is the island.
        host.Send("mode|0.9.1");
        Frames(5);
        Assert.Equal(WaveMode.Step.Over, WaveMode.Phase);
        GUIManager.instance.CurrentGuiState = GUIState.Island;
        Until(() => Popup.gameObject.activeSelf && Popup.Text.StartsWith("The party fell on wave 5."));
        host.Send("leave");
        Until(() => GUIManager.instance.CurrentGuiState == GUIState.GameMode);
    }

    [Fact]
    public void Guest_OpeningTheCharacterScreenOnAMarkedLobby_JoinsTheMode()
    {
        using var game = new TestGame();
        Hero("Eve");
        Hero("Bram", level: 18);
        // A lobby without the mark leaves the mode unchosen; the marked one chooses it and shows
        // only Eve, the level 30 hero.
        var plain = Lobby.Create();
        Menu.JoinGame(plain);
        Assert.False(WaveMode.Chosen);
        Net.ExitToMainMenu();

        var marked = Lobby.Create();
        marked.SetData("srm_wavedefense", "1");
        Menu.JoinGame(marked);
        Assert.True(WaveMode.Chosen);
        Assert.Equal(new[] { "Eve" }, Chooser.Tiles.Select(c => c.CharacterName));
    }

    [Fact]
    public void Messages_IgnoredAfterDevUnload()
    {
        using var game = new TestGame();
        using var host = JoinByIP(game, "");
        Plugin.DevUnload();
        host.Send("mode|0.9.1");
        host.Send("wave|2|");
        // After DevUnload, the test waits for ModNet to be ready and gives the messages twenty
        // more frames; they must still not choose the mode.
        Until(() => ModNet.ModNetApi.Ready);
        for (var i = 0; i < 20; i++) { Frames(1); Thread.Sleep(5); }
        Assert.False(WaveMode.Chosen);
    }
}
