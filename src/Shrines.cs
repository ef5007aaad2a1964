/*
 * Places and removes shrines on the arena built by MapBuilder. Raise collects the free walkable
 * hexes other than the party's and enemies' start spots and empties the game's own used-hex and
 * shrine-hex lists. It then hands the hexes to the game's SpawnShrines coroutine. Clear removes
 * each living, unsummoned shrine along with the ground effects it is the source of. Renew runs
 * Clear and then Raise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Burst2Flame;
using MapMaker;
using Stolen_Realm_Helper_Script;
using UnityEngine;

namespace WaveDefense
{
    /// <summary>
    /// Shrines, on arenas.
    /// </summary>
    internal static class Shrines
    {
        /// <summary>Set when new shrines are due.</summary>
        internal static bool Due;




        /// <summary>Raise up to one shrine per shrinePerNumWalkable free hexes.</summary>
        internal static int Raise()
        {
            var gl = GameLogic.instance;
            var file = MapBuilder.Current;
            // Nothing is raised before the game logic exists and MapBuilder has a finished map; 0
            // is returned.
            if (gl == null || file == null || !MapBuilder.Ready) return 0;

            // The party's and the enemies' start spots stay free.
            var blocked = new HashSet<HexCell>(
                file.party.Concat(file.enemies)
                    .Select(s => MapBuilder.Cell(s.q, s.r))
                    .Where(c => c != null));

            // A candidate must be valid, walkable and empty, and not a start spot.
            var candidates = MapBuilder.Cells
                .Where(c => c != null && c.IsValid && c.IsWalkable && c.IsEmpty && !blocked.Contains(c))
                .ToList();

            if (candidates.Count == 0)
            {
                return 0;
            }

            // The null-conditional skips either list when the game hasn't set it.
            UsedHexes(gl)?.Clear();
            ShrineHexes(gl)?.Clear();

            var game = Game.Instance;
            // The map file's terrain name is used when it parses as a TerrainType, else the
            // current room's terrain.
            var terrain = Enum.TryParse(file.terrain, out TerrainType parsed) ? parsed : game.CurrentRoomTerrainType;
            // SpawnShrines runs as a coroutine, so the shrines appear after Raise has returned.
            gl.StartCoroutine(gl.SpawnShrines(HexCellManager.instance, terrain, game.CurrentRoomTimeOfDay,
                candidates, new System.Random(), true));

            // The returned number is computed, not counted from what spawned: 45 free hexes at 20
            // per shrine gives ceil(2.25) = 3.
            int count = Mathf.CeilToInt(candidates.Count / (float)GlobalSettingsManager.instance.globalSettings.shrinePerNumWalkable);
            Plugin.ModLog.LogInfo($"Wave Defense: raising up to {count} shrines on {candidates.Count} free hexes.");
            return count;
        }

        /// <summary>
        /// These reach GameLogic's private fields by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameLogic, List<HexCell>> UsedHexes =
            AccessTools.FieldRefAccess<GameLogic, List<HexCell>>("usedHexes");
        private static readonly AccessTools.FieldRef<GameLogic, List<HexCell>> ShrineHexes =
            AccessTools.FieldRefAccess<GameLogic, List<HexCell>>("shrineHexes");



        /// <summary>
        /// Only living shrines without a summon master are counted, not enemies or summoned units.
        /// </summary>
        internal static List<Character> OnField()
            => NetworkingManager.Instance?.NetworkManager?.Root?.CharactersInBattle
               .Where(c => c != null && c.CharacterType == CharacterType.Shrine && !c.IsDead && c.SummonMaster == null).ToList()
               ?? new List<Character>();

        /// <summary>Drop every shrine on the field and the aura each one has down.</summary>
        internal static int Clear()
        {
            var root = NetworkingManager.Instance.NetworkManager.Root;
            var gl = GameLogic.instance;
            var shrines = OnField();

            foreach (var s in shrines)
            {
                // The aura and the shrine are removed in separate tries, so a failed aura removal
                // still removes the shrine, and one shrine's failure doesn't stop the rest.
                try
                {
                    // The matching effects are copied with ToList before removal, so GroundEffects
                    // isn't changed while it is being enumerated.
                    foreach (var e in gl.GroundEffects.Where(e => e != null && e.Source == s).ToList())
                    {
                        gl.RemoveGroundEffect(e);
                    }
                }
                catch (Exception e)
                {
                    Plugin.ModLog.LogWarning($"Wave Defense: couldn't remove shrine {s.CharacterName}'s aura: {e.Message}");
                }
                try { root.RemoveCharacterFromGame(s, true); }
                catch (Exception e) { Plugin.ModLog.LogWarning($"Wave Defense: couldn't remove shrine {s.CharacterName}: {e.Message}"); }
            }

            // The count is of shrines found, including any whose removal failed.
            return shrines.Count;
        }

        /// <summary>After a boss wave: clear the shrines and raise new ones.</summary>
        internal static void Renew()
        {
            int cleared = Clear();
            Plugin.ModLog.LogInfo($"Wave Defense: the boss wave is over: {cleared} shrines removed.");

            // Raise's returned count is not used here.
            Raise();
        }

        /// <summary>
        /// Gives each shrine's name and location, comma-separated; an empty string when there are
        /// none.
        /// </summary>
        internal static string Status() => string.Join(", ",
            OnField().Select(s => $"{s.CharacterName} at {MapBuilder.Where(s.Cell)}"));
    }
}
