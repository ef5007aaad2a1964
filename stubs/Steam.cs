// Stand-in for Steam (Steamworks): a sign-in service, not rebuilt. The client is valid once the game has
// started it; each lobby's data is kept in a file of its own in LobbyFolder, so another process on this
// machine reads what the owner set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }
        public static string Name { get; private set; }

        /// <summary>What the game calls at its start.</summary>
        public static void Init(ulong steamId, string name)
        {
            SteamId = steamId;
            Name = name;
            IsValid = true;
        }

    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        /// <summary>Where the lobbies' data is kept, one file each; the host program sets it.</summary>
        public static string LobbyFolder = Path.Combine(Path.GetTempPath(), "steam-lobbies");

        public SteamId Id;

        public Lobby(SteamId id) { Id = id; }

        string PathOf => Path.Combine(LobbyFolder, Id.Value + ".txt");

        /// <summary>A new lobby owned by this client.</summary>
        public static Lobby Create()
        {
            Directory.CreateDirectory(LobbyFolder);
            var lobby = new Lobby((ulong)DateTime.UtcNow.Ticks);
            File.WriteAllText(lobby.PathOf, "owner=" + SteamClient.SteamId);
            return lobby;
        }

        /// <summary>The lobbies there are, newest first.</summary>
        public static IEnumerable<Lobby> List() => !Directory.Exists(LobbyFolder) ? Enumerable.Empty<Lobby>() :
            Directory.GetFiles(LobbyFolder, "*.txt").Select(f => ulong.Parse(Path.GetFileNameWithoutExtension(f))).OrderByDescending(id => id).Select(id => new Lobby(id));

        public bool IsOwnedBy(SteamId id) => GetData("owner") == id.ToString();

        Dictionary<string, string> Read() => File.Exists(PathOf)
            ? File.ReadAllLines(PathOf).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
            : new Dictionary<string, string>();

        public bool SetData(string key, string value)
        {
            if (!SteamClient.IsValid || !IsOwnedBy(SteamClient.SteamId)) return false;
            var data = Read();
            data[key] = value;
            File.WriteAllLines(PathOf, data.Select(e => e.Key + "=" + e.Value));
            return true;
        }

        public string GetData(string key) => Read().TryGetValue(key, out var v) ? v : "";
    }
}
