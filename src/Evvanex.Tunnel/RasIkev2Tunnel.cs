/*
 * Brings up and tears down a Windows RAS IKEv2 connection. StartAsync runs three phases in a fixed
 * order: Prepare writes or repairs the phonebook entry, stores the EAP credentials, trusts the
 * server certificate, pins the server addresses to the uplink and installs a pre-dial WFP session;
 * DialAsync dials and polls until connected; Commit checks the inner address, adds the tunnel
 * routes and swaps in the final WFP session bound to the RAS interface. Instance state is shared
 * under _gate, and Stop empties it and undoes each piece. With keepKillSwitch, the WFP session is
 * parked and the entry is left in a static handover slot that ReleaseHandedOverEntry deletes
 * later.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Evvanex.Core.Routing;
using Vanara.PInvoke;
using static Vanara.PInvoke.IpHlpApi;

namespace Evvanex.Tunnel;

/// <summary>
/// IKEv2 (EAP-MSCHAPv2) over the Windows RAS client. The tunnel is one phonebook entry in the
/// all-users phonebook, dialled with RasDial; routing and the kill switch are ours, not RAS's: the
/// entry does not take the default gateway, the server's addresses are pinned to the physical
/// uplink, and the rest is routed into the RAS interface with the same LAN bypass as the
/// WireGuard slot.
/// </summary>
public sealed class RasIkev2Tunnel : IDisposable
{
    /// <summary>
    /// The entry name is also the key for the stored EAP credentials and for the handover slot, so
    /// every instance shares one entry in the all-users phonebook.
    /// </summary>
    public const string EntryName = "EvvaNex VPN (IKEv2)";

    /// <summary>
    /// The only result GetAssignedIpv4 accepts from its size query; any other code, even 0, is
    /// treated as failure.
    /// </summary>
    private const uint ErrorBufferTooSmall = 603;
    /// <summary>
    /// Compared with rasconnstate in IsUp and in the dial loop; no other state counts as up.
    /// </summary>
    private const int RasConnStateConnected = 0x2000;
    /// <summary>
    /// Used as the dwSize field, the byte buffer length and the size passed to
    /// RasSetEntryProperties; the three must match.
    /// </summary>
    private const int RasEntrySize = 6724;
    /// <summary>
    /// Protocol number for the UDP 500 and 4500 permits Spec builds for each server address.
    /// </summary>
    private const byte IpProtoUdp = 17;

    // MS-CHAPv2 inside EAP, the method the entry's dwCustomAuthKey (26) names.
    private const string MsChapV2EapConfigXml =
        "<EapHostConfig xmlns=\"http://www.microsoft.com/provisioning/EapHostConfig\">" +
        "<EapMethod><Type xmlns=\"http://www.microsoft.com/provisioning/EapCommon\">26</Type>" +
        "<VendorId xmlns=\"http://www.microsoft.com/provisioning/EapCommon\">0</VendorId>" +
        "<VendorType xmlns=\"http://www.microsoft.com/provisioning/EapCommon\">0</VendorType>" +
        "<AuthorId xmlns=\"http://www.microsoft.com/provisioning/EapCommon\">0</AuthorId></EapMethod>" +
        "<Config xmlns=\"http://www.microsoft.com/provisioning/EapHostConfig\">" +
        "<Eap xmlns=\"http://www.microsoft.com/provisioning/BaseEapConnectionPropertiesV1\"><Type>26</Type>" +
        "<EapType xmlns=\"http://www.microsoft.com/provisioning/MsChapV2ConnectionPropertiesV1\">" +
        "<UseWinLogonCredentials>false</UseWinLogonCredentials></EapType></Eap></Config></EapHostConfig>";

    /// <summary>
    /// Static, so it guards the handover slot across all instances, separately from each instance's
    /// _gate.
    /// </summary>
    private static readonly object HandoverGate = new();
    /// <summary>
    /// Holds at most one entry: Stop with keepKillSwitch overwrites it, Commit clears it when the
    /// same entry is reused, and ReleaseHandedOverEntry consumes it.
    /// </summary>
    private static (string Phonebook, string Entry)? _handedOverEntry;

    // RasDial needs a notifier to run asynchronously; progress is read with RasGetConnectStatus.
    private static readonly RasDialFunc DialNotifier = (_, _, _) => { };

    /// <summary>
    /// Guards the fields below; Stop and Commit read them under it and make most native calls
    /// outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Only rows whose creation succeeded are recorded, so Stop deletes only routes this instance
    /// added.
    /// </summary>
    private readonly List<MIB_IPFORWARD_ROW2> _addedRoutes = new();
    /// <summary>
    /// Zero means no connection. It is set straight after RasDial, even when RasDial fails, so Stop
    /// can still hang up.
    /// </summary>
    private IntPtr _hConn;
    /// <summary>
    /// Non-null means Stop must scrub the credentials and delete or hand over the entry.
    /// </summary>
    private string? _phonebook;
    /// <summary>
    /// Holds the pre-dial session until Commit replaces it with the final one.
    /// </summary>
    private EvvanexWfpSession? _wfp;
    /// <summary>
    /// Set only when this instance added the certificate to the root store, so Stop never removes
    /// one that was already there.
    /// </summary>
    private X509Certificate2? _trustedByUs;
    private string? _assignedInnerIpv4;

    /// <summary>
    /// Called through Diag, which swallows any exception the handler throws.
    /// </summary>
    public Action<string>? Log { get; set; }

    /// <summary>The inner IPv4 RAS reported for the connection; null until connected.</summary>
    public string? AssignedInnerIpv4
    {
        // Read under _gate because Commit writes it and Stop clears it on other threads.
        get { lock (_gate) return _assignedInnerIpv4; }
    }

    /// <summary>True where the RAS client library with RasDial is present.</summary>
    public static bool IsAvailable()
    {
        // Loads the library only to probe it; the handle is freed in both outcomes.
        if (!NativeLibrary.TryLoad("rasapi32.dll", out IntPtr lib))
            return false;
        try { return NativeLibrary.TryGetExport(lib, "RasDialW", out _); }
        finally { NativeLibrary.Free(lib); }
    }

    /// <summary>
    /// Deletes the phonebook entry a stopped tunnel left in place for a handover, once the next
    /// tunnel is up. Runs on every kill-switch release; with nothing handed over it does nothing.
    /// </summary>
    public static void ReleaseHandedOverEntry()
    {
        (string Phonebook, string Entry)? entry;
        // Taking and clearing the slot in one locked step means two concurrent callers cannot both
        // delete the entry.
        lock (HandoverGate)
        {
            entry = _handedOverEntry;
            _handedOverEntry = null;
        }

        // No entry handed over: nothing to scrub or delete.
        if (entry is not { } e) return;
        // Credentials are scrubbed before the entry goes. The delete's return code is ignored, and
        // only missing-library errors are swallowed.
        EapUserCredentials.ScrubQuiet(e.Entry, e.Phonebook);
        try { RasDeleteEntry(e.Phonebook, e.Entry); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    public bool IsUp
    {
        get
        {
            lock (_gate)
            {
                // Up needs a live handle, a readable status, the connected state and no error
                // code; a handle RAS has dropped fails the status read.
                return _hConn != IntPtr.Zero && TryGetConnectStatus(_hConn, out var status)
                       && status.rasconnstate == RasConnStateConnected && status.dwError == 0;
            }
        }
    }

    public bool TryGetTraffic(out ulong txBytes, out ulong rxBytes)
    {
        txBytes = 0;
        rxBytes = 0;
        lock (_gate)
        {
            // Not started or already stopped: both counters stay 0.
            if (_hConn == IntPtr.Zero) return false;
            var stats = new RAS_STATS { dwSize = Marshal.SizeOf<RAS_STATS>() };
            // A non-zero RAS result returns false, leaving both counters at 0.
            if (RasGetConnectionStatistics(_hConn, ref stats) != 0) return false;
            // Widened from the 32-bit fields of RAS_STATS.
            txBytes = stats.dwBytesXmited;
            rxBytes = stats.dwBytesRcved;
            return true;
        }
    }

    public async Task StartAsync(Ikev2StartParams p, CancellationToken cancellationToken)
    {
        // Any earlier connection of this instance is torn down without parking its kill switch.
        Stop(keepKillSwitch: false);
        string phonebook = RasPhonebook.AllUserPhonebookPath;
        try
        {
            // Prepare makes blocking native calls, so it runs on the thread pool. The token only
            // keeps it from starting; it does not interrupt it.
            await Task.Run(() => Prepare(p, phonebook), cancellationToken).ConfigureAwait(false);
            await DialAsync(p, phonebook, cancellationToken).ConfigureAwait(false);
            Commit(p, cancellationToken);
        }
        catch
        {
            // Any failure, cancellation included, undoes every completed step, then the exception
            // is rethrown.
            Stop(keepKillSwitch: false);
            throw;
        }
    }

    /// <summary>Entry, credentials, trust, the uplink pins and the first kill-switch session: all before the dial.</summary>
    private void Prepare(Ikev2StartParams p, string phonebook)
    {
        // The all-users phonebook's folder may not exist yet; the path is assumed to have a
        // directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(phonebook)!);
        // Recorded before the entry is written, so a failure later in Prepare still lets Stop
        // remove the entry.
        lock (_gate) _phonebook = phonebook;

        // TrySetServerAddress overwrites this through its out parameter; the initial text is only
        // there so the variable is assigned.
        string failure = "no entry yet";
        // When the entry may exist, changing its server address in place is tried first.
        bool present = RasPhonebook.MayContain(phonebook, EntryName);
        if (present && RasPhonebook.TrySetServerAddress(phonebook, EntryName, p.ServerAddress, out failure))
        {
            Diag($"[IKE] Phonebook entry repaired for {p.ServerAddress}.");
        }
        else
        {
            // An entry that exists but cannot be repaired is deleted, so CreateEntry writes a
            // fresh one.
            if (present)
            {
                Diag($"[IKE] Phonebook entry not repairable ({failure}); recreating it.");
                RasDeleteEntry(phonebook, EntryName);
            }

            // Throws when RasSetEntryProperties fails, which ends Prepare before credentials or
            // routes are set up.
            CreateEntry(phonebook, p);
            Diag($"[IKE] Phonebook entry created for {p.ServerAddress}.");
        }

        // The password reaches RAS here as the entry's EAP user data, and again in RASDIALPARAMS
        // for the dial.
        EapUserCredentials.Store(EntryName, MsChapV2EapConfigXml, p.Username, p.Password, phonebook);
        // Does nothing when the lease carries no certificate.
        TrustServerCertificate(p.ServerCertificatePem);

        // Pin the server off the tunnel before the tunnel routes exist: IKE and ESP must keep using
        // the physical uplink once 0/1 and 128/1 point into the RAS interface.
        if (TryGetUplink(out NET_LUID uplink, out IPAddress gateway))
        {
            // Only IPv4 server addresses are pinned; IPv6 ones get neither a route nor a
            // kill-switch permit.
            foreach (IPAddress ip in p.ResolvedServerIps.Where(a => a.AddressFamily == AddressFamily.InterNetwork))
            {
                Win32Error r = AddIpv4Route(uplink, new Ipv4Cidr(ToUInt32(ip), 32), gateway);
                // A failed pin is logged, not fatal; the dial still goes ahead.
                if (r.Failed) Diag($"[IKE] Server pin {ip}/32 failed: {r}");
            }
        }
        else
        {
            // Without a pin, IKE traffic follows whatever routes exist at dial time.
            Diag("[IKE] No uplink with an IPv4 gateway found; server addresses not pinned.");
        }

        // Our own session before the dial: a parked kill switch from the previous tunnel would
        // otherwise swallow IKE, and the name lookup RAS makes for the entry's server address.
        var wfp = EvvanexWfpSession.TryInstall(Spec(p, 0, p.UplinkDnsServers), Diag);
        // TryInstall may return null; the dial still goes ahead without a session of our own.
        lock (_gate) _wfp = wfp;
    }

    /// <summary>
    /// A tunnel LUID of 0 is used before the dial, when there is no RAS interface yet. Uplink DNS
    /// is permitted only in the pre-dial session, and Commit passes null. Each IPv4 server address
    /// gets two UDP permits, so two addresses give four.
    /// </summary>
    private static WfpInstallSpec Spec(Ikev2StartParams p, ulong tunnelLuid, IReadOnlyList<IPAddress>? uplinkDns) => new()
    {
        TunnelLuidValue = tunnelLuid,
        VpnDnsServers = p.DnsServers,
        TransientUplinkDnsServers = uplinkDns,
        AllowLan = p.AllowLan,
        EndpointPermits = p.ResolvedServerIps
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .SelectMany(a => new[]
            {
                new WfpEndpointPermit(a, IpProtoUdp, 500),
                new WfpEndpointPermit(a, IpProtoUdp, 4500),
            })
            .ToArray(),
    };

    private async Task DialAsync(Ikev2StartParams p, string phonebook, CancellationToken cancellationToken)
    {
        var dial = new RASDIALPARAMS
        {
            dwSize = Marshal.SizeOf<RASDIALPARAMS>(),
            szEntryName = EntryName,
            szPhoneNumber = "",
            szCallbackNumber = "",
            szUserName = p.Username,
            szPassword = p.Password,
            szDomain = "",
        };

        // Notifier type 0 with the no-op callback makes RasDial return at once; the state is then
        // polled below.
        uint error = RasDial(IntPtr.Zero, phonebook, ref dial, 0, DialNotifier, out IntPtr hConn);
        // The struct's copy of the password is blanked once RasDial has it.
        dial.szPassword = "";
        // Stored before the error check, so when StartAsync's catch calls Stop it hangs up a
        // handle that RasDial returned alongside an error.
        lock (_gate) _hConn = hConn;
        if (error != 0)
            throw new InvalidOperationException($"RasDial failed: {DescribeRasError(error)}");

        Diag($"[IKE] Dialling {p.ServerAddress}...");
        while (true)
        {
            // Cancelling logs and throws; StartAsync's catch then hangs up through Stop.
            if (cancellationToken.IsCancellationRequested)
            {
                Diag("[IKE] Dial cancelled; hanging up.");
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The handle becomes unreadable when RAS drops the connection mid-dial.
            if (!TryGetConnectStatus(hConn, out var status))
                throw new InvalidOperationException("The IKEv2 connection disappeared while dialling.");
            // A non-zero dwError ends the dial even when the state has not changed.
            if (status.dwError != 0)
                throw new InvalidOperationException($"IKEv2 connection failed: {DescribeRasError((uint)status.dwError)}");
            if (status.rasconnstate == RasConnStateConnected)
                break;

            // The delay itself cannot be cancelled, so cancellation is seen within about 200 ms,
            // on the next pass.
            await Task.Delay(200, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Address check, tunnel routes, the final kill switch on the RAS interface, then the handover release.</summary>
    private void Commit(Ikev2StartParams p, CancellationToken cancellationToken)
    {
        IntPtr hConn;
        // Read once; Stop on another thread may clear the field.
        lock (_gate) hConn = _hConn;

        // Throws unless RAS reports an IKEv2 projection with a successfully negotiated IPv4
        // address.
        IPAddress inner = GetAssignedIpv4(hConn);
        // An empty expectation skips the check. A non-empty one that does not parse fails just
        // like a mismatch.
        if (!string.IsNullOrEmpty(p.ExpectedVpnIp)
            && (!IPAddress.TryParse(p.ExpectedVpnIp, out var expected) || !expected.Equals(inner)))
        {
            throw new InvalidOperationException(
                $"The IKEv2 server assigned {inner}, but the lease expects {p.ExpectedVpnIp}.");
        }

        // Recorded before the routes are added, so AssignedInnerIpv4 is visible even if a later
        // step throws and Stop clears it.
        lock (_gate) _assignedInnerIpv4 = inner.ToString();
        Diag($"[IKE] Connected; inner address {inner}.");
        // Cancellation is checked once more here, before any tunnel route exists.
        cancellationToken.ThrowIfCancellationRequested();

        // The RAS interface is found by the address it carries, not by name.
        NET_LUID luid = InterfaceLuidOf(inner)
            ?? throw new InvalidOperationException($"No network interface carries the IKEv2 address {inner}.");

        var dnsForRouting = p.DnsServers.Where(a => a.AddressFamily == AddressFamily.InterNetwork);
        IReadOnlyList<Ipv4Cidr> routes = Ipv4LanBypassRoutes.BuildTunnelRoutes(
            new[] { new Ipv4Cidr(0, 0) }, dnsForRouting);
        foreach (Ipv4Cidr route in routes)
        {
            // With no next hop, each route is on-link on the RAS interface.
            Win32Error r = AddIpv4Route(luid, route, null);
            // Failed routes are logged and skipped; Commit continues.
            if (r.Failed) Diag($"[IKE] CreateIpForwardEntry2 {route} failed: {r}");
        }

        Diag($"[IKE] {routes.Count} tunnel route(s); 10/8, 172.16/12, 192.168/16, 169.254/16, 224/4 stay on the physical interface.");

        // The final session names the RAS interface's LUID and no uplink DNS servers.
        var final = EvvanexWfpSession.TryInstall(Spec(p, luid.Value, null), Diag);
        lock (_gate)
        {
            // Only a successful install replaces the pre-dial session; otherwise the pre-dial
            // session, with its uplink DNS permits, stays in force.
            if (final is not null)
            {
                _wfp?.Dispose();
                _wfp = final;
            }
        }

        // Our own entry is in use again: the release below must not delete it.
        lock (HandoverGate)
        {
            // Matches on both entry name and phonebook.
            if (_handedOverEntry is { } e && e.Entry == EntryName && e.Phonebook == _phonebook)
                _handedOverEntry = null;
        }

        // With no kill switch of our own installed, the parked one stays.
        if (_wfp is not null) KillSwitchHandover.DisposeParked();
    }

    public void Stop(bool keepKillSwitch)
    {
        IntPtr hConn;
        EvvanexWfpSession? wfp;
        string? phonebook;
        X509Certificate2? trusted;
        MIB_IPFORWARD_ROW2[] routes;
        // Every field is taken and cleared in one locked step, so a second or concurrent Stop
        // finds nothing left to undo.
        lock (_gate)
        {
            hConn = _hConn;
            wfp = _wfp;
            phonebook = _phonebook;
            trusted = _trustedByUs;
            routes = _addedRoutes.ToArray();
            _hConn = IntPtr.Zero;
            _wfp = null;
            _phonebook = null;
            _trustedByUs = null;
            _assignedInnerIpv4 = null;
            _addedRoutes.Clear();
        }

        // The connection goes down before its routes and entry are removed.
        if (hConn != IntPtr.Zero)
            HangUp(hConn);

        // Routes are deleted in reverse order of creation, so the tunnel routes from Commit go
        // before the server pins from Prepare; deletion results are ignored.
        foreach (var route in Enumerable.Reverse(routes))
        {
            var row = route;
            DeleteIpForwardEntry2(ref row);
        }

        if (phonebook is not null)
        {
            // Credentials are scrubbed in both branches; only the entry itself may stay for a
            // handover.
            EapUserCredentials.ScrubQuiet(EntryName, phonebook);
            if (keepKillSwitch)
            {
                // Overwrites any entry still waiting in the slot.
                lock (HandoverGate) _handedOverEntry = (phonebook, EntryName);
            }
            else
            {
                RasDeleteEntry(phonebook, EntryName);
            }
        }

        if (trusted is not null)
            UntrustServerCertificate(trusted);

        // Parking keeps the kill switch for the next tunnel, and Commit disposes it once that
        // tunnel's own session is in place. Without keepKillSwitch, or with no session, nothing
        // stays.
        if (keepKillSwitch && wfp is not null)
            KillSwitchHandover.Park(wfp);
        else
            wfp?.Dispose();
    }

    /// <summary>
    /// Disposing never keeps the kill switch or the entry.
    /// </summary>
    public void Dispose() => Stop(keepKillSwitch: false);

    private void Diag(string message)
    {
        // Logging must not turn a teardown into a failure.
        try { Log?.Invoke(message); } catch { /* diagnostics-only */ }
    }

    private void HangUp(IntPtr hConn)
    {
        // The hang-up result is ignored, and the wait below runs anyway.
        RasHangUp(hConn);
        // RAS finishes the hang-up asynchronously; the handle stays valid until it has.
        for (int i = 0; i < 30 && TryGetConnectStatus(hConn, out _); i++)
            Thread.Sleep(100);
        Diag("[IKE] Hung up.");
    }

    /// <summary>
    /// dwSize must be set to the managed struct size before the call.
    /// </summary>
    private static bool TryGetConnectStatus(IntPtr hConn, out RASCONNSTATUS status)
    {
        status = new RASCONNSTATUS { dwSize = Marshal.SizeOf<RASCONNSTATUS>() };
        // ERROR_INVALID_HANDLE once RAS has dropped the connection.
        return RasGetConnectStatus(hConn, ref status) == 0;
    }

    /// <summary>
    /// Uses the usual two-call pattern: first a size query with no buffer, then the real call.
    /// </summary>
    private static IPAddress GetAssignedIpv4(IntPtr hConn)
    {
        uint size = 0;
        uint error = RasGetProjectionInfoEx(hConn, IntPtr.Zero, ref size);
        // A zero size would leave nothing to read, so it fails like an unexpected error.
        if (error != ErrorBufferTooSmall || size == 0)
            throw new InvalidOperationException($"RasGetProjectionInfoEx size query: {DescribeRasError(error)}");

        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // The buffer is zeroed so that fields RAS does not write read as 0.
            Marshal.Copy(new byte[size], 0, buffer, (int)size);
            // The version is written at offset 0 before the call.
            Marshal.WriteInt32(buffer, 0, RasApiVersion61);
            error = RasGetProjectionInfoEx(hConn, buffer, ref size);
            if (error != 0)
                throw new InvalidOperationException($"RasGetProjectionInfoEx: {DescribeRasError(error)}");

            // The projection type sits at offset 4, just after the version.
            int type = Marshal.ReadInt32(buffer, 4);
            if (type != ProjectionInfoTypeIkev2)
                throw new InvalidOperationException($"The connection is not IKEv2 (projection type {type}).");

            // RAS_PROJECTION_INFO: version, type, then the 8-aligned union; RASIKEV2_PROJECTION_INFO
            // starts with dwIPv4NegotiationError followed by the IPv4 address.
            int negotiationError = Marshal.ReadInt32(buffer, 8);
            // A non-zero value means IPv4 was not negotiated, so there is no address to read.
            if (negotiationError != 0)
                throw new InvalidOperationException($"IPv4 negotiation failed: {DescribeRasError((uint)negotiationError)}");
            byte[] addr = new byte[4];
            // The four address bytes at offset 12 are in network order, as the IPAddress
            // constructor takes them.
            Marshal.Copy(buffer + 12, addr, 0, 4);
            return new IPAddress(addr);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Written as the first field of the projection buffer.
    /// </summary>
    private const int RasApiVersion61 = 4;
    /// <summary>
    /// Any other projection type makes GetAssignedIpv4 throw.
    /// </summary>
    private const int ProjectionInfoTypeIkev2 = 2;

    /// <summary>Writes a new IKEv2-only, EAP-MSCHAPv2 VPN entry that leaves the default gateway alone.</summary>
    private static void CreateEntry(string phonebook, Ikev2StartParams p)
    {
        const int RaseoSpecificNameServers = 0x4, RaseoRequireDataEncryption = 0x1000, RaseoRequireEap = 0x20000;
        const int Raseo2DontNegotiateMultilink = 0x4, Raseo2DisableNbtOverIp = 0x40, Raseo2DisableClassBasedStaticRoute = 0x80000;
        const int RasnpIp = 0x4, RasfpPpp = 1, RasetVpn = 2, EtRequire = 1, EapTypeMschapV2 = 26, VsIkev2Only = 7;

        // At most two IPv4 DNS servers fit the entry: a primary and an alternate.
        var dns = p.DnsServers.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Take(2).ToArray();
        var buffer = new byte[RasEntrySize];
        // Writes a 32-bit value in the machine's byte order at the given offset.
        void Int(int offset, int value) => BitConverter.TryWriteBytes(buffer.AsSpan(offset), value);
        void Text(int offset, int chars, string value)
        {
            // Values must be shorter than the field so the zeroed buffer supplies the terminator;
            // a 129-character field takes at most 128.
            if (value.Length >= chars) throw new ArgumentException($"'{value}' does not fit the phonebook entry.");
            Encoding.Unicode.GetBytes(value, 0, value.Length, buffer, offset);
        }

        // RASENTRYW (Windows 8 and later layout, 6724 bytes) — the offsets RasPhonebook reads.
        Int(0, RasEntrySize);
        // Specific name servers are switched on only when at least one IPv4 DNS server is given.
        Int(4, RaseoRequireDataEncryption | RaseoRequireEap | (dns.Length > 0 ? RaseoSpecificNameServers : 0));
        Text(38, 129, p.ServerAddress);                       // szLocalPhoneNumber
        // Address bytes are copied in network order.
        if (dns.Length > 0) dns[0].GetAddressBytes().CopyTo(buffer, 304);        // ipaddrDns
        if (dns.Length > 1) dns[1].GetAddressBytes().CopyTo(buffer, 308);        // ipaddrDnsAlt
        Int(324, RasnpIp);                                    // dwfNetProtocols
        Int(328, RasfpPpp);                                   // dwFramingProtocol
        Text(1892, 17, "vpn");                                // szDeviceType
        Text(1926, 129, "WAN Miniport (IKEv2)");              // szDeviceName
        Int(3496, RasetVpn);                                  // dwType
        Int(3500, EtRequire);                                 // dwEncryptionType
        Int(3504, EapTypeMschapV2);                           // dwCustomAuthKey
        Int(4044, VsIkev2Only);                               // dwVpnStrategy
        Int(4048, Raseo2DontNegotiateMultilink | Raseo2DisableNbtOverIp | Raseo2DisableClassBasedStaticRoute);

        IntPtr native = Marshal.AllocHGlobal(RasEntrySize);
        try
        {
            Marshal.Copy(buffer, 0, native, RasEntrySize);
            // No device info is passed, so RAS picks the device from the type and name set above.
            uint error = RasSetEntryProperties(phonebook, EntryName, native, RasEntrySize, IntPtr.Zero, 0);
            if (error != 0)
                throw new InvalidOperationException($"RasSetEntryProperties: {DescribeRasError(error)}");
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }
    }

    /// <summary>Windows checks the IKEv2 server's certificate against the machine's trusted roots;
    /// the lease's certificate is added there for the life of the tunnel when it is not already.</summary>
    private void TrustServerCertificate(string? pem)
    {
        // Null or blank PEM: nothing is added, and Stop has nothing to remove.
        if (string.IsNullOrWhiteSpace(pem)) return;
        var cert = X509Certificate2.CreateFromPem(pem);
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        // When the thumbprint is already in the machine root store, it is left alone and not
        // recorded, so Stop will not remove it.
        if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0)
        {
            cert.Dispose();
            return;
        }

        store.Add(cert);
        // Recorded only after Add succeeds.
        lock (_gate) _trustedByUs = cert;
        Diag($"[IKE] Trusted the server certificate {cert.Subject} for this connection.");
    }

    private void UntrustServerCertificate(X509Certificate2 cert)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Only CryptographicException is caught and logged; the certificate is disposed in
            // every case.
            store.Remove(cert);
        }
        catch (CryptographicException ex)
        {
            Diag("[IKE] Could not remove the server certificate: " + ex.Message);
        }
        finally
        {
            cert.Dispose();
        }
    }

    private Win32Error AddIpv4Route(NET_LUID luid, Ipv4Cidr route, IPAddress? nextHop)
    {
        // Initialises the row's defaults before the fields below are set.
        InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);
        row.InterfaceLuid = luid;
        // Metric 1 is set on both uplink pins and tunnel routes.
        row.Metric = 1;
        row.DestinationPrefix.Prefix.Ipv4.sin_addr = new Ws2_32.IN_ADDR(route.NetworkBytes());
        row.DestinationPrefix.Prefix.si_family = Ws2_32.ADDRESS_FAMILY.AF_INET;
        row.DestinationPrefix.PrefixLength = route.PrefixLength;
        row.Protocol = MIB_IPFORWARD_PROTO.MIB_IPPROTO_LOCAL;
        // No next hop becomes INADDR_ANY, an on-link route on the interface.
        row.NextHop.Ipv4.sin_addr = nextHop is null ? Ws2_32.IN_ADDR.INADDR_ANY : new Ws2_32.IN_ADDR(nextHop.GetAddressBytes());
        row.NextHop.si_family = Ws2_32.ADDRESS_FAMILY.AF_INET;

        Win32Error result = CreateIpForwardEntry2(ref row);
        if (result.Succeeded)
        {
            // Failed creates are not recorded, so Stop never tries to delete a route it did not
            // add.
            lock (_gate) _addedRoutes.Add(row);
        }

        return result;
    }

    /// <summary>The physical interface carrying the IPv4 default gateway (not a PPP/RAS link).</summary>
    private static bool TryGetUplink(out NET_LUID luid, out IPAddress gateway)
    {
        luid = default;
        gateway = IPAddress.Any;
        // The first qualifying interface in enumeration order wins.
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Down, loopback, PPP and tunnel interfaces are skipped, which includes the RAS
            // interface itself.
            if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType
                    is NetworkInterfaceType.Loopback or NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel)
                continue;
            var props = n.GetIPProperties();
            // Takes the first IPv4 gateway other than 0.0.0.0.
            var gw = props.GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            // A usable interface needs both a gateway and IPv4 properties.
            if (gw is null || props.GetIPv4Properties() is not { } v4) continue;
            // An index that does not convert to a LUID moves the search on to the next interface.
            if (ConvertInterfaceIndexToLuid((uint)v4.Index, out ulong value) != 0) continue;
            luid = new NET_LUID { Value = value };
            gateway = gw;
            return true;
        }

        return false;
    }

    private static NET_LUID? InterfaceLuidOf(IPAddress address)
    {
        // All interfaces are searched with no type filter; the first whose unicast addresses
        // include the address wins.
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            var props = n.GetIPProperties();
            if (!props.UnicastAddresses.Any(u => u.Address.Equals(address)) || props.GetIPv4Properties() is not { } v4)
                continue;
            if (ConvertInterfaceIndexToLuid((uint)v4.Index, out ulong value) == 0)
                return new NET_LUID { Value = value };
        }

        return null;
    }

    private static uint ToUInt32(IPAddress ip)
    {
        byte[] b = ip.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    private static string DescribeRasError(uint error)
    {
        var text = new StringBuilder(512);
        // Gives "code (text)" when RAS has text for the code, otherwise just the code.
        return RasGetErrorString(error, text, text.Capacity) == 0 ? $"{error} ({text})" : error.ToString();
    }

    /// <summary>
    /// The notifier signature RasDial calls; here it is only passed so the dial runs
    /// asynchronously.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void RasDialFunc(uint unMsg, int rasConnState, uint dwError);

    /// <summary>
    /// Fixed-size string fields; SizeConst counts characters, terminator included.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASDIALPARAMS
    {
        public int dwSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szEntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szPhoneNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szCallbackNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szUserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szPassword;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szDomain;
        public int dwSubEntry;
        public IntPtr dwCallbackId;
        public int dwIfIndex;
        public IntPtr szEncPassword;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RASTUNNELENDPOINT
    {
        public int dwType;
        /// <summary>
        /// Sixteen bytes, room for an IPv6 address.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] addr;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASCONNSTATUS
    {
        public int dwSize;
        public int rasconnstate;
        public int dwError;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string szPhoneNumber;
        /// <summary>
        /// RasGetConnectStatus fills these only when dwSize covers them.
        /// </summary>
        public RASTUNNELENDPOINT localEndPoint;
        public RASTUNNELENDPOINT remoteEndPoint;
        public int rasconnsubstate;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAS_STATS
    {
        public int dwSize;
        /// <summary>
        /// The two counters TryGetTraffic reports.
        /// </summary>
        public uint dwBytesXmited;
        public uint dwBytesRcved;
        public uint dwFramesXmited;
        public uint dwFramesRcved;
        public uint dwCrcErr;
        public uint dwTimeoutErr;
        public uint dwAlignmentErr;
        public uint dwHardwareOverrunErr;
        public uint dwFramingErr;
        public uint dwBufferOverrunErr;
        public uint dwCompressionRatioIn;
        public uint dwCompressionRatioOut;
        public uint dwBps;
        public uint dwConnectDuration;
    }

    /// <summary>
    /// Called with notifier type 0; returns an error code and the connection handle.
    /// </summary>
    [DllImport("rasapi32.dll", EntryPoint = "RasDialW", CharSet = CharSet.Unicode)]
    private static extern uint RasDial(IntPtr lpRasDialExtensions, string lpszPhonebook, ref RASDIALPARAMS lpRasDialParams,
        uint dwNotifierType, RasDialFunc lpvNotifier, out IntPtr lphRasConn);

    [DllImport("rasapi32.dll", EntryPoint = "RasGetConnectStatusW", CharSet = CharSet.Unicode)]
    private static extern uint RasGetConnectStatus(IntPtr hRasConn, ref RASCONNSTATUS lpRasConnStatus);

    [DllImport("rasapi32.dll", EntryPoint = "RasHangUpW", CharSet = CharSet.Unicode)]
    private static extern uint RasHangUp(IntPtr hRasConn);

    /// <summary>
    /// Takes a raw buffer so the version and offsets can be handled by hand.
    /// </summary>
    [DllImport("rasapi32.dll")]
    private static extern uint RasGetProjectionInfoEx(IntPtr hRasConn, IntPtr pRasProjection, ref uint lpdwSize);

    [DllImport("rasapi32.dll")]
    private static extern uint RasGetConnectionStatistics(IntPtr hRasConn, ref RAS_STATS lpStatistics);

    /// <summary>
    /// The entry is passed as the raw byte image built in CreateEntry.
    /// </summary>
    [DllImport("rasapi32.dll", EntryPoint = "RasSetEntryPropertiesW", CharSet = CharSet.Unicode)]
    private static extern uint RasSetEntryProperties(string lpszPhonebook, string lpszEntry,
        IntPtr lpRasEntry, uint dwEntryInfoSize, IntPtr lpbDeviceInfo, uint dwDeviceInfoSize);

    [DllImport("rasapi32.dll", EntryPoint = "RasDeleteEntryW", CharSet = CharSet.Unicode)]
    private static extern uint RasDeleteEntry(string lpszPhonebook, string lpszEntry);

    [DllImport("rasapi32.dll", EntryPoint = "RasGetErrorStringW", CharSet = CharSet.Unicode)]
    private static extern uint RasGetErrorString(uint uErrorValue, StringBuilder lpszErrorString, int cBufSize);

    /// <summary>
    /// Returns 0 on success, as both callers check.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int ConvertInterfaceIndexToLuid(uint interfaceIndex, out ulong interfaceLuid);
}
