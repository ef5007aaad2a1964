// Stand-in for the game itself: a plain version of its main menu, character screen, town, quest travel,
// islands, battles, enemy table, shrines, popups and results, with no rule beyond what the plugin's jobs
// touch. It draws nothing: what a screen shows is held in fields that the host reads. Boot.Up() puts it up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burst2Flame;
using Burst2Flame.Observable.Generated;
using Stolen_Realm_Helper_Script;
using Stolen_Realm_Script;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum GUIState { GameMode, Town, Island, Battle }

/// <summary>Puts the game up, as its start does: the scene's managers and the main menu.</summary>
public static class Boot
{
    public static void Up(string dataFolder, string player = "Player")
    {
        // Unity's Application.persistentDataPath can only be read and is chosen by the platform;
        // here it is set, giving each role its own save folder.
        Application.persistentDataPath = dataFolder;
        Steamworks.SteamClient.Init(76561190000000000UL + (ulong)player.Sum(ch => ch * 131), player);
        Directory.CreateDirectory(dataFolder);
        var game = new GameObject("Game");
        GlobalSettingsManager.instance = new GlobalSettingsManager();
        Game.Instance = new Game();
        QuestManager.instance = new QuestManager();
        HexCellManager.instance = new HexCellManager();
        PortalManager.Instance = new PortalManager();
        game.AddComponent<GameLogic>();
        game.AddComponent<NetworkingManager>();
        game.AddComponent<LoadingScreen>();
        game.AddComponent<SteamManager>();
        game.AddComponent<QuestSelectManager>();
        var gui = new GameObject("GUI", typeof(RectTransform)).AddComponent<GUIManager>();
        ConfirmWindow.Instance = Child(gui, "Confirm Window").AddComponent<ConfirmWindow>();
        CharacterChoiceManager.Instance = Child(gui, "Character Choice").AddComponent<CharacterChoiceManager>();
        var results = Child(gui, "Post Battle").AddComponent<PostBattleManager>();
        results.VictoryAnim = Child(results, "Victory").AddComponent<Animation>();
        results.VictoryAnim.clip = new AnimationClip { name = "VictoryGrow", length = 1.5f };
        ((RectTransform)results.VictoryAnim.transform).anchoredPosition = new Vector2(0, 100);
        Child(results.VictoryAnim, "Text", true).AddComponent<Text>().text = "VICTORY";
        Child(gui, "Main Menu", true).AddComponent<MainMenu>();
    }

    internal static GameObject Child(Component parent, string name, bool active = false)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        go.SetActive(active);
        return go;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public GUIState CurrentGuiState = GUIState.GameMode;
    public Color TopBattleTextActiveBG = new Color(0f, 0f, 0f, 0.6f);

    /// <summary>The battle's top bar as it shows.</summary>
    public string TopText;

    private void Awake() => instance = this;

    public void ChangeBattleTopText(string text, Color background, string textColor) => TopText = text;
}

public class MainMenu : MonoBehaviour
{
    public static MainMenu Instance;
    public GameObject mainControls, gameModeControlsSinglePlayer, gameModeControlsOnline, gameModeControlsIP;
    public bool RoguelikeChosen;

    /// <summary>The game's log of how it went into a game.</summary>
    public readonly List<string> Log = new List<string>();

    private void Awake()
    {
        Instance = this;
        mainControls = Boot.Child(this, "Main Controls", true);
        gameModeControlsSinglePlayer = Page("Single Player", false);
        gameModeControlsOnline = Page("Online", true);
        gameModeControlsIP = Page("Direct IP", false);
    }

    GameObject Page(string name, bool roguelikeFirst)
    {
        var page = Boot.Child(this, name);
        var buttons = Boot.Child(page.transform, "Buttons", true);
        if (roguelikeFirst) Mode(buttons, "Roguelike", nameof(ChooseRoguelikeMode));
        Mode(buttons, "Campaign", nameof(ChooseNormalMode));
        if (!roguelikeFirst) Mode(buttons, "Roguelike", nameof(ChooseRoguelikeMode));
        return page;
    }

