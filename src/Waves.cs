using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using UnityEngine;
using MapMaker;
using CharacterInfo = Burst2Flame.CharacterInfo;

namespace WaveDefense {

    /// <summary>
    /// Keeps a map battle going as a run of waves. The battle is ended through
    /// Root's team check. Answering "alive" on team 1 when its fight is over
    /// spawns the next wave. Answering "alive" on team 0 when no one is alive
    /// begins the ending: the party fell, its remaining enemies are removed,
    /// and the battle closes as won after a short delay, so the run actually
    /// ends.
    /// </summary>
    public static class Waves {

        // PointsGrowth: each wave asks for this much more than the map's
        // points setting. LevelStep: the enemies gain a level every such many
        // waves. MixChance: the chance of mixing two factions in a wave from
        // wave 3 up. MaxAlive: spawns are held back while that many enemies
        // are standing. BossEvery: a boss every such many waves. A boss wave
        // is one boss plus regular enemies sharing the rest of the points;
        // where no boss is found, elites lead the wave.
        internal const float PointsGrowth = 0.15f;

        internal const int LevelStep = 2;

        internal const float MixChance = 0.5f;

        internal const int MaxAlive = 24;

        internal const int BossEvery = 5;

        /// <summary>The first boss wave only draws bosses whose minimum level
        /// is below this.</summary>
        internal const int LateBossLevel = 20;

        private static int _shown;          // the wave the prompts show

        private const float CloseDelay = 1f;  // give the remote prompt time to show

        private static float _closeAt;      // unscaled time the ended battle closes

        private static CharacterInfo _lastBoss;   // the boss of the previous boss wave

        private static float _beganAt;      // unscaled time the run began

        // the run's end title, shown with its prompt
        private static string _endTitle;

        /// <summary>Host only: the next battle is a wave defense run.</summary>
        public static bool Armed { get; private set; }

        /// <summary>A wave defense run is in progress.</summary>
        public static bool Active { get; private set; }

        /// <summary>Running but decided: the battle closes once the others
        /// have had time to get the outcome.</summary>
        public static bool Ending { get; private set; }

        /// <summary>The current wave (1 is the map's plain fight).</summary>
        public static int Wave { get; private set; }

        /// <summary>Enemies killed this run.</summary>
        public static int Killed { get; private set; }

        /// <summary>How the run ended.</summary>
        public static string EndReason { get; private set; }

        /// <summary>The wave being fought while a run is on; otherwise the
        /// wave last shown.</summary>
        public static int OnField => Active ? Wave : _shown;

        public static string LastResult { get; private set; } = "";

        private static readonly List<Character> Foes = new List<Character>();

        private static List<Records.Hero> _heroes = new List<Records.Hero>();

        /// <summary>Arm a wave defense run for the next battle (host only).</summary>
        public static string Arm() {
            Armed = true;
            return "armed: the next battle is a wave defense run";
        }

        /// <summary>Host only: begin when an armed battle is on.</summary>
        public static string Begin() {
            if (!NetworkingManager.Instance.IsServer)
                return "only the host runs the waves";
            if (!InFight())
                return "no battle on";
            if (!MapBuilder.Ready || MapBuilder.Current == null ||
                MapBuilder.Current.enemies.Length == 0)
                return "the battle isn't on a MapMaker map with enemy spots";
            Armed = false;
            Active = true;
            Ending = false;
            Wave = 1;
            Killed = 0;
            Foes.Clear();
            LastResult = "";
            EndReason = null;
            // The party is recorded at the start so the result is filed under the heroes who began
            // the run.
            _heroes = Records.Party();
            _beganAt = Time.unscaledTime;
            _endTitle = null;
            // The shrines are raised by Tick only after spawn placement is over.
            Shrines.Due = true;
            string where = MapBuilder.Current.name;
            Plugin.ModLog.LogInfo($"Wave Defense: run begins on '{where}', wave 1 is the map's " +
                                  $"fight ({LivingEnemies().Count} enemies).");
            Titles.Show(Titles.WaveTitle(1, null));
            WaveNet.SendWave(1, null);
            return "wave 1";
        }

