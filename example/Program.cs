// The host's part, and no more: BepInEx loads the plugins, the engine runs frames, and a player plays.
// dotnet run --project example [-- Key=value ...]   (each Key=value goes into the plugin's .cfg, as a player sets it)
using BepInEx;
using BepInEx.Bootstrap;
using Burst2Flame;
using HarmonyLib;
using UnityEngine;
using WaveDefense;

// Only an argument that is exactly "host" or "guest" picks a role; every other argument is a
// config pair or is ignored.
var role = args.FirstOrDefault(a => a is "host" or "guest");
// Each role has its own folder, e.g. "game-host", and it is wiped below, so config and saves start
// empty on each run.
var home = Path.Combine(AppContext.BaseDirectory, role == null ? "game" : "game-" + role);
// One folder shared by every role, unlike home, so both processes use the same place for lobbies.
Steamworks.Data.Lobby.LobbyFolder = Path.Combine(AppContext.BaseDirectory, "steam");
// Frames are paced by the clock only when another process is on the other end.
Screen.RealTime = role != null;
if (Directory.Exists(home)) Directory.Delete(home, true);
Paths.BepInExRootPath = Path.Combine(home, "BepInEx");
Directory.CreateDirectory(Paths.ConfigPath);
// Each Key=value argument becomes a "Key = value" line under [General]; Replace changes every '=',
// so "A=b=c" becomes "A = b = c", which the config reader splits at the first one into key A and
// value "b = c".
File.WriteAllLines(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"),
    new[] { "[General]" }.Concat(args.Where(a => a.Contains('=')).Select(a => a.Replace("=", " = "))));

// The mod API's assembly is loaded along with the plugin's, so a plugin that depends on it can
// load.
Chainloader.Start(typeof(StolenRealmModAPI.StolenRealmMod).Assembly, typeof(Plugin).Assembly);
// Methods carrying at least one patch owned by the plugin's GUID, listed before the game is up.
var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)).ToList();
Console.WriteLine($"> {patched.Count} methods patched under {Plugin.PluginGuid}: {string.Join(", ", patched.Select(m => m.DeclaringType.Name + "." + m.Name))}");
// The player name depends on the role; Boot.Up derives the Steam id from it.
Boot.Up(Path.Combine(home, "data"), role == "host" ? "Host" : role == "guest" ? "Guest" : "Player");
Screen.Frames(2);
Console.WriteLine("> the runner: " + (GameObject.Find("WaveDefense") ? "on the scene, ticking every frame" : "missing"));

if (role != null)
{
    // A multiplayer role plays its script, unloads, and ends here, never reaching the single
    // player script below.
    if (role == "host") Multiplayer.Host(); else Multiplayer.Guest();
    Unload();
    return;
}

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
var Hero = Player.Hero;
var Press = Player.Press;

Console.WriteLine("> the player looks at the three mode pages");
foreach (var page in new[] { menu.gameModeControlsOnline, menu.gameModeControlsIP, menu.gameModeControlsSinglePlayer })
{
    menu.OpenPage(page);
    Screen.Seconds(1.1f);
}
// Only the exact argument "Enabled=false" stops the run here, after the three pages have been
// shown.
if (args.Contains("Enabled=false")) { Unload(); return; }

Console.WriteLine("> a plain campaign game with Bram, then back to the main menu");
Press("Campaign");
// Bram goes into the unaccepted party here and stays there after the exit below.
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
// Bram is still in the unaccepted party from the campaign game; the printed count shows whether
// Accept went through, and OK closes the popup.
chooser.AcceptButtonPressed();
Screen.Frames(1);
Console.WriteLine($"> accepted: {net.MyPartyCharacters.Count} heroes");
ConfirmWindow.Instance.Press("OK");
// ChooseTile toggles, so this takes Bram out and the next line adds Aria.
chooser.ChooseTile(Hero("Bram"));
chooser.ChooseTile(Hero("Aria"));
chooser.AcceptButtonPressed();
Screen.Frames(1);

// Clears waves 1 to 5, prints Waves.Status on wave 3 and falls on wave 6.
Player.Run(fallOn: 6, status: true);
Console.WriteLine("> a second run, the party remembered");
menu.OpenPage(menu.gameModeControlsSinglePlayer);
Press("Wave Defense");
// No tile is chosen: the unaccepted party still holds Aria from the first run, so Accept takes her
// again.
chooser.AcceptButtonPressed();
Player.Run(fallOn: 3, status: false);
Console.WriteLine($"> chosen: {WaveMode.Chosen}; Records.Best: " + string.Join(", ", GameLogic.instance.AllMyCharacters.Select(h => $"{h.CharacterName} {Records.Best(h.Guid)}")));
menu.OpenPage(menu.gameModeControlsSinglePlayer);
Press("Campaign");
net.ExitToMainMenu();
Screen.Frames(1);
Unload();

// Unloads the plugin, runs a frame, then counts the patches still owned by its GUID and checks
// whether the runner object is still in the scene.
void Unload()
{
    Console.WriteLine("> hot reload: Plugin.DevUnload()");
    Plugin.DevUnload();
    Screen.Frames(1);
    var left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
    Console.WriteLine($"> after the unload: {left} patches of {Plugin.PluginGuid} left; the runner: " + (GameObject.Find("WaveDefense") ? "still there" : "gone"));
}