    void Mode(GameObject buttons, string label, string handler)
    {
        var button = Boot.Child(buttons.transform, "Button (" + label + ")", true).AddComponent<Button>();
        button.onClick.AddPersistentListener(this, handler);
        Boot.Child(button, "Label", true).AddComponent<TextMeshProUGUI>().text = label;
    }

    private void Start() { }

    /// <summary>The player opens a page of the menu: the single player, online or direct IP page, or the first one.</summary>
    public void OpenPage(GameObject page)
    {
        foreach (var p in new[] { mainControls, gameModeControlsSinglePlayer, gameModeControlsOnline, gameModeControlsIP })
            p.SetActive(p == page);
    }

    public void ChooseNormalMode() { RoguelikeChosen = false; IntoGame(); }

    public void ChooseRoguelikeMode() { RoguelikeChosen = true; IntoGame(); }

    void IntoGame()
    {
        if (gameModeControlsOnline.activeSelf) HostMultiplayerPlayFab();
        else if (gameModeControlsIP.activeSelf) HostMultiplayerIP();
        else StartSinglePlayer();
    }

    public void StartSinglePlayer() => StartSinglePlayer(true);
    public void StartSinglePlayer(bool resumeQuest) => Session(nameof(StartSinglePlayer), resumeQuest, true);
    public void HostMultiplayerIP() => HostMultiplayerIP(true);
    public void HostMultiplayerIP(bool resumeQuest) => Session(nameof(HostMultiplayerIP), resumeQuest, false);
    public void HostMultiplayerPlayFab() => HostMultiplayerPlayFab(true);

    public void HostMultiplayerPlayFab(bool resumeQuest)
    {
        Session(nameof(HostMultiplayerPlayFab), resumeQuest, false);
        SteamManager.instance.CurrentLobby = Lobby.Create();
    }

    /// <summary>A guest joins a host's game, by IP or through its Steam lobby.</summary>
    public void JoinGame(Lobby? lobby)
    {
        SteamManager.instance.CurrentLobby = lobby;
        Session("JoinGame", false, false, false);
    }

    void Session(string how, bool resumeQuest, bool single, bool server = true)
    {
        var line = $"{how}({resumeQuest.ToString().ToLowerInvariant()})";
        Log.Add(line);
        Debug.Log("[Game] " + line);
        var net = NetworkingManager.Instance;
        net.IsPlayingAsSinglePlayer = single;
        net.IsServer = server;
        gameObject.SetActive(false);
        CharacterChoiceManager.Instance.OpenCharacterChoiceManager();
    }
}

public class CharacterChoiceManager : MonoBehaviour
{
    public static CharacterChoiceManager Instance;
    public static bool IsNotNullAndIsActive => Instance != null && Instance.gameObject.activeInHierarchy;
    public Button createCharacterBtn;

    /// <summary>The heroes the screen lists, a tile each.</summary>
    public List<Character> Tiles = new List<Character>();

    bool RoguelikeMode => MainMenu.Instance.RoguelikeChosen;

    private void Awake() => createCharacterBtn = Boot.Child(this, "Create Character", true).AddComponent<Button>();

    public List<Character> AllMyCharactersInCurrentGameMode =>
        GameLogic.instance.AllMyCharacters.Where(c => c.IsRoguelikeCharacter == RoguelikeMode).ToList();

    /// <summary>The screen opens with the last party the player took still chosen.</summary>
    public void OpenCharacterChoiceManager()
    {
        gameObject.SetActive(true);
        ExecuteRefreshCharacters();
    }

    public void ExecuteRefreshCharacters() =>
        Tiles = GameLogic.instance.AllMyCharacters.Where(c => c.IsRoguelikeCharacter == RoguelikeMode && !c.IsDeleted).ToList();

