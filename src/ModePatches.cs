using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Burst2Flame;
using Stolen_Realm_Script;

namespace WaveDefense
{
    /// <summary>
    /// The main menu gets the Wave Defense button.
    /// </summary>
    [HarmonyPatch(typeof(MainMenu), "Start")]
    internal static class MainMenuPatch
    {
        private static void Postfix(MainMenu __instance)
        {
            // The exception is only logged, so a failed button never stops the menu from starting.
            try { WaveMenu.Add(__instance); }
            catch (Exception e) { Plugin.ModLog.LogWarning($"Wave Defense: menu button: {e}"); }
        }
    }

    /// <summary>Choosing the campaign forgets Wave Defense, unless Wave Defense is being entered.</summary>
    [HarmonyPatch(typeof(MainMenu), "ChooseNormalMode")]
    internal static class NormalModePatch
    {
        private static void Prefix()
        {
            // Entering Wave Defense goes through the campaign path, so the choice must survive
            // that call.
            if (!WaveMode.Entering) WaveMode.Forget("Campaign chosen");
        }
    }

    [HarmonyPatch(typeof(MainMenu), "ChooseRoguelikeMode")]
    internal static class RoguelikeModePatch
    {
        private static void Prefix() => WaveMode.Forget("Roguelike chosen");
    }

    /// <summary>Every way out of the main menu into a game: while Wave Defense is chosen, each goes through its overload with false.</summary>
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.StartSinglePlayer), new Type[] { })]
    internal static class StartSinglePlayerPatch
    {
        private static bool Prefix(MainMenu __instance)
        {
            if (!WaveMode.Chosen) return true;
            // The bool overload is not matched by this patch, since it targets only the
            // parameterless one, so calling it does not recurse.
            __instance.StartSinglePlayer(false);
            return false;
        }
    }
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.HostMultiplayerIP), new Type[] { })]
    internal static class HostIPPatch
    {
        // Same redirect as single player: the parameterless overload gives way to the false one.
        private static bool Prefix(MainMenu __instance) { if (!WaveMode.Chosen) return true; __instance.HostMultiplayerIP(false); return false; }
    }
    [HarmonyPatch(typeof(MainMenu), nameof(MainMenu.HostMultiplayerPlayFab), new Type[] { })]
    internal static class HostSteamPatch
    {
        private static bool Prefix(MainMenu __instance) { if (!WaveMode.Chosen) return true; __instance.HostMultiplayerPlayFab(false); return false; }
    }

    /// <summary>While Wave Defense is chosen, the character screen lists only the heroes that qualify.</summary>
    [HarmonyPatch]
    internal static class CharacterTilePatch
    {
        // The character filter inside ExecuteRefreshCharacters.
        private static System.Reflection.MethodBase TargetMethod()
        {
            // The filter is a compiler-named lambda, so it is found by name prefix and by its
            // signature Character to bool; if it isn't found, no target is returned.
            return AccessTools.GetDeclaredMethods(typeof(CharacterChoiceManager))
                .FirstOrDefault(m => m.Name.StartsWith("<ExecuteRefreshCharacters>")
                                  && m.ReturnType == typeof(bool)
                                  && m.GetParameters().Length == 1
                                  && m.GetParameters()[0].ParameterType == typeof(Character));
        }

        private static void Postfix(Character __0, ref bool __result)
        {
            // This only ever hides tiles; a character the game already rejects is never let back
            // in.
            if (__result && WaveMode.Chosen && !WaveMode.Qualifies(__0)) __result = false;
        }
    }

    /// <summary>The current game mode's characters, only the qualifying ones while Wave Defense is chosen.</summary>
    [HarmonyPatch(typeof(CharacterChoiceManager), nameof(CharacterChoiceManager.AllMyCharactersInCurrentGameMode), MethodType.Getter)]
    internal static class CharacterCountPatch
    {
        private static void Postfix(ref List<Character> __result)
        {
            // A null list is left as it is.
            if (WaveMode.Chosen && __result != null) __result = __result.Where(WaveMode.Qualifies).ToList();
        }
    }

    /// <summary>One last say on a Steam join, when the character screen opens.</summary>
    [HarmonyPatch(typeof(CharacterChoiceManager), nameof(CharacterChoiceManager.OpenCharacterChoiceManager))]
    internal static class GuestScreenPatch
    {
        private static void Prefix()
        {
            var nm = NetworkingManager.Instance;
            // Only a guest in multiplayer gets this check; the host and single player return
            // early.
            if (nm == null || nm.IsServer || nm.IsPlayingAsSinglePlayer) return;
            if (WaveNet.LobbySaysSo()) WaveMode.JoinHost("the host's Steam lobby says so");
        }
    }

    /// <summary>Accept holds back a party with heroes that don't qualify, and says which.</summary>
    [HarmonyPatch(typeof(CharacterChoiceManager), nameof(CharacterChoiceManager.AcceptButtonPressed))]
    internal static class AcceptPatch
    {
        private static bool Prefix()
        {
            if (!WaveMode.Chosen) return true;

            // Only heroes this player owns are named, since the popup asks the player to remove
            // them.
            var owned = NetworkingManager.Instance.PartyCharactersUnaccepted?
                .Where(c => c != null && c.Owned && !WaveMode.Qualifies(c))
                .Select(c => c.CharacterName)
                .ToList();

            // Returning true lets the game's own accept go ahead.
            if (owned == null || owned.Count == 0) return true;

            ConfirmWindow.Instance.ShowPopupMessage("Wave Defense",
                $"Only level 30 campaign heroes can play Wave Defense. Take {string.Join(", ", owned)} out of the party.");
            return false;
        }
    }

    /// <summary>The game mode's level is the maximum level while Wave Defense is chosen and a quest is on.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.CurrentActiveGameLevel), MethodType.Getter)]
    internal static class GameLevelPatch
    {
        private static void Postfix(ref int __result)
        {
            // Outside a quest the game's level is left alone, so menus still show the real level.
            if (WaveMode.Chosen && QuestManager.instance != null && QuestManager.instance.CurrentQuest != null) __result = GlobalSettingsManager.instance.globalSettings.MaxLevel;
        }
    }

    /// <summary>While Wave Defense is chosen, the quest is neither saved nor cleared.</summary>
    [HarmonyPatch]
    internal static class QuestSavePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // All three methods share one prefix; an overload with a matching name is patched too.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(GlobalSaveData)))
                if (m.Name == "SaveQuestState" || m.Name == "SaveCampaignQuest"
                    || m.Name == "ClearCurrentGameModeQuestData")
                    yield return m;
        }

        private static bool Prefix(MethodBase __originalMethod)
        {
            if (!WaveMode.Chosen) return true;

            Plugin.ModLog.LogInfo($"Wave Defense: quest save skipped ({__originalMethod.Name})");
            // Skipping the original leaves the campaign quest save untouched during a wave run.
            return false;
        }
    }
}
