// Replacement for the ModNet plugin (com.belretec.modnet): messages on named channels between the players
// of a multiplayer game.
using System;
using System.Collections.Generic;
using BepInEx;

namespace ModNet
{
    public class Message
    {
        public string Channel, Payload;
        public Player From;
    }

    public class Player
    {
        public string Name;
        public bool IsMe;
        public readonly Dictionary<string, string> Plugins = new Dictionary<string, string>();
        public bool Has(string guid, string version) => Plugins.TryGetValue(guid, out var v) && v == version;
    }

    public static class ModNetApi
    {
        static readonly Dictionary<string, Action<Message>> Handlers = new Dictionary<string, Action<Message>>();
        public static event Action BecameReady;
        public static event Action<Player> PlayerHello;
        public static bool Ready { get; private set; }
        public static List<Player> Players { get; } = new List<Player>();

        public static void Register(string channel, Action<Message> handler) => Handlers[channel] = handler;

        public static bool Send(string channel, string payload, Player to) => Ready;
    }

    [BepInPlugin("com.belretec.modnet", "ModNet", "1.2.0")]
    public class Plugin : BaseUnityPlugin { }
}