    /// <summary>The player puts a hero into the party, or takes one out.</summary>
    public void ChooseTile(Character c)
    {
        var party = NetworkingManager.Instance.PartyCharactersUnaccepted;
        if (!party.Remove(c)) party.Add(c);
    }

    public void AcceptButtonPressed()
    {
        var net = NetworkingManager.Instance;
        net.MyPartyCharacters = net.PartyCharactersUnaccepted.ToList();
        net.PartyCharacters.AddRange(net.MyPartyCharacters);
        gameObject.SetActive(false);
        GUIManager.instance.CurrentGuiState = GUIState.Town;
        GameLogic.instance.GameStarted = true;
    }
}

public class NetworkingManager : MonoBehaviour
{
    public static NetworkingManager Instance;
    public bool IsServer = true, IsPlayingAsSinglePlayer = true;
    public List<Character> PartyCharacters = new List<Character>();
    public List<Character> MyPartyCharacters = new List<Character>();
    public List<Character> PartyCharactersUnaccepted = new List<Character>();
    public NetworkManager NetworkManager = new NetworkManager();

    private void Awake() => Instance = this;

    /// <summary>The session closes and the menu's first page is back.</summary>
    public void ExitToMainMenu()
    {
        if (QuestManager.instance.CurrentQuest != null) GlobalSaveData.ClearCurrentGameModeQuestData();
        QuestManager.instance.CurrentQuest = null;
        PartyCharacters.Clear();
        MyPartyCharacters.Clear();
        NetworkManager.Root = null;
        IsServer = IsPlayingAsSinglePlayer = true;
        SteamManager.instance.CurrentLobby = null;
        GameLogic.instance.GameStarted = false;
        PortalManager.Instance.CurrentIsland = null;
        LoadingScreen.Instance.StopAllCoroutines();
        LoadingScreen.Instance.IsLoading = LoadingScreen.Instance.MainFadeActive = false;
        CharacterChoiceManager.Instance.gameObject.SetActive(false);
        ConfirmWindow.Instance.gameObject.SetActive(false);
        GUIManager.instance.CurrentGuiState = GUIState.GameMode;
        MainMenu.Instance.gameObject.SetActive(true);
        MainMenu.Instance.OpenPage(MainMenu.Instance.mainControls);
        Debug.Log("[Game] back to the main menu");
    }
}

public class PostBattleManager : MonoBehaviour
{
    public static PostBattleManager Instance;
    static PostBattleManager _inScene;
    public Animation VictoryAnim;

    /// <summary>The results screen's title while it is open, else null.</summary>
    public string Shown;

    private void Awake() => _inScene = this;

    public static void LoadInstanceReference() => Instance = _inScene;

    public void OpenPostBattleMenu(bool victory)
    {
        gameObject.SetActive(true);
        Shown = victory ? VictoryAnim.GetComponentInChildren<Text>(true).text : "DEFEAT";
    }

    /// <summary>The player continues: the party is back on the island.</summary>
    public void Continue()
    {
        gameObject.SetActive(false);
        Shown = null;
        GameLogic.instance.EndBattle();
    }
}

namespace Stolen_Realm_Script
{
    public class Quest
    {
        public string Name;
        public int Level;
    }

    public class QuestManager
    {
        public static QuestManager instance;
        public Quest CurrentQuest;
    }
}

namespace Stolen_Realm_Helper_Script
{
    /// <summary>The battle grid: hex cells by axial coordinates.</summary>
    public class HexCellManager
    {
        public static HexCellManager instance;
        public readonly Dictionary<(int q, int r), HexCell> Cells = new Dictionary<(int, int), HexCell>();
        static readonly (int q, int r)[] Directions = { (1, 0), (1, -1), (0, -1), (-1, 0), (-1, 1), (0, 1) };

        public HexCell Add(int q, int r, bool walkable)
        {
            var cell = new HexCell { q = q, r = r, IsWalkable = walkable, Grid = this };
            Cells[(q, r)] = cell;
            return cell;
        }

