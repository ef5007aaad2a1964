/*
 * Checks the plugin's load and its dev unload in a test game. It checks that the config values are
 * read from the written file, that each type in the plugin assembly marked with [HarmonyPatch] has
 * a prefix or postfix under the plugin's guid, and that the network layer is available. It checks
 * that the menu button is ticked, and that unload removes only this plugin's patches and its
 * WaveDefense object while another owner's patch stays.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using WaveDefense;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// Collects the declaring type of each prefix and postfix that the given Harmony id installed,
    /// once per type; transpilers and finalizers are not looked at.
    /// </summary>
    static List<Type> PatchesOf(string owner) => Harmony.GetAllPatchedMethods()
        .Select(Harmony.GetPatchInfo)
        .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Where(p => p.owner == owner))
        .Select(p => p.PatchMethod.DeclaringType).Distinct().ToList();

    [Fact]
    public void Load_BindsTheConfigPatchesEverythingAndTicks()
    {
        using var game = new TestGame("Enabled = true\nAnyFaction = false\nAnyBoss = false\n", menuFirst: true);

        Assert.True(Plugin.Enabled.Value);
        Assert.False(Plugin.AnyFaction.Value);
        Assert.False(Plugin.AnyBoss.Value);
        var all = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
        // Both sides are ordered by name, so the comparison ignores the order in which patches
        // were found.
        Assert.Equal(all.OrderBy(t => t.Name), PatchesOf(Plugin.PluginGuid).OrderBy(t => t.Name));
        Assert.True(WaveNet.Available);

        // The menu was up before the plugin: the button is there at once.
        var page = MainMenu.Instance.gameModeControlsSinglePlayer;
        var button = page.transform.Find("Buttons/" + WaveMenu.ButtonName).GetComponent<Button>();
        Assert.True(button.interactable);
        MainMenu.Instance.OpenPage(page);
        TestGame.Frames(11);
        // The runner ticked the menu: no hero qualifies, so the button is locked.
        Assert.False(button.interactable);
    }

    [Fact]
    public void DevUnload_RemovesOnlyThisPluginsPatchesAndTheRunner()
    {
        var game = new TestGame();
        var other = new Harmony("another.plugin");
        // Patches MainMenu.Start under a second owner, so the test can show that the unload leaves
        // foreign patches in place.
        other.Patch(AccessTools.Method(typeof(MainMenu), "Start"), postfix: new HarmonyMethod(typeof(LoadTests), nameof(Nothing)));
        try
        {
            Assert.NotNull(GameObject.Find("WaveDefense"));
            game.Dispose();
            Assert.Empty(PatchesOf(Plugin.PluginGuid));
            Assert.Single(PatchesOf("another.plugin"));
            Assert.Null(GameObject.Find("WaveDefense"));
        }
        finally { other.UnpatchAll("another.plugin"); }
    }

    static void Nothing() { }
}
