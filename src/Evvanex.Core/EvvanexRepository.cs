/*
 * Turns calls to the HTTP API client into `Result` or outcome values, backed by a session store.
 * It covers sign-in by password or emailed code, token refresh, account, client and region
 * lookups, VPN lease create/renew/release, and port-forward management. Each authenticated
 * operation first calls EnsureFreshAccessTokenAsync, which runs behind a one-slot semaphore and
 * may rotate the tokens held in the store. Errors are mapped the same way throughout. HTTP status
 * exceptions become messages parsed from the response body. Request failures and cancellations the
 * caller did not ask for become an unreachable exception. JSON errors become "Invalid server
 * response". The lease token saved by CreateLeaseAsync is the one RenewLeaseAsync and
 * ReleaseLeaseAsync read later, and both clear it, together with the optional tunnel snapshot,
 * once the lease is gone.
 */
using System.Linq;
using System.Text.Json;
using Evvanex.Core.Network;
using Evvanex.Core.Storage;
using Evvanex.Core.WgQuick;
using static Evvanex.Core.HttpErrorParsing;

namespace Evvanex.Core;

/// <summary>
/// Keeps no session data in its own fields. Access and refresh tokens, expiry, device id, last
/// username and lease token all live in the store, so several instances sharing one store see the
/// same session.
/// </summary>
public sealed class EvvanexRepository
{
    /// <summary>
    /// Source of truth for tokens, expiry, device id, last username and the current lease token.
    /// Every read and write of session state goes through it.
    /// </summary>
    private readonly ISessionStore _store;
    private readonly EvvanexHttpApi _api;
    /// <summary>
    /// Optional. When null, ForgetTunnelSnapshotAsync returns at once and lease release or renewal
    /// touches no snapshot.
    /// </summary>
    private readonly ITunnelSnapshotStore? _tunnelSnapshots;
    /// <summary>
    /// One-slot gate for EnsureFreshAccessTokenAsync. A second concurrent caller waits, then
    /// rereads the store and finds the tokens the first caller just saved, so one expiring session
    /// triggers one refresh rather than several racing ones.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public EvvanexRepository(ISessionStore store, EvvanexHttpApi api, ITunnelSnapshotStore? tunnelSnapshots = null)
    {
        _store = store;
        _api = api;
        _tunnelSnapshots = tunnelSnapshots;
    }

    /// <summary>
    /// Exposes the same store instance the repository writes to, so outside code reads tokens and
    /// lease data consistent with these methods.
    /// </summary>
    public ISessionStore SessionStore => _store;

