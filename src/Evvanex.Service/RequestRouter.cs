/*
 * Maps one IPC method name plus optional JSON parameters to a call on the tunnel controller,
 * session keeper or update service, and returns the reply value, which is null for calls that only
 * act. Hello must come first on a session: it checks the protocol version, marks the session
 * greeted, attaches the client to the session keeper and reports which tunnel kinds are available.
 * Any other method on an ungreeted session fails with unauthorized, and unrecognised names fail
 * with unknown_method.
 */
using Evvanex.Ipc;

namespace Evvanex.Service;

/// <summary>
/// Dispatches one IPC request to the tunnel controller / session keeper / updater.
/// </summary>
public sealed class RequestRouter
{
    private readonly TunnelController _tunnels;
    private readonly SessionKeeper _keeper;
    private readonly UpdateService _updates;

    public RequestRouter(TunnelController tunnels, SessionKeeper keeper, UpdateService updates)
    {
        this._tunnels = tunnels;
        this._keeper = keeper;
        this._updates = updates;
    }

    /// <summary>
    /// Tunnel slots come from one Snapshot call, while kill-switch, session and update state are
    /// each read separately.
    /// </summary>
    public ServiceStatus BuildStatus()
    {
        var (wg, ikev2, singBox) = this._tunnels.Snapshot();
        return new ServiceStatus
        {
            Wg = wg,
            Ike = ikev2,
            Sb = singBox,
            KillSwitch = TunnelController.KillSwitch,
            Session = this._keeper.State,
            Update = this._updates.State,
        };
    }

    /// <summary>
    /// PipeServer calls this only after a greeted session ends, pairing it with the attach in the
    /// hello branch.
    /// </summary>
    public void OnClientDisconnected() => this._keeper.OnClientDisconnected();

    public async Task<object?> HandleAsync(IpcServerSession session, string method, System.Text.Json.JsonElement? p, CancellationToken ct)
    {
        if (method == "hello")
        {
            // The version must equal IpcProtocol.Version exactly, so both older and newer apps are
            // refused.
            var hello = IpcServerSession.Require<HelloParams>(p);
            if (hello.ProtocolVersion != IpcProtocol.Version)
                throw new IpcRemoteException("protocol_mismatch",
                    $"The EvvaNex VPN service speaks protocol 1, the app {hello.ProtocolVersion}.");
            // Nothing checks for an earlier hello, so a repeated hello on the same session
            // notifies the keeper again.
            session.Greeted = true;
            Serilog.Log.Information("IPC: hello from app {Version} (PID {Pid})", hello.ClientVersion, session.ClientProcessId);
            this._keeper.OnClientAttached();
            return new HelloResult(IpcProtocol.Version, "2.1", TunnelController.Ikev2Available, TunnelController.StealthAvailable);
        }

        // Gate for every method below: until hello succeeds, a session may only handshake.
        if (!session.Greeted)
            throw new IpcRemoteException("unauthorized", "Handshake required.");

        switch (method)
        {
            case "status":
                return this.BuildStatus();

            case "killSwitch.set":
                return this._tunnels.SetFailClosed(IpcServerSession.Require<KillSwitchSetParams>(p).FailClosed);

            case "killSwitch.beginHold":
                return this._tunnels.BeginHold();

            case "killSwitch.endHold":
                return this._tunnels.EndHold();

            case "killSwitch.dropAll":
                return this._tunnels.DropAll();

            case "killSwitch.releaseAll":
                return this._tunnels.ReleaseAll();

            case "dns.preTunnel.begin":
                // The DNS window is tied to this session; PipeServer ends any still open when the
                // session closes, while dns.preTunnel.end closes one by its token.
                return this._tunnels.BeginPreTunnelDns(session);

            case "dns.preTunnel.end":
                this._tunnels.EndPreTunnelDns(IpcServerSession.Require<PreTunnelDnsEndParams>(p).Token);
                return null;

            case "wg.start":
                // Start calls receive the request token ct; the WireGuard and IKEv2 starts reply
                // null, while the sing-box starts return the controller's result.
                await this._tunnels.StartWireGuardAsync(IpcServerSession.Require<WgStartParams>(p), ct, false).ConfigureAwait(false);
                return null;

            case "wg.stop":
            {
                // All three stop methods share SlotStopParams; the method name alone chooses the
                // slot, and the handle and KeepKillSwitch flag pass through unchanged.
                var stop = IpcServerSession.Require<SlotStopParams>(p);
                await this._tunnels.StopAsync(TunnelSlot.WireGuard, stop.Handle, stop.KeepKillSwitch).ConfigureAwait(false);
                return null;
            }

            case "ike.start":
                await this._tunnels.StartIkev2Async(IpcServerSession.Require<Ikev2StartDto>(p), ct, false).ConfigureAwait(false);
                return null;

            case "ike.stop":
            {
                var stop = IpcServerSession.Require<SlotStopParams>(p);
                await this._tunnels.StopAsync(TunnelSlot.Ikev2, stop.Handle, stop.KeepKillSwitch).ConfigureAwait(false);
                return null;
            }

            case "sb.startStealth":
                return await this._tunnels.StartStealthAsync(IpcServerSession.Require<StealthStartParams>(p), ct, false).ConfigureAwait(false);

            case "sb.startWireGuard":
                return await this._tunnels.StartWireGuardViaSingBoxAsync(IpcServerSession.Require<WgSingBoxStartParams>(p), ct, false).ConfigureAwait(false);

            case "sb.stop":
            {
                var stop = IpcServerSession.Require<SlotStopParams>(p);
                await this._tunnels.StopAsync(TunnelSlot.SingBox, stop.Handle, stop.KeepKillSwitch).ConfigureAwait(false);
                return null;
            }

            case "session.setLease":
                // Session and update mutators reply with the resulting state, so the app needs no
                // follow-up status call.
                this._keeper.SetLease(IpcServerSession.Require<SessionLeaseParams>(p));
                return this._keeper.State;

            case "session.clear":
                this._keeper.Clear();
                return this._keeper.State;

            case "update.status":
                return this._updates.State;

            case "update.check":
            {
                // Missing or non-object parameters default to download = true. An explicit false
                // is overridden while auto-update is on: {"download":false} with AutoUpdateEnabled
                // true still passes true.
                var download = p is { ValueKind: System.Text.Json.JsonValueKind.Object }
                    ? IpcServerSession.Require<UpdateCheckParams>(p).Download
                    : true;
                return await this._updates.CheckNowAsync(ct, download || UpdateService.AutoUpdateEnabled).ConfigureAwait(false);
            }

            case "update.setAuto":
                this._updates.SetAutoUpdate(IpcServerSession.Require<UpdateAutoParams>(p).Enabled);
                return this._updates.State;

            case "update.install":
                // The reply is the update state read after InstallAsync completes.
                await this._updates.InstallAsync(IpcServerSession.Require<UpdateInstallParams>(p).Version, launch: true, ct).ConfigureAwait(false);
                return this._updates.State;

            default:
                throw new IpcRemoteException("unknown_method", $"Unknown method '{method}'.");
        }
    }
}