        /// <summary>Stop the run.</summary>
        public static string Stop(string why) {
            if (!Active && !Armed)
                return "no run";
            if (Active) {
                Plugin.ModLog.LogInfo($"Wave Defense: run over ({why}): wave {Wave} reached, " +
                                      $"{Killed} enemies killed.");
                // record it, unless the mod is going away (hot reload)
                if (why != "hot reload") {
                    try { Records.Note(Wave, Killed, why, _heroes); }
                    catch (Exception e) {
                        Plugin.ModLog.LogWarning($"Wave Defense: records: {e}");
                    }
                }
            }
            Armed = false;
            Active = false;
            Ending = false;
            Shrines.Due = false;
            Foes.Clear();
            string result = $"wave {Wave} reached, {Killed} killed ({why})";
            LastResult = result;
            return result;
        }

        /// <summary>State summary.</summary>
        public static string Status() =>
            $"armed={Armed} active={Active} ending={Ending} wave={Wave} " +
            $"killed={Killed} alive={LivingEnemies().Count} last='{LastResult}' " +
            $"shrines=[{Shrines.Status()}]";

        /// <summary>1 is the map's level; one step every two waves.</summary>
        public static int LevelOf(int wave) =>
            GlobalSettingsManager.instance.globalSettings.MaxLevel + (wave - 1) / LevelStep;

        /// <summary>The party's life and mana, for the log.</summary>
        private static string PartyState() {
            IEnumerable<string> party = NetworkingManager.Instance.PartyCharacters
                .Where(c => c != null)
                .Select(c => $"{c.CharacterName} {Mathf.RoundToInt(c.Health)}/" +
                             $"{Mathf.RoundToInt(c.MaxHealth)} HP " +
                             $"{Mathf.RoundToInt(c.Mana)}/" +
                             $"{Mathf.RoundToInt(c.MaxMana)} mana");
            Root root = NetworkingManager.Instance.NetworkManager?.Root;
            return $"{Mathf.RoundToInt(Time.unscaledTime - _beganAt)} s, turn " +
                $"{root?.TurnNumber ?? 0}: {string.Join("; ", party)}";
        }

        /// <summary>Points asked of a wave.</summary>
        public static int PointsOf(int wave) {
            GlobalSettings gs = GlobalSettingsManager.instance.globalSettings;
            float basePoints = gs.GeneratedBattlePointTotal;
            // The first party member is included in the base points; each further member adds the
            // per-player points.
            int extraPlayers = Math.Max(0, NetworkingManager.Instance.PartyCharacters.Count - 1);
            // For example, a base of 200 on wave 3 gives 200 × 1.3 = 260, then 10% difficulty adds
            // 20 and one extra player adds that player's bonus.
            return Mathf.RoundToInt(
                basePoints * (1f + PointsGrowth * (wave - 1)) +
                basePoints * GameLogic.instance.CurrentDifficulty
                    .AdditionalBattlePointsPerc / 100f +
                extraPlayers * gs.AdditionalBattlePointsPerPlayer);
        }

        /// <summary>Begins an armed run and raises the shrines when due.</summary>
        internal static void Tick() {
            // Only the host begins a run, and only on a MapBattle; Begin checks the rest again.
            if (Armed && !Active && InFight() && NetworkingManager.Instance.IsServer &&
                MapBattle.Active)
                Begin();
            if (Shrines.Due && Active && !Ending && InFight() &&
                !NetworkingManager.Instance.NetworkManager.Root.SpawnPlacementActive) {
                // The flag is cleared before the call, so a Raise that throws isn't retried on
                // every tick.
                Shrines.Due = false;
                try { Shrines.Raise(); }
                catch (Exception e) {
                    Plugin.ModLog.LogWarning($"Wave Defense: shrines: {e}");
                }
            }
        }

