// Stand-in for WireGuardNT-PInvoke's Adapter (not served): an in-memory WireGuardNT adapter. It loads nothing but
// checks that wireguard.dll is findable the way the loader would, registers a virtual interface with the in-memory
// IP helper, parses wg-quick lines for real and keeps the configuration it is given. No packets are sent, so no
// handshake and no traffic are ever reported.
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Vanara.PInvoke.StandIn;
using static Vanara.PInvoke.IpHlpApi;

namespace WireGuardNT_PInvoke;

public sealed class Adapter : IDisposable
{
    private const int ErrorFileNotFound = 2;
    private const int ErrorInvalidHandle = 6;
    private const int ErrorInvalidParameter = 87;
    private const ulong IfTypePropVirtual = 53;
    private const uint DefaultMtu = 1420;

    private sealed class Device
    {
        public required Guid Guid;
        public required NET_LUID Luid;
        public int Handles;
        public WireGuard.WgConfig? Config;
    }

    private static readonly Dictionary<string, Device> Devices = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _name;
    private readonly string _tunnelType;
    private Device? _device;

    public event EventHandler<WireGuard.WireGuardErrorEventArg>? EventErrorMessage;
    public event EventHandler<WireGuard.WireGuardInfoEventArg>? EventInfoMessage;

    public Adapter(string name, string tunnelType)
    {
        EnsureNativeLibraryLoadable("wireguard.dll");
        _name = name;
        _tunnelType = tunnelType;
    }

    /// <summary>Opens the adapter with this name, creating it (with the requested GUID) when none exists yet.</summary>
    public void Init(ref Guid requestedGuid, out NET_LUID luid)
    {
        lock (Devices)
        {
            if (_device is null)
            {
                if (Devices.TryGetValue(_name, out Device? existing))
                {
                    _device = existing;
                    Info($"Opened existing adapter \"{_name}\" ({existing.Guid:B}).");
                }
                else
                {
                    Error("OpenAdapter Fail: ", ErrorFileNotFound);
                    NET_LUID created = InMemoryIpHelper.AddVirtualInterface(_name, IfTypePropVirtual, DefaultMtu);
                    _device = new Device { Guid = requestedGuid, Luid = created };
                    Devices[_name] = _device;
                    Info($"Created adapter \"{_name}\" ({_tunnelType}, {requestedGuid:B}, LUID {created}).");
                }

                _device.Handles++;
            }

            requestedGuid = _device.Guid;
            luid = _device.Luid;
        }
    }

    /// <summary>
    /// Parses wg-quick lines ([Interface]: PrivateKey, ListenPort, Address, MTU; [Peer]: PublicKey, PresharedKey,
    /// AllowedIPs, Endpoint, PersistentKeepalive); only the values the tunnel reads back are kept. Endpoint host names
    /// are resolved here, so an unresolvable one throws <see cref="SocketException"/>. Anything else wrong is reported
    /// on the error event and returns false.
    /// </summary>
    public bool ParseConfFile(string[] lines, out WireGuard.WgConfig config)
    {
        config = new WireGuard.WgConfig();
        var peers = new List<WireGuard.WGPeer>();
        WireGuard.WGPeer? peer = null;
        string? section = null;
        bool sawInterface = false;

        for (int n = 0; n < lines.Length; n++)
        {
            string line = lines[n];
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash];
            line = line.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim().ToLowerInvariant();
                if (section == "interface")
                {
                    if (sawInterface) return Fail(n, "duplicate [Interface] section");
                    sawInterface = true;
                }
                else if (section == "peer")
                {
                    peer = new WireGuard.WGPeer();
                    peers.Add(peer);
                }
                else
                {
                    return Fail(n, $"unknown section [{section}]");
                }

                continue;
            }

            int eq = line.IndexOf('=');
            if (eq <= 0) return Fail(n, "expected key = value");
            string key = line[..eq].Trim().ToLowerInvariant();
            string value = line[(eq + 1)..].Trim();

