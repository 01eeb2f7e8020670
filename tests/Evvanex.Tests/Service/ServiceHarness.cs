/*
 * Builds the service object graph in the test process and serves it on one GUID-named pipe, with
 * an IpcLineChannel as the client end. The constructor starts two tasks. _served runs the session
 * and, once it ends, performs the disconnect cleanup. _reader reads lines from the client end,
 * sending pushed events to Events and answers to their waiting request by id through _pending.
 * Disposal closes the client, waits for both tasks, then stops the tunnels and disposes the hub
 * and controller.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Evvanex.Ipc;
using Evvanex.Service;

namespace Evvanex.Tests.Service;

// The service statics (kill switch, auto-update) are process-wide: these tests run alone.
[CollectionDefinition("Service", DisableParallelization = true)]
public sealed class ServiceCollection;

/// <summary>
/// The service's objects joined the way Program and PipeServer.ServeAsync join them, with one
/// client on the other end of a pipe speaking the NDJSON protocol.
/// </summary>
internal sealed class ServiceHarness : IAsyncDisposable
{
    /// <summary>
    /// The client end of the pipe, written by SendAsync and read by the reader task.
    /// </summary>
    private readonly IpcLineChannel _client;
    /// <summary>
    /// Maps a request id to its waiting answer. The reader removes each entry when the answer
    /// arrives; answers with no entry are dropped.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<IpcEnvelope>> _pending = new();
    private readonly Task _reader;
    private readonly Task _served;
    /// <summary>
    /// Incremented atomically, so the first request gets id 1 and ids do not repeat within one
    /// harness.
    /// </summary>
    private long _nextId;

    public TunnelController Tunnels { get; }
    public SessionKeeper Keeper { get; }
    public UpdateService Updates { get; }
    public ClientHub Hub { get; }
    /// <summary>
    /// Holds pushed events in arrival order; NextEvent consumes from here.
    /// </summary>
    public BlockingCollection<IpcEnvelope> Events { get; } = new();

    private ServiceHarness(UpdateService updates, Stream server, Stream client)
    {
        Tunnels = new TunnelController();
        Keeper = new SessionKeeper(Tunnels);
        Updates = updates;
        var router = new RequestRouter(Tunnels, Keeper, Updates);
        Hub = new ClientHub(Tunnels, router, Keeper, Updates);

        // The session reports this test process as its client.
        var session = new IpcServerSession(server, router.HandleAsync) { ClientProcessId = Environment.ProcessId };
        Hub.Add(session);
        _served = Task.Run(async () =>
        {
            try { await session.RunAsync(CancellationToken.None); }
            finally
            {
                Hub.Remove(session);
                Tunnels.EndPreTunnelDnsOf(session);
                await session.DisposeAsync();
                if (session.Greeted) router.OnClientDisconnected();
            }
        });

        _client = new IpcLineChannel(client);
        _reader = Task.Run(ReadAsync);
    }

    public static async Task<ServiceHarness> StartAsync(UpdateService? updates = null)
    {
        // A fresh GUID name keeps each harness apart from the service pipe and from the others.
        var name = "evvanex-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both ends connect together; the client gives up after 5000 ms.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000));
        // The default updater has no manifest URL and gets an empty temp directory.
        updates ??= new UpdateService(null, TempDir(), new HttpClient());
        return new ServiceHarness(updates, server, client);
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "evvanex-svc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public async Task<ServiceHarness> HelloAsync()
    {
        await CallAsync<HelloResult>("hello", new HelloParams(1, "test"));
        return this;
    }

    /// <summary>Sends one request and returns the raw answer envelope.</summary>
    public async Task<IpcEnvelope> SendAsync(string method, object? p = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var answer = new TaskCompletionSource<IpcEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The answer is registered before the write, so an answer read at once still finds its
        // waiter.
        _pending[id] = answer;
        await _client.WriteAsync(new IpcEnvelope
        {
            Id = id, Method = method, Params = p is null ? null : IpcLineChannel.ToElement(p),
        });
        // Each request is bounded to thirty seconds.
        return await answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task<T> CallAsync<T>(string method, object? p = null)
    {
        var answer = await SendAsync(method, p);
        // An error answer fails the test, and the message names the method and the error.
        Assert.True(answer.Error is null, $"{method}: {answer.Error}");
        // The result is deserialised to T; the null-forgiving operator assumes a non-null result.
        return IpcLineChannel.FromElement<T>(answer.Result)!;
    }

    public async Task<IpcError> ErrorAsync(string method, object? p = null)
    {
        var answer = await SendAsync(method, p);
        Assert.NotNull(answer.Error);
        return answer.Error!;
    }

    /// <summary>The next pushed event with this name, skipping others.</summary>
    public JsonElement? NextEvent(string name)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            // Take throws OperationCanceledException if ten seconds pass without a matching event.
            // Events skipped on the way are consumed and lost.
            var e = Events.Take(timeout.Token);
            if (e.Event == name) return e.Data;
        }
    }

    /// <summary>Hangs up the client side, as an app that exits does, and waits for the service to notice.</summary>
    public async Task DisconnectAsync()
    {
        await _client.DisposeAsync();
        await _served.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private async Task ReadAsync()
    {
        try
        {
            // A null from ReadAsync ends the loop at the end of the stream.
            while (await _client.ReadAsync() is { } e)
            {
                // A line with an Event name is a push; any other line is matched by its Id.
                if (e.Event is not null) Events.Add(e);
                else if (e.Id is { } id && _pending.TryRemove(id, out var answer)) answer.TrySetResult(e);
            }
        }
        // A read that starts after DisposeAsync meets the disposed line buffer (NotSupportedException).
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or NotSupportedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // DisconnectAsync may already have disposed the client.
        try { await _client.DisposeAsync(); } catch (ObjectDisposedException) { }
        await _served.WaitAsync(TimeSpan.FromSeconds(10));
        await _reader.WaitAsync(TimeSpan.FromSeconds(10));
        // Stops every slot and removes kill-switch filters, because that state is process-wide and
        // later tests share it.
        await Tunnels.StopAllAsync(keepKillSwitch: false);
        Hub.Dispose();
        Tunnels.Dispose();
    }
}
