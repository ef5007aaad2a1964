using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using UnityEngine;

namespace WaveDefense;

/// <summary>
/// Drives the Wave Defense game off ModNet: the host announces the mode, each wave, the end of
/// the run and leaving, and players who joined with the mod follow on their own.
///
/// An online game is also marked as Wave Defense in its Steam lobby data.
/// </summary>
public static class WaveNet
{
    /// <summary>
    /// Channel name shared by host and guests; both must use the same string.
    /// </summary>
    public const string Channel = "wavedefense";

    /// <summary>The Steam lobby data key that marks a Wave Defense game.</summary>
    const string LobbyKey = "srm_wavedefense";
    public static bool Available { get; private set; }
    /// <summary>
    /// Set when unloaded; ModNet callbacks registered in Init may still arrive and are ignored
    /// then.
    /// </summary>
    static bool _unloaded;

    internal static void Init()
    {
        Available = true;
        Bridge.Hook();
    }

    internal static void Unload() => _unloaded = true;

    public static bool Multiplayer => NetworkingManager.Instance != null && !NetworkingManager.Instance.IsPlayingAsSinglePlayer;

    static bool IsHost => NetworkingManager.Instance != null && NetworkingManager.Instance.IsServer;

    // The lobby is checked at most once a second.
    static float _nextAdvert;
    /// <summary>
    /// Id of the lobby already marked; zero means none, so the next lobby check retries.
    /// </summary>
    static ulong _advertised;

    // ---------- Messages ----------

    internal static void SendMode()               => Send("mode|" + Plugin.PluginVersion);
    /// <summary>
    /// The boss name has '|' replaced so it can't split the message fields.
    /// </summary>
    internal static void SendWave(int n, string boss) => Send($"wave|{n}|{(boss ?? "").Replace('|', '/')}");
    internal static void SendLeave()              => Send("leave");

    /// <summary>Sent at the run's end. Each character named by "index:guidprefix" is flagged
    /// on the guests so it gives no rewards.</summary>
    internal static void SendEnd(int wave, int killed, string why, IEnumerable<Character> removed) =>
        Send($"end|{wave}|{killed}|{(why ?? "").Replace('|', '/')}|{string.Join(",", (removed ?? Enumerable.Empty<Character>()).Select(NameOf).Where(s => s != null))}");

    static void Send(string payload)
    {
        // Only the host of a multiplayer game sends.
        if (!Available || !Multiplayer || !IsHost) return;
        // ModNet may refuse before it is ready; the message is then lost, not queued.
        if (!Bridge.Send(payload))
            Plugin.ModLog.LogWarning($"Wave Defense: couldn't send '{payload}' (ModNet not ready?)");
    }

    /// <summary>
    /// Sent when ModNet becomes ready and on each new player, so late joiners learn the mode.
    /// </summary>
    static void Announce() { if (!_unloaded && IsHost && WaveMode.Chosen) SendMode(); }

    /// <summary>A name for a character that can be sent to all clients: its index in the
    /// host's character list plus the start of its guid.</summary>
    static string NameOf(Character c)
    {
        var all = NetworkingManager.Instance?.NetworkManager?.Root?.AllCharacters;
        var i = all != null && c != null ? all.IndexOf(c) : -1;
        if (i < 0) return null;
        var g = c.CharacterInfoGuidString ?? "";
        // Eight guid characters, e.g. index 3 with guid "a1b2c3d4e5..." gives "3:a1b2c3d4"; a
        // shorter guid is sent whole.
        return $"{i}:{(g.Length > 8 ? g[..8] : g)}";
    }

    static int FlagRemoved(string ids)
    {
        var all = NetworkingManager.Instance?.NetworkManager?.Root?.AllCharacters;
        if (all == null || string.IsNullOrEmpty(ids)) return 0;
        int flagged = 0;
        foreach (var id in ids.Split(','))
        {
            var p = id.Split(':');
            // Malformed or out-of-range ids are skipped, not fatal.
            if (p.Length != 2 || !int.TryParse(p[0], out var i) || i < 0 || i >= all.Count) continue;
            var c = all[i];
            if (c == null) continue;
            var g = c.CharacterInfoGuidString ?? "";
            // The guid prefix guards against the index pointing at a different character on this
            // client.
            if (!g.StartsWith(p[1])) continue;
            c.DespawnedNoRewards = true;
            flagged++;
        }
        return flagged;
    }

