using Burst2Flame;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The player's eyes: runs frames and prints what the screen shows each time it changes.</summary>
static class Screen
{
    static readonly Dictionary<string, string> Seen = new Dictionary<string, string>();

    /// <summary>With another player's process on the other end, frames keep pace with the clock.</summary>
    public static bool RealTime;

    /// <summary>What the game's own netcode does after each frame, where the example plays it.</summary>
    public static Action EachFrame;

    public static void Frames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            Engine.RunFrame();
            EachFrame?.Invoke();
            Look();
            if (RealTime) Thread.Sleep(20);
        }
    }

    public static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds / Engine.FrameStep));

    /// <summary>Frames until the condition holds, for at most the given seconds.</summary>
    public static void Until(Func<bool> condition, float seconds = 60f)
    {
        for (var i = 0; i < seconds / Engine.FrameStep && !condition(); i++) Frames(1);
        if (!condition()) throw new TimeoutException("the screen never got there");
    }

    /// <summary>The menu's mode page that shows, if one does.</summary>
    public static GameObject Page => new[] { MainMenu.Instance.gameModeControlsSinglePlayer, MainMenu.Instance.gameModeControlsOnline,
        MainMenu.Instance.gameModeControlsIP }.FirstOrDefault(p => p.activeInHierarchy);

    static void Show(string what, string now)
    {
        Seen.TryGetValue(what, out var before);
        if (now == before) return;
        Seen[what] = now;
        if (now != null) Console.WriteLine($"  [{what}] {now}");
    }

    static void Look()
    {
        var gui = GUIManager.instance;
        if (gui == null) return;
        Show("screen", gui.CurrentGuiState.ToString());
        var page = Page;
        var buttons = page?.transform.Find("Buttons");
        Show("menu", page == null ? null : page.name + " page: " + string.Join(" | ", Enumerable.Range(0, buttons.childCount)
            .Select(buttons.GetChild).Where(b => b.gameObject.activeSelf).Select(Button)));
        var chooser = CharacterChoiceManager.Instance;
        Show("heroes", !CharacterChoiceManager.IsNotNullAndIsActive ? null : $"{chooser.AllMyCharactersInCurrentGameMode.Count} heroes: " +
            string.Join(", ", chooser.Tiles.Select(c => $"{c.CharacterName} (level {c.Level})")) + (chooser.createCharacterBtn.gameObject.activeSelf ? " [Create a hero]" : ""));
        var popup = ConfirmWindow.Instance;
        Show("popup", !popup.gameObject.activeInHierarchy ? null : $"{popup.Title}: {popup.Text.Replace("\n", " / ")} " +
            string.Join(" ", popup.Buttons.Select(b => $"[{b.label}]")));
        Show("top bar", gui.CurrentGuiState == GUIState.Battle ? gui.TopText : null);
        Show("title", string.Join(" ", gui.GetComponentsInChildren<Text>().Where(t => t.transform.Parent?.Parent?.gameObject.name == "Wave Defense Title")
            .Select(t => Plain(t.text))) is var t && t.Length > 0 ? t : null);
        var results = PostBattleManager.Instance?.Shown;
        Show("results", results == null ? null : Plain(results));
    }

    /// <summary>Rich text as it reads: tags dropped, lines joined.</summary>
    static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "").Replace("\n", " ");

    /// <summary>A button's visible texts, and whether it is locked and its label dimmed.</summary>
    static string Button(Transform b)
    {
        var labels = b.GetComponentsInChildren<TextMeshProUGUI>();
        var text = string.Join(" / ", labels.Select(l => l.text));
        if (b.GetComponent<UnityEngine.UI.Button>().interactable) return text;
        return text + (labels[0].color.a < 1 ? " (locked, dimmed)" : " (locked)");
    }
}
