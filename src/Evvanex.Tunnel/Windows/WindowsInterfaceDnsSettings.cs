using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Evvanex.Windows;

/// <summary>
/// Sets an adapter's DNS servers (and search list) through SetInterfaceDnsSettings, the per-interface
/// equivalent of the adapter's IPv4/IPv6 DNS properties. Failures are reported through the log callback and do
/// not throw: the tunnel stays up, and the kill switch's DNS lock still keeps queries off the uplink.
/// </summary>
public static class WindowsInterfaceDnsSettings
{
    private const uint DnsInterfaceSettingsVersion1 = 1;
    /// <summary>
    /// Flags choose which fields a call applies; fields without their flag are left as the adapter
    /// has them.
    /// </summary>
    private const ulong DnsSettingIpv6 = 0x0001;
    private const ulong DnsSettingNameserver = 0x0002;
    private const ulong DnsSettingSearchList = 0x0004;
    private const ulong DnsSettingRegistrationEnabled = 0x0008;
    private const ulong DnsSettingRegisterAdapterName = 0x0010;

    /// <summary>
    /// Field order and widths follow the native DNS_INTERFACE_SETTINGS, version 1; strings marshal
    /// as UTF-16 pointers, so fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DNS_INTERFACE_SETTINGS
    {
        public uint Version;
        public ulong Flags;
        public string? Domain;
        public string? NameServer;
        public string? SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLLMNR;
        public uint QueryAdapterName;
        public string? ProfileNameServer;
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint SetInterfaceDnsSettings(Guid interfaceGuid, ref DNS_INTERFACE_SETTINGS settings);

    /// <param name="interfaceGuid">The adapter's interface GUID.</param>
    /// <param name="servers">Resolvers; IPv4 and IPv6 ones go to their own family.</param>
    /// <param name="searchDomains">DNS suffix search list, or null to leave it unchanged.</param>
    /// <param name="log">Diagnostics.</param>
    /// <param name="disableRegistration">
    /// Stop the adapter registering its address in DNS (dynamic update would publish the tunnel address
    /// through the uplink's DNS server).
    /// </param>
    public static void Apply(Guid interfaceGuid, IReadOnlyList<IPAddress> servers, IReadOnlyList<string>? searchDomains,
        Action<string>? log, bool disableRegistration)
    {
        string v4 = string.Join(",", servers.Where(s => s.AddressFamily == AddressFamily.InterNetwork));
        string v6 = string.Join(",", servers.Where(s => s.AddressFamily == AddressFamily.InterNetworkV6));

        // The IPv4 call always runs; the search list and the registration settings ride only on
        // it, not on the IPv6 call.
        var settings = new DNS_INTERFACE_SETTINGS { Version = DnsInterfaceSettingsVersion1, Flags = DnsSettingNameserver, NameServer = v4 };
        if (searchDomains is not null)
        {
            settings.Flags |= DnsSettingSearchList;
            settings.SearchList = string.Join(",", searchDomains);
        }

        if (disableRegistration)
        {
            settings.Flags |= DnsSettingRegistrationEnabled | DnsSettingRegisterAdapterName;
            // With their flags set, 0 turns registration off; without the flags these fields are
            // not applied.
            settings.RegistrationEnabled = 0;
            settings.RegisterAdapterName = 0;
        }

        bool ok = Set(interfaceGuid, ref settings, "IPv4", log);

        // With no IPv6 resolvers, the adapter's IPv6 DNS is left as it is.
        if (v6.Length > 0)
        {
            var settings6 = new DNS_INTERFACE_SETTINGS { Version = DnsInterfaceSettingsVersion1, Flags = DnsSettingIpv6 | DnsSettingNameserver, NameServer = v6 };
            // Each failure is logged on its own; the summary line needs both calls to succeed.
            ok &= Set(interfaceGuid, ref settings6, "IPv6", log);
        }

        if (ok)
            log?.Invoke($"[DNS] Adapter {interfaceGuid:B} resolvers: {string.Join(", ", servers)}" +
                        (searchDomains is { Count: > 0 } ? $"; search {string.Join(", ", searchDomains)}" : "") +
                        (disableRegistration ? "; DNS registration off." : "."));
    }

    /// <summary>
    /// Returns false on a Win32 error or when the API is absent; neither case throws.
    /// </summary>
    private static bool Set(Guid interfaceGuid, ref DNS_INTERFACE_SETTINGS settings, string family, Action<string>? log)
    {
        try
        {
            uint err = SetInterfaceDnsSettings(interfaceGuid, ref settings);
            if (err == 0)
                return true;
            log?.Invoke($"[DNS] SetInterfaceDnsSettings ({family}) failed: Win32 {err}.");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // SetInterfaceDnsSettings exists from Windows 10 2004 on.
            log?.Invoke($"[DNS] SetInterfaceDnsSettings ({family}) unavailable: {ex.Message.Split('\n')[0].TrimEnd()}");
        }

        return false;
    }
}