        internal IEnumerable<HexCell> Around(HexCell cell) =>
            Directions.Select(d => Cells.TryGetValue((cell.q + d.q, cell.r + d.r), out var n) ? n : null).Where(n => n != null);
    }
}

namespace Burst2Flame
{
    public enum EnemyGroup { Bandits, Wolves, Undead, Drakes, Goblins, _Length }
    public enum EnemyType { Monster, Elite, Swarm, Raid, Champion, Boss }
    public enum TerrainType { Forest, Grassland, Volcanic, Tundra }
    public enum TimeOfDay { Day, Night }
    /// <summary>Shrine is the type of a field object that stands on no team.</summary>
    public enum CharacterType { Hero, Enemy, Shrine }
    public enum QuestAIType { None }
    public enum QuestNodeType { Town, World, Place }

    public class CharacterInfo
    {
        public string name;
        public EnemyType enemyType;
        public float EnemyBasePointValue;
        public int MinLevel;
    }

    public class Character
    {
        public string CharacterName, Guid = System.Guid.NewGuid().ToString();
        public string CharacterInfoGuidString = System.Guid.NewGuid().ToString("N");
        public bool Owned = true, IsDeleted, IsRoguelikeCharacter, HardcoreDeath, DespawnedNoRewards;
        public int Level = 1, TeamIndex;
        public float Health = 100, MaxHealth = 100, Mana = 50, MaxMana = 50;
        public CharacterType CharacterType;
        public Character SummonMaster;
        public HexCell Cell;
        public CharacterInfo Info;

        public bool IsMaxLevel => Level >= GlobalSettingsManager.instance.globalSettings.MaxLevel;
        public bool IsDead => Health <= 0;

        public void Kill()
        {
            Health = 0;
            if (Cell != null && Cell.Player == this) Cell.Player = null;
            if (!DespawnedNoRewards && TeamIndex == 1) GameLogic.instance.Experience += Mathf.RoundToInt(Info?.EnemyBasePointValue ?? 0);
        }
    }

    public class HexCell
    {
        public int q, r;
        public bool IsValid = true, IsWalkable;
        public Character Player;
        internal HexCellManager Grid;
        public bool IsEmpty => Player == null;
        public HexCell ValidEmptyNeighbor => Grid.Around(this).FirstOrDefault(n => n.IsValid && n.IsWalkable && n.IsEmpty);
    }

    public class GroundEffect
    {
        public Character Source;
        public HexCell Cell;
    }

    public class BattleInfo
    {
        public int mLvl = 1;
    }

    public class Difficulty
    {
        public float AdditionalBattlePointsPerc = 10f;
    }

    public class Game
    {
        public static Game Instance;
        public TerrainType CurrentRoomTerrainType = TerrainType.Grassland;
        public TimeOfDay CurrentRoomTimeOfDay = TimeOfDay.Day;

        /// <summary>The level the game gives a quest: the party's highest.</summary>
        public int CurrentActiveGameLevel =>
            NetworkingManager.Instance.PartyCharacters.Select(c => c.Level).DefaultIfEmpty(1).Max();
    }

    public class GlobalSettingsManager
    {
        public static GlobalSettingsManager instance;
        public GlobalSettings globalSettings = new GlobalSettings();
    }

    public class GlobalSettings
    {
        public int MaxLevel = 30;
        public float GeneratedBattlePointTotal = 200f;
        public float AdditionalBattlePointsPerPlayer = 60f;
        public int shrinePerNumWalkable = 25;
        public BattleInfo testBattle = new BattleInfo();

        public static readonly Dictionary<string, TerrainType[]> Regions = new Dictionary<string, TerrainType[]>
        {
            ["Freewind Forest"] = new[] { TerrainType.Forest, TerrainType.Grassland },
            ["Ashen Peaks"] = new[] { TerrainType.Volcanic },
            ["Frostmere"] = new[] { TerrainType.Tundra },
        };

