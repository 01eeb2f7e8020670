// Stand-in for sing-box's mixed/socks/http inbound: SOCKS5 (CONNECT, UDP ASSOCIATE) and HTTP proxying
// with the configured users, relayed directly from this process.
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
            int first = stream.ReadByte();
            if (first == 5 && _type != "http")
                await SocksAsync(client, stream, id, sw);
            else if (first > 0 && _type != "socks")
                await HttpAsync(stream, (byte)first, id, sw);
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
            using var upstream = await ConnectAsync(host, port, id, sw);
            await s.WriteAsync(Reply(0, (IPEndPoint)upstream.Client.LocalEndPoint!));
            await PipeAsync(s, upstream.GetStream());
        }
        else if (head[1] == 3)
        {
            var local = (IPEndPoint)client.Client.LocalEndPoint!;
            using var udp = new UdpClient(new IPEndPoint(local.Address, 0));
            _log.Info($"{Prefix(id, sw)} inbound/{_type}[{_tag}]: inbound packet connection from {client.Client.RemoteEndPoint}");
            await s.WriteAsync(Reply(0, (IPEndPoint)udp.Client.LocalEndPoint!));
            using var done = new CancellationTokenSource();
            var relay = RelayUdpAsync(udp, id, sw, done.Token);
            // The association lives as long as its control connection.
            await s.CopyToAsync(Stream.Null);
            done.Cancel();
            await relay;
        }
        else
        {
            await s.WriteAsync(Reply(7, new IPEndPoint(IPAddress.Any, 0)));
        }
    }

    private async Task RelayUdpAsync(UdpClient udp, uint id, Stopwatch sw, CancellationToken ct)
    {
        IPEndPoint? clientEp = null;
        bool logged = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var r = await udp.ReceiveAsync(ct);
                if (clientEp is null || r.RemoteEndPoint.Equals(clientEp))
                {
                    clientEp = r.RemoteEndPoint;
                    var ms = new MemoryStream(r.Buffer, 3, r.Buffer.Length - 3);
                    if (r.Buffer.Length < 4 || r.Buffer[2] != 0) continue;     // fragments are not supported
                    var (host, port) = await ReadAddressAsync(ms);
                    var target = new IPEndPoint((await Dns.GetHostAddressesAsync(host, ct))[0], port);
                    if (!logged)
                    {
                        logged = true;
                        _log.Info($"{Prefix(id, sw)} {_outKind}[{_outTag}]: outbound packet connection to {host}:{port}");
                    }
                    await udp.SendAsync(r.Buffer.AsMemory(3 + (int)ms.Position), target, ct);
                }
                else
                {
                    // A reply datagram carries the same RSV/FRAG/address header, naming its source.
                    byte[] header = Reply(0, r.RemoteEndPoint);
                    header[0] = 0;
                    await udp.SendAsync(header.Concat(r.Buffer).ToArray(), clientEp, ct);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task HttpAsync(NetworkStream s, byte first, uint id, Stopwatch sw)
    {
        var headerBytes = new List<byte> { first };
        while (headerBytes.Count < 4 || !(headerBytes[^4] == '\r' && headerBytes[^3] == '\n' && headerBytes[^2] == '\r' && headerBytes[^1] == '\n'))
        {
            int b = s.ReadByte();
            if (b < 0 || headerBytes.Count > 64 * 1024) throw new InvalidDataException("http: truncated request head");
            headerBytes.Add((byte)b);
        }
        var lines = Encoding.ASCII.GetString(headerBytes.ToArray()).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3) throw new InvalidDataException("http: bad request line");

        if (_users.Count > 0)
        {
            string? auth = lines.FirstOrDefault(l => l.StartsWith("Proxy-Authorization: Basic ", StringComparison.OrdinalIgnoreCase));
            string decoded = "";
            try { decoded = auth is null ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(auth[27..].Trim())); }
            catch (FormatException) { }
            int colon = decoded.IndexOf(':');
            if (colon < 0 || !_users.TryGetValue(decoded[..colon], out var pw) || pw != decoded[(colon + 1)..])
            {
                await s.WriteAsync(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"sing-box\"\r\nContent-Length: 0\r\n\r\n"));
                throw new InvalidDataException("http: authentication failed");
            }
        }

        if (requestLine[0] == "CONNECT")
        {
            int colon = requestLine[1].LastIndexOf(':');
            string host = requestLine[1][..colon].Trim('[', ']');
            int port = int.Parse(requestLine[1][(colon + 1)..]);
            _log.Info($"{Prefix(id, sw)} inbound/{_type}[{_tag}]: inbound connection to {host}:{port}");
            using var upstream = await ConnectAsync(host, port, id, sw);
            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            await PipeAsync(s, upstream.GetStream());
            return;
        }

        var uri = new Uri(requestLine[1]);
        _log.Info($"{Prefix(id, sw)} inbound/{_type}[{_tag}]: inbound connection to {uri.Host}:{uri.Port}");
        using var origin = await ConnectAsync(uri.IdnHost, uri.Port, id, sw);
        var rewritten = new StringBuilder($"{requestLine[0]} {uri.PathAndQuery} {requestLine[2]}\r\n");
        foreach (var line in lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)))
            rewritten.Append(line).Append("\r\n");
        rewritten.Append("\r\n");
        var os = origin.GetStream();
        await os.WriteAsync(Encoding.ASCII.GetBytes(rewritten.ToString()));
        await PipeAsync(s, os);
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
