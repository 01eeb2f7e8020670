/*
 * Client side of a request/response protocol over a local named pipe. ConnectAsync opens the pipe,
 * lets an optional callback reject the server, wraps the pipe in an IpcLineChannel and starts a
 * background read loop. Each call takes a new id, parks a TaskCompletionSource in _pending and
 * writes the request; the read loop completes that source from the matching reply or raises
 * EventReceived for id-less event envelopes. A failed write, end of stream, a read error or
 * disposal all lead to OnDisconnected, which runs once, fails every waiting call and raises
 * Disconnected. Calls made before ConnectAsync has finished throw IpcUnavailableException.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;

namespace Evvanex.Ipc;

/// <summary>
/// Caller side of the service pipe. Every call is asynchronous; responses and
/// state events are matched back up by the read loop. Fails fast on a dead
/// connection instead of queueing work against a service that is gone.
/// </summary>
public sealed class IpcClient : IAsyncDisposable
{
    private IpcLineChannel? _channel;
    /// <summary>
    /// Waiting calls keyed by request id; each caller removes its own entry, and a disconnect
    /// clears them all.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement?>> _pending = new();
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _readLoop;
    private long _nextId;
    /// <summary>
    /// 0 while usable, 1 after disconnect; nothing in this class sets it back to 0.
    /// </summary>
    private int _disconnected;

    /// <summary>Events pushed by the service.</summary>
    public event Action<string, JsonElement?>? EventReceived;

    public event Action? Disconnected;

    public bool IsConnected => _channel is not null && Volatile.Read(ref _disconnected) == 0;

    /// <summary>
    /// Connects to the service pipe. <paramref name="verifyServer"/> gets the
    /// connected pipe before any payload is exchanged and may reject the
    /// server by returning a reason - the pipe name alone is not identity.
    /// </summary>
    public async Task ConnectAsync(TimeSpan timeout, Func<NamedPipeClientStream, string?>? verifyServer = null, CancellationToken cancellationToken = default)
    {
        var pipe = new NamedPipeClientStream(
            ".", "EvvaNexVpn.Service.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The timeout is passed as whole milliseconds, so fractions of a millisecond are
            // dropped.
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The pipe is not yet owned by a channel, so each failure path disposes it before
            // rethrowing.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new IpcUnavailableException("The EvvaNex VPN service is not running.", ex);
        }
        catch (OperationCanceledException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // Any non-null string from the callback rejects the server before any envelope is
        // exchanged.
        var rejection = verifyServer?.Invoke(pipe);
        if (rejection is not null)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new IpcUnavailableException(
                $"The EvvaNex VPN service pipe failed verification: {rejection}");
        }

        _channel = new IpcLineChannel(pipe);
        // The loop runs on the thread pool until end of stream, a read error or cancellation of
        // _lifetime.
        _readLoop = Task.Run(ReadLoopAsync);
    }

    public async Task<TResult> CallAsync<TResult>(string method, object? @params, CancellationToken cancellationToken = default)
    {
        var element = await CallRawAsync(method, @params, cancellationToken).ConfigureAwait(false);
        // When FromElement yields null, as for a JSON null or a missing result, the call fails
        // with code "failed".
        return IpcLineChannel.FromElement<TResult>(element)
               ?? throw new IpcRemoteException("failed", $"Empty result from {method}.");
    }

    public async Task CallAsync(string method, object? @params, CancellationToken cancellationToken = default) =>
        await CallRawAsync(method, @params, cancellationToken).ConfigureAwait(false);

    private async Task<JsonElement?> CallRawAsync(string method, object? @params, CancellationToken cancellationToken)
    {
        var channel = _channel;
        if (channel is null || Volatile.Read(ref _disconnected) != 0)
        {
            throw new IpcUnavailableException("Not connected to the EvvaNex VPN service.");
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Ids start at 1 and stay unique across threads.
        var id = Interlocked.Increment(ref _nextId);
        // RunContinuationsAsynchronously keeps the caller's continuation off the read-loop thread,
        // so completing a reply cannot stall reading.
        var pending = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the write, so a reply that arrives immediately still
        // finds its waiter.
        _pending[id] = pending;

        try
        {
            // The request write takes no token, so once it has started it is not cut short by the
            // caller's cancellation.
            await channel.WriteAsync(new IpcEnvelope
            {
                Id = id,
                Method = method,
                Params = @params is null ? null : IpcLineChannel.ToElement(@params),
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _pending.TryRemove(id, out _);
            // Any write failure is treated as a dead connection, which also fails every other
            // waiting call.
            OnDisconnected();
            throw new IpcUnavailableException("Lost the connection to the EvvaNex VPN service.", ex);
        }

        // On cancellation a "$cancel" envelope carrying the request id is sent without waiting for
        // it. The ContinueWith reads the task's Exception so a failed send does not go unobserved.
        // The caller keeps waiting until the service answers, and a "canceled" error code becomes
        // OperationCanceledException. If the token is already canceled, Register runs the callback
        // at once.
        await using var registration = cancellationToken.Register(() =>
        {
            _ = channel.WriteAsync(new IpcEnvelope
            {
                Method = "$cancel",
                Params = IpcLineChannel.ToElement(new CancelParams(id)),
            }).ContinueWith(t => t.Exception, TaskScheduler.Default);
        });
        try
        {
            return await pending.Task.ConfigureAwait(false);
        }
        catch (IpcRemoteException ex) when (ex.Code == "canceled")
        {
            throw new OperationCanceledException(ex.Message, ex, cancellationToken);
        }
        finally
        {
            // The entry is removed on every outcome: result, remote error or cancellation.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            // The loop also exits when the channel is null or ReadAsync reports end of stream.
            while (!_lifetime.IsCancellationRequested)
            {
                var channel = _channel;
                if (channel is null)
                {
                    break;
                }
                var envelope = await channel.ReadAsync(_lifetime.Token).ConfigureAwait(false);
                if (envelope is null)
                {
                    break;
                }

                if (envelope.Event is { } eventName)
                {
                    // Subscriber exceptions are swallowed so a failing handler cannot end the read
                    // loop.
                    try { EventReceived?.Invoke(eventName, envelope.Data); } catch { }
                    continue;
                }

                // Replies whose id has no waiting entry, for example one already removed, are
                // dropped.
                if (envelope.Id is { } id && _pending.TryGetValue(id, out var pending))
                {
                    if (envelope.Error is { } error)
                    {
                        pending.TrySetException(new IpcRemoteException(error.Code, error.Message));
                    }
                    else
                    {
                        pending.TrySetResult(envelope.Result);
                    }
                }
            }
        }
        catch
        {
            // Connection lost - fall through to disconnect handling.
        }
        finally
        {
            // Runs after a clean end of stream and after any exception alike.
            OnDisconnected();
        }
    }

    private void OnDisconnected()
    {
        // Exchange lets only the first caller proceed; later calls, such as the one in
        // DisposeAsync, return at once.
        if (Interlocked.Exchange(ref _disconnected, 1) != 0)
        {
            return;
        }

        // Every waiting call fails with IpcUnavailableException before the map is cleared.
        foreach (var (_, pending) in _pending)
        {
            pending.TrySetException(new IpcUnavailableException("Lost the connection to the EvvaNex VPN service."));
        }
        _pending.Clear();
        try { Disconnected?.Invoke(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Canceling first stops the loop from starting another read, and disposing the channel
        // then ends a read that is still running.
        _lifetime.Cancel();
        if (_channel is not null)
        {
            await _channel.DisposeAsync().ConfigureAwait(false);
        }
        if (_readLoop is not null)
        {
            try { await _readLoop.ConfigureAwait(false); } catch { }
        }
        // Also covers the case where no read loop was ever started; otherwise it is a no-op.
        OnDisconnected();
        _lifetime.Dispose();
    }
}