        static readonly Dictionary<EnemyGroup, string> Homes = new Dictionary<EnemyGroup, string>
        {
            [EnemyGroup.Bandits] = "Freewind Forest", [EnemyGroup.Wolves] = "Freewind Forest",
            [EnemyGroup.Undead] = "Ashen Peaks", [EnemyGroup.Drakes] = "Ashen Peaks", [EnemyGroup.Goblins] = "Frostmere",
        };

        /// <summary>The game's enemies, in a pool for each faction: type, point value and minimum level.</summary>
        public readonly Dictionary<EnemyGroup, List<CharacterInfo>> Pools = new Dictionary<EnemyGroup, List<CharacterInfo>>
        {
            [EnemyGroup.Bandits] = new List<CharacterInfo> { E("Bandit Cutthroat", EnemyType.Monster, 20, 1), E("Bandit Archer", EnemyType.Monster, 25, 5),
                E("Bandit Mob", EnemyType.Swarm, 15, 1), E("Bandit Raider", EnemyType.Raid, 35, 10), E("Bandit Captain", EnemyType.Elite, 60, 10),
                E("Bandit Champion", EnemyType.Champion, 80, 15), E("Bandit King", EnemyType.Boss, 150, 8), E("Bandit Warlord", EnemyType.Boss, 200, 22) },
            [EnemyGroup.Wolves] = new List<CharacterInfo> { E("Grey Wolf", EnemyType.Monster, 20, 1), E("Wolf Pack", EnemyType.Swarm, 15, 1),
                E("Dire Wolf", EnemyType.Elite, 60, 12), E("Wolf Mother", EnemyType.Boss, 140, 12) },
            [EnemyGroup.Undead] = new List<CharacterInfo> { E("Skeleton", EnemyType.Monster, 20, 1), E("Ghoul", EnemyType.Raid, 35, 8),
                E("Death Knight", EnemyType.Elite, 70, 15), E("Lich", EnemyType.Boss, 180, 20) },
            [EnemyGroup.Drakes] = new List<CharacterInfo> { E("Drake Whelp", EnemyType.Monster, 40, 32), E("Ash Dragon", EnemyType.Boss, 250, 25) },
            [EnemyGroup.Goblins] = new List<CharacterInfo> { E("Goblin", EnemyType.Monster, 15, 1), E("Goblin Horde", EnemyType.Swarm, 10, 1),
                E("Goblin Chief", EnemyType.Elite, 50, 5), E("Goblin Champion", EnemyType.Champion, 70, 10) },
        };

        static CharacterInfo E(string name, EnemyType type, float points, int minLevel) =>
            new CharacterInfo { name = name, enemyType = type, EnemyBasePointValue = points, MinLevel = minLevel };

        /// <summary>A faction's enemies of these types at this level; the pool's empty slots come with them.</summary>
        public List<CharacterInfo> GetEnemyPool(EnemyGroup group, int level, List<EnemyType> types) =>
            Pools[group].Where(e => e == null || e.MinLevel <= level && types.Contains(e.enemyType)).ToList();

        IEnumerable<EnemyGroup> RegionOf(TerrainType terrain) =>
            Homes.Where(h => Regions[h.Value].Contains(terrain)).Select(h => h.Key);

        /// <summary>The terrain's region's factions with enemies at this level.</summary>
        public List<EnemyGroup> GetPossibleEnemyGroups(TerrainType terrain, TimeOfDay timeOfDay, int level) =>
            RegionOf(terrain).Where(g => Pools[g].Any(e => e != null && e.MinLevel <= level)).ToList();

        public List<CharacterInfo> GetPossibleBossCharacters(TerrainType terrain, TimeOfDay timeOfDay, int level) =>
            RegionOf(terrain).SelectMany(g => GetEnemyPool(g, level, new List<EnemyType> { EnemyType.Boss })).Where(e => e != null).ToList();
    }

    public class NetworkManager
    {
        public Root Root;
    }

