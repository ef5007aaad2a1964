/*
 * Runs Wave Defense in a single player test game, where StartRun brings Aria from the menu to wave
 * 1 with the party placed and ClearWave kills the enemies and waits for the next wave or the end.
 * The tests follow the waves to the fall of the party and through the result screens. They also
 * check the status line, the mode's effect on quest saving and the active level, the enemy groups
 * and boss choice, the boss on every fifth wave, the end when no wave can be raised, the top bar,
 * the point and level numbers, the records file and Roman numerals.
 */
using System.Reflection;
using Burst2Flame;
using Stolen_Realm_Script;
using WaveDefense;
using Xunit;
using static TestGame;

public class RunTests
{
    static GlobalSettings Settings => GlobalSettingsManager.instance.globalSettings;

    [Fact]
    public void Run_FromTownToTheArena_WavesUntilThePartyFalls_ThenResultsAndTheMenu()
    {
        using var game = new TestGame();
        var hero = StartRun();
        Assert.Equal(1, Waves.Wave);
        // Wave 1 opens with shrines on the field.
        Assert.NotEmpty(Shrines.OnField());

        ClearWave();
        Assert.Equal(2, Waves.Wave);
        // The banner for wave 2 shows its Roman numeral at size 120.
        Assert.Contains(GUIManager.instance.GetComponentsInChildren<UnityEngine.UI.Text>(), t => t.text.Contains("<size=120>II</size>"));
        GameLogic.instance.NextTurn();
        // The top bar joins the turn and the Roman wave with a spaced middle dot.
        Assert.Equal("Turn 2  ·  Wave II", GUIManager.instance.TopText);

        var left = Enemies();
        hero.Kill();
        Until(() => PostBattleManager.Instance.Shown != null);
        // Enemies still standing when the party falls end up dead and despawned without rewards.
        Assert.All(left, e => Assert.True(e.IsDead && e.DespawnedNoRewards));
        // EndTitle takes the wave and a flag that is true here, where the party fell, and false in
        // NoNextWave, where the run is survived.
        Assert.Equal(Titles.EndTitle(2, true), PostBattleManager.Instance.Shown);
        PostBattleManager.Instance.Continue();
        Until(() => ConfirmWindow.Instance.gameObject.activeSelf);
        Assert.StartsWith("The party fell on wave 2.", ConfirmWindow.Instance.Text);
        ConfirmWindow.Instance.Press("Main Menu");
        Frames(1);
        Assert.Equal(GUIState.GameMode, GUIManager.instance.CurrentGuiState);
        Assert.False(WaveMode.Chosen);
    }

    [Fact]
    public void Status_SummarisesTheRun()
    {
        using var game = new TestGame();
        StartRun();
        var status = Waves.Status();
        // Status lists armed, active and ending, then the wave, kills, living enemies, last
        // message and shrines, in that order; only the start of the shrine list is compared.
        Assert.StartsWith($"armed=False active=True ending=False wave=1 killed=0 alive={Enemies().Count} last='' shrines=[Shrine of ", status);
    }

    [Fact]
    public void Campaign_QuestNeitherSavedNorCleared_LevelIsTheMaximumDuringAQuest()
    {
        using var game = new TestGame();
        var save = Path.Combine(UnityEngine.Application.persistentDataPath, "CampaignQuest.sav");
        Hero("Aria");
        Click(MainMenu.Instance.gameModeControlsSinglePlayer, WaveMenu.Label);
        NetworkingManager.Instance.PartyCharacters.Add(new Character { Level = 12 });
        // Outside a quest the active level follows the party's level 12 hero; with a quest set it
        // reads 30, and SaveQuestState writes no file while the mode is on.
        Assert.Equal(12, Game.Instance.CurrentActiveGameLevel);
        QuestManager.instance.CurrentQuest = new Quest();
        Assert.Equal(30, Game.Instance.CurrentActiveGameLevel);
        GlobalSaveData.SaveQuestState();
        Assert.False(File.Exists(save));

        // Once the mode is forgotten, the level is back to 12 and the quest save is written.
        WaveMode.Forget("test");
        Assert.Equal(12, Game.Instance.CurrentActiveGameLevel);
        GlobalSaveData.SaveQuestState();
        Assert.True(File.Exists(save));
    }

