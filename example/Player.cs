/*
 * Holds the player's actions for the example scripts: Hero looks up a saved hero by name, Press
 * clicks a labelled button on the open mode page, and Run plays one Wave Defense run from the
 * quest starting to the return to the main menu. Each step runs frames through Screen and waits on
 * its conditions.
 */
using Burst2Flame;
using Stolen_Realm_Script;
using TMPro;
using WaveDefense;

/// <summary>What the player does: clicks, and a run played from town.</summary>
static class Player
{
    static NetworkingManager net => NetworkingManager.Instance;

    public static Character Hero(string name) => GameLogic.instance.AllMyCharacters.First(c => c.CharacterName == name);

    // A run from town: the quest, the island, the arena; the player clears every wave until fallOn, then lets the party fall.
    public static void Run(int fallOn, bool status)
    {
        Screen.Until(() => QuestManager.instance.CurrentQuest != null);
        Console.WriteLine($"> quest '{QuestManager.instance.CurrentQuest.Name}' on; the game's level: {Game.Instance.CurrentActiveGameLevel}");
        Screen.Until(() => Waves.Active);
        Console.WriteLine("> the player places the party");
        GameLogic.instance.EndPlacement();
        Screen.Frames(3);
        // Root is read once here, so Enemies still works when counting after the party falls.
        var root = net.NetworkManager.Root;
        // Living characters of team 1, the enemy team.
        List<Character> Enemies() => root.CharactersInBattle.Where(c => c.TeamIndex == 1 && !c.IsDead).ToList();
        while (true)
        {
            Console.WriteLine($"> wave {Waves.Wave} on the field: " + string.Join(", ", Enemies().GroupBy(e => e.CharacterName).Select(g => $"{g.Key} x{g.Count()}")));
            if (status && Waves.Wave == 3) Console.WriteLine("> Waves.Status: " + Waves.Status());
            // The check comes before the kills, so with fallOn 2 only wave 1 is cleared and the
            // party falls on wave 2.
            if (Waves.Wave == fallOn) break;
            var wave = Waves.Wave;
            foreach (var e in Enemies()) e.Kill();
            // Ends when the wave number rises or the waves stop; either way the loop goes on to
            // the next turn.
            Screen.Until(() => Waves.Wave > wave || !Waves.Active);
            GameLogic.instance.NextTurn();
            Screen.Frames(1);
        }
        Console.WriteLine("> the party falls");
        // With every party hero at zero health, team 0 has no one standing, and the game's Update
        // then declares team 1 the winner and opens the results.
        foreach (var hero in net.PartyCharacters) hero.Kill();
        Screen.Until(() => PostBattleManager.Instance.Shown != null);
        Console.WriteLine($"> the player continues; {Enemies().Count} enemies standing, experience {GameLogic.instance.Experience}");
        PostBattleManager.Instance.Continue();
        Screen.Until(() => ConfirmWindow.Instance.gameObject.activeSelf);
        ConfirmWindow.Instance.Press("Main Menu");
        Screen.Until(() => GUIManager.instance.CurrentGuiState == GUIState.GameMode);
        Screen.Frames(1);
    }

    public static void Press(string label)
    {
        Console.WriteLine($"> the player clicks {label}");
        // The first text on the open page that equals the label exactly; its parent must hold the
        // Button. No match makes First throw, and with no page open Screen.Page is null.
        Screen.Page.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text == label).transform.Parent.GetComponent<UnityEngine.UI.Button>().Press();
        Screen.Frames(1);
    }
}