    public class Root
    {
        public List<Character> CharactersInBattle = new List<Character>();
        public List<Character> AllCharacters = new List<Character>();
        public int TurnNumber;
        public bool SpawnPlacementActive = true;
        public int? Winner;

        public bool IsTeamAlive(int teamIndex) => CharactersInBattle.Any(c => c.TeamIndex == teamIndex && !c.IsDead);

        public void SendGameCompleteFromServer(int winningTeamIndex)
        {
            Winner = winningTeamIndex;
            Debug.Log($"[Game] the battle is over, team {winningTeamIndex} won");
            PostBattleManager.LoadInstanceReference();
            PostBattleManager.Instance.OpenPostBattleMenu(winningTeamIndex == 0);
        }

        public void RemoveCharacterFromGame(Character c, bool despawn)
        {
            CharactersInBattle.Remove(c);
            AllCharacters.Remove(c);
            if (c.Cell != null && c.Cell.Player == c) c.Cell.Player = null;
        }
    }

    public class GameLogic : MonoBehaviour
    {
        public static GameLogic instance;
        public List<Character> AllMyCharacters = new List<Character>();
        public bool GameStarted;
        public Difficulty CurrentDifficulty = new Difficulty();
        public List<GroundEffect> GroundEffects = new List<GroundEffect>();
        public int Experience;
        private List<HexCell> usedHexes = new List<HexCell>();
        private List<HexCell> shrineHexes = new List<HexCell>();

        static readonly List<EnemyType> Regular = new List<EnemyType> { EnemyType.Monster, EnemyType.Swarm, EnemyType.Raid, EnemyType.Elite };

        private void Awake() => instance = this;

        static Root Root => NetworkingManager.Instance.NetworkManager.Root;

        /// <summary>Enemies of the factions drawn at random until the points are spent.</summary>
        public static List<CharacterInfo> GetEnemiesByGroupAndPoints(List<EnemyGroup> groups, float points, int level, List<EnemyType> types = null)
        {
            var settings = GlobalSettingsManager.instance.globalSettings;
            var pool = groups.SelectMany(g => settings.GetEnemyPool(g, level, types ?? Regular)).Where(e => e != null).ToList();
            var result = new List<CharacterInfo>();
            List<CharacterInfo> fits;
            while ((fits = pool.Where(e => e.EnemyBasePointValue <= points).ToList()).Count > 0)
            {
                var pick = fits[UnityEngine.Random.Range(0, fits.Count)];
                result.Add(pick);
                points -= pick.EnemyBasePointValue;
            }
            return result;
        }

        public Character CreateAI(CharacterInfo info, int teamIndex, int level, EnemyType type, HexCell cell, string name,
            QuestAIType ai, bool questTarget, bool addToBattle, Character summonMaster)
        {
            var health = (50 + 10 * level) * (type == EnemyType.Boss ? 5 : type == EnemyType.Elite || type == EnemyType.Champion ? 2 : 1);
            var c = new Character
            {
                CharacterName = string.IsNullOrEmpty(name) ? info.name : name, Info = info, Level = level, TeamIndex = teamIndex,
                Health = health, MaxHealth = health, CharacterType = CharacterType.Enemy, SummonMaster = summonMaster, Cell = cell,
            };
            cell.Player = c;
            if (addToBattle) { Root.CharactersInBattle.Add(c); Root.AllCharacters.Add(c); }
            return c;
        }

        /// <summary>A battle on the grid: the party on its cells, placed by the player before the first turn.</summary>
        public void StartBattle(List<HexCell> partyCells)
        {
            var root = NetworkingManager.Instance.NetworkManager.Root = new RootObservable();
            var party = NetworkingManager.Instance.PartyCharacters;
            for (var i = 0; i < party.Count && i < partyCells.Count; i++)
            {
                party[i].Cell = partyCells[i];
                partyCells[i].Player = party[i];
                party[i].TeamIndex = 0;
            }
            root.CharactersInBattle.AddRange(party);
            root.AllCharacters.AddRange(party);
            usedHexes.Clear();
            shrineHexes.Clear();
            GroundEffects.Clear();
            GUIManager.instance.CurrentGuiState = GUIState.Battle;
            GUIManager.instance.TopText = null;
            Debug.Log("[Game] a battle begins");
        }

