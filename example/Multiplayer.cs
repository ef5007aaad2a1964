/*
 * Host and Guest each script one side of a two-process session, and neither returns until its part
 * is over. Each registers a handler for the "game" channel and sets Screen.EachFrame, so messages
 * are read and sent as frames run while the script waits in Screen.Until. The guest sends its
 * accepted hero. The host keeps the guest heroes in a dictionary by player name and mirrors them
 * into the party. It sends its GUI state and battle character ids when they change, plus one chat
 * line that the guest waits on.
 */
using Burst2Flame;
using ModNet;
using Steamworks.Data;
using WaveDefense;

/// <summary>The two players of a multiplayer game, each in a process of its own: run the host and the guest
/// side by side. What the game's own netcode would do (the guest's hero on the host, the guest's game following
/// the host's from town to island to battle, the battle's characters in the host's order, a word between the players)
/// goes over a ModNet channel of its own.</summary>
static class Multiplayer
{
    static MainMenu menu => MainMenu.Instance;
    static NetworkingManager net => NetworkingManager.Instance;
    static CharacterChoiceManager chooser => CharacterChoiceManager.Instance;
    static ConfirmWindow popup => ConfirmWindow.Instance;
    /// <summary>
    /// Upper bound in seconds for the Screen.Until calls that depend on the other process; it is
    /// five times Until's default of 60.
    /// </summary>
    const float Wait = 300f;

    /// <summary>
    /// True only while the confirm window is active and one of its buttons carries exactly this
    /// label; a hidden window with the same buttons does not count.
    /// </summary>
    static bool PopupWith(string button) => popup.gameObject.activeSelf && popup.Buttons.Any(b => b.label == button);

    /// <summary>
    /// Presses by label and then runs one frame, so whatever the button's action starts is on the
    /// screen before the script's next check.
    /// </summary>
    static void Click(string button)
    {
        Console.WriteLine($"> the player presses {button}");
        popup.Press(button);
        Screen.Frames(1);
    }

    public static void Host()
    {
        var aria = new Character { CharacterName = "Aria", Level = 30 };
        GameLogic.instance.AllMyCharacters.Add(aria);
        var guests = new Dictionary<string, Character>();
        // The host's side of the channel reads only "hero" messages, e.g. "hero|Eve|30" gives p[1]
        // "Eve" and p[2] "30". A second message from the same player name swaps the old hero out
        // of PartyCharacters instead of adding another, so each guest has at most one hero in the
        // party. A level that is not a number makes int.Parse throw.
        ModNetApi.Register("game", m =>
        {
            var p = m.Payload.Split('|');
            if (p[0] != "hero") return;
            if (guests.TryGetValue(m.From.Name, out var old)) net.PartyCharacters.Remove(old);
            net.PartyCharacters.Add(guests[m.From.Name] = new Character { CharacterName = p[1], Level = int.Parse(p[2]), Owned = false });
            Console.WriteLine($"> {m.From.Name} is in town with {p[1]} (level {p[2]})");
        });
        // Last state and battle list that went out; each is only resent when it changes, and both
        // are cleared when the channel is not ready so a new connection gets the current values
        // again.
        string sent = null, battle = null;
        Screen.EachFrame = () =>
        {
            // A guest name no longer among ModNetApi.Players counts as gone; ToList is needed
            // because the loop removes entries from the dictionary it reads.
            foreach (var gone in guests.Keys.Where(n => ModNetApi.Players.All(p => p.Name != n)).ToList())
            {
                net.PartyCharacters.Remove(guests[gone]);
                guests.Remove(gone);
                Console.WriteLine($"> {gone} left the game");
            }
            if (!ModNetApi.Ready) { sent = battle = null; return; }
            var state = GUIManager.instance.CurrentGuiState.ToString();
            // The main menu's GameMode state is never sent, and sent is only updated when Send
            // returns true, so a failed send is tried again on the next frame.
            if (state != sent && state != "GameMode" && ModNetApi.Send("game", "state|" + state, null)) sent = state;
            // Comma-joined CharacterInfoGuidString of every battle character in the host's order;
            // with no Root the string is empty, which the guest turns back into no Root.
            var all = string.Join(",", net.NetworkManager.Root?.AllCharacters.Select(c => c.CharacterInfoGuidString) ?? []);
            if (all != battle && ModNetApi.Send("game", "battle|" + all, null)) battle = all;
        };

        Console.WriteLine("> the host hosts by IP with the Wave Defense button");
        // Hosting by IP: open the Direct IP page, pick Aria behind the Wave Defense button,
        // accept, then answer the Start and OK popups before the guest is awaited.
        menu.OpenPage(menu.gameModeControlsIP);
        Screen.Seconds(1.1f);
        Player.Press(WaveMenu.Label);
        chooser.ChooseTile(aria);
        chooser.AcceptButtonPressed();
        Screen.Until(() => PopupWith("Start"));
        Click("Start");
        Screen.Until(() => PopupWith("OK"));
        Click("OK");
        Console.WriteLine("> the host waits in town for the guest");
        Screen.Until(() => guests.Count > 0, Wait);
        // Waits for a Start popup that names the first guest's hero, so the earlier Start popup
        // cannot satisfy it.
        Screen.Until(() => PopupWith("Start") && popup.Text.Contains(guests.Values.First().CharacterName));
        Click("Start");
        Screen.Until(() => PopupWith("OK"));
        Click("OK");
        // The chat text is what the guest's handler stores in heard, which ends the guest's first
        // wait.
        ModNetApi.Send("game", "chat|" + guests.Values.First().CharacterName + " can't play Wave Defense: come back with a level 30 campaign hero", null);
        // Holds until a guest hero passes WaveMode.Qualifies; the hero handler replacing the old
        // hero is what lets a rejoin with another hero end this wait.
        Screen.Until(() => guests.Values.Any(WaveMode.Qualifies), Wait);
        Screen.Until(() => PopupWith("Start") && popup.Text.Contains(guests.Values.First().CharacterName));
        Click("Start");
        // Falls on wave 2, so the party clears wave 1 only.
        Player.Run(fallOn: 2, status: false);

        Console.WriteLine("> the host hosts online with the Wave Defense button");
        menu.OpenPage(menu.gameModeControlsOnline);
        Player.Press(WaveMenu.Label);
        chooser.AcceptButtonPressed();
        // The guest entry from the IP game is still in the dictionary, so this waits for a Start
        // popup naming that hero; "Main Menu" then leaves instead of starting.
        Screen.Until(() => guests.Count > 0 && PopupWith("Start") && popup.Text.Contains(guests.Values.First().CharacterName), Wait);
        Click("Main Menu");
        Screen.Until(() => GUIManager.instance.CurrentGuiState == GUIState.GameMode);
        Screen.Frames(5);
    }

