using System.Collections.Concurrent;
using System.Text.Json;

namespace Evvanex.Ipc;

/// <summary>
/// Server-side IPC protocol state for one transport connection.
///
/// Owns the pipe-specific half of the contract (reading off the stream);
/// <see cref="IpcLineChannel"/> owns the wire format; the host owns
/// authorization and the handlers.
/// </summary>
public sealed class IpcServerSession : IAsyncDisposable
{
    private readonly IpcLineChannel _channel;
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _inFlight = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Handler _handler;
    private readonly Func<Exception, IpcError?>? _mapError;

    public IpcServerSession(Stream stream, Handler handler, Func<Exception, IpcError?>? mapError = null)
    {
        _channel = new IpcLineChannel(stream);
        _handler = handler;
        _mapError = mapError;
    }

    /// <summary>Set by the host once HELLO passes.</summary>
    public bool Greeted { set; get; }

    /// <summary>
    /// The connecting process's PID. Passed to the handler opaquely and never
    /// read or interpreted here.
    /// </summary>
    public int ClientProcessId { get; init; }

    /// <summary>
    /// Reads requests until EOF or the pipe breaks, dispatching each as its own
    /// task. Responses therefore arrive out of order.
    /// A dead peer is the natural end of this loop, not an error: the
    /// <see cref="Task"/> returned here simply completes.
    /// </summary>
    public async Task RunAsync(CancellationToken stoppingToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _lifetime.Token);
        try
        {
            while (!linked.IsCancellationRequested)
            {
                var msg = await _channel.ReadAsync(linked.Token).ConfigureAwait(false);
                if (msg is null) break;

                // Only requests carry a method. Responses or events from a client are ignored.
                if (msg.Method is null) continue; // a response or event sent by a client — ignore

                // Cancels are handled on the read loop itself, not dispatched, so they reach a
                // request that is still running. A cancel for an unknown or finished id does
                // nothing.
                if (msg.Method == IpcMethods.Cancel)
                {
                    var cp = IpcLineChannel.FromElement<CancelParams>(msg.Params);
                    if (cp is not null && _inFlight.TryGetValue(cp.Id, out var c))
                    {
                        // The request may have finished and disposed its source between the lookup
                        // and Cancel.
                        try { c.Cancel(); } catch (ObjectDisposedException) { }
                    }
                    continue;
                }
                // A request without an id is neither run nor answered.
                if (msg.Id is not { } id) continue;

                // Linked to the session, so stopping the service or losing the peer cancels every
                // running request.
                var requestCts = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
                // Registered before the dispatch starts, so a "$cancel" read right after already
                // finds it.
                _inFlight[id] = requestCts;
                // Not awaited: requests run concurrently and their responses go out in completion
                // order.
                _ = Task.Run(() => DispatchAsync(id, msg.Method, msg.Params, requestCts));
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or InvalidDataException or ObjectDisposedException or JsonException)
        {
            // The peer went away or we were told to stop — both are the normal way out.
        }
        finally
        {
            // Don't leave doomed work running into a closed pipe.
            foreach (var (_, c) in _inFlight)
            {
                // Requests still running are cancelled once reading stops for any reason.
                try { c.Cancel(); } catch (ObjectDisposedException) { }
            }
        }
    }

    private async Task DispatchAsync(long id, string? method, JsonElement? @params, CancellationTokenSource cts)
    {
        IpcEnvelope response;
        try
        {
            var data = await _handler(this, method ?? "", @params, cts.Token).ConfigureAwait(false);
            // A null result is sent as Empty.Instance, never as JSON null. The client treats a
            // null result as an error.
            response = new IpcEnvelope { Id = id, Result = IpcLineChannel.ToElement(data ?? Empty.Instance) };
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            response = new IpcEnvelope { Id = id, Error = new IpcError(IpcErrorCodes.Canceled, "Canceled.") };
        }
        catch (Exception e)
        {
            response = new IpcEnvelope { Id = id, Error = MapError(e) };
        }
        finally
        {
            // Removed and disposed before the response is written, so a "$cancel" that arrives
            // late finds nothing.
            _inFlight.TryRemove(id, out _);
            cts.Dispose();
        }

        // CancellationToken.None lets the response go out even after the request was cancelled. A
        // failed write cancels the session's lifetime, which ends RunAsync.
        try { await _channel.WriteAsync(response, CancellationToken.None).ConfigureAwait(false); }
        catch { _lifetime.Cancel(); } // the peer is gone; the read side will notice too
    }

    private IpcError MapError(Exception ex)
    {
        // An IpcRemoteException keeps its code. The host mapper comes next and the generic codes
        // last, so a host mapping wins over InvalidParams.
        if (ex is IpcRemoteException rpc) return new IpcError(rpc.Code, rpc.Message);

        // The host's mapper inspects its own exception types and returns the wire error.
        if (_mapError?.Invoke(ex) is { } mapped) return mapped;

        // Anything else that escapes a handler still becomes an IPC error so one
        // bad request can't take down the whole Service.
        if (ex is ArgumentException or FormatException or JsonException)
            return new IpcError(IpcErrorCodes.InvalidParams, ex.Message);

        return new IpcError(IpcErrorCodes.Failed, ex.Message);
    }

    /// <summary>Push an event to the client. Callers don't wait for delivery.</summary>
    public async Task SendEventAsync(string name, object? data)
    {
        try
        {
            await _channel.WriteAsync(new IpcEnvelope
            {
                Event = name,
                Data = data is null ? null : IpcLineChannel.ToElement(data),
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch { _lifetime.Cancel(); }
    }

    public static T Require<T>(JsonElement? @params)
    {
        try
        {
            // Missing parameters and JSON null both become an ArgumentException, which MapError
            // reports as InvalidParams.
            return IpcLineChannel.FromElement<T>(@params) ?? throw new ArgumentException("Missing parameters.");
        }
        catch (JsonException e)
        {
            throw new ArgumentException($"Malformed parameters: {e.Message}", e);
        }
    }

    /// <summary>
    /// Handles one request and returns its result object. Throw
    /// <see cref="IpcRemoteException"/> or a mappable exception for an error response.
    /// </summary>
    public delegate Task<object?> Handler(
        IpcServerSession session, string method, JsonElement? @params, CancellationToken cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // Cancelled before the channel is disposed, so pending dispatches stop and do not start
        // new writes.
        _lifetime.Cancel();
        await _channel.DisposeAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
