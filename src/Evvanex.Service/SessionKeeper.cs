using Evvanex.Ipc;
using Serilog;

namespace Evvanex.Service;

/// <summary>
/// The lease the app reported for the running tunnel and whether an app is attached. While the app
/// is away, a tunnel that dies is started again by the service from the parameters of its last
/// start, so the session the lease belongs to outlives the app.
/// </summary>
public sealed class SessionKeeper
{
    private readonly TunnelController _tunnels;
    private readonly object _gate = new();
    private SessionLeaseParams? _lease;
    private int _attached;

    public SessionKeeper(TunnelController tunnels)
    {
        this._tunnels = tunnels;
    }

    public SessionState State
    {
        get
        {
            lock (this._gate)
            {
                // Nothing in the service decides that a lease has died, so LeaseDead is never set here.
                return new SessionState(this._lease is not null, this._lease?.Protocol ?? "",
                    this._lease?.Region ?? "", false);
            }
        }
    }

    /// <summary>True while at least one app has said hello and not gone away.</summary>
    public bool ClientAttached => Volatile.Read(ref this._attached) > 0;

    public void SetLease(SessionLeaseParams lease)
    {
        lock (this._gate) this._lease = lease;
    }

    public void Clear()
    {
        lock (this._gate) this._lease = null;
    }

    public void OnClientAttached() => Interlocked.Increment(ref this._attached);

    // Only a greeted session reports its end; the count still never goes below zero.
    public void OnClientDisconnected()
    {
        // The compare-and-swap loop decrements but never goes below zero. For example, a count of
        // 0 stays 0, so one stray disconnect cannot cancel out the next attach.
        int seen, next;
        do
        {
            seen = Volatile.Read(ref this._attached);
            next = Math.Max(0, seen - 1);
        } while (Interlocked.CompareExchange(ref this._attached, next, seen) != seen);
    }

    /// <summary>
    /// Called when <paramref name="slot"/> went down without a stop. With a lease held and no app
    /// attached, the last start of that slot is repeated on the service's own behalf.
    /// Returns whether the tunnel is up again.
    /// </summary>
    public async Task<bool> OnTunnelLostAsync(TunnelSlot slot, CancellationToken ct)
    {
        // A restart happens only when a lease is held, no app is attached, and the last successful
        // start is for the slot that was lost.
        var active = this._tunnels.Active;
        bool hasLease;
        lock (this._gate) hasLease = this._lease is not null;
        if (!hasLease || this.ClientAttached || active is null || active.Slot != slot)
            return false;

        try
        {
            Log.Information("Session: {Slot} tunnel lost with no app attached; starting it again", slot);
            // Active holds the parameters of the last start that came up. Replaying them with
            // byService true marks the slot as started by the service.
            switch (active.Params)
            {
                case WgStartParams wg:
                    await this._tunnels.StartWireGuardAsync(wg, ct, byService: true).ConfigureAwait(false);
                    break;
                case Ikev2StartDto ike:
                    await this._tunnels.StartIkev2Async(ike, ct, byService: true).ConfigureAwait(false);
                    break;
                case StealthStartParams stealth:
                    await this._tunnels.StartStealthAsync(stealth, ct, byService: true).ConfigureAwait(false);
                    break;
                case WgSingBoxStartParams wgSb:
                    await this._tunnels.StartWireGuardViaSingBoxAsync(wgSb, ct, byService: true).ConfigureAwait(false);
                    break;
                default:
                    // A start type not listed here is not replayed.
                    return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            // A failed restart is logged and reported as false. It is never rethrown to the
            // caller.
            Log.Warning(ex, "Session: restarting the {Slot} tunnel failed", slot);
            return false;
        }
    }
}