    [Fact]
    public void Factions_AnyFactionWidensTheGroupsOnlyDuringARun_AllBossesDropsDuplicatesAndNulls()
    {
        using var game = new TestGame();
        // Forest by day at level 30 gives Bandits and Wolves alone; during the run Undead and
        // Goblins are added, and switching AnyFaction off mid run returns the plain list.
        var forest = Settings.GetPossibleEnemyGroups(TerrainType.Forest, TimeOfDay.Day, 30);
        Assert.Equal(new[] { EnemyGroup.Bandits, EnemyGroup.Wolves }, forest);
        StartRun();
        Assert.Equal(new[] { EnemyGroup.Bandits, EnemyGroup.Wolves, EnemyGroup.Undead, EnemyGroup.Goblins },
            Settings.GetPossibleEnemyGroups(TerrainType.Forest, TimeOfDay.Day, 30));
        Plugin.AnyFaction.Value = false;
        Assert.Equal(forest, Settings.GetPossibleEnemyGroups(TerrainType.Forest, TimeOfDay.Day, 30));

        // A drake added to the bandit pool and a null added to the wolves check that AllBosses
        // lists each boss once and skips nulls.
        Settings.Pools[EnemyGroup.Bandits].Add(Settings.Pools[EnemyGroup.Drakes][1]);
        Settings.Pools[EnemyGroup.Wolves].Add(null);
        Assert.Equal(new[] { "Bandit King", "Bandit Warlord", "Ash Dragon", "Wolf Mother", "Lich" }, Factions.AllBosses(30).Select(b => b.name));
    }

    [Fact]
    public void BossFor_FirstBossWaveWithoutAnyBossTakesNoLateBoss_TheLastBossNotAgainWhereAnotherExists()
    {
        using var game = new TestGame();
        Plugin.AnyBoss.Value = false;
        // BossFor reads the private static _lastBoss; the test sets it directly to steer the
        // choice.
        var last = typeof(Waves).GetField("_lastBoss", BindingFlags.NonPublic | BindingFlags.Static);
        for (var i = 0; i < 20; i++)
            Assert.Equal("Bandit King", Waves.BossFor(EnemyGroup.Bandits, TerrainType.Forest, 30, true).name);
        last.SetValue(null, Settings.Pools[EnemyGroup.Bandits][6]);
        // With the last boss set to a bandit boss, later waves take Bandit Warlord every time
        // rather than repeating it.
        for (var i = 0; i < 20; i++)
            Assert.Equal("Bandit Warlord", Waves.BossFor(EnemyGroup.Bandits, TerrainType.Forest, 30, false).name);
        // The only boss there is comes again; a faction with none takes the terrain's.
        last.SetValue(null, Settings.Pools[EnemyGroup.Wolves][3]);
        Assert.Equal("Wolf Mother", Waves.BossFor(EnemyGroup.Wolves, TerrainType.Tundra, 30, false).name);
        Assert.Equal("Bandit King", Waves.BossFor(EnemyGroup.Goblins, TerrainType.Forest, 30, true).name);
        Assert.Null(Waves.BossFor(EnemyGroup.Goblins, TerrainType.Volcanic, 30, true));
        Assert.Null(Waves.BossFor(EnemyGroup.Goblins, TerrainType.Tundra, 30, false));
    }

    [Fact]
    public void BossWaves_EveryFifth_LedByTheBossWithinTheCap_ElitesWhereNoBossIsFound()
    {
        using var game = new TestGame();
        StartRun();
        for (var wave = 1; wave < 4; wave++) ClearWave();
        // A total of 3000 battle points fills the fifth wave to MaxAlive, with one boss listed
        // first.
        Settings.GeneratedBattlePointTotal = 3000;
        ClearWave();
        Assert.Equal(5, Waves.Wave);
        Assert.Equal(Waves.MaxAlive, Enemies().Count);
        Assert.Equal(EnemyType.Boss, Enemies()[0].Info.enemyType);
        Assert.Single(Enemies(), e => e.Info.enemyType == EnemyType.Boss);
        var shrines = Shrines.OnField();
        ClearWave();
        // The boss wave is over: the shrines are renewed, and the new wave's enemies stay.
        Assert.Equal(Waves.MaxAlive, Enemies().Count);
        Assert.DoesNotContain(Battle.CharactersInBattle, shrines.Contains);

        // With every boss removed and the points lowered, wave 10 has no boss, and its first two
        // enemies are elites or champions instead.
        foreach (var pool in Settings.Pools.Values) pool.RemoveAll(e => e.enemyType == EnemyType.Boss);
        Settings.GeneratedBattlePointTotal = 200;
        for (var wave = 6; wave < 10; wave++) ClearWave();
        Assert.Equal(10, Waves.Wave);
        Assert.DoesNotContain(Enemies(), e => e.Info.enemyType == EnemyType.Boss);
        Assert.All(Enemies().Take(2), e => Assert.Contains(e.Info.enemyType, new[] { EnemyType.Elite, EnemyType.Champion }));
    }

