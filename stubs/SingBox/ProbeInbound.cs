// Stand-in for sing-box's mixed inbound: SOCKS5 with the configured users; CONNECT is relayed directly
// from this process, and a UDP ASSOCIATE is granted for as long as its control connection lives.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SingBoxStandIn;

internal sealed class ProbeInbound
{
    private readonly string _type;
    private readonly string _tag;
    private readonly string _outTag;
    private readonly string _outKind;
    private readonly EngineLog _log;
    private readonly Dictionary<string, string> _users = new(StringComparer.Ordinal);
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    public ProbeInbound(string type, string tag, JsonObject config, string outTag, string outKind, EngineLog log)
    {
        _type = type;
        _tag = tag;
        _outTag = outTag;
        _outKind = outKind;
        _log = log;
        string listen = Program.Str(config, "listen") ?? "127.0.0.1";
        if (!IPAddress.TryParse(listen, out var address))
            throw new ConfigException($"inbounds[{tag}]: listen '{listen}' is not an address");
        int port = config["listen_port"] is JsonValue p && p.TryGetValue(out int v) && v is > 0 and < 65536
            ? v
            : throw new ConfigException($"inbounds[{tag}]: listen_port missing or invalid");
        foreach (var user in config["users"] as JsonArray ?? new JsonArray())
            _users[Program.Str(user, "username") ?? ""] = Program.Str(user, "password") ?? "";
        _listener = new TcpListener(address, port);
        Listen = new IPEndPoint(address, port).ToString();
    }

    public string Listen { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Stop()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private string Prefix(uint id, Stopwatch sw) => $"[{id} {sw.ElapsedMilliseconds}ms]";

    private async Task ServeAsync(TcpClient client)
    {
        uint id = (uint)Random.Shared.Next();
        var sw = Stopwatch.StartNew();
        using var _ = client;
        var stream = client.GetStream();
        _log.Info($"{Prefix(id, sw)} inbound/{_type}[{_tag}]: inbound connection from {client.Client.RemoteEndPoint}");
        try
        {
            // Only SOCKS5 is served: any first byte other than 5 ends the connection with no
            // reply. sing-box's mixed inbound also takes SOCKS4 and HTTP proxy requests on the
            // same port.
            if (stream.ReadByte() == 5)
                await SocksAsync(client, stream, id, sw);
        }
        catch (EndOfStreamException)
        {
            // The client hung up before (or instead of) a request, as the tunnel's start check does.
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException)
        {
            _log.Error($"{Prefix(id, sw)} inbound/{_type}[{_tag}]: {ex.Message}");
        }
    }

    private async Task SocksAsync(TcpClient client, NetworkStream s, uint id, Stopwatch sw)
    {
        byte[] methods = await ReadExactAsync(s, (await ReadExactAsync(s, 1))[0]);
        byte wanted = _users.Count > 0 ? (byte)2 : (byte)0;
        if (!methods.Contains(wanted))
        {
            await s.WriteAsync(new byte[] { 5, 0xFF });
            throw new InvalidDataException("socks5: no acceptable authentication method");
        }
        await s.WriteAsync(new byte[] { 5, wanted });
        if (wanted == 2)
        {
            byte[] ver = await ReadExactAsync(s, 2);
            string user = Encoding.UTF8.GetString(await ReadExactAsync(s, ver[1]));
            string pass = Encoding.UTF8.GetString(await ReadExactAsync(s, (await ReadExactAsync(s, 1))[0]));
            bool ok = _users.TryGetValue(user, out var expected) && expected == pass;
            await s.WriteAsync(new byte[] { 1, ok ? (byte)0 : (byte)1 });
            if (!ok) throw new InvalidDataException("socks5: authentication failed for user " + user);
        }

        byte[] head = await ReadExactAsync(s, 3);
        var (host, port) = await ReadAddressAsync(s);
        if (head[1] == 1)
        {
            _log.Info($"{Prefix(id, sw)} inbound/{_type}[{_tag}]: inbound connection to {host}:{port}");
            // The outbound routed for this inbound appears only in ConnectAsync's log line and
            // takes no part in dialing, where sing-box would dial through that outbound.
            using var upstream = await ConnectAsync(host, port, id, sw);
            await s.WriteAsync(Reply(0, (IPEndPoint)upstream.Client.LocalEndPoint!));
            await PipeAsync(s, upstream.GetStream());
        }
        else if (head[1] == 3)
        {
            var local = (IPEndPoint)client.Client.LocalEndPoint!;
            // The UDP socket is only bound and reported; no datagram is ever read from it or
            // relayed, unlike sing-box, which forwards the associated UDP traffic.
            using var udp = new UdpClient(new IPEndPoint(local.Address, 0));
            _log.Info($"{Prefix(id, sw)} inbound/{_type}[{_tag}]: inbound packet connection from {client.Client.RemoteEndPoint}");
            await s.WriteAsync(Reply(0, (IPEndPoint)udp.Client.LocalEndPoint!));
            // The association lives as long as its control connection.
            await s.CopyToAsync(Stream.Null);
        }
        else
        {
            await s.WriteAsync(Reply(7, new IPEndPoint(IPAddress.Any, 0)));
        }
    }

    private async Task<TcpClient> ConnectAsync(string host, int port, uint id, Stopwatch sw)
    {
        _log.Info($"{Prefix(id, sw)} {_outKind}[{_outTag}]: outbound connection to {host}:{port}");
        var upstream = new TcpClient();
        await upstream.ConnectAsync(host, port);
        return upstream;
    }

    private static async Task PipeAsync(Stream a, Stream b)
    {
        var one = a.CopyToAsync(b);
        var two = b.CopyToAsync(a);
        await Task.WhenAny(one, two);
    }

    private static byte[] Reply(byte code, IPEndPoint bound)
    {
        byte[] addr = bound.Address.MapToIPv4().GetAddressBytes();
        var reply = new byte[] { 5, code, 0, 1 }.Concat(addr).Concat(new byte[2]).ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(reply.Length - 2), (ushort)bound.Port);
        return reply;
    }

    private static async Task<(string Host, int Port)> ReadAddressAsync(Stream s)
    {
        byte atyp = (await ReadExactAsync(s, 1))[0];
        string host = atyp switch
        {
            1 => new IPAddress(await ReadExactAsync(s, 4)).ToString(),
            4 => new IPAddress(await ReadExactAsync(s, 16)).ToString(),
            3 => Encoding.ASCII.GetString(await ReadExactAsync(s, (await ReadExactAsync(s, 1))[0])),
            _ => throw new InvalidDataException($"socks5: address type {atyp}"),
        };
        return (host, BinaryPrimitives.ReadUInt16BigEndian(await ReadExactAsync(s, 2)));
    }

    private static async Task<byte[]> ReadExactAsync(Stream s, int count)
    {
        var buffer = new byte[count];
        await s.ReadExactlyAsync(buffer);
        return buffer;
    }
}
