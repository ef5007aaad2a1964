// The host's part, and no more: BepInEx loads the plugins, the engine runs frames, and a player plays.
// dotnet run --project example [-- Key=value ...]   (each Key=value goes into the plugin's .cfg, as a player sets it)
using BepInEx;
using BepInEx.Bootstrap;
using Burst2Flame;
using HarmonyLib;
using Stolen_Realm_Script;
using TMPro;
using UnityEngine;
using WaveDefense;

var home = Path.Combine(AppContext.BaseDirectory, "game");
if (Directory.Exists(home)) Directory.Delete(home, true);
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

// The player's save: one level 30 campaign hero and three who can't play Wave Defense.
GameLogic.instance.AllMyCharacters.AddRange(new[]
{
    new Character { CharacterName = "Aria", Level = 30 },
    new Character { CharacterName = "Bram", Level = 18 },
    new Character { CharacterName = "Cora", Level = 30, IsRoguelikeCharacter = true },
    new Character { CharacterName = "Dax", Level = 30, HardcoreDeath = true },
});
var menu = MainMenu.Instance;
var chooser = CharacterChoiceManager.Instance;
var net = NetworkingManager.Instance;
Character Hero(string name) => GameLogic.instance.AllMyCharacters.First(c => c.CharacterName == name);

Console.WriteLine("> the player looks at the three mode pages");
foreach (var page in new[] { menu.gameModeControlsOnline, menu.gameModeControlsIP, menu.gameModeControlsSinglePlayer })
{
    menu.OpenPage(page);
    Screen.Seconds(1.1f);
}
if (args.Contains("Enabled=false")) { Unload(); return; }

Console.WriteLine("> a plain campaign game with Bram, then back to the main menu");
Press("Campaign");
chooser.ChooseTile(Hero("Bram"));
chooser.AcceptButtonPressed();
Screen.Frames(1);
net.ExitToMainMenu();
Screen.Frames(1);

Console.WriteLine("> single player page, the Wave Defense button");
menu.OpenPage(menu.gameModeControlsSinglePlayer);
Press("Wave Defense");
Console.WriteLine($"> chosen: {WaveMode.Chosen}; the game's log: {menu.Log.Last()}");
Console.WriteLine("> Accept with Bram still in the party");
chooser.AcceptButtonPressed();
Screen.Frames(1);
Console.WriteLine($"> accepted: {net.MyPartyCharacters.Count} heroes");
ConfirmWindow.Instance.Press("OK");
chooser.ChooseTile(Hero("Bram"));
chooser.ChooseTile(Hero("Aria"));
chooser.AcceptButtonPressed();
Screen.Frames(1);

Run(fallOn: 6, status: true);
Console.WriteLine("> a second run, the party remembered");
menu.OpenPage(menu.gameModeControlsSinglePlayer);
Press("Wave Defense");
chooser.AcceptButtonPressed();
Run(fallOn: 3, status: false);
Console.WriteLine($"> chosen: {WaveMode.Chosen}; Records.Best: " + string.Join(", ", GameLogic.instance.AllMyCharacters.Select(h => $"{h.CharacterName} {Records.Best(h.Guid)}")));
menu.OpenPage(menu.gameModeControlsSinglePlayer);
Press("Campaign");
net.ExitToMainMenu();
Screen.Frames(1);
Unload();

// A run from town: the quest, the island, the arena; the player clears every wave until fallOn, then lets the party fall.
void Run(int fallOn, bool status)
{
    Screen.Until(() => QuestManager.instance.CurrentQuest != null);
    Console.WriteLine($"> quest '{QuestManager.instance.CurrentQuest.Name}' on; the game's level: {Game.Instance.CurrentActiveGameLevel}");
    Screen.Until(() => Waves.Active);
    Console.WriteLine("> the player places the party");
    GameLogic.instance.EndPlacement();
    Screen.Frames(3);
    var root = net.NetworkManager.Root;
    List<Character> Enemies() => root.CharactersInBattle.Where(c => c.TeamIndex == 1 && !c.IsDead).ToList();
    while (true)
    {
        Console.WriteLine($"> wave {Waves.Wave} on the field: " + string.Join(", ", Enemies().GroupBy(e => e.CharacterName).Select(g => $"{g.Key} x{g.Count()}")));
        if (status && Waves.Wave == 3) Console.WriteLine("> Waves.Status: " + Waves.Status());
        if (Waves.Wave == fallOn) break;
        var wave = Waves.Wave;
        foreach (var e in Enemies()) e.Kill();
        Screen.Until(() => Waves.Wave > wave || !Waves.Active);
        GameLogic.instance.NextTurn();
        Screen.Frames(1);
    }
    Console.WriteLine("> the party falls");
    foreach (var hero in net.PartyCharacters) hero.Kill();
    Screen.Until(() => PostBattleManager.Instance.Shown != null);
    Console.WriteLine($"> the player continues; {Enemies().Count} enemies standing, experience {GameLogic.instance.Experience}");
    PostBattleManager.Instance.Continue();
    Screen.Until(() => ConfirmWindow.Instance.gameObject.activeSelf);
    ConfirmWindow.Instance.Press("Main Menu");
    Screen.Frames(2);
}

void Press(string label)
{
    var page = new[] { menu.gameModeControlsSinglePlayer, menu.gameModeControlsOnline, menu.gameModeControlsIP }.First(p => p.activeInHierarchy);
    Console.WriteLine($"> the player clicks {label}");
    page.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text == label).transform.Parent.GetComponent<UnityEngine.UI.Button>().Press();
    Screen.Frames(1);
}

void Unload()
{
    Console.WriteLine("> hot reload: Plugin.DevUnload()");
    Plugin.DevUnload();
    Screen.Frames(1);
    var left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
    Console.WriteLine($"> after the unload: {left} patches of {Plugin.PluginGuid} left; the runner: " + (GameObject.Find("WaveDefense") ? "still there" : "gone"));
}
