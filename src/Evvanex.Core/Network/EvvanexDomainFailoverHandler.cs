using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Evvanex.Core.Network;

/// <summary>
/// Pre-send failover for the evvanex HttpClient. If a request aimed at a evvanex.com host fails
/// before the API could have seen it, the same request is replayed once against the twin
/// evvanex.net host and the app switches to .net until restart.
/// </summary>
public sealed class EvvanexDomainFailoverHandler : DelegatingHandler
{
    public EvvanexDomainFailoverHandler(HttpMessageHandler innerHandler) : base(innerHandler) { }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var uri = request.RequestUri;
        // Relative URIs, and hosts for which ToBackupHost returns null, pass through unchanged.
        var twinHost = uri is { IsAbsoluteUri: true } ? EvvanexDomain.ToBackupHost(uri.Host) : null;
        if (twinHost is null)
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var twinUri = new UriBuilder(uri!) { Host = twinHost }.Uri;

        // Backup already active: send straight to the twin, unchanged error mapping.
        if (EvvanexDomain.BackupActive)
        {
            request.RequestUri = twinUri;
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // Buffer the body up front so the replay can send it again.
        byte[]? body = request.Content is null
            ? null
            : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

        string reason;
        try
        {
            // Only the two filters below catch. Any other failure, or cancellation of the caller's
            // token, propagates without a replay. The filter that matches sets reason.
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested
                                                    && EvvanexDomain.IsPreSendFailure(
                                                        ex, out reason,
                                                        connectTimeoutFired: ex.InnerException is TimeoutException))
        {
            // Connect timeout while the caller's token is untouched.
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                   && EvvanexDomain.IsPreSendFailure(ex, out reason))
        {
            // DNS error, connection refused/unreachable, TLS handshake rejection.
        }

        var replay = CloneFor(request, twinUri, body);
        var response = await base.SendAsync(replay, cancellationToken).ConfigureAwait(false);
        // The switch happens only after the twin send returns. If the replay throws, the exception
        // propagates and the backup is not activated.
        EvvanexDomain.ActivateBackup($"API: {reason}");
        return response;
    }

    /// <summary>
    /// The replay needs a new message built from the buffered body.
    /// </summary>
    private static HttpRequestMessage CloneFor(HttpRequestMessage original, Uri uri, byte[]? body)
    {
        var clone = new HttpRequestMessage(original.Method, uri)
        {
            Version = original.Version,
            VersionPolicy = original.VersionPolicy,
        };
        foreach (var header in original.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        foreach (var option in original.Options)
            clone.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
        if (body is not null)
        {
            var content = new ByteArrayContent(body);
            // Content headers such as Content-Type belong to the content, so they are copied
            // separately. Content is non-null whenever body is.
            foreach (var header in original.Content!.Headers)
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            clone.Content = content;
        }
        return clone;
    }
}