        /// <summary>The player has placed the party: the first turn starts.</summary>
        public void EndPlacement()
        {
            Root.SpawnPlacementActive = false;
            NextTurn();
        }

        public void NextTurn()
        {
            Root.TurnNumber++;
            GUIManager.instance.ChangeBattleTopText($"Turn {Root.TurnNumber}", GUIManager.instance.TopBattleTextActiveBG, "FFFFFFFF");
        }

        /// <summary>The battle is decided once a team has no one standing.</summary>
        private void Update()
        {
            var root = Root;
            if (root == null || root.Winner != null || root.SpawnPlacementActive || GUIManager.instance.CurrentGuiState != GUIState.Battle) return;
            if (!root.IsTeamAlive(1)) root.SendGameCompleteFromServer(0);
            else if (!root.IsTeamAlive(0)) root.SendGameCompleteFromServer(1);
        }

        /// <summary>After the results: the party, healed, is back on the island, and the quest is saved.</summary>
        public void EndBattle()
        {
            foreach (var c in NetworkingManager.Instance.PartyCharacters) { c.Health = c.MaxHealth; c.Cell = null; }
            NetworkingManager.Instance.NetworkManager.Root = null;
            GroundEffects.Clear();
            GUIManager.instance.CurrentGuiState = GUIState.Island;
            GlobalSaveData.SaveCampaignQuest();
        }

        /// <summary>About one shrine per shrinePerNumWalkable candidates, each with its aura, on cells no shrine or use holds.</summary>
        public IEnumerator SpawnShrines(HexCellManager grid, TerrainType terrain, TimeOfDay timeOfDay, List<HexCell> candidates, System.Random random, bool withAuras)
        {
            var names = new[] { "Shrine of Might", "Shrine of Haste", "Shrine of Healing" };
            var free = candidates.Where(c => !usedHexes.Contains(c) && !shrineHexes.Contains(c)).OrderBy(_ => random.Next()).ToList();
            var count = Mathf.CeilToInt(candidates.Count / (float)GlobalSettingsManager.instance.globalSettings.shrinePerNumWalkable);
            foreach (var cell in free.Take(count))
            {
                var shrine = new Character { CharacterName = names[random.Next(names.Length)], CharacterType = CharacterType.Shrine, TeamIndex = -1, Cell = cell };
                cell.Player = shrine;
                shrineHexes.Add(cell);
                usedHexes.Add(cell);
                Root.CharactersInBattle.Add(shrine);
                Root.AllCharacters.Add(shrine);
                if (withAuras) GroundEffects.Add(new GroundEffect { Source = shrine, Cell = cell });
                yield return null;
            }
        }

        public void RemoveGroundEffect(GroundEffect effect) => GroundEffects.Remove(effect);
    }

    /// <summary>The campaign's quest save, in the game's data folder.</summary>
    public static class GlobalSaveData
    {
        static string QuestFile => Path.Combine(Application.persistentDataPath, "CampaignQuest.sav");

        public static void SaveQuestState() => Write("started");
        public static void SaveCampaignQuest() => Write("saved");

        public static void ClearCurrentGameModeQuestData()
        {
            File.Delete(QuestFile);
            Debug.Log("[Game] quest save cleared");
        }

        static void Write(string state)
        {
            File.WriteAllText(QuestFile, $"{QuestManager.instance.CurrentQuest?.Name}\t{state}");
            Debug.Log($"[Game] quest save written ({state})");
        }
    }

    public class ConfirmWindow : MonoBehaviour
    {
        public static ConfirmWindow Instance;
        public string Title, Text;

        /// <summary>The buttons as they show: a label and what a press runs.</summary>
        public readonly List<(string label, Action action)> Buttons = new List<(string, Action)>();