        /// <summary>The answer to the game's team check while a run is on.</summary>
        internal static bool TeamAlive(int team, bool real) {
            // Outside a run, or when no battle is on screen, the game's own answer is passed
            // through unchanged.
            if (!Active || !InFight())
                return real;
            if (team == 0) {
                // Once ending, the party is always reported alive, so the game never declares a
                // loss; the battle closes only through team 1 going false after the delay.
                if (Ending)
                    return true;
                // A false answer on team 0 means the party fell; the run is decided here and the
                // party is still reported alive.
                if (!real)
                    BeginEnding();
                return true;
            }
            if (team == 1) {
                // The enemies stay "alive" until the close time passes, then the battle closes as
                // won. With no multiplayer the delay is zero, so the next check closes it.
                if (Ending)
                    return Time.unscaledTime < _closeAt;
                // Enemies still standing: the wave isn't over yet.
                if (real)
                    return true;
                // The kill count is taken before the next wave spawns, while only cleared enemies
                // are dead.
                CountDead();
                if (SpawnWave(Wave + 1))
                    return true;
                Plugin.ModLog.LogWarning($"Wave Defense: wave {Wave + 1} couldn't be spawned; " +
                                         $"the run ends on wave {Wave}.");
                // No next wave could be raised. The run ends at once with _closeAt at zero, and
                // false closes the battle now.
                Ending = true;
                EndReason = $"wave {Wave} cleared, no wave {Wave + 1} could be raised";
                LastResult = $"cleared wave {Wave}";
                _endTitle = Titles.EndTitle(Wave, false);
                _closeAt = 0f;
                WaveNet.SendEnd(Wave, Killed, EndReason, null);
                return false;
            }
            return real;
        }

        private static void BeginEnding() {
            Ending = true;
            EndReason = "the party fell";
            // The list is taken before the removal below. Enemies removed with DespawnedNoRewards
            // are left out of Killed, so the count stays at what the party actually killed.
            List<Character> left = LivingEnemies();
            CountDead();
            LastResult = $"fell on wave {Wave}";
            _endTitle = Titles.EndTitle(Wave, true);
            Plugin.ModLog.LogInfo($"Wave Defense: the party fell on wave {Wave} ({Killed} killed) " +
                                  $"after {PartyState()}; {left.Count} enemies left standing " +
                                  "are removed and the battle closes as won.");
            WaveNet.SendEnd(Wave, Killed, EndReason, left);
            // Someone else needs time to receive the end message before the battle closes; alone
            // there is nothing to wait for.
            _closeAt = Time.unscaledTime + (WaveNet.Multiplayer ? CloseDelay : 0f);
            foreach (Character enemy in left) {
                try {
                    // The flag is set before Kill so the removed enemies are not counted by
                    // CountDead and give no rewards.
                    enemy.DespawnedNoRewards = true;
                    enemy.Kill();
                }
                catch (Exception e) {
                    // One enemy that fails to be removed doesn't stop the rest from being removed.
                    Plugin.ModLog.LogWarning($"Wave Defense: couldn't remove {enemy.CharacterName}: " +
                                             e.Message);
                }
            }
            Banner("Fallen on wave " + Titles.Roman(Wave));
        }

