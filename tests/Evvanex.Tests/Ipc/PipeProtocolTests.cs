/*
 * Connects a real IpcClient to a server session on a listening pipe, with Host playing the request
 * handler. ConnectAsync opens the listener first, connects the client, then builds the session and
 * starts RunAsync; Link holds the pieces so disposal can close them in order. The tests cover
 * returned results, how handler exceptions become wire error codes, cancellation crossing to the
 * handler's token, pushed events, a server that vanishes mid-call and the line-length cap.
 */
using System.IO.Pipes;
using System.Text.Json;
using Evvanex.Ipc;

namespace Evvanex.Tests.Ipc;

/// <summary>
/// IpcClient against IpcServerSession over the service's own pipe name. The name is one per
/// machine, so every test that listens on it belongs to this collection and runs alone.
/// </summary>
[Collection(ServicePipe.Name)]
public sealed class PipeProtocolTests
{
    /// <summary>
    /// Upper bound on every wait, so a hung pipe fails the test instead of stalling the run.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    private sealed record EchoParams(string Text);
    private sealed record EchoResult(string Text, int Length);

    // Stands where the service's router stands: a method switch that throws for what it does not know.
    private sealed class Host
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting test code off the handler's thread when
        /// the handler calls TrySetResult.
        /// </summary>
        public readonly TaskCompletionSource SlowStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set from a registration on the call's token, which proves the cancel crossed the pipe.
        /// </summary>
        public readonly TaskCompletionSource SlowTokenFired = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<object?> HandleAsync(IpcServerSession session, string method, JsonElement? p, CancellationToken ct)
        {
            switch (method)
            {
                case "echo":
                    // Require binds the params. The call with { text = 5 } expects a bind failure
                    // to arrive as InvalidParams.
                    var echo = IpcServerSession.Require<EchoParams>(p);
                    return new EchoResult(echo.Text, echo.Text.Length);
                // The error test expects ArgumentException to come back as InvalidParams and
                // InvalidOperationException as Failed. TimeoutException is mapped by the
                // translator passed in ConnectAsync.
                case "bad":
                    throw new ArgumentException("Bad value.");
                case "broken":
                    throw new InvalidOperationException("Broken.");
                case "slowEngine":
                    throw new TimeoutException("Engine did not start.");
                case "slow":
                    // The handler registers on the token before it signals start, so a cancel sent
                    // after SlowStarted cannot be missed.
                    ct.Register(() => SlowTokenFired.TrySetResult());
                    SlowStarted.TrySetResult();
                    // Waits only on the token, so the call ends through cancellation or the pipe
                    // closing.
                    await Task.Delay(Timeout.Infinite, ct);
                    return null;
                default:
                    throw new IpcRemoteException(IpcErrorCodes.UnknownMethod, $"Unknown method '{method}'.");
            }
        }
    }

    private sealed class Link : IAsyncDisposable
    {
        public required NamedPipeServerStream Pipe { get; init; }
        public required IpcServerSession Session { get; init; }
        public required Task Run { get; init; }
        public required IpcClient Client { get; init; }
        public required Host Host { get; init; }

        /// <summary>
        /// Disposes the client, then the session, then waits up to Bound for RunAsync. A session
        /// that does not stop fails the test here.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Client.DisposeAsync();
            await Session.DisposeAsync();
            await Run.WaitAsync(Bound);
        }
    }

    /// <summary>
    /// The listener allows at most one instance on the machine-wide name, uses byte mode and
    /// asynchronous I/O. This is why the class sits in the ServicePipe collection.
    /// </summary>
    private static NamedPipeServerStream Listen() => new(
        IpcProtocol.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task<Link> ConnectAsync()
    {
        var pipe = Listen();
        // The wait for a connection starts before the client connects, so the client has a
        // listener to reach.
        var accepted = pipe.WaitForConnectionAsync();
        var client = new IpcClient();
        await client.ConnectAsync(Bound);
        await accepted.WaitAsync(Bound);
        var host = new Host();
        // The translator turns TimeoutException into EngineStartTimeout. Returning null leaves
        // every other exception to the codes the session gives on its own.
        var session = new IpcServerSession(pipe, host.HandleAsync,
            ex => ex is TimeoutException ? new IpcError(IpcErrorCodes.EngineStartTimeout, ex.Message) : null);
        // RunAsync starts reading at once. Its task is kept so disposal can await it.
        return new Link { Pipe = pipe, Session = session, Run = session.RunAsync(CancellationToken.None), Client = client, Host = host };
    }

    [Fact]
    public async Task Call_returns_the_handlers_result()
    {
        await using var link = await ConnectAsync();
        var result = await link.Client.CallAsync<EchoResult>("echo", new EchoParams("héllo")).WaitAsync(Bound);
        Assert.Equal(new EchoResult("héllo", 5), result);
    }

    [Fact]
    public async Task Handler_errors_arrive_as_wire_codes()
    {
        await using var link = await ConnectAsync();
        // Each call must throw IpcRemoteException, and its Code is what the assertions compare.
        async Task<string> CodeOf(string method, object? p = null) =>
            (await Assert.ThrowsAsync<IpcRemoteException>(() => link.Client.CallAsync(method, p).WaitAsync(Bound))).Code;

        Assert.Equal(IpcErrorCodes.InvalidParams, await CodeOf("bad"));
        // Params that do not bind are the caller's fault too.
        Assert.Equal(IpcErrorCodes.InvalidParams, await CodeOf("echo", new { text = 5 }));
        Assert.Equal(IpcErrorCodes.EngineStartTimeout, await CodeOf("slowEngine"));
        Assert.Equal(IpcErrorCodes.Failed, await CodeOf("broken"));
        Assert.Equal(IpcErrorCodes.UnknownMethod, await CodeOf("no.such.method"));
        // Five error answers in a row leave the client connected.
        Assert.True(link.Client.IsConnected);
    }

    [Fact]
    public async Task Cancel_reaches_the_handlers_token()
    {
        await using var link = await ConnectAsync();
        using var cts = new CancellationTokenSource();
        // The token is the client's own; cancelling it must reach the server-side handler.
        var call = link.Client.CallAsync("slow", null, cts.Token);
        await link.Host.SlowStarted.Task.WaitAsync(Bound);

        cts.Cancel();

        await link.Host.SlowTokenFired.Task.WaitAsync(Bound);
        // The client's task ends with OperationCanceledException or any subtype of it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => call.WaitAsync(Bound));
        // The session survives a cancelled call.
        Assert.Equal(3, (await link.Client.CallAsync<EchoResult>("echo", new EchoParams("abc")).WaitAsync(Bound)).Length);
    }

    [Fact]
    public async Task Event_is_pushed_to_the_client()
    {
        await using var link = await ConnectAsync();
        var received = new TaskCompletionSource<(string, JsonElement?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        link.Client.EventReceived += (name, data) => received.TrySetResult((name, data));

        // The server pushes the event; the client raises EventReceived with the wire name
        // 'tunnelLost' and the raw data.
        await link.Session.SendEventAsync(IpcEvents.TunnelLost, new TunnelLostEvent("wireguard", Held: true, Reconnected: false));

        var (name, data) = await received.Task.WaitAsync(Bound);
        Assert.Equal("tunnelLost", name);
        // The payload is rebuilt with FromElement and compared by record equality with what was
        // sent.
        Assert.Equal(new TunnelLostEvent("wireguard", true, false), IpcLineChannel.FromElement<TunnelLostEvent>(data));
    }

    [Fact]
    public async Task Dead_server_fails_pending_calls_as_unavailable()
    {
        await using var link = await ConnectAsync();
        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        link.Client.Disconnected += () => disconnected.TrySetResult();
        var call = link.Client.CallAsync("slow", null);
        await link.Host.SlowStarted.Task.WaitAsync(Bound);

        // The server side of the pipe goes away with a call still open.
        await link.Pipe.DisposeAsync();

        // The open call fails with IpcUnavailableException rather than a remote error. Then
        // Disconnected fires, and a fresh call fails the same way.
        await Assert.ThrowsAsync<IpcUnavailableException>(() => call.WaitAsync(Bound));
        await disconnected.Task.WaitAsync(Bound);
        await Assert.ThrowsAsync<IpcUnavailableException>(() => link.Client.CallAsync("echo", new EchoParams("x")));
    }

    [Fact]
    public async Task Over_long_line_ends_the_session()
    {
        await using var pipe = Listen();
        var accepted = pipe.WaitForConnectionAsync();
        // A bare client stream lets the test write bytes that IpcClient would not send.
        await using var raw = new NamedPipeClientStream(".", IpcProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await raw.ConnectAsync((int)Bound.TotalMilliseconds);
        await accepted.WaitAsync(Bound);
        var host = new Host();
        await using var session = new IpcServerSession(pipe, host.HandleAsync);
        var run = session.RunAsync(CancellationToken.None);

        // One byte past the cap and no newline: the reader gives up instead of buffering on.
        var line = new byte[IpcProtocol.MaxLineBytes + 1];
        Array.Fill(line, (byte)'a');
        // The write is not awaited, because the session may stop reading before it completes. The
        // test waits on the session's run task instead.
        _ = raw.WriteAsync(line).AsTask();

        // The assertion is that RunAsync ends within Bound.
        await run.WaitAsync(Bound);
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ServicePipe
{
    public const string Name = "Service pipe";
}