        public void ShowPopupMessage(string title, string text) => Show(title, text, ("OK", null));

        /// <summary>The cancel button carries cancelText and runs cancel; the confirm button carries confirmText and runs confirm.</summary>
        public void ShowConfirmMessage(string title, string text, Action confirm, Action cancel, string cancelText, string confirmText,
            Action close, string closeText) =>
            Show(title, text, (cancelText ?? "Cancel", cancel), (confirmText ?? "Confirm", confirm), (closeText ?? "Close", close));

        void Show(string title, string text, params (string, Action)[] buttons)
        {
            Title = title;
            Text = text;
            Buttons.Clear();
            Buttons.AddRange(buttons);
            gameObject.SetActive(true);
        }

        /// <summary>The player presses a button: the window closes and that button's action runs.</summary>
        public void Press(string label)
        {
            var action = Buttons.First(b => b.label == label).action;
            gameObject.SetActive(false);
            action?.Invoke();
        }
    }

    public class QuestNode
    {
        public string name;
        public QuestNodeType questNodeType;
        public Quest CurrentQuestInstance;
        public bool Unlocked = true;
    }

    public class QuestSelectManager : MonoBehaviour
    {
        public static QuestSelectManager Instance;
        public List<QuestNode> QuestNodes;
        public bool WindowOpen;
        QuestNode _selected;

        private void Awake() => Instance = this;

        public void Initialize() => QuestNodes = null;
        public void OpenWindow() => WindowOpen = true;

        public void UpdateQuestNodes() => QuestNodes = new List<QuestNode>
        {
            new QuestNode { name = "Town", questNodeType = QuestNodeType.Town },
            new QuestNode { name = "Sealed Vault", questNodeType = QuestNodeType.Place, Unlocked = false, CurrentQuestInstance = new Quest { Name = "The Sealed Vault" } },
            new QuestNode { name = "Old Mill", questNodeType = QuestNodeType.World, CurrentQuestInstance = new Quest { Name = "Trouble at the Old Mill" } },
        };

        public bool CanNavigateToQuestNode(QuestNode node) => node.Unlocked;
        public void SelectQuestNode(QuestNode node) => _selected = node;

        /// <summary>The quest starts and is saved; after a loading screen the party is on the quest's island.</summary>
        public void ActivateSelectedQuestNode()
        {
            var quest = _selected.CurrentQuestInstance;
            quest.Level = Game.Instance.CurrentActiveGameLevel;
            QuestManager.instance.CurrentQuest = quest;
            Debug.Log($"[Game] quest '{quest.Name}' starts at level {quest.Level}");
            GlobalSaveData.SaveQuestState();
            WindowOpen = false;
            LoadingScreen.Instance.Load(() =>
            {
                GUIManager.instance.CurrentGuiState = GUIState.Island;
                PortalManager.Instance.Generate(_selected.name + " Island");
            });
        }
    }

    public class PortalManager
    {
        public static PortalManager Instance;
        public string CurrentIsland;
        public bool CompletedIslandGeneration, OpeningIsland;

        public void Generate(string island)
        {
            CurrentIsland = island;
            CompletedIslandGeneration = true;
        }
    }

    public class LoadingScreen : MonoBehaviour
    {
        public static LoadingScreen Instance;
        public bool MainFadeActive, IsLoading;

        private void Awake() => Instance = this;

        public void Load(Action then) => StartCoroutine(Loading(then));

        IEnumerator Loading(Action then)
        {
            IsLoading = MainFadeActive = true;
            for (var i = 0; i < 5; i++) yield return null;
            then();
            IsLoading = MainFadeActive = false;
        }
    }

    public class SteamManager : MonoBehaviour
    {
        public static SteamManager instance;
        public Lobby? CurrentLobby;

        private void Awake() => instance = this;
    }
}

namespace Burst2Flame.Observable.Generated
{
    /// <summary>The generated observable the game's battles run on; Root is its base.</summary>
    public class RootObservable : Root { }
}