    public async Task<Result<string>> RequestLoginOtpAsync(string username, CancellationToken cancellationToken = default)
    {
        var userTrim = username.Trim();
        // A blank or whitespace-only username fails here without any network request.
        if (userTrim.Length == 0)
        {
            return Result<string>.Failure(new Exception("Username required"));
        }

        try
        {
            var resp = await _api.LoginOtpRequestAsync(new LoginOtpRequestBody(userTrim), cancellationToken).ConfigureAwait(false);
            if (resp.Ok)
            {
                var message = resp.Message?.Trim();
                // An empty or missing server message on success is replaced by a default hint, so
                // the caller always gets displayable text.
                return Result<string>.Success(string.IsNullOrEmpty(message) ? "Check your email for a code." : message);
            }

            var err = resp.Message?.Trim();
            return Result<string>.Failure(new Exception(string.IsNullOrEmpty(err) ? "Could not send code" : err));
        }
        catch (EvvanexHttpException ex)
        {
            // The status code and raw body (empty when null) are turned into a user-facing message
            // by the shared HTTP error parser.
            return Result<string>.Failure(new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            // The filter admits only request failures and cancellations the caller did not
            // request. A caller's own cancellation fails the filter, matches no later catch, and
            // propagates.
            return Result<string>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            // Reached when deserializing the response throws. A JsonException is neither of the
            // filtered types, so the previous catch lets it through to this one.
            return Result<string>.Failure(new Exception("Invalid server response"));
        }
    }

    public async Task<Result<Unit>> LoginAsync(
        string username,
        string password,
        string? loginOtp = null,
        CancellationToken cancellationToken = default)
    {
        var userTrim = username.Trim();
        var otpTrim = loginOtp?.Trim();
        // The code path is chosen only for exactly six digit characters after trimming. For
        // example, " 123456 " takes the code path, while "12345" or "12345a" fall back to the
        // password.
        var otpOk = otpTrim != null && otpTrim.Length == 6 && otpTrim.All(char.IsDigit);
        try
        {
            var device = await _store.EnsureDeviceIdAsync(cancellationToken).ConfigureAwait(false);
            // On the code path the password is sent as an empty string and the code is included;
            // otherwise the code is sent as null and the password is used.
            var res = await _api.LoginAsync(
                new LoginRequest(userTrim, otpOk ? "" : password, device, otpOk ? otpTrim : null),
                cancellationToken).ConfigureAwait(false);
            // Success requires both tokens to be non-blank. Any other answer fails with the
            // server's error text or a default, and nothing is saved.
            if (!res.Ok || string.IsNullOrWhiteSpace(res.AccessToken) || string.IsNullOrWhiteSpace(res.RefreshToken))
            {
                return Result<Unit>.Failure(new Exception(res.Error ?? "Login failed"));
            }

            // When the server omits lifetimes, 3600 and 7,776,000 are stored (7,776,000 equals 90
            // × 86,400). EnsureFreshAccessTokenAsync later compares the store's derived expiry
            // against the clock.
            await _store.SaveSessionAsync(
                res.AccessToken!,
                res.RefreshToken!,
                res.ExpiresIn ?? 3600L,
                res.RefreshExpiresIn ?? 7_776_000L,
                cancellationToken).ConfigureAwait(false);
            // The username is remembered only after the session has been saved, so a failed save
            // never records it.
            await _store.SetLastUsernameAsync(userTrim, cancellationToken).ConfigureAwait(false);
            return Result<Unit>.Success(default);
        }
        catch (EvvanexHttpException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            // The parser may return null for an unreadable body, hence the null-conditional checks
            // below.
            var apiError = ParseLoginApiError(ex.ResponseBody ?? "");
            if (apiError?.Error == "wrong_account_type")
            {
                // A dedicated exception type lets callers tell this case apart without matching
                // message text.
                return Result<Unit>.Failure(new LoginWrongAccountTypeException(apiError.Message));
            }

            if (apiError?.Error == "vpn_inactive")
            {
                // The server's account status text is carried to the caller. It falls back to a
                // fixed sentence when absent or blank.
                var status = apiError.AccountStatus?.Trim();
                if (string.IsNullOrEmpty(status))
                {
                    status = "VPN access is not active for this account.";
                }

                return Result<Unit>.Failure(
                    new LoginVpnInactiveException(userTrim, status));
            }

            // A 403 with any other error code gets the same generic parsed message as other
            // statuses.
            return Result<Unit>.Failure(new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (EvvanexHttpException ex)
        {
            return Result<Unit>.Failure(new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<Unit>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<Unit>.Failure(new Exception("Invalid server response"));
        }
    }

    public async Task<string?> EnsureFreshAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // The gate is taken before any store read, so expiry and tokens are read as one consistent
        // set. If WaitAsync itself is cancelled, the try is never entered and no Release happens,
        // which is correct because nothing was acquired.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Milliseconds since the Unix epoch, the same unit as the stored expiry compared
            // below.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var exp = await _store.GetAccessExpiresAtEpochMsAsync(cancellationToken).ConfigureAwait(false);
            var access = await _store.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            var refresh = await _store.GetRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
            // Missing either token means no usable session. Every authenticated method maps this
            // null to "Not signed in".
            if (string.IsNullOrWhiteSpace(access) || string.IsNullOrWhiteSpace(refresh))
            {
                return null;
            }

            // The token is reused only while it has more than 60 s left. With exp = now + 90,000
            // the stored token is returned; with exp = now + 30,000 a refresh is attempted.
            if (exp > now + 60_000L)
            {
                return access;
            }

            try
            {
                // The refresh request carries the device id, the same one sent at login.
                var device = await _store.EnsureDeviceIdAsync(cancellationToken).ConfigureAwait(false);
                var res = await _api.RefreshAsync(new RefreshRequest(refresh, device), cancellationToken).ConfigureAwait(false);
                if (!res.Ok || string.IsNullOrWhiteSpace(res.AccessToken) || string.IsNullOrWhiteSpace(res.RefreshToken))
                {
                    // A refused refresh without an exception keeps the current access token, even
                    // if it is near expiry, and leaves the session in place.
                    return access;
                }

                // The rotated pair replaces both stored tokens, using the same defaults as login,
                // so the next call sees the new expiry.
                await _store.SaveSessionAsync(
                    res.AccessToken!,
                    res.RefreshToken!,
                    res.ExpiresIn ?? 3600L,
                    res.RefreshExpiresIn ?? 7_776_000L,
                    cancellationToken).ConfigureAwait(false);
                return res.AccessToken!;
            }
            catch (EvvanexHttpException ex) when (IsDefinitiveInvalidRefresh(ex))
            {
                // Server rejected the refresh token with {"error":"invalid_refresh"}.
                // Sign out so the user is prompted to log in again.
                await _store.ClearSessionAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }
            catch (EvvanexHttpException)
            {
                // Transient server-side failure — reuse the current access token.
                return access;
            }
            catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
            {
                // A network failure or a cancellation the caller did not request keeps the old
                // token. A caller's own cancellation propagates, and the finally block still
                // releases the gate.
                return access;
            }
            catch (JsonException)
            {
                // An unreadable refresh response is treated like a transient failure: the session
                // is kept.
                return access;
            }
        }
        finally
        {
            // Released in finally so an exception on any path cannot leave the gate held and block
            // every later token request.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Only a 401 whose JSON body has a string "error" equal (ordinal, case-sensitive) to
    /// "invalid_refresh" counts. For example, a 401 with {"error":"expired"}, a 500, or a 401 with
    /// a non-JSON body all return false, and the session survives.
    /// </summary>
    private static bool IsDefinitiveInvalidRefresh(EvvanexHttpException e)
    {
        if (e.StatusCode != System.Net.HttpStatusCode.Unauthorized)
        {
            return false;
        }

        var body = e.ResponseBody;
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        try
        {
            // The parsed document is disposed at the end of the block.
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var ev)
                   && ev.ValueKind == JsonValueKind.String
                   && string.Equals(ev.GetString(), "invalid_refresh", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public async Task<Result<AccountStatusInfo>> FetchAccountStatusAsync(CancellationToken cancellationToken = default)
    {
        // Refreshes the token if needed. Every later authenticated method starts with this same
        // step.
        var access = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return Result<AccountStatusInfo>.Failure(new Exception("Not signed in"));
        }

        try
        {
            var res = await _api.AccountAsync($"Bearer {access}", cancellationToken).ConfigureAwait(false);
            if (!res.Ok)
            {
                return Result<AccountStatusInfo>.Failure(new Exception(res.Error ?? "Could not load account"));
            }

            var username = res.Username?.Trim() ?? "";
            var accountStatus = res.AccountStatus?.Trim() ?? "";
            // Both fields must be non-empty after trimming, or the whole response is rejected as
            // invalid.
            if (username.Length == 0 || accountStatus.Length == 0)
            {
                return Result<AccountStatusInfo>.Failure(new Exception("Invalid server response"));
            }

            return Result<AccountStatusInfo>.Success(new AccountStatusInfo(username, accountStatus));
        }
        catch (EvvanexHttpException ex)
        {
            return Result<AccountStatusInfo>.Failure(new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<AccountStatusInfo>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<AccountStatusInfo>.Failure(new Exception("Invalid server response"));
        }
    }

    public async Task<Result<ClientIpInfo>> FetchClientInfoAsync(CancellationToken cancellationToken = default)
    {
        var access = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return Result<ClientIpInfo>.Failure(new Exception("Not signed in"));
        }

        try
        {
            var res = await _api.ClientInfoAsync($"Bearer {access}", cancellationToken).ConfigureAwait(false);
            if (!res.Ok)
            {
                return Result<ClientIpInfo>.Failure(new Exception(res.Error ?? "Could not load client info"));
            }

            // Unlike the account lookup, missing IP or location is accepted and surfaces as empty
            // strings.
            return Result<ClientIpInfo>.Success(
                new ClientIpInfo(
                    res.ClientIp?.Trim() ?? "",
                    res.ClientLocation?.Trim() ?? ""));
        }
        catch (EvvanexHttpException ex)
        {
            return Result<ClientIpInfo>.Failure(new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<ClientIpInfo>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<ClientIpInfo>.Failure(new Exception("Invalid server response"));
        }
    }

    public async Task<Result<RegionsLoadResult>> FetchRegionsAsync(
        string protocol = "wireguard", CancellationToken cancellationToken = default)
    {
        var access = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return Result<RegionsLoadResult>.Failure(new Exception("Not signed in"));
        }

        // Any protocol the wire-value check rejects is replaced by "wireguard" before the request.
        var wire = VpnProtocol.IsWireValue(protocol) ? protocol : "wireguard";
        try
        {
            var res = await _api.RegionsAsync($"Bearer {access}", wire, cancellationToken)
                .ConfigureAwait(false);
            if (!res.Ok || res.Regions == null)
            {
                return Result<RegionsLoadResult>.Failure(new Exception(res.Error ?? "Could not load regions"));
            }

            var list = res.Regions;
            var hint = res.NearestRegion?.Trim() ?? "";
            // The nearest-region hint is kept only when it is non-blank and found in the returned
            // list. For example, hint "de" with list ["us","nl"] gives a null preference.
            var preferred = hint.Length > 0 && list.Contains(hint) ? hint : null;
            return Result<RegionsLoadResult>.Success(new RegionsLoadResult(list, preferred));
        }
        catch (EvvanexHttpException ex)
        {
            return Result<RegionsLoadResult>.Failure(new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<RegionsLoadResult>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<RegionsLoadResult>.Failure(new Exception("Invalid server response"));
        }
    }

    public async Task<Result<LeaseCreateResult>> CreateLeaseAsync(
        string region,
        string? preferredNodeKey = null,
        string protocol = "wireguard",
        CancellationToken cancellationToken = default)
    {
        // As in region fetching, an unrecognized protocol falls back to "wireguard".
        if (!VpnProtocol.IsWireValue(protocol))
        {
            protocol = "wireguard";
        }

        var token = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (token == null)
        {
            return Result<LeaseCreateResult>.Failure(new Exception("Not signed in"));
        }

        // The lease is tied to the same device id used at login and refresh.
        var device = await _store.EnsureDeviceIdAsync(cancellationToken).ConfigureAwait(false);
        var nodeKey = preferredNodeKey?.Trim();
        // A blank preferred node key is sent as null rather than as an empty string.
        if (string.IsNullOrEmpty(nodeKey))
        {
            nodeKey = null;
        }

        try
        {
            var res = await _api.LeaseCreateAsync(
                $"Bearer {token}",
                new LeaseCreateRequest(region, device, nodeKey, protocol),
                cancellationToken).ConfigureAwait(false);
            if (!res.Ok || string.IsNullOrWhiteSpace(res.LeaseToken))
            {
                // Pass the server's code + reason through so callers can
                // tell failure kinds apart without re-parsing the message text.
                return Result<LeaseCreateResult>.Failure(new LeaseCreateException(
                    res.Message ?? res.Error ?? "Lease failed",
                    res.Reason?.Trim(),
                    res.Error));
            }

            // The protocol reported by the server wins when it is recognized. Otherwise the
            // protocol that was requested is assumed.
            var effectiveProtocol = VpnProtocol.IsWireValue(res.Protocol)
                ? res.Protocol!
                : protocol;
            // The switch below treats a null from either conversion as missing parameters for that
            // protocol.
            var ikev2 = Ikev2LeaseParams.FromDto(res.Ikev2);
            var stealth = StealthLeaseParams.FromDto(res.Stealth);
            // Each protocol must come with its own payload. For example, a server reply of "ikev2"
            // without IKEv2 parameters fails even if a config text is present. Protocols not
            // listed here pass through unchecked.
            switch (effectiveProtocol)
            {
                case "wireguard" when string.IsNullOrWhiteSpace(res.Config):
                    return Result<LeaseCreateResult>.Failure(new Exception(res.Message ?? res.Error ?? "Lease failed"));
                case "ikev2" when ikev2 == null:
                    return Result<LeaseCreateResult>.Failure(new Exception(res.Message ?? res.Error ?? "Lease missing IKEv2 parameters"));
                case "stealth" when stealth == null:
                    return Result<LeaseCreateResult>.Failure(new Exception(res.Message ?? res.Error ?? "Lease missing Stealth parameters"));
            }

            // The lease token is saved only after all checks pass, so a rejected lease never
            // becomes the one later renewed or released.
            await _store.SaveLeaseTokenAsync(res.LeaseToken!, cancellationToken).ConfigureAwait(false);
            // Config may be empty for non-WireGuard protocols. Text fields are trimmed, and
            // missing ones become empty strings.
            return Result<LeaseCreateResult>.Success(new LeaseCreateResult(
                res.Config ?? "",
                res.LeaseToken!,
                res.ExpiresAt ?? "",
                res.VpnIp?.Trim() ?? "",
                res.VpnLocation?.Trim() ?? "",
                res.NodeKey?.Trim() ?? "",
                effectiveProtocol,
                ikev2,
                stealth));
        }
        catch (EvvanexHttpException ex)
        {
            // Unlike most methods, HTTP errors here keep the status and body through
            // LeaseCreateException, so callers can classify the failure.
            return Result<LeaseCreateResult>.Failure(LeaseCreateException.FromHttpError((int)ex.StatusCode, ex.ResponseBody));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<LeaseCreateResult>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<LeaseCreateResult>.Failure(new Exception("Invalid server response"));
        }
    }

    /// <summary>
    /// Keeps an active lease alive. <see cref="LeaseRenewOutcome.LeaseDead"/> deletes the cached
    /// lease token and drops the tunnel snapshot so a restart does not offer nonexistent leases.
    /// </summary>
    public async Task<LeaseRenewResult> RenewLeaseAsync(CancellationToken cancellationToken = default)
    {
        // Not being signed in is reported as having no lease rather than as an error.
        var token = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (token == null)
        {
            return new LeaseRenewResult(LeaseRenewOutcome.NoLease, "not signed in");
        }

        var lease = await _store.GetLeaseTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(lease))
        {
            // With no stored lease token there is nothing to renew, and no request is made.
            return new LeaseRenewResult(LeaseRenewOutcome.NoLease, "no lease token on record");
        }

        LeaseRenewResult result;
        try
        {
            var res = await _api.LeaseRenewAsync(
                $"Bearer {token}", new LeaseTokenBody(lease), cancellationToken).ConfigureAwait(false);
            if (res.Ok)
            {
                // A successful renewal returns at once. Only failures reach the cleanup check at
                // the end.
                return new LeaseRenewResult(LeaseRenewOutcome.Renewed);
            }

            var detail = res.Message ?? res.Error ?? "ok:false";
            // The server's error and message decide the outcome: "lease not found" means the lease
            // is dead, and anything else is treated as worth retrying.
            result = LeaseRejection.IsLeaseNotFound(res.Error, res.Message)
                ? new LeaseRenewResult(LeaseRenewOutcome.LeaseDead, detail)
                : new LeaseRenewResult(LeaseRenewOutcome.Transient, detail);
        }
        // A user Stop cancels the in-flight call. Propagate it instead of
        // misreporting it as a transient network failure, and leave the
        // cached lease token alone (cancellation is not a renewal verdict).
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Listed first so the broad catch below cannot swallow a caller's cancellation.
            throw;
        }
        catch (EvvanexHttpException ex)
        {
            // HTTP status errors are classified by the same lease-rejection helper, so an HTTP
            // "not found" can also produce LeaseDead.
            result = LeaseRejection.ClassifyHttpError(ex);
        }
        catch (HttpRequestException ex)
        {
            // Request failures count as transient, with a formatted description as detail.
            result = new LeaseRenewResult(
                LeaseRenewOutcome.Transient, HttpRequestExceptionFormatting.Describe(ex));
        }
        catch (Exception ex)
        {
            // Anything else, including a timeout-style cancellation not requested by the caller or
            // a JSON error, is transient. The stored lease token is then kept.
            result = new LeaseRenewResult(LeaseRenewOutcome.Transient, ex.Message);
        }

        // Only a dead lease clears local state. Transient outcomes keep the token so a later
        // renewal can retry it.
        if (result.Outcome == LeaseRenewOutcome.LeaseDead)
        {
            await _store.ClearLeaseTokenAsync(cancellationToken).ConfigureAwait(false);
            await ForgetTunnelSnapshotAsync().ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>VPN tunnel (and lease) must already be down before calling.</summary>
    public async Task<bool> ReleaseLeaseAsync(CancellationToken cancellationToken = default)
    {
        // The outer try guarantees the snapshot is forgotten on every exit, including returns and
        // exceptions from token refresh.
        try
        {
            var token = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            if (token == null)
            {
                // Without a session the lease cannot be released on the server. The local token is
                // still dropped and the call reports success.
                await _store.ClearLeaseTokenAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }

            var lease = await _store.GetLeaseTokenAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(lease))
            {
                // There is nothing to release. True is returned, and the finally block still
                // clears the snapshot.
                return true;
            }

            try
            {
                var res = await _api.LeaseReleaseAsync(
                    $"Bearer {token}",
                    new LeaseTokenBody(lease),
                    cancellationToken).ConfigureAwait(false);
                // The local lease token is cleared whatever the server answered, while the return
                // value reflects the server's verdict.
                await _store.ClearLeaseTokenAsync(cancellationToken).ConfigureAwait(false);
                return res.Ok;
            }
            catch (Exception)
            {
                // Any failure of the release call still clears the local token and reports
                // success, so a stale lease is never retried from this device.
                await _store.ClearLeaseTokenAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }
        }
        finally
        {
            await ForgetTunnelSnapshotAsync().ConfigureAwait(false);
        }
    }

    /// <summary>A completed release means any saved full-tunnel host/DNS snapshot no longer applies.</summary>
    private async Task ForgetTunnelSnapshotAsync()
    {
        // No snapshot store was supplied, so there is nothing to clear.
        if (_tunnelSnapshots == null)
        {
            return;
        }

        try
        {
            // CancellationToken.None lets clearing run even after the caller's token is cancelled.
            // Failures are swallowed so they cannot replace the release or renewal result.
            await _tunnelSnapshots.ClearTunnelSnapshotAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // The lease is released first because releasing needs a valid access token, which clearing
        // the session would remove.
        await ReleaseLeaseAsync(cancellationToken).ConfigureAwait(false);
        await _store.ClearSessionAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> IsLoggedInAsync(CancellationToken cancellationToken = default)
    {
        // Checks only that an access token exists. It does not check expiry and makes no network
        // call.
        var accessToken = await _store.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        return !string.IsNullOrWhiteSpace(accessToken);
    }

    public async Task<Result<(List<PortForwardEntry> Forwards, bool GloballyEnabled)>> FetchPortForwardsAsync(
        CancellationToken cancellationToken = default)
    {
        var access = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return Result<(List<PortForwardEntry>, bool)>.Failure(new Exception("Not signed in"));
        }

        try
        {
            var res = await _api.PortForwardListAsync($"Bearer {access}", cancellationToken).ConfigureAwait(false);
            if (!res.Ok)
            {
                return Result<(List<PortForwardEntry>, bool)>.Failure(
                    new Exception(res.Error ?? "Could not load port forwards"));
            }

            // A missing list becomes empty. Protocols are trimmed and lowercased so callers
            // compare them consistently.
            var list = (res.Forwards ?? new List<PortForwardRowDto>())
                .Select(d => new PortForwardEntry(
                    d.Id,
                    d.PublicPort,
                    d.InternalPort,
                    d.Protocol.Trim().ToLowerInvariant(),
                    d.Enabled))
                .ToList();
            // A missing global flag is treated as enabled.
            var global = res.GloballyEnabled ?? true;
            return Result<(List<PortForwardEntry>, bool)>.Success((list, global));
        }
        catch (EvvanexHttpException ex)
        {
            return Result<(List<PortForwardEntry>, bool)>.Failure(
                new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<(List<PortForwardEntry>, bool)>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<(List<PortForwardEntry>, bool)>.Failure(new Exception("Invalid server response"));
        }
    }

    public async Task<Result<PortForwardEntry>> CreatePortForwardAsync(
        int internalPort,
        string protocol,
        CancellationToken cancellationToken = default)
    {
        var access = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return Result<PortForwardEntry>.Failure(new Exception("Not signed in"));
        }

        try
        {
            var res = await _api.PortForwardCreateAsync(
                $"Bearer {access}",
                new PortForwardCreateBody(internalPort, protocol.ToLowerInvariant()),
                cancellationToken).ConfigureAwait(false);
            if (!res.Ok || res.Forward == null)
            {
                return Result<PortForwardEntry>.Failure(new Exception(res.Message ?? res.Error ?? "Create failed"));
            }

            var f = res.Forward;
            // The returned entry is built from the server's copy, so ports assigned by the server
            // are what callers see.
            return Result<PortForwardEntry>.Success(new PortForwardEntry(
                f.Id,
                f.PublicPort,
                f.InternalPort,
                f.Protocol.Trim().ToLowerInvariant(),
                f.Enabled));
        }
        catch (EvvanexHttpException ex)
        {
            return Result<PortForwardEntry>.Failure(
                new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<PortForwardEntry>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<PortForwardEntry>.Failure(new Exception("Invalid server response"));
        }
    }

    public async Task<Result<PortForwardEntry>> UpdatePortForwardAsync(
        long id,
        int internalPort,
        string protocol,
        bool? enabled = null,
        CancellationToken cancellationToken = default)
    {
        var access = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return Result<PortForwardEntry>.Failure(new Exception("Not signed in"));
        }

        try
        {
            var res = await _api.PortForwardUpdateAsync(
                $"Bearer {access}",
                new PortForwardUpdateBody(id, internalPort, protocol.ToLowerInvariant(), enabled),
                cancellationToken).ConfigureAwait(false);
            if (!res.Ok || res.Forward == null)
            {
                return Result<PortForwardEntry>.Failure(new Exception(res.Message ?? res.Error ?? "Update failed"));
            }

            var f = res.Forward;
            // As with create, the updated entry reflects the server's response, not the values
            // sent.
            return Result<PortForwardEntry>.Success(new PortForwardEntry(
                f.Id,
                f.PublicPort,
                f.InternalPort,
                f.Protocol.Trim().ToLowerInvariant(),
                f.Enabled));
        }
        catch (EvvanexHttpException ex)
        {
            return Result<PortForwardEntry>.Failure(
                new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<PortForwardEntry>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<PortForwardEntry>.Failure(new Exception("Invalid server response"));
        }
    }

    public async Task<Result<Unit>> DeletePortForwardAsync(long id, CancellationToken cancellationToken = default)
    {
        var access = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return Result<Unit>.Failure(new Exception("Not signed in"));
        }

        try
        {
            var res = await _api.PortForwardDeleteAsync(
                $"Bearer {access}",
                new PortForwardDeleteBody(id),
                cancellationToken).ConfigureAwait(false);
            // Only the response flag is checked. No entry is returned for a delete.
            if (!res.Ok)
            {
                return Result<Unit>.Failure(new Exception(res.Error ?? "Delete failed"));
            }

            return Result<Unit>.Success(default);
        }
        catch (EvvanexHttpException ex)
        {
            return Result<Unit>.Failure(
                new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<Unit>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<Unit>.Failure(new Exception("Invalid server response"));
        }
    }

    /// <summary>
    /// Toggles the account-wide flag that FetchPortForwardsAsync reports as GloballyEnabled.
    /// </summary>
    public async Task<Result<Unit>> SetPortForwardingEnabledAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        var access = await EnsureFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (access == null)
        {
            return Result<Unit>.Failure(new Exception("Not signed in"));
        }

        try
        {
            var res = await _api.PortForwardEnabledAsync(
                $"Bearer {access}",
                new PortForwardEnabledBody(enabled),
                cancellationToken).ConfigureAwait(false);
            if (!res.Ok)
            {
                return Result<Unit>.Failure(new Exception(res.Error ?? "Could not update setting"));
            }

            return Result<Unit>.Success(default);
        }
        catch (EvvanexHttpException ex)
        {
            return Result<Unit>.Failure(
                new Exception(ParseHttpErrorFromRaw((int)ex.StatusCode, ex.ResponseBody ?? "")));
        }
        catch (Exception ex) when (IsNetworkFailure(ex, cancellationToken))
        {
            return Result<Unit>.Failure(Unreachable(ex));
        }
        catch (JsonException)
        {
            return Result<Unit>.Failure(new Exception("Invalid server response"));
        }
    }

    /// <summary>
    /// True for request failures, and for cancellations whose source is not the caller's token,
    /// such as an HTTP client timeout. A caller's own cancellation returns false, so it propagates
    /// out of the catch chains.
    /// </summary>
    internal static bool IsNetworkFailure(Exception e, CancellationToken cancellationToken) =>
        e is HttpRequestException
        || (e is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// Wraps the failure and, when a log hook is set, writes one diagnostic line with the exception
    /// type and detail. With no hook, nothing is logged.
    /// </summary>
    private static ApiUnreachableException Unreachable(Exception e)
    {
        var unreachable = new ApiUnreachableException(e);
        EvvanexDomain.Log?.Invoke(
            $"API unreachable ({EvvanexDomain.DiagnosticsLine}): "
            + $"{e.GetType().Name}: {unreachable.Detail}");
        return unreachable;
    }

    /// <summary>
    /// Server-supplied WireGuard config text goes through the Windows-specific transform before a
    /// tunnel uses it.
    /// </summary>
    public static string PrepareConfigForTunnel(string wgQuickFromServer) =>
        WgQuickWindowsTransforms.PrepareForWindowsNt(wgQuickFromServer);
}
