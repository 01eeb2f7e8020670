using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace Evvanex.Core.Network;

/// <summary>Outcome of a name lookup through <see cref="EvvanexDomain.LookupAsync"/>.</summary>
public sealed record EvvanexLookupResult(string Host, IReadOnlyList<IPAddress> Addresses)
{
    /// <summary>The primary name had no usable address and the answer came from the backup name
    /// (app-wide backup is now active).</summary>
    public bool UsedBackup { get; init; }
}

/// <summary>
/// Backup registrable domain for the evvanex service. This class is the one place that switches
/// the app from evvanex.com to evvanex.net until restart:
/// <list type="bullet">
/// <item>
///   DNS layer — <see cref="LookupAsync"/> falls back from a rejected .com name to its .net twin.
/// </item>
/// <item>
///   HTTP layer — <see cref="EvvanexDomainFailoverHandler"/> replays a request that failed before
///   being sent against the .net twin.
/// </item>
/// </list>
/// </summary>
public static class EvvanexDomain
{
    public const string PrimaryApex = "evvanex.com";
    public const string BackupApex = "evvanex.net";
    private const string PrimarySuffix = ".evvanex.com";

    // 0 = primary, 1 = backup. Interlocked.Exchange: exactly one caller logs the switch.
    private static int _backupActive;

    /// <summary>Diagnostics log sink.</summary>
    public static Action<string>? Log { get; set; }

    public static bool BackupActive => Volatile.Read(ref _backupActive) == 1;

    public static string DiagnosticsLine => BackupActive ? $"domain: {BackupApex} (backup)" : $"domain: {PrimaryApex}";

    /// <summary>One-way switch to the .net backup for the rest of the process. Returns true only for
    /// the caller that actually performed the switch — log lines trigger on that.</summary>
    public static bool ActivateBackup(string reason)
    {
        // Exchange returns the previous value, so only the first of several concurrent callers
        // sees 0, logs and gets true. The flag then stays 1 for the process; only ResetForTests
        // clears it.
        if (Interlocked.Exchange(ref _backupActive, 1) != 0)
            return false;
        Log?.Invoke($"Domain: switched to {BackupApex} until app restart ({reason})");
        return true;
    }

    internal static void ResetForTests() => Volatile.Write(ref _backupActive, 0);