    public static void Guest()
    {
        // Ticks at start, compared with lobby ids below so only lobbies whose id is larger are
        // considered.
        var started = DateTime.UtcNow.Ticks;
        var bram = new Character { CharacterName = "Bram", Level = 18 };
        var eve = new Character { CharacterName = "Eve", Level = 30 };
        GameLogic.instance.AllMyCharacters.AddRange(new[] { bram, eve });
        string heard = null;
        ModNetApi.Register("game", m =>
        {
            var p = m.Payload.Split('|');
            // The host's GUI state is copied straight onto this process; a name that is not a
            // GUIState makes Enum.Parse throw.
            if (p[0] == "state") GUIManager.instance.CurrentGuiState = Enum.Parse<GUIState>(p[1]);
            // An empty list clears Root; otherwise, e.g. "a,b" gives a Root of two characters
            // carrying only those guids, in the host's order.
            if (p[0] == "battle") net.NetworkManager.Root = p[1] == "" ? null : new Root
                { AllCharacters = p[1].Split(',').Select(g => new Character { CharacterInfoGuidString = g }).ToList() };
            // Prints the line and keeps it in heard, which the wait after the first join polls.
            if (p[0] == "chat") Console.WriteLine($"> {m.From.Name} says: {heard = p[1]}");
        });
        var told = false;
        Screen.EachFrame = () =>
        {
            // told goes back to false whenever the channel is down, so the hero is sent again on a
            // new connection; the hero is the first of MyPartyCharacters, which is filled at
            // Accept.
            if (!ModNetApi.Ready) { told = false; return; }
            var hero = net.MyPartyCharacters.FirstOrDefault();
            if (!told && hero != null) told = ModNetApi.Send("game", $"hero|{hero.CharacterName}|{hero.Level}", null);
        };

        Console.WriteLine("> the guest joins the host by IP with Bram");
        menu.JoinGame(null);
        chooser.ChooseTile(bram);
        chooser.AcceptButtonPressed();
        Screen.Until(() => PopupWith("OK"), Wait);
        Click("OK");
        Screen.Until(() => heard != null, Wait);
        Console.WriteLine("> the guest goes back to the main menu and joins again with Eve");
        // ExitToMainMenu clears MyPartyCharacters but not PartyCharactersUnaccepted, so Bram is
        // still in the unaccepted party.
        net.ExitToMainMenu();
        Screen.Frames(1);
        menu.JoinGame(null);
        // ChooseTile toggles: this takes the leftover Bram out, and the next line puts Eve in,
        // leaving Eve alone at Accept.
        chooser.ChooseTile(bram);
        chooser.ChooseTile(eve);
        chooser.AcceptButtonPressed();
        Screen.Until(() => WaveMode.Phase == WaveMode.Step.Over, Wait);
        Screen.Until(() => GUIManager.instance.CurrentGuiState == GUIState.GameMode, Wait);
        Console.WriteLine($"> Records.Best: Eve {Records.Best(eve.Guid)}");

        Console.WriteLine("> the guest looks for the host's lobby");
        Lobby lobby = default;
        // When no lobby matches, FirstOrDefault gives the default Lobby, whose id of zero keeps
        // Until polling; the assignment inside the lambda keeps the match for the lines below.
        Screen.Until(() => (lobby = Lobby.List().FirstOrDefault(l => l.Id.Value > (ulong)started && l.GetData("srm_wavedefense") == "1")).Id.Value != 0, Wait);
        Console.WriteLine($"> lobby {lobby.Id}, marked as Wave Defense; the guest joins it");
        menu.JoinGame(lobby);
        Screen.Frames(1);
        chooser.AcceptButtonPressed();
        Screen.Until(() => GUIManager.instance.CurrentGuiState == GUIState.GameMode, Wait);
        Screen.Frames(5);
    }
}
