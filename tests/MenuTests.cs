/*
 * Drives the main menu of the test game to check the Wave Defense entry. It checks the entry's
 * place after Roguelike on the single player, online and IP pages, its lock and hiding, that a
 * second MainMenu.Start adds no copy, which start calls keep or drop the chosen mode, and how the
 * character screen filters heroes and guards Accept. The tests click through TestGame helpers and
 * read MainMenu's call log, whose last entry names the start method with its flag.
 */
using Burst2Flame;
using HarmonyLib;
using WaveDefense;
using Xunit;
using static TestGame;

public class MenuTests
{
    static MainMenu Menu => MainMenu.Instance;

    [Fact]
    public void MenuEntry_AfterRoguelikeOnEveryPage_ChoosesTheModeAndRunsCampaign()
    {
        using var game = new TestGame();
        Hero("Aria");
        foreach (var page in new[] { Menu.gameModeControlsSinglePlayer, Menu.gameModeControlsOnline, Menu.gameModeControlsIP })
        {
            // The Wave Defense button must sit one sibling index after Roguelike on each of the
            // three pages.
            Assert.Equal(Button(page, "Roguelike").transform.GetSiblingIndex() + 1, Button(page, WaveMenu.Label).transform.GetSiblingIndex());
        }

        Click(Menu.gameModeControlsSinglePlayer, WaveMenu.Label);

        Assert.True(WaveMode.Chosen);
        // The mode starts the single player game with the flag false, whereas Roguelike in a later
        // test logs StartSinglePlayer(true).
        Assert.Equal("StartSinglePlayer(false)", Menu.Log.Last());
        Assert.True(CharacterChoiceManager.IsNotNullAndIsActive);
    }

    [Fact]
    public void MenuEntry_HiddenWhileOff_LockedWithTheReasonWhileNoHeroQualifies()
    {
        using var game = new TestGame();
        Hero("Bram", level: 18);
        var page = Menu.gameModeControlsIP;
        MainMenu.Instance.OpenPage(page);
        var button = Button(page, WaveMenu.Label);
        // A click on the frame before the lock comes chooses nothing.
        button.Press();
        Assert.False(WaveMode.Chosen);
        Assert.Empty(Menu.Log);

        // After eleven frames the page has been ticked; Bram, at level 18, is the only hero, so
        // the button is dimmed to 0.4 alpha and its reason child is shown.
        Frames(11);
        Assert.False(button.interactable);
        Assert.Equal(0.4f, button.GetComponentInChildren<TMPro.TextMeshProUGUI>().color.a);
        Assert.True(button.transform.Find("Wave Defense Reason").gameObject.activeSelf);

        // Turning the config off hides the button within a single frame.
        Plugin.Enabled.Value = false;
        Frames(1);
        Assert.False(button.gameObject.activeSelf);
    }

    [Fact]
    public void MenuStartAgain_AddsNoSecondButton()
    {
        using var game = new TestGame();
        Frames(1);
        // Invokes the private Start a second time through reflection; the page must still hold
        // exactly one child with the button's name.
        AccessTools.Method(typeof(MainMenu), "Start").Invoke(Menu, null);
        var buttons = Menu.gameModeControlsOnline.transform.Find("Buttons");
        Assert.Equal(1, Enumerable.Range(0, buttons.childCount).Count(i => buttons.GetChild(i).gameObject.name == WaveMenu.ButtonName));
    }

    [Fact]
    public void ModeKept_ThroughTheHostOverloads_DroppedByTheFirstPage()
    {
        using var game = new TestGame();
        Hero("Aria");
        Click(Menu.gameModeControlsOnline, WaveMenu.Label);
        Assert.Equal("HostMultiplayerPlayFab(false)", Menu.Log.Last());
        // Going back to the main menu and letting one frame pass clears the mode, so the IP host
        // start below keeps it only because the button chose it again.
        NetworkingManager.Instance.ExitToMainMenu();
        Frames(1);
        Assert.False(WaveMode.Chosen);

        Click(Menu.gameModeControlsIP, WaveMenu.Label);
        Assert.Equal("HostMultiplayerIP(false)", Menu.Log.Last());
        Assert.True(WaveMode.Chosen);
    }

    [Fact]
    public void ModeDropped_ByRoguelikeOrPlainCampaign_StoppingAnArmedRun()
    {
        using var game = new TestGame();
        Hero("Aria");
        Click(Menu.gameModeControlsSinglePlayer, WaveMenu.Label);
        Waves.Arm();
        // Roguelike both drops the mode and disarms the run that was armed by hand.
        Menu.ChooseRoguelikeMode();
        Assert.False(WaveMode.Chosen);
        Assert.False(Waves.Armed);
        Assert.Equal("StartSinglePlayer(true)", Menu.Log.Last());

        NetworkingManager.Instance.ExitToMainMenu();
        Click(Menu.gameModeControlsSinglePlayer, WaveMenu.Label);
        Menu.ChooseNormalMode();
        Assert.False(WaveMode.Chosen);
    }

    [Fact]
    public void CharacterScreen_ListsOnlyQualifyingHeroes_HidesCreate_HoldsAcceptBack()
    {
        using var game = new TestGame();
        var aria = Hero("Aria");
        var bram = Hero("Bram", level: 18);
        Hero("Cora", roguelike: true);
        Hero("Dax", dead: true);
        var chooser = CharacterChoiceManager.Instance;
        var net = NetworkingManager.Instance;
        var guest = new Character { CharacterName = "Guest's hero", Level = 5, Owned = false };

        Click(Menu.gameModeControlsSinglePlayer, WaveMenu.Label);
        // Cora is a roguelike hero, Dax is dead and Bram is level 18, so Aria is the only tile, in
        // the screen's list as well as in the mode's character list.
        Assert.Equal(new[] { aria }, chooser.Tiles);
        Assert.Equal(new[] { aria }, chooser.AllMyCharactersInCurrentGameMode);
        Assert.False(chooser.createCharacterBtn.gameObject.activeSelf);

        // With Bram and another player's level 5 hero in the party, accepting puts nobody in the
        // party, and the message names only Bram, the player's own hero.
        net.PartyCharactersUnaccepted.AddRange(new[] { aria, bram, guest });
        chooser.AcceptButtonPressed();
        Assert.Empty(net.MyPartyCharacters);
        Assert.Equal("Only level 30 campaign heroes can play Wave Defense. Take Bram out of the party.", ConfirmWindow.Instance.Text);

        net.PartyCharactersUnaccepted.Remove(bram);
        chooser.AcceptButtonPressed();
        Assert.Equal(GUIState.Town, GUIManager.instance.CurrentGuiState);
        net.ExitToMainMenu();
        Frames(1);
        Menu.OpenPage(Menu.gameModeControlsSinglePlayer);
        // Choosing the plain campaign afterwards brings back the create button and three tiles, so
        // the filter holds only while the mode is chosen.
        Menu.ChooseNormalMode();
        Frames(1);
        Assert.True(chooser.createCharacterBtn.gameObject.activeSelf);
        Assert.Equal(3, chooser.Tiles.Count);
    }
}