            if (section == "interface")
            {
                switch (key)
                {
                    case "privatekey":
                        if (!TryKey(value, out byte[] priv)) return Fail(n, "invalid PrivateKey");
                        config.PrivateKey = priv;
                        break;
                    case "listenport":
                        if (!ushort.TryParse(value, out _)) return Fail(n, "invalid ListenPort");
                        break;
                    case "address":
                        foreach (string part in SplitList(value))
                        {
                            if (!TryNetwork(part, out var net)) return Fail(n, $"invalid Address \"{part}\"");
                            if (config.InterfaceNetwork.Network is null) config.InterfaceNetwork = net;
                        }

                        break;
                    case "mtu":
                        if (!ushort.TryParse(value, out ushort mtu) || mtu < 576) return Fail(n, "invalid MTU");
                        config.InterfaceMtu = mtu;
                        break;
                    default:
                        // Keys that wg-quick itself accepts fail here as unsupported, such as DNS,
                        // Table, FwMark, SaveConfig and the PreUp, PostUp, PreDown and PostDown
                        // hooks.
                        return Fail(n, $"unsupported [Interface] key \"{line[..eq].Trim()}\"");
                }
            }
            else if (section == "peer" && peer is not null)
            {
                switch (key)
                {
                    case "publickey":
                        if (!TryKey(value, out byte[] pub)) return Fail(n, "invalid PublicKey");
                        peer.PublicKey = pub;
                        break;
                    case "presharedkey":
                        if (!TryKey(value, out _)) return Fail(n, "invalid PresharedKey");
                        break;
                    case "allowedips":
                        var allowed = new List<WireGuard.IpNetwork>(peer.AllowedIPs);
                        foreach (string part in SplitList(value))
                        {
                            if (!TryNetwork(part, out var net)) return Fail(n, $"invalid AllowedIPs entry \"{part}\"");
                            allowed.Add(net);
                        }

                        peer.AllowedIPs = allowed.ToArray();
                        break;
                    case "endpoint":
                        if (!TryEndpoint(value)) return Fail(n, $"invalid Endpoint \"{value}\"");
                        break;
                    case "persistentkeepalive":
                        if (!value.Equals("off", StringComparison.OrdinalIgnoreCase) && !ushort.TryParse(value, out _))
                            return Fail(n, "invalid PersistentKeepalive");
                        break;
                    default:
                        return Fail(n, $"unsupported [Peer] key \"{line[..eq].Trim()}\"");
                }
            }
            else
            {
                return Fail(n, "key outside of a section");
            }
        }

        if (!sawInterface || config.PrivateKey.Length == 0) return Fail(-1, "missing [Interface] PrivateKey");
        if (peers.Any(p => p.PublicKey.Length == 0)) return Fail(-1, "a [Peer] has no PublicKey");

        config.Peers = peers.ToArray();
        return true;
    }

    public void SetConfiguration(WireGuard.WgConfig config)
    {
        Device device = RequireDevice();
        if (config.PrivateKey.Length != 32)
            throw new Win32Exception(ErrorInvalidParameter, "WireGuard configuration has no private key.");

        // The driver keeps its own copy; counters start from zero for every peer it is given.
        var stored = config.Copy();
        foreach (var p in stored.Peers)
        {
            // Nothing ever raises these again, so GetConfiguration always reports no handshake and
            // zero bytes, where the WireGuardNT driver updates them as the tunnel runs.
            p.LastHandshake = default;
            p.TxBytes = 0;
            p.RxBytes = 0;
        }

        lock (Devices) device.Config = stored;
        Info($"Configuration set: {stored.Peers.Length} peer(s).");
        foreach (var p in stored.Peers)
            Info($"Peer {Convert.ToBase64String(p.PublicKey)[..8]}…, allowed IPs {string.Join(", ", p.AllowedIPs)}.");
    }

    public WireGuard.WgConfig GetConfiguration()
    {
        Device device = RequireDevice();
        lock (Devices) return device.Config?.Copy() ?? new WireGuard.WgConfig();
    }

    public bool SetStateUp() => SetState(true);

    public bool SetStateDown() => SetState(false);

    public void Dispose()
    {
        lock (Devices)
        {
            if (_device is null) return;
            Device device = _device;
            _device = null;
            if (--device.Handles > 0) return;
            Devices.Remove(_name);
            InMemoryIpHelper.RemoveInterface(device.Luid);
        }

        Info($"Adapter \"{_name}\" removed.");
    }

    private bool SetState(bool up)
    {
        Device? device;
        lock (Devices) device = _device;
        if (device is null)
        {
            Marshal.SetLastPInvokeError(ErrorInvalidHandle);
            return false;
        }

        // State is only logged and nothing about the in-memory interface changes, so GetIfEntry2
        // reports the same after up as after down.
        Info(up ? "Interface up." : "Interface down.");
        return true;
    }

    private Device RequireDevice()
    {
        lock (Devices) return _device ?? throw new Win32Exception(ErrorInvalidHandle, "The adapter is not open (Init was not called or it was disposed).");
    }

    private bool Fail(int lineIndex, string what)
    {
        Error(lineIndex >= 0 ? $"Configuration line {lineIndex + 1}: {what}" : $"Configuration: {what}", ErrorInvalidParameter);
        return false;
    }

    private void Info(string message) => EventInfoMessage?.Invoke(this, new WireGuard.WireGuardInfoEventArg(message));

    private void Error(string message, int win32) => EventErrorMessage?.Invoke(this, new WireGuard.WireGuardErrorEventArg(message, win32));

    private static IEnumerable<string> SplitList(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool TryKey(string value, out byte[] key)
    {
        key = Array.Empty<byte>();
        var buffer = new byte[33];
        if (!Convert.TryFromBase64String(value, buffer, out int written) || written != 32) return false;
        key = buffer[..32];
        return true;
    }

    private static bool TryNetwork(string text, out WireGuard.IpNetwork network)
    {
        network = default;
        string[] parts = text.Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out IPAddress? address)) return false;
        int max = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        int cidr = max;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out cidr) || cidr < 0 || cidr > max)) return false;
        network = new WireGuard.IpNetwork(address, (byte)cidr);
        return true;
    }

    private static bool TryEndpoint(string text)
    {
        int colon = text.LastIndexOf(':');
        if (colon <= 0 || !ushort.TryParse(text[(colon + 1)..], out ushort port) || port == 0) return false;
        string host = text[..colon];
        if (host.StartsWith('[') && host.EndsWith(']')) host = host[1..^1];
        // Throws SocketException when the name does not resolve.
        if (!IPAddress.TryParse(host, out _) && Dns.GetHostAddresses(host).Length == 0)
            throw new SocketException((int)SocketError.HostNotFound);
        return true;
    }

    /// <summary>
    /// Finds the library the way LoadLibrary would for a bare name (program folder, then PATH) and rejects an image
    /// built for another machine, so a missing or wrong-architecture DLL fails here as it would with the driver.
    /// </summary>
    private static void EnsureNativeLibraryLoadable(string fileName)
    {
        // Only the program folder and PATH are searched. LoadLibrary also looks in the system
        // folders and the current directory, so a DLL found only there fails here.
        IEnumerable<string> dirs = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        string? path = dirs.Select(d => Path.Combine(d, fileName)).FirstOrDefault(File.Exists)
                       ?? throw new DllNotFoundException($"Unable to load DLL '{fileName}' or one of its dependencies: not found on the program folder or PATH.");

        using var fs = File.OpenRead(path);
        var header = new byte[0x40];
        if (fs.Read(header) != header.Length || header[0] != 'M' || header[1] != 'Z')
            throw new BadImageFormatException($"'{path}' is not a PE image.");
        fs.Position = BitConverter.ToInt32(header, 0x3C);
        var pe = new byte[6];
        if (fs.Read(pe) != pe.Length || pe[0] != 'P' || pe[1] != 'E' || pe[2] != 0 || pe[3] != 0)
            throw new BadImageFormatException($"'{path}' has no PE signature.");
        ushort machine = BitConverter.ToUInt16(pe, 4);
        // Only an AMD64 image passes, whatever the process architecture, while the real loader
        // wants an image that matches the process, such as ARM64 in an ARM64 process.
        if (machine != 0x8664)
            throw new BadImageFormatException($"'{path}' is built for machine 0x{machine:X4}, not AMD64.");
    }
}
