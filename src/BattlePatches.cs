using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Burst2Flame;

namespace WaveDefense
{
    /// <summary>Which faction can the waves come from.</summary>
    internal static class Factions
    {
        /// <summary>Only during the rolling check for an optional boss's faction, which can't wait for the wave to be entered.</summary>
        internal static bool RollingWaveOne;

        /// <summary>
        /// The faction list is widened only while a run is active, or while the boss faction roll
        /// runs before the wave is entered; otherwise the game's own choice stands.
        /// </summary>
        internal static bool On { get { return Plugin.Enabled.Value && Plugin.AnyFaction.Value && (RollingWaveOne || Waves.Active); } }

        /// <summary>Every faction with a Wave Defense enemy at this level. The pools' own row checks decide: a faction the game has no Wave Defense waves for answers "none" to all of them.</summary>
        internal static List<EnemyGroup> All(int level)
        {
            // Each pool is asked only for wave types, so a faction whose only enemies at this
            // level are Bosses is left out.
            GlobalSettings settings = GlobalSettingsManager.instance.globalSettings;
            return Enum.GetValues(typeof(EnemyGroup)).Cast<EnemyGroup>()
                .Where(g => g != EnemyGroup._Length && (settings.GetEnemyPool(g, level, WaveTypes)?.Count ?? 0) > 0).ToList();
        }

        /// <summary>Every Boss the game has at this level, whatever the faction. Some characters sit in more than one pool, so duplicates are dropped.</summary>
        internal static List<Burst2Flame.CharacterInfo> AllBosses(int level)
        {
            GlobalSettings settings = GlobalSettingsManager.instance.globalSettings;
            var result = new List<Burst2Flame.CharacterInfo>();

            // _Length marks the end of the enum, not a faction, so it is skipped.
            foreach (EnemyGroup g in Enum.GetValues(typeof(EnemyGroup)))
            {
                if (g == EnemyGroup._Length) continue;
                result.AddRange(settings.GetEnemyPool(g, level, BossType) ?? new List<Burst2Flame.CharacterInfo>());
            }

            // Pools can hold null entries, and the same character can sit in several pools, so
            // both are dropped before the list is returned.
            return result.Where(i => i != null).Distinct().ToList();
        }

        /// <summary>Monster, Elite, Swarm and Raid, never a Boss.</summary>
        private static readonly List<EnemyType> WaveTypes = new List<EnemyType>
        {
            EnemyType.Monster, EnemyType.Elite, EnemyType.Swarm, EnemyType.Raid,
        };
        /// <summary>
        /// Bosses are kept apart from WaveTypes, so a wave's faction check never counts a faction
        /// that has nothing but a Boss.
        /// </summary>
        private static readonly List<EnemyType> BossType = new List<EnemyType> { EnemyType.Boss };
    }

    /// <summary>Waves can come from every faction. The game picks the factions for a battle from the arena's terrain; this gives it every faction that has a Wave Defense enemy at that level.</summary>
    [HarmonyPatch(typeof(GlobalSettings), "GetPossibleEnemyGroups")]
    internal static class AnyFactionPatch
    {
        private static void Postfix(int level, ref List<EnemyGroup> __result)
        {
            // When off, the map's factions pass through untouched.
            if (!Factions.On) return;

            try
            {
                List<EnemyGroup> groups = Factions.All(level);
                // An empty list would leave the game with no faction to pick, so the game's own
                // result is kept when nothing qualifies.
                if (groups.Count > 0) __result = groups;
            }
            catch (Exception e) { Plugin.ModLog.LogWarning($"Wave Defense: every faction: {e.Message}; the map's own factions instead"); }
        }
    }


    /// <summary>Whether a team is still alive is the waves' to say.</summary>
    [HarmonyPatch]
    internal static class TeamAlivePatch
    {
        /// <summary>
        /// The generated observable class is tried first; the base class is patched only when that
        /// type or method can't be found.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            // The observable is the generated class; the game's own type is a base of it.
            return AccessTools.Method(AccessTools.TypeByName("Burst2Flame.Observable.Generated.RootObservable"), "IsTeamAlive")
                ?? AccessTools.Method(typeof(Root), "IsTeamAlive");
        }

        private static void Postfix(int teamIndex, ref bool __result)
        {
            // The game's own answer is passed in, so Waves can keep it or override it for either
            // team.
            __result = Waves.TeamAlive(teamIndex, __result);
        }
    }


    /// <summary>Waves come on their own clock, not when the enemy's turn happens to come around.</summary>
    [HarmonyPatch(typeof(GameLogic), "Update")]
    internal static class TickPatch
    {
        private static void Prefix() => Waves.Tick();
    }


    /// <summary>A completed battle stops the waves.</summary>
    [HarmonyPatch]
    internal static class GameCompletePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("Burst2Flame.Observable.Generated.RootObservable"), "SendGameCompleteFromServer")
                ?? AccessTools.Method(typeof(Root), "SendGameCompleteFromServer");
        }

        private static void Prefix(int winningTeamIndex)
        {
            // The cause recorded when the end was decided, else who won.
            if (Waves.Active)
            {
                // A cause stored earlier wins over the winner index; team 0 winning counts as a
                // win.
                Waves.Stop(Waves.EndReason ?? (winningTeamIndex == 0 ? "battle won" : "battle lost"));
            }
        }
    }


    /// <summary>The wave, in the battle's own top bar.</summary>
    [HarmonyPatch(typeof(GUIManager), "ChangeBattleTopText")]
    internal static class TopTextPatch
    {
        private static void Prefix(ref string text)
        {
            // The Contains check keeps a text that already carries a wave from getting a second
            // suffix when the game sends it again.
            if (Waves.OnField <= 0 || text == null || text.Contains("Wave")) return;

            text = $"{text}  ·  Wave {Titles.Roman(Waves.OnField)}";
        }
    }


    /// <summary>The results screen's title for a wave run.</summary>
    [HarmonyPatch(typeof(PostBattleManager), "OpenPostBattleMenu")]
    internal static class ResultsTitlePatch
    {
        private static void Prefix(bool victory)
        {
            try { Titles.OnResults(victory); }
            catch (Exception e) { Plugin.ModLog.LogWarning($"Wave Defense: results title: {e.Message}"); }
        }
    }
}