        private static bool SpawnWave(int n) {
            GlobalSettings gs = GlobalSettingsManager.instance.globalSettings;
            Burst2Flame.Game game = Burst2Flame.Game.Instance;
            MapFile map = MapBuilder.Current;
            int top = gs.MaxLevel;
            int level = LevelOf(n);
            int points = PointsOf(n);
            // The map's terrain name is used when it parses as a TerrainType; otherwise the
            // current room's terrain is used.
            TerrainType terrain = Enum.TryParse(map.terrain, out TerrainType parsed)
                ? parsed : game.CurrentRoomTerrainType;
            List<EnemyGroup> possible =
                gs.GetPossibleEnemyGroups(terrain, game.CurrentRoomTimeOfDay, top);
            if (possible == null || possible.Count == 0) {
                Plugin.ModLog.LogWarning($"Wave Defense: no enemy factions for {terrain}");
                return false;
            }
            // A random shuffle, so the first one or two factions taken are a random pick.
            List<EnemyGroup> shuffled = possible.OrderBy(_ => UnityEngine.Random.value).ToList();
            bool mixed = n >= 3 && shuffled.Count > 1 && UnityEngine.Random.value < MixChance;
            List<EnemyGroup> groups = shuffled.Take(mixed ? 2 : 1).ToList();
            // Only the first boss wave (n == BossEvery) limits bosses to those below
            // LateBossLevel.
            CharacterInfo boss = n % BossEvery == 0
                ? BossFor(groups[0], terrain, top, n == BossEvery) : null;
            // The boss's point value comes out of the wave's points, floored at zero. For example,
            // 300 points and a 120-point boss leave 180 for the regular enemies.
            int rest = boss != null
                ? Math.Max(0, points - Mathf.RoundToInt(boss.EnemyBasePointValue)) : points;
            List<CharacterInfo> infos = new List<CharacterInfo>();
            foreach (EnemyGroup group in groups)
                infos.AddRange(GameLogic.GetEnemiesByGroupAndPoints(
                    new List<EnemyGroup> { group }, mixed ? rest / 2f : rest, top));
            if (boss != null) {
                // The boss goes first so it is placed first and gets a spot before the cap cuts
                // the list.
                infos.Insert(0, boss);
            } else if (n % BossEvery == 0) {
                List<CharacterInfo> elites = GameLogic.GetEnemiesByGroupAndPoints(
                    new List<EnemyGroup> { groups[0] }, points, top,
                    new List<EnemyType> { EnemyType.Elite, EnemyType.Champion });
                // With no boss, elites lead the wave: 1 + n/10 of them, so 1 on wave 5 and 2 on
                // wave 10.
                infos.InsertRange(0, elites.OrderBy(_ => UnityEngine.Random.value).Take(1 + n / 10));
            }
            // Enemies still standing from earlier count against MaxAlive. Those over the cap are
            // dropped from the end of the list, never the leaders at the front.
            int room = MaxAlive - LivingEnemies().Count;
            if (infos.Count > room)
                infos = infos.Take(Math.Max(0, room)).ToList();
            // An empty list counts as a failed spawn, and the run ends.
            if (infos.Count == 0)
                return false;

            List<HexCell> spots = map.enemies
                .Select(s => MapBuilder.Cell(s.q, s.r))
                .Where(c => c != null)
                .OrderBy(_ => UnityEngine.Random.value)
                .ToList();
            HashSet<HexCell> taken = new HashSet<HexCell>();
            List<string> spawned = new List<string>();
            Character bossCharacter = null;
            int next = 0;
            foreach (CharacterInfo info in infos) {
                HexCell cell = null;
                int tries = 0;
                // Each spot is tried at most once per enemy. The spot is used if it is free, or
                // else its free neighbor. `next` carries on between enemies, so they spread over
                // the shuffled spots.
                while (tries < spots.Count && cell == null) {
                    HexCell spot = spots[next % spots.Count];
                    if (spot.Player is null && !taken.Contains(spot)) {
                        cell = spot;
                    } else {
                        HexCell neighbor = spot.ValidEmptyNeighbor;
                        if (!(neighbor is null) && !taken.Contains(neighbor))
                            cell = neighbor;
                    }
                    tries++;
                    next++;
                }
                // No cell is left for this enemy, and none are left for those after it either.
                if (cell == null)
                    break;
                // The cell is marked taken before CreateAI, so even a spawn that fails or throws
                // keeps its cell out of later picks.
                taken.Add(cell);
                try {
                    Character character = GameLogic.instance.CreateAI(info, 1, level,
                        info.enemyType, cell, "", QuestAIType.None, false, true, null);
                    if (character == null)
                        continue;
                    Foes.Add(character);
                    if (info == boss)
                        bossCharacter = character;
                    spawned.Add(info.name + " at " + MapBuilder.Where(cell));
                }
                catch (Exception e) {
                    Plugin.ModLog.LogWarning($"Wave Defense: couldn't spawn {info.name}: {e.Message}");
                }
            }
            // Wave is only advanced when at least one enemy stood up.
            if (spawned.Count == 0)
                return false;

            Plugin.ModLog.LogInfo($"Wave Defense: wave {n - 1} cleared after {PartyState()}");
            Wave = n;
            string bossName = bossCharacter?.CharacterName;
            // Only a boss that actually spawned counts as the last boss, so BossFor avoids picking
            // it again.
            if (bossCharacter != null)
                _lastBoss = boss;
            Plugin.ModLog.LogInfo(
                $"Wave Defense: wave {n} (level {level}, {points} points, " +
                string.Join(" + ", groups) +
                (bossCharacter != null
                    ? $", boss {bossName} ({bossCharacter.MaxHealth} HP) + {rest} points"
                    : n % BossEvery == 0 ? ", no boss: elites" : "") +
                $"): {spawned.Count} enemies: {string.Join("; ", spawned)}");
            // the shrines are renewed after each boss wave
            if ((n - 1) % BossEvery == 0) {
                try { Shrines.Renew(); }
                catch (Exception e) {
                    Plugin.ModLog.LogWarning($"Wave Defense: shrines: {e}");
                }
            }
            ShowWave(n, bossName);
            WaveNet.SendWave(n, bossName);
            return true;
        }

