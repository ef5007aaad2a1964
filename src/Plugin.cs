/*
 * Sets up the mod and runs its per-frame loop. OnModLoaded binds the three settings and starts
 * WaveNet only when the modnet plugin is present. It then creates a hidden Runner that survives
 * scene loads and adds the menu entry if the main menu already exists. Each frame the Runner ticks
 * the menu, the character screen and the mode, in that order. DevUnload undoes these steps and
 * removes every Harmony patch under this plugin's id.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace WaveDefense
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.stolenrealm.modapi", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.belretec.modsmenu", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.belretec.mapmaker", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.belretec.modnet", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : StolenRealmModAPI.StolenRealmMod
    {
        public const string PluginGuid = "com.belretec.wavedefense";
        public const string PluginName = "Wave Defense";
        public const string PluginVersion = "0.9.1";

        internal static BepInEx.Logging.ManualLogSource ModLog;

        internal static ConfigEntry<bool> Enabled;

        /// <summary>Waves from any faction, not just the arena's own region's. The host's setting decides.</summary>
        internal static ConfigEntry<bool> AnyFaction;

        /// <summary>Every 5th wave's Boss from any faction too. The host's setting decides.</summary>
        internal static ConfigEntry<bool> AnyBoss;

        /// <summary>
        /// Each teardown step that can throw has its own try, so a failure in stopping the waves
        /// still lets the menu, the runner and the patches be removed.
        /// </summary>
        public static void DevUnload()
        {
            WaveNet.Unload();
            try { Waves.Stop("hot reload"); } catch (Exception e) { UnityEngine.Debug.LogWarning($"[WaveDefense] stop: {e}"); }
            try { WaveMenu.Remove(); } catch (Exception e) { UnityEngine.Debug.LogWarning($"[WaveDefense] menu: {e}"); }

            // _runner is null if OnModLoaded never ran; destroying its GameObject ends the
            // per-frame ticks.
            if (_runner != null) UnityEngine.Object.Destroy(_runner.gameObject);

            new Harmony(PluginGuid).UnpatchAll(PluginGuid);

            UnityEngine.Debug.Log("[WaveDefense] Unloaded for a hot reload.");
        }


        private static Runner _runner;

        protected override void OnModLoaded()
        {
            ModLog = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Turn Wave Defense on or off.");
            AnyFaction = Config.Bind("General", "AnyFaction", true,
                "Waves come from every enemy faction in the game, whatever the arena's terrain. Off: only the arena's own region's factions (Freewind Forest). The host's setting decides.");
            AnyBoss = Config.Bind("General", "AnyBoss", true,
                "Every 5th wave's Boss can be any Boss in the game, whatever faction the wave is. Off: one of the wave's own faction (else the region's), and no dragon on wave 5. The host's setting decides.");

            // modnet is only a soft dependency and may be absent, so WaveNet is set up only when
            // it is loaded.
            if (Chainloader.PluginInfos.ContainsKey("com.belretec.modnet"))
            {
                WaveNet.Init();
            }

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it, and its Update, alive across scene changes.
            _runner = new GameObject("WaveDefense") { hideFlags = HideFlags.HideAndDontSave }
                .AddComponent<Runner>();
            UnityEngine.Object.DontDestroyOnLoad(_runner.gameObject);

            if (MainMenu.Instance != null)
            {
                WaveMenu.Add(MainMenu.Instance);
            }

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }


        private sealed class Runner : MonoBehaviour
        {
            private string _lastError;

            private void Update()
            {
                try
                {
                    WaveMenu.Tick();
                    WaveMenu.TickCharacterScreen();
                    WaveMode.Tick();
                }
                catch (Exception e)
                {
                    // An exception with the same message as the one last logged is skipped, so an
                    // error thrown every frame is logged once; messages A, A, B, A log three
                    // times.
                    if (e.Message == _lastError) return;
                    _lastError = e.Message;
                    ModLog.LogWarning($"Wave Defense: {e}");
                }
            }
        }
    }
}