    [Fact]
    public void NoNextWave_EndsTheRunAsSurvived()
    {
        using var game = new TestGame();
        StartRun();
        // With every pool empty, clearing wave 1 raises no wave 2, so the run ends as survived and
        // the record keeps the reason.
        foreach (var pool in Settings.Pools.Values) pool.Clear();
        ClearWave();
        Until(() => PostBattleManager.Instance.Shown != null);
        Assert.Equal(Titles.EndTitle(1, false), PostBattleManager.Instance.Shown);
        Assert.Equal("wave 1 cleared, no wave 2 could be raised", Records.Last.Why);
    }

    [Fact]
    public void TeamAlive_WhileEnding_ThePartyStandsAndTheEnemiesFallOnceTheDelayIsOver()
    {
        using var game = new TestGame();
        StartRun();
        // Team 0, the party, reads alive both before and after Ending is set; with no enemies
        // left, team 1 reads dead and team 2 reads alive when the flag is true.
        Assert.True(Waves.TeamAlive(0, false));
        Assert.True(Waves.Ending);
        Assert.True(Waves.TeamAlive(0, false));
        Assert.Empty(Enemies());
        Assert.False(Waves.TeamAlive(1, true));
        Assert.True(Waves.TeamAlive(2, true));
    }

    [Fact]
    public void TopBar_WaveSuffixAddedOnce()
    {
        using var game = new TestGame();
        StartRun();
        // Feeding the finished top text back in must not add the suffix a second time.
        GUIManager.instance.ChangeBattleTopText("Turn 9", default, "");
        GUIManager.instance.ChangeBattleTopText(GUIManager.instance.TopText, default, "");
        Assert.Equal("Turn 9  ·  Wave I", GUIManager.instance.TopText);
    }

    [Fact]
    public void PointsAndLevels_GrowWithTheWaveAndTheParty()
    {
        using var game = new TestGame();
        NetworkingManager.Instance.PartyCharacters.Add(new Character());
        // With one party hero, wave 1 is worth 220 points and wave 3 is worth 280, 30 more per
        // wave; a second hero raises wave 3 by 60, to 340.
        Assert.Equal(220, Waves.PointsOf(1));
        Assert.Equal(280, Waves.PointsOf(3));
        NetworkingManager.Instance.PartyCharacters.Add(new Character());
        Assert.Equal(340, Waves.PointsOf(3));
        // The level stays 30 for waves 1 and 2, then rises, to 31 at wave 3 and to 34 at wave 9.
        Assert.Equal(new[] { 30, 30, 31, 34 }, new[] { 1, 2, 3, 9 }.Select(Waves.LevelOf));
    }

    [Fact]
    public void Records_FirstTieNewBest_SkipMalformedRows_KeepATabbedNameOnOneRow()
    {
        using var game = new TestGame();
        // The rows are an empty line, a single field, a non-numeric wave for g9, a row with no
        // guid and Ben's best of 4; Best reads only Ben's row as valid.
        File.WriteAllLines(Records.FilePath, new[] { "", "short", "g9\tmany\tX", "\t7\tNo guid", "g2\t4" });
        var a = new Records.Hero { Guid = "g1", Name = "Ann\tLee" };
        var b = new Records.Hero { Guid = "g2", Name = "Ben" };

        // Ann has no row, so wave 5 is a first record, and Ben's 5 beats his 4; noting 5 again, or
        // a lower 3, gives a plain best line.
        Assert.Equal(new[] { "Ann\tLee: wave 5, a first record", "Ben: wave 5, a new best (was 4)" }, Records.Note(5, 9, "x", new List<Records.Hero> { a, b }).Lines);
        Assert.Equal(new[] { "Ann\tLee: best wave 5" }, Records.Note(5, 9, "x", new List<Records.Hero> { a }).Lines);
        Assert.Equal(new[] { "Ann\tLee: best wave 5" }, Records.Note(3, 9, "x", new List<Records.Hero> { a }).Lines);
        Assert.Equal(5, Records.Best("g1"));
        Assert.Equal(0, Records.Best("g9"));
        Assert.Equal(0, Records.Best(null));
        // In the file the tab in Ann's name is written as a space, so the row keeps three fields,
        // while the returned lines keep the tab.
        Assert.Contains("g1\t5\tAnn Lee", File.ReadAllLines(Records.FilePath));
    }

    [Fact]
    public void Roman_ZeroAndFourThousandStayDigits()
    {
        // Zero and 4000 lie outside the numerals the method writes, so they come back as digits.
        Assert.Equal(new[] { "0", "IV", "MCMXCIV", "4000" }, new[] { 0, 4, 1994, 4000 }.Select(Titles.Roman));
    }
}