    /// <summary>
    /// Map a evvanex.com host to the evvanex.net host with the same labels: only the apex is
    /// rewritten. Returns null for anything that is not exactly on the evvanex.com apex — other
    /// suffixes, IP literals, hosts already on the backup apex, or lookalikes.
    /// </summary>
    public static string? ToBackupHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return null;
        var name = host.Trim();
        // "api.evvanex.com." maps like "api.evvanex.com"; the twin has no trailing dot.
        if (name.EndsWith('.'))
            name = name[..^1];
        // Checked after the dot is removed, so a bare "." is refused too.
        if (name.Length == 0 || IPAddress.TryParse(name, out _))
            return null;
        name = name.ToLowerInvariant();
        if (name == PrimaryApex)
            return BackupApex;
        // The length guard refuses ".evvanex.com" with nothing before it. Example:
        // "api.evvanex.com" gives prefix "api" and "api.evvanex.net". A lookalike such as
        // "myevvanex.com" fails the dotted suffix test.
        if (name.Length > PrimarySuffix.Length && name.EndsWith(PrimarySuffix, StringComparison.Ordinal))
        {
            var prefix = name[..^PrimarySuffix.Length];
            // A prefix ending in a dot means an empty label, as in "a..evvanex.com", which gets no
            // twin.
            return prefix.EndsWith('.') ? null : prefix + ".evvanex.net";
        }
        return null;
    }

    /// <summary>While backup is active, map evvanex.com hosts to evvanex.net; otherwise pass the
    /// host through unchanged.</summary>
    public static string? MapHost(string? host) => BackupActive && ToBackupHost(host) is { } twin ? twin : host;

    // ------------------------------------------------------------------
    //  Name lookup (primary + backup)
    // ------------------------------------------------------------------

    /// <summary>
    /// Resolve a evvanex name. A evvanex.com name whose primary lookup has no usable address — a
    /// DNS negative or a blocked address (0.0.0.0, 127.0.0.0/8, ::, ::1) — is retried as the .net
    /// twin; a winning twin activates app-wide backup. Non-evvanex names keep plain behaviour.
    /// </summary>
    public static Task<EvvanexLookupResult> LookupAsync(string host, CancellationToken cancellationToken = default)
        => LookupAsync(host, Dns.GetHostAddressesAsync, cancellationToken);

    /// <summary>Primary/backup policy over a pluggable resolver (tests pass a fake).</summary>
    internal static async Task<EvvanexLookupResult> LookupAsync(
        string host,
        Func<string, CancellationToken, Task<IPAddress[]>> resolve,
        CancellationToken cancellationToken)
    {
        var name = host.Trim();
        // Literals skip DNS and never get a twin.
        if (IPAddress.TryParse(name, out var literal))
            return new EvvanexLookupResult(name, [literal]);

        var twin = ToBackupHost(name);
        if (twin is null)
            return new EvvanexLookupResult(name, await resolve(name, cancellationToken).ConfigureAwait(false));

        // Backup already active: go straight to the twin.
        if (BackupActive)
            return new EvvanexLookupResult(twin, await resolve(twin, cancellationToken).ConfigureAwait(false))
                { UsedBackup = true };

        // A SocketException that is not a DNS negative (refused, timeout, no internet) keeps its
        // own semantics: it propagates without trying the twin.
        IPAddress[]? primary = null;
        // Keeps the primary's DNS negative so that, if the twin also fails, the caller sees the
        // primary's error and not the twin's.
        SocketException? primaryError = null;
        try
        {
            // A primary answer holding only blocked addresses falls through to the twin with
            // primary set and primaryError still null.
            primary = await resolve(name, cancellationToken).ConfigureAwait(false);
            if (HasUsableAddress(primary))
                return new EvvanexLookupResult(name, primary);
        }
        catch (SocketException ex) when (IsDnsError(ex.SocketErrorCode))
        {
            primaryError = ex;
        }

        IPAddress[]? backup;
        try
        {
            backup = await resolve(twin, cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            // A failing twin never activates backup. The caller gets the primary's own outcome:
            // its DNS error rethrown, or its blocked addresses as they came.
            if (primaryError is not null)
                throw primaryError;
            return new EvvanexLookupResult(name, primary ?? Array.Empty<IPAddress>());
        }
        if (!HasUsableAddress(backup))
        {
            if (primaryError is not null)
                throw primaryError;
            return new EvvanexLookupResult(name, primary ?? Array.Empty<IPAddress>());
        }

        // The twin answered — app-wide backup from here on.
        ActivateBackup(primaryError is not null
            ? $"DNS: {name} {primaryError.SocketErrorCode}"
            : $"DNS: {name} resolved only to a blocked address");
        // Host is the twin, so callers connect by the name that actually resolved.
        return new EvvanexLookupResult(twin, backup) { UsedBackup = true };
    }

    /// <summary>
    /// Resolve a host to its usable IPv4 addresses. Unlike <see cref="LookupAsync"/>, this does NOT
    /// retry the .net twin. An IPv4 literal is returned as is, any other literal gives an empty
    /// list, and a failed lookup gives an empty list.
    /// </summary>
    public static async Task<IReadOnlyList<IPAddress>> ResolvePrimaryIpv4Async(
        string host,
        CancellationToken cancellationToken = default)
    {
        var name = host.Trim();
        if (IPAddress.TryParse(name, out var literal))
            return literal.AddressFamily == AddressFamily.InterNetwork ? [literal] : [];
        try
        {
            // A name that answers only with IPv6 or blocked addresses gives an empty list.
            return (await Dns.GetHostAddressesAsync(name, cancellationToken).ConfigureAwait(false))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && IsUsableAddress(a))
                .ToList();
        }
        catch (SocketException)
        {
            return Array.Empty<IPAddress>();
        }
    }

    /// <summary>Not 0.0.0.0, not ::, not a loopback address (127.0.0.0/8, ::1). A name answering
    /// only with those addresses counts as a miss.</summary>
    public static bool IsUsableAddress(IPAddress a) =>
        !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any) && !IPAddress.IsLoopback(a);

    /// <summary>
    /// One usable address is enough; blocked entries next to it are returned as well.
    /// </summary>
    private static bool HasUsableAddress(IPAddress[]? addrs) =>
        addrs is { Length: > 0 } && addrs.Any(IsUsableAddress);

    // DNS-negative codes that warrant a retry on the .net twin.
    private static bool IsDnsError(SocketError code) => code is
        SocketError.HostNotFound or SocketError.NoData or SocketError.NoRecovery or SocketError.TryAgain;

    /// <summary>
    /// True when the exception chain proves the API never received a request: DNS/transport/TLS
    /// failure to establish, or a cancellation the caller flags as a connect timeout.
    /// </summary>
    public static bool IsPreSendFailure(Exception ex, out string reason, bool connectTimeoutFired = false)
    {
        // Stays empty whenever the method returns false.
        reason = "";
        // A cancellation may come from the caller or from HttpClient.Timeout; it counts as
        // pre-send only when the caller says the connect timeout fired.
        if (ex is OperationCanceledException)
        {
            if (!connectTimeoutFired)
                return false;
            reason = "ConnectTimeout";
            return true;
        }

        // A classified HttpRequestError decides on its own; the inner-exception walk runs only for
        // Unknown or for other exception types.
        if (ex is HttpRequestException { HttpRequestError: var httpError }
            && httpError != HttpRequestError.Unknown)
        {
            if (httpError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError
                or HttpRequestError.SecureConnectionError)
            {
                reason = httpError.ToString();
                return true;
            }
            return false;
        }

        // Only causes are tested, from the first inner exception down.
        for (Exception? walk = ex.InnerException; walk is not null; walk = walk.InnerException)
        {
            if (walk is AuthenticationException)
            {
                reason = "SecureConnectionError";
                return true;
            }
            // Wider than IsDnsError: it adds unreachable, refused and timed-out connects and
            // leaves out NoRecovery.
            if (walk is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData
                    or SocketError.TryAgain or SocketError.HostUnreachable or SocketError.NetworkUnreachable
                    or SocketError.ConnectionRefused or SocketError.TimedOut } socketEx)
            {
                reason = socketEx.SocketErrorCode.ToString();
                return true;
            }
        }
        return false;
    }
}
