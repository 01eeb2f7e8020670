using Evvanex.Ipc;
using Serilog;

namespace Evvanex.Service;

/// <summary>
/// The connected app sessions and the one place that pushes events to them: <c>status</c> on every
/// tunnel state change, <c>sbSignal</c>, <c>update</c> / <c>shuttingDownForUpdate</c> from the
/// updater, and <c>tunnelLost</c> when a slot that was up goes down without a stop.
/// </summary>
public sealed class ClientHub : IDisposable
{
    private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(1);

    private readonly TunnelController _tunnels;
    private readonly RequestRouter _router;
    private readonly SessionKeeper _keeper;
    private readonly object _gate = new();
    // Each session gets its events in the order they happened: every send waits for the one before.
    private readonly Dictionary<IpcServerSession, Task> _sessions = new();
    // Per slot, the handle that was last seen up. A stop empties the slot (handle 0) and a new start
    // brings a new handle, so only "same handle, no longer up" is a loss.
    private readonly Dictionary<TunnelSlot, long> _upHandles = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Timer _watch;
    private int _watching;

    public ClientHub(TunnelController tunnels, RequestRouter router, SessionKeeper keeper, UpdateService updates)
    {
        this._tunnels = tunnels;
        this._router = router;
        this._keeper = keeper;
        tunnels.StateChanged += this.OnStateChanged;
        tunnels.SingBoxSignal += signal => this.Broadcast(IpcEvents.SingBoxSignal, signal);
        updates.StateChanged += state => this.Broadcast(IpcEvents.Update, state);
        updates.ShuttingDownForUpdate += () => this.Broadcast(IpcEvents.ShuttingDownForUpdate, null);
        // The transports have no death callback; the client learns of a dead slot within a second
        // instead of at its own 5-second status poll.
        this._watch = new Timer(_ => _ = this.WatchAsync(), null, WatchInterval, WatchInterval);
    }

    public void Add(IpcServerSession session)
    {
        // A new session starts with a completed chain, so its first event is sent at once.
        lock (this._gate) this._sessions[session] = Task.CompletedTask;
    }

    public void Remove(IpcServerSession session)
    {
        lock (this._gate) this._sessions.Remove(session);
    }

    /// <summary>Sends one event to every session that has passed hello; never waits for delivery.</summary>
    public void Broadcast(string name, object? data)
    {
        lock (this._gate)
        {
            // A snapshot of the keys, because assigning a session's entry while enumerating the
            // live key collection would invalidate it.
            foreach (var session in this._sessions.Keys.ToList())
            {
                // Before hello a client gets nothing, the same as its requests.
                if (!session.Greeted) continue;
                // Each send continues after the previous one whatever its outcome, including a
                // fault. Unwrap makes the next send wait for this send itself, not just for its
                // start.
                this._sessions[session] = this._sessions[session]
                    .ContinueWith(_ => session.SendEventAsync(name, data), TaskScheduler.Default)
                    .Unwrap();
            }
        }
    }

    // Every state change is also a look at the slots, so a tunnel that dies right after its start
    // is not missed between two ticks.
    private void OnStateChanged()
    {
        // Status goes out before loss handling, so clients see the down state before any
        // tunnelLost.
        this.Broadcast(IpcEvents.Status, this._router.BuildStatus());
        // Fire-and-forget, because this runs inside the synchronous StateChanged event.
        foreach (var (slot, protocol) in this.FindLost())
            _ = this.ReportLostAsync(slot, protocol);
    }

    private async Task WatchAsync()
    {
        // A restart by the session keeper can outlast one tick; never run two ticks at once.
        if (Interlocked.Exchange(ref this._watching, 1) == 1) return;
        try
        {
            // Lost slots are handled one after another, so two reconnects never overlap within one
            // tick.
            foreach (var (slot, protocol) in this.FindLost())
                await this.ReportLostAsync(slot, protocol).ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref this._watching, 0);
        }
    }

    /// <summary>Slots seen up under a handle that is still theirs but no longer up; each is found once.</summary>
    private List<(TunnelSlot Slot, string Protocol)> FindLost()
    {
        var lost = new List<(TunnelSlot, string)>();
        // Snapshot and bookkeeping under one lock of their own: an older snapshot applied after a
        // newer one would put back a handle already reported lost.
        lock (this._upHandles)
        {
            // Taken inside the lock so snapshot and bookkeeping stay paired.
            var (wg, ike, sb) = this._tunnels.Snapshot();
            foreach (var (slot, status, protocol) in new[]
                     {
                         (TunnelSlot.WireGuard, wg, "wg"), (TunnelSlot.Ikev2, ike, "ike"), (TunnelSlot.SingBox, sb, "sb"),
                     })
            {
                // An up slot records its handle. A down slot drops its record and counts as lost
                // only under the same handle. For example, handle 7 up and then handle 7 down is a
                // loss. Handle 7 up and then handle 0 after a stop is not.
                if (status.Up)
                    this._upHandles[slot] = status.Handle;
                else if (this._upHandles.Remove(slot, out var lastUpHandle) && lastUpHandle == status.Handle)
                    lost.Add((slot, protocol));
            }
        }
        return lost;
    }

    private async Task ReportLostAsync(TunnelSlot slot, string protocol)
    {
        try
        {
            Log.Warning("The {Slot} tunnel went down without a stop", slot);
            // The keeper may reconnect first. The event then tells clients whether that worked,
            // and a fresh status follows it.
            var reconnected = await this._keeper.OnTunnelLostAsync(slot, this._lifetime.Token).ConfigureAwait(false);
            this.Broadcast(IpcEvents.TunnelLost,
                new TunnelLostEvent(protocol, TunnelController.KillSwitch.FailClosed, reconnected));
            this.Broadcast(IpcEvents.Status, this._router.BuildStatus());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reporting the lost {Slot} tunnel failed", slot);
        }
    }

    public void Dispose()
    {
        // Stops further ticks, and through the lifetime token cancels a reconnect still in
        // progress.
        this._watch.Dispose();
        this._lifetime.Cancel();
    }
}
