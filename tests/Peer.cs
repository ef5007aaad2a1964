using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

/// <summary>The other player of a multiplayer game, played by the test over ModNet's wire on loopback.</summary>
sealed class Peer : IDisposable
{
    TcpListener _listener;
    TcpClient _client;
    StreamWriter _out;
    readonly ConcurrentQueue<string> _in = new ConcurrentQueue<string>();
    readonly List<string> _heard = new List<string>();

    /// <summary>A guest that joins the plugin's host.</summary>
    public static Peer Join(int port)
    {
        var peer = new Peer();
        peer.Attach(new TcpClient("localhost", port));
        return peer;
    }

    /// <summary>A host that the plugin's guest joins; it takes the guest once it connects.</summary>
    public static Peer Host(int port)
    {
        var peer = new Peer { _listener = new TcpListener(IPAddress.Loopback, port) };
        peer._listener.Start();
        return peer;
    }

    public void AwaitGuest() => TestGame.Until(() =>
    {
        if (_client == null && _listener.Pending()) Attach(_listener.AcceptTcpClient());
        return _client != null;
    });

    void Attach(TcpClient client)
    {
        _client = client;
        _out = new StreamWriter(client.GetStream()) { AutoFlush = true };
        var reader = new StreamReader(client.GetStream());
        new Thread(() => { try { for (string line; (line = reader.ReadLine()) != null;) _in.Enqueue(line); } catch (IOException) { } }) { IsBackground = true }.Start();
    }

    public void Hello(string name, string plugins) => _out.WriteLine($"hello\t{name}\t{plugins}");

    public void Send(string payload) => _out.WriteLine("msg\twavedefense\t" + payload);

    /// <summary>Frames until a Wave Defense message that starts so has come; its payload.</summary>
    public string Await(string start)
    {
        string found = null;
        TestGame.Until(() =>
        {
            while (_in.TryDequeue(out var line)) _heard.Add(line);
            found = _heard.FirstOrDefault(l => l.StartsWith("msg\twavedefense\t" + start));
            return found != null;
        });
        _heard.Remove(found);
        return found.Substring("msg\twavedefense\t".Length);
    }

    public void Dispose()
    {
        _client?.Close();
        _listener?.Stop();
    }
}
