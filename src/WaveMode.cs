using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burst2Flame;
using MapMaker;
using UnityEngine;

namespace WaveDefense;

/// <summary>
/// Wave Defense mode for the main menu.
///
/// Choose it and the host starts a quest from town, travels to the quest's island, enters the
/// arena map that ships next to the plugin and fights the waves there. Once the run is over
/// the results are shown and everyone goes back to the main menu.
/// </summary>
public static class WaveMode
{
    /// <summary>How far along the run is.</summary>
    public enum Step { Off, ToTown, ToIsland, InArena, Over, Guest }

    internal static bool Entering;

    public static bool Chosen { get; private set; }
    public static Step Phase { get; private set; }

    /// <summary>The arena, a map.json next to the plugin.</summary>
    public static string ArenaPath => Path.Combine(ModFolder, "maps", "arena.json");

    static string ModFolder
    {
        get
        {
            var asm = typeof(WaveMode).Assembly.Location;
            // Location can be empty when the assembly was loaded from bytes; BepInEx's recorded
            // plugin path is the fallback then.
            if (string.IsNullOrEmpty(asm) &&
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                    Plugin.PluginGuid, out var info)) asm = info.Location;
            return Path.GetDirectoryName(asm);
        }
    }

    /// <summary>A living campaign hero at level 30.</summary>
    public static bool Qualifies(Character c) =>
        c != null && !c.IsDeleted && !c.IsRoguelikeCharacter && !c.HardcoreDeath && c.IsMaxLevel;

    public static bool AnyQualifies() =>
        GameLogic.instance != null && GameLogic.instance.AllMyCharacters != null &&
        GameLogic.instance.AllMyCharacters.Any(Qualifies);

    internal static void Choose()
    {
        Chosen = true;
        Phase = Step.ToTown;
        // A fresh run must not inherit the prompt, results or leave flags of an earlier run in the
        // same session.
        _warned = _promptUp = _startAsked = _startPressed = _left = _resultsShown = false;
        _promptText = null;
        Plugin.ModLog.LogInfo("Wave Defense: chosen on the main menu");
    }

    // Guest: Wave Defense arrived in this session (the host runs it, or a join).
    internal static void JoinHost(string how)
    {
        // Only a first join, or a guest whose state has drifted, resets; a guest already following
        // or showing results keeps its flags, so repeated mode and wave messages don't reset it.
        if (!Chosen || Phase is not (Step.Guest or Step.Over))
        {
            Chosen = true;
            Phase = Step.Guest;
            _warned = _left = _resultsShown = false;
            Plugin.ModLog.LogInfo("Wave Defense: joined a Wave Defense game (" + how + ")");
        }
        WarnGuest();
    }

    /// <summary>Tell a guest, once, which of his heroes can't play.</summary>
    static bool _warned;

    static void WarnGuest()
    {
        // Skipped while any confirm window is open, so an open prompt is never replaced; the next
        // town tick tries again.
        if (_warned || ConfirmWindow.Instance == null || ConfirmWindow.Instance.gameObject.activeInHierarchy) return;
        var all = NetworkingManager.Instance?.MyPartyCharacters?.ToList() ?? new List<Character>();
        var bad = all.Where(c => c != null && !Qualifies(c)).Select(c => c.CharacterName).ToList();
        // With nothing to warn about _warned stays false, so a hero swapped in later is still
        // checked.
        if (bad.Count == 0) return;
        _warned = true;
        Plugin.ModLog.LogInfo("Wave Defense: told this player that " + string.Join(", ", bad) + " can't play");
        ConfirmWindow.Instance.ShowPopupMessage("Wave Defense",
            "This game is Wave Defense: only level 30 campaign heroes can play, not " +
            string.Join(", ", bad) + ". Go back to the main menu and join again with one who can.");
    }

    internal static void GuestRunOver()
    {
        // The results are shown once the guest is back on the island.
        Phase = Step.Over;
        // Cleared so GuestTick shows this run's results even if an earlier run's were shown.
        _resultsShown = false;
    }

    /// <summary>The host went back to the main menu: follow him.</summary>
    internal static void HostLeft()
    {
        // _left guards against a second exit when the leave message arrives after this player
        // already left.
        if (!Chosen || _left) return;
        Plugin.ModLog.LogInfo("Wave Defense: the host went back to the main menu");
        Leave();
    }

    /// <summary>The mode goes away with a game that ended on its own.</summary>
    internal static void Forget(string why)
    {
        if (!Chosen) return;
        Chosen = false;
        Phase = Step.Off;
        // Only stops waves that are running or armed, so forgetting an idle mode sends nothing.
        if (Waves.Armed || Waves.Active) Waves.Stop(why);
        Waves.ClearShown();
        Plugin.ModLog.LogInfo("Wave Defense: mode off (" + why + ")");
    }

    internal static void Tick()
    {
        // _busy holds off every step while a guarded routine is running, so a quest start or arena
        // entry is never launched twice.
        if (!Chosen || _busy || !Plugin.Enabled.Value) return;
        var net = NetworkingManager.Instance;
        // Nothing moves during a fade or load, since the GUI state is still the old one then.
        if (net == null || GUIManager.instance == null || Loading()) return;
        var state = GUIManager.instance.CurrentGuiState;

        if (!net.IsServer) { GuestTick(state); return; }

        // The Steam lobby tells players that this game is Wave Defense.
        if (!net.IsPlayingAsSinglePlayer) WaveNet.Advertise();

        // In town: start the quest, in multiplayer once the host has pressed Start.
        if (Phase == Step.ToTown && state == GUIState.Town && QuestSelectManager.Instance != null)
        {
            // Single player starts at once; multiplayer waits for the host's Start to pass
            // CannotStart.
            if (!WaveNet.Multiplayer || _startPressed) Run(StartQuest(), "quest start");
            else TownPrompt();
            // In town nothing else can apply, so the tick ends here either way.
            return;
        }

        // On the quest's island, once it is generated: enter the arena.
        if (Phase == Step.ToIsland && state == GUIState.Island && IslandReady()
            && MapBattle.CannotStart() == null) { Run(EnterArena(), "arena start"); return; }

        // Back on the island after a run: the results.
        if (Phase == Step.InArena && !Waves.Armed && !Waves.Active && !MapBattle.Active && state == GUIState.Island)
        {
            // Set before ShowResults so the next tick goes on to the leave check instead of
            // showing results again.
            Phase = Step.Over;
            Plugin.ModLog.LogInfo("Wave Defense: the run is over (" + Waves.LastResult +
                "); the party is back on the island");
            ShowResults();
            return;
        }

        // The results closed: back to the main menu.
        if (Phase == Step.Over && _resultsShown && !_left && !ResultsOpen()) Leave();
    }

    static void GuestTick(GUIState state)
    {
        // A guest in town is told who can't play.
        if (Phase == Step.Guest && state == GUIState.Town) WarnGuest();

        // After leaving, or before the host's end message, a guest has nothing more to do.
        if (Phase != Step.Over || _left) return;
        // The run is over: the results on the island, then back to the main menu.
        if (!_resultsShown && state == GUIState.Island && !Waves.InFight() && !ResultsOpen()) ShowResults();
        else if (_resultsShown && !ResultsOpen()) Leave();
    }

    /// <summary>True once an independent work has been handed off with its own error handling;
    /// cleared when that work finishes, whatever the outcome.</summary>
    static bool _busy;

    // ---------- Town ----------

    /// <summary>Until everyone is in, the host is asked to start the run; a prompt closed
    /// some other way comes back two seconds later.</summary>
    static bool _startPressed, _startAsked;
    static string _promptText;
    static float _promptAt;

    static bool _promptUp;

    static void TownPrompt()
    {
        var win = ConfirmWindow.Instance;
        if (win == null) return;
        if (_startAsked)
        {
            // The Start callback only sets a flag; the check runs here on the next tick, because
            // the window has just closed and can show the reason.
            _startAsked = false;
            var why = WaveNet.CannotStart();
            if (why == null) { _startPressed = true; Plugin.ModLog.LogInfo("Wave Defense: the host starts the run"); return; }
            Plugin.ModLog.LogInfo("Wave Defense: can't start yet: " + why);
            win.ShowPopupMessage("Wave Defense", why);
            return;
        }
        var open = win.gameObject.activeInHierarchy;
        // Another window is up; it is left alone.
        if (open && !_promptUp) return;
        // The prompt was closed some other way: it comes back two seconds later.
        if (!open && _promptUp) { _promptUp = false; _promptAt = Time.unscaledTime + 2f; return; }
        var who = string.Join(", ", NetworkingManager.Instance.PartyCharacters
            .Where(c => c != null)
            .Select(c => Qualifies(c) ? c.CharacterName : c.CharacterName + " (not a level 30 campaign hero)"));
        var text = "Wait in town until everyone has joined with a level 30 campaign hero, then start the run.\n\nHeroes here: " + who;
        // The open prompt is redrawn only when the hero list changed.
        if (open && text == _promptText) return;
        if (!open && Time.unscaledTime < _promptAt) return;
        _promptText = text; _promptUp = true;
        // Confirm is Main Menu, which leaves; cancel is Start, which asks for the start.
        win.ShowConfirmMessage("Wave Defense", text, Leave, () => { _promptUp = false; _startAsked = true; },
            "Start", "Main Menu", null, null);
    }

    static void ShowResults()
    {
        // Cleared so the leave that follows the results isn't blocked by an earlier leave.
        _left = false;
        var win = ConfirmWindow.Instance;
        // Without a window there is nowhere to show the results, so the run goes straight back to
        // the menu.
        if (win == null) { Leave(); return; }
        var rec = Records.Last;
        var title = rec == null
            ? "Run over: " + Waves.LastResult + "."
            : rec.Why == "the party fell" ? $"The party fell on wave {rec.Wave}."
            : $"The run ended on wave {rec.Wave} ({rec.Why}).";
        var detail = rec == null ? "" : $"\n{rec.Killed} {(rec.Killed == 1 ? "enemy" : "enemies")} defeated\n\n" + string.Join("\n", rec.Lines);
        // Both buttons and a close lead to Leave, the last through Tick or GuestTick seeing the
        // window closed.
        win.ShowConfirmMessage("Wave Defense", title + detail, null, Leave, "Main Menu", null, null, null);
        _resultsShown = true;
    }

    static bool ResultsOpen()
    {
        var win = ConfirmWindow.Instance;
        return win != null && win.gameObject.activeInHierarchy;
    }

    // Back to the main menu; a multiplayer host tells the others first and follows shortly.
    static bool _left;
    static bool _resultsShown;

    static void Leave()
    {
        if (_left) return;
        _left = true;
        _resultsShown = _promptUp = false;
        var net = NetworkingManager.Instance;
        // Guests get the leave message before the host's session ends, then the host follows 1.5 s
        // later.
        if (net.IsServer && WaveNet.Multiplayer)
        {
            WaveNet.SendLeave();
            Plugin.ModLog.LogInfo("Wave Defense: back to the main menu, the other players first");
            MapMaker.Plugin.Run(LeaveSoon(), "Wave Defense leave", true);
        }
        else { Plugin.ModLog.LogInfo("Wave Defense: back to the main menu"); net.ExitToMainMenu(); }
    }

    static IEnumerator LeaveSoon()
    {
        yield return new WaitForSecondsRealtime(1.5f);
        NetworkingManager.Instance.ExitToMainMenu();
    }

    // ---------- Quest start ----------

    /// <summary>Opens the quest canvas, waits for a quest node that can be started and
    /// activates it.</summary>
    static IEnumerator StartQuest()
    {
        var qsm = QuestSelectManager.Instance;
        qsm.Initialize();
        qsm.OpenWindow();
        qsm.UpdateQuestNodes();
        // Ten seconds in real time, so a paused game still times out.
        float until = Time.realtimeSinceStartup + 10f;
        QuestNode target = null;
        while (target == null)
        {
            target = (qsm.QuestNodes ?? Enumerable.Empty<QuestNode>()).FirstOrDefault(n =>
                n != null && (n.questNodeType == QuestNodeType.World ||
                              n.questNodeType == QuestNodeType.Place) &&
                Navigable(qsm, n) && n.CurrentQuestInstance != null);
            if (target != null) break;
            if (Time.realtimeSinceStartup > until)
            {
                Plugin.ModLog.LogWarning("Wave Defense: no quest to start from town; the run can't begin");
                // Over without results shown only reaches Leave once results are shown; the run
                // stays here.
                Phase = Step.Over;
                yield break;
            }
            yield return null;
        }
        qsm.SelectQuestNode(target);
        while (Loading()) yield return null;
        // Set before activation so the island tick can pick it up once the island is built.
        Phase = Step.ToIsland;
        qsm.ActivateSelectedQuestNode();

        Plugin.ModLog.LogInfo($"Wave Defense: quest '{target.name}' started, the arena is next to its island");
    }

    // ---------- Arena ----------

    /// <summary>On the island: arms the waves and fights the arena map, at wave one's level
    /// for the test battle while it is built.</summary>
    static IEnumerator EnterArena()
    {
        // Set first: if the map file is missing the throw lands in Guard, which needs InArena
        // already gone from ToTown/ToIsland so it isn't retried.
        Phase = Step.InArena;
        if (!File.Exists(ArenaPath)) throw new FileNotFoundException("the arena map is missing: " + ArenaPath);
        Waves.Arm();
        Plugin.ModLog.LogInfo("Wave Defense: building the arena (" + ArenaPath + ")");

        BattleInfo battle = GlobalSettingsManager.instance.globalSettings.testBattle;
        // The test battle settings are shared; the old level is put back in finally even when the
        // fight throws or is cut short.
        int level = battle.mLvl;
        battle.mLvl = Waves.LevelOf(1);
        Factions.RollingWaveOne = true;
        try
        {
            var fight = MapBattle.Fight(ArenaPath, false, false);
            while (fight.MoveNext()) yield return fight.Current;
        }
        finally
        {
            battle.mLvl = level;
            Factions.RollingWaveOne = false;
        }
    }

    // ---------- Helpers ----------

    static bool Navigable(QuestSelectManager qsm, QuestNode n)
    {
        // A node that can't be checked counts as not navigable instead of stopping the search.
        try { return qsm.CanNavigateToQuestNode(n); } catch { return false; }
    }

    static bool IslandReady()
    {
        var pm = PortalManager.Instance;
        return pm != null && pm.CurrentIsland != null && pm.CompletedIslandGeneration && !pm.OpeningIsland;
    }

    static bool Loading()
    {
        var loading = LoadingScreen.Instance;
        return loading != null && (loading.MainFadeActive || loading.IsLoading);
    }

    /// <summary>Runs a routine through MapMaker: its errors land in the mod's log, and the
    /// run is stopped on one.</summary>
    static void Run(IEnumerator routine, string what)
    {
        _busy = true;
        MapMaker.Plugin.Run(Guard(routine, what), "Wave Defense " + what, true);
    }

    static IEnumerator Guard(IEnumerator routine, string what)
    {
        try
        {
            while (true)
            {
                object step;
                // Only MoveNext and Current are inside the try, since C# forbids a yield inside a
                // try with a catch.
                try { if (!routine.MoveNext()) break; step = routine.Current; }
                catch (Exception e)
                {
                    Plugin.ModLog.LogWarning($"Wave Defense: {what} failed: {e}");
                    // A failed step ends the run as over and disarms the waves, so Tick won't
                    // retry it.
                    Phase = Step.Over;
                    if (Waves.Armed) Waves.Stop(what + " failed");
                    yield break;
                }
                yield return step;
            }
        }
        finally { _busy = false; }
    }
}
