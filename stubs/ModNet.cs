// Replacement for the ModNet plugin (com.belretec.modnet): messages on named channels between the players
// of a multiplayer game, over TCP. While the game's session is multiplayer and started, the host listens and
// a guest connects to the host at the Host and Port of ModNet's own config. Each side says hello with its
// player name and its loaded plugins; what arrives is handed on in ModNet's Update, on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Burst2Flame;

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
        sealed class Link
        {
            public TcpClient Client;
            public StreamWriter Writer;
            public Player Player;
        }

        static readonly Dictionary<string, Action<Message>> Handlers = new Dictionary<string, Action<Message>>();
        static readonly List<Link> Links = new List<Link>();
        static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();
        static TcpListener _listener;
        static volatile bool _running;

        public static event Action BecameReady;
        public static event Action<Player> PlayerHello;
        public static bool Ready { get; private set; }
        public static List<Player> Players { get; } = new List<Player>();
        internal static bool Running => _running;

        public static void Register(string channel, Action<Message> handler) => Handlers[channel] = handler;

        /// <summary>To one player, or with to null to every other player; false while not ready.</summary>
        public static bool Send(string channel, string payload, Player to)
        {
            if (!Ready) return false;
            foreach (var link in Links.Where(l => l.Player != null && (to == null || l.Player == to)).ToList())
                try { link.Writer.WriteLine($"msg\t{channel}\t{payload}"); }
                catch (IOException) { Drop(link); }
            return true;
        }

        internal static void Reset()
        {
            Stop();
            Handlers.Clear();
            BecameReady = null;
            PlayerHello = null;
        }

        internal static void Start(bool host, string address, int port, string name)
        {
            _running = true;
            Players.Add(new Player { Name = name, IsMe = true });
            var ip = Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (host)
            {
                var listener = _listener = new TcpListener(ip, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                Background(() => { while (_running) Attach(listener.AcceptTcpClient()); });
            }
            else Background(() =>
            {
                while (_running)
                    try { Attach(new TcpClient(ip.ToString(), port)); return; }
                    catch (SocketException) { Thread.Sleep(200); }
            });
        }

        internal static void Stop()
        {
            _running = false;
            _listener?.Stop();
            _listener = null;
            foreach (var link in Links.ToList()) Drop(link);
            while (Inbox.TryDequeue(out _)) { }
            Players.Clear();
            Ready = false;
        }

        /// <summary>What arrived since the last frame, in order.</summary>
        internal static void Pump()
        {
            while (Inbox.TryDequeue(out var action)) action();
        }

        /// <summary>Blocking work on a thread of its own; a socket closed under it ends it quietly.</summary>
        static void Background(Action work) => new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();

        static void Attach(TcpClient client)
        {
            var link = new Link { Client = client, Writer = new StreamWriter(client.GetStream()) { AutoFlush = true } };
            var me = Players.First(p => p.IsMe);
            link.Writer.WriteLine($"hello\t{me.Name}\t" + string.Join(",", Chainloader.PluginInfos.Values.Select(i => $"{i.Metadata.GUID}={i.Metadata.Version}")));
            Inbox.Enqueue(() => Links.Add(link));
            Background(() =>
            {
                var reader = new StreamReader(client.GetStream());
                try { for (string line; (line = reader.ReadLine()) != null;) { var text = line; Inbox.Enqueue(() => Receive(link, text)); } }
                finally { Inbox.Enqueue(() => Drop(link)); }
            });
        }

        static void Receive(Link link, string line)
        {
            var parts = line.Split(new[] { '\t' }, 3);
            if (parts[0] == "hello" && parts.Length == 3 && link.Player == null)
            {
                link.Player = new Player { Name = parts[1] };
                foreach (var plugin in parts[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')))
                    link.Player.Plugins[plugin[0]] = plugin.Length > 1 ? plugin[1] : "";
                Players.Add(link.Player);
                if (!Ready) { Ready = true; BecameReady?.Invoke(); }
                PlayerHello?.Invoke(link.Player);
            }
            else if (parts[0] == "msg" && parts.Length == 3 && link.Player != null && Handlers.TryGetValue(parts[1], out var handler))
                handler(new Message { Channel = parts[1], Payload = parts[2], From = link.Player });
        }

        static void Drop(Link link)
        {
            if (!Links.Remove(link)) return;
            link.Client.Close();
            Players.Remove(link.Player);
            Ready = Links.Any(l => l.Player != null);
        }
    }

    [BepInPlugin("com.belretec.modnet", "ModNet", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        ConfigEntry<string> _host;
        ConfigEntry<int> _port;

        private void Awake()
        {
            ModNetApi.Reset();
            _host = Config.Bind("Network", "Host", "localhost", "The host's address, for a guest; the address a host listens on.");
            _port = Config.Bind("Network", "Port", 7788, "The host's port.");
        }

        private void Update()
        {
            var net = NetworkingManager.Instance;
            var playing = net != null && !net.IsPlayingAsSinglePlayer && GameLogic.instance != null && GameLogic.instance.GameStarted;
            if (playing && !ModNetApi.Running)
            {
                Logger.LogInfo(net.IsServer ? $"hosting on {_host.Value}:{_port.Value}" : $"joining {_host.Value}:{_port.Value}");
                ModNetApi.Start(net.IsServer, _host.Value, _port.Value, Steamworks.SteamClient.Name ?? "Player");
            }
            else if (!playing && ModNetApi.Running) ModNetApi.Stop();
            ModNetApi.Pump();
        }
    }
}