        /// <summary>A boss for a boss wave, not the previous one where another
        /// is possible; null when there is none.</summary>
        internal static CharacterInfo BossFor(EnemyGroup group, TerrainType terrain, int top,
                                              bool first) {
            GlobalSettings gs = GlobalSettingsManager.instance.globalSettings;
            Func<IEnumerable<CharacterInfo>, List<CharacterInfo>> usable = list =>
                (list ?? Enumerable.Empty<CharacterInfo>())
                    .Where(i => i != null && (!first || i.MinLevel < LateBossLevel))
                    .ToList();
            // With AnyBoss on, the pool is every boss. Otherwise, or when that pool is empty, the
            // faction's bosses are tried, then the terrain's possible bosses.
            List<CharacterInfo> pool = Plugin.AnyBoss.Value
                ? Factions.AllBosses(top) : new List<CharacterInfo>();
            if (pool.Count == 0)
                pool = usable(gs.GetEnemyPool(group, top, new List<EnemyType> { EnemyType.Boss }));
            if (pool.Count == 0)
                pool = usable(gs.GetPossibleBossCharacters(terrain,
                    Burst2Flame.Game.Instance.CurrentRoomTimeOfDay, top));
            List<CharacterInfo> fresh = pool.Where(i => i != _lastBoss).ToList();
            // If the previous boss is the only candidate, it is allowed again rather than having
            // no boss.
            if (fresh.Count == 0)
                fresh = pool;
            return fresh.Count != 0 ? fresh[UnityEngine.Random.Range(0, fresh.Count)] : null;
        }

        internal static void ShowWave(int n, string boss) {
            // While a run is on, OnField reads Wave, and _shown is kept for after the run ends.
            if (!Active) _shown = n;  // the ended run keeps the banner name
            Titles.Show(Titles.WaveTitle(n, boss));
        }

        internal static void ClearShown() {
            _shown = 0;  // the next battle starts a fresh banner name
            _endTitle = null;
        }

        internal static void EndShown(int wave, string why) {
            _shown = 0;             // the next battle starts a fresh banner name
            LastResult = $"wave {wave} reached ({why})";
            // The reason text has to match BeginEnding's EndReason exactly for a defeat to be
            // recognised.
            bool defeat = why == "the party fell";
            _endTitle = Titles.EndTitle(wave, defeat);
            if (defeat)
                Banner("Fallen on wave " + Titles.Roman(wave));
        }

        /// <summary>The end title, taken once; null when there is none.</summary>
        internal static string TakeEndTitle() {
            string title = _endTitle;
            _endTitle = null;
            return title;
        }

        private static void CountDead() {
            // This is a recount, not an increment. It counts every dead team-1 character in the
            // battle, including the map's first fight.
            Killed = NetworkingManager.Instance.NetworkManager.Root.CharactersInBattle
                .Count(c => c != null && c.TeamIndex == 1 && c.IsDead &&
                            !c.DespawnedNoRewards);
        }

        private static List<Character> LivingEnemies() {
            // This may run before the network side exists; in that case the result is an empty
            // list rather than an exception.
            Root root = NetworkingManager.Instance?.NetworkManager?.Root;
            if (root == null) return new List<Character>();
            return root.CharactersInBattle
                .Where(c => c != null && c.TeamIndex == 1 && !c.IsDead)
                .ToList();
        }

        internal static bool InFight() =>
            GameLogic.instance != null && GameLogic.instance.GameStarted &&
            GUIManager.instance != null &&
            GUIManager.instance.CurrentGuiState == GUIState.Battle;

        internal static void Banner(string text) {
            GUIManager gui = GUIManager.instance;
            if (gui == null)
                return;
            try {
                gui.ChangeBattleTopText(text, gui.TopBattleTextActiveBG,
                    ColorUtility.ToHtmlStringRGBA(Color.white));
            }
            catch (Exception e) {
                Plugin.ModLog.LogWarning("Wave Defense: banner failed: " + e.Message);
            }
        }
    }
}