    /// <summary>Say why the game can't start yet; null once everyone has the mod and
    /// everyone qualifies.</summary>
    internal static string CannotStart()
    {
        // Single player has no one to wait for.
        if (!Multiplayer) return null;
        if (!Available) return "Wave Defense needs ModNet to be played with others.";
        if (!Bridge.Ready) return "Multiplayer isn't ready yet: wait a few seconds.";
        var miss = Bridge.WithoutTheMod();
        // Players without the mod would miss every message, so the run waits for them.
        if (miss.Count > 0) return "Not everyone is ready: " + string.Join(", ", miss) +
            " (still joining, or without Wave Defense " + Plugin.PluginVersion + ").";
        var weak = NetworkingManager.Instance.PartyCharacters
            .Where(c => c != null && !WaveMode.Qualifies(c)).Select(c => c.CharacterName).ToList();
        if (weak.Count > 0) return "Only level 30 campaign heroes can play Wave Defense, not " +
            string.Join(", ", weak) + ".";
        return null;
    }

    // ---------- Channel ----------

    /// <summary>Put Wave Defense on the Steam lobby the host owns, once per lobby.</summary>
    internal static void Advertise()
    {
        // The time is pushed on before the checks, so even a failed attempt waits a second.
        if (Time.unscaledTime < _nextAdvert) return;
        _nextAdvert = Time.unscaledTime + 1f;
        try
        {
            var s = SteamManager.instance;
            var lobby = s != null ? s.CurrentLobby : null;
            if (lobby == null || !IsHost || !SteamClient.IsValid)
            {
                // Forgetting the lobby lets a new lobby or regained host role be marked again.
                _advertised = 0;
                return;
            }
            if (lobby.Value.Id.Value == _advertised || !lobby.Value.IsOwnedBy(SteamClient.SteamId)) return;
            // If SetData fails _advertised isn't set, so it is tried again next second.
            if (!lobby.Value.SetData(LobbyKey, "1")) return;
            _advertised = lobby.Value.Id.Value;
            Plugin.ModLog.LogInfo("Wave Defense: the Steam lobby says this game is Wave Defense");
        }
        catch (Exception e) { _advertised = 0; Plugin.ModLog.LogWarning("Wave Defense: lobby: " + e.Message); }
    }

    /// <summary>Whether the current Steam lobby is marked as a Wave Defense game.</summary>
    internal static bool LobbySaysSo()
    {
        try
        {
            var s = SteamManager.instance;
            // Steam lobby calls may throw when no lobby is active; that reads as not marked.
            return s != null && s.CurrentLobby is { } lob && lob.GetData(LobbyKey) == "1";
        }
        catch { return false; }
    }

    // Messages from the host; the host ignores its own.
    static void Handle(string payload)
    {
        // Empty payload or host: nothing to do.
        if (_unloaded || IsHost || string.IsNullOrEmpty(payload)) return;
        var p = payload.Split('|');
        // Unknown or malformed messages fall through the switch and are ignored.
        switch (p[0])
        {
            case "mode":
                WaveMode.JoinHost("the host runs " + (p.Length > 1 ? p[1] : "?"));
                break;
            case "wave" when p.Length > 1 && int.TryParse(p[1], out var n):
                WaveMode.JoinHost("a wave began");
                Waves.ShowWave(n, p.Length > 2 ? p[2] : null);
                break;
            case "end" when p.Length > 3 && int.TryParse(p[1], out var wave) && int.TryParse(p[2], out var kill):
            {
                // The fifth field is absent when nothing was removed.
                var removed = p.Length > 4 ? FlagRemoved(p[4]) : 0;
                Plugin.ModLog.LogInfo($"Wave Defense: the host says the run is over ({p[3]}): wave {wave}, {kill} killed, " +
                    $"{removed} enemies removed without rewards");
                WaveMode.JoinHost("the run ended");
                Waves.EndShown(wave, p[3]);
                // A failed record must not stop the guest reaching the results.
                try { Records.Note(wave, kill, p[3], Records.Party()); }
                catch (Exception e) { Plugin.ModLog.LogWarning($"Wave Defense: records: {e}"); }
                // Last, so the results step sees the record just noted.
                WaveMode.GuestRunOver();
                break;
            }
            case "leave":
                WaveMode.HostLeft();
                break;
        }
    }

    // ---------- Network bridge ----------

    /// <summary>The ModNet calls this mod uses: register the channel, ready, send and
    /// who is missing the mod.</summary>
    private static class Bridge
    {
        internal static void Hook()
        {
            // Registering the channel also routes incoming messages to Handle.
            ModNet.ModNetApi.Register(Channel, m => Handle(m.Payload));
            ModNet.ModNetApi.BecameReady += Announce;
            ModNet.ModNetApi.PlayerHello += _ => Announce();
        }

        internal static bool Ready => ModNet.ModNetApi.Ready;

        internal static bool Send(string payload) => ModNet.ModNetApi.Send(Channel, payload, null);

        internal static List<string> WithoutTheMod() =>
            ModNet.ModNetApi.Players.Where(p => !p.IsMe && !p.Has(Plugin.PluginGuid, Plugin.PluginVersion))
                .Select(p => p.Name).ToList();
    }
}
