// Replacement for the MapMaker plugin (com.belretec.mapmaker): reads a map file, builds its hexes on the
// game's grid, fights a battle on it as the game fights its test battle, and runs routines as coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using Burst2Flame;
using Stolen_Realm_Helper_Script;

namespace MapMaker
{
    public class Spot
    {
        public int q, r;
        public bool blocked;
    }

    /// <summary>A map as its file holds it.</summary>
    public class MapFile
    {
        public string name = "", terrain = "";
        public Spot[] hexes = new Spot[0], party = new Spot[0], enemies = new Spot[0];

        public static MapFile Load(string path) =>
            JsonSerializer.Deserialize<MapFile>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
    }

    [BepInPlugin("com.belretec.mapmaker", "MapMaker", "1.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        static Plugin _instance;

        private void Awake() => _instance = this;

        /// <summary>Runs a routine as a coroutine of this plugin; a step that throws is logged with the routine's name and ends it.</summary>
        public static void Run(IEnumerator routine, string name, bool log)
        {
            if (log) _instance.Logger.LogInfo("running " + name);
            _instance.StartCoroutine(Guarded(routine, name));
        }

        static IEnumerator Guarded(IEnumerator routine, string name)
        {
            while (true)
            {
                try { if (!routine.MoveNext()) yield break; }
                catch (Exception e) { _instance.Logger.LogError($"{name}: {e}"); yield break; }
                yield return routine.Current;
            }
        }

        private void Update()
        {
            if (MapBattle.Active && GUIManager.instance != null && GUIManager.instance.CurrentGuiState == GUIState.Island) MapBattle.Active = false;
        }
    }

    public static class MapBuilder
    {
        static readonly Dictionary<(int, int), HexCell> Built = new Dictionary<(int, int), HexCell>();

        public static bool Ready { get; private set; }
        public static MapFile Current { get; private set; }
        public static IEnumerable<HexCell> Cells => Built.Values;

        public static HexCell Cell(int q, int r) => Built.TryGetValue((q, r), out var c) ? c : null;

        public static string Where(HexCell cell) => cell == null ? "nowhere" : $"({cell.q}, {cell.r})";

        /// <summary>The map's hexes on the game's grid, in place of what stood there.</summary>
        public static void Build(MapFile map)
        {
            var grid = HexCellManager.instance;
            grid.Cells.Clear();
            Built.Clear();
            foreach (var h in map.hexes) Built[(h.q, h.r)] = grid.Add(h.q, h.r, !h.blocked);
            Current = map;
            Ready = true;
        }
    }

    public static class MapBattle
    {
        /// <summary>From the fight's start until the party is back on the island.</summary>
        public static bool Active { get; internal set; }

        public static string CannotStart()
        {
            if (GUIManager.instance == null || GUIManager.instance.CurrentGuiState != GUIState.Island) return "not on an island";
            if (Active || NetworkingManager.Instance.NetworkManager.Root != null) return "a battle is already on";
            return null;
        }

        /// <summary>Builds the map and fights on it: the party on its spots and, unless emptyMap, the map's own
        /// fight at the test battle's level from the factions the game gives the map's terrain.</summary>
        public static IEnumerator Fight(string path, bool emptyMap, bool verbose)
        {
            var why = CannotStart();
            if (why != null) throw new InvalidOperationException("can't fight " + path + ": " + why);
            var map = MapFile.Load(path);
            MapBuilder.Build(map);
            if (verbose) UnityEngine.Debug.Log($"[MapMaker] built '{map.name}': {map.hexes.Length} hexes");
            yield return null;
            var gl = GameLogic.instance;
            gl.StartBattle(map.party.Select(s => MapBuilder.Cell(s.q, s.r)).Where(c => c != null).ToList());
            Active = true;
            if (emptyMap) yield break;
            var settings = GlobalSettingsManager.instance.globalSettings;
            var level = settings.testBattle.mLvl;
            var terrain = (TerrainType)Enum.Parse(typeof(TerrainType), map.terrain);
            var groups = settings.GetPossibleEnemyGroups(terrain, Game.Instance.CurrentRoomTimeOfDay, level);
            var group = groups[UnityEngine.Random.Range(0, groups.Count)];
            var spots = map.enemies.Select(s => MapBuilder.Cell(s.q, s.r)).Where(c => c != null && c.IsEmpty).ToList();
            var enemies = GameLogic.GetEnemiesByGroupAndPoints(new List<EnemyGroup> { group }, settings.GeneratedBattlePointTotal, level);
            foreach (var (info, cell) in enemies.Zip(spots, (i, c) => (i, c)))
                gl.CreateAI(info, 1, level, info.enemyType, cell, "", QuestAIType.None, false, true, null);
        }
    }
}
