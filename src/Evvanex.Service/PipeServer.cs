/*
 * Runs a hosted accept loop on the service's named pipe and hands each connected pipe to its own
 * detached task, so the loop can offer the next instance at once. Each connection is checked by
 * the client's process image and signer, then registered with the client hub as an IPC session
 * whose requests go through the router. When the session ends, it is removed from the hub, any
 * pre-tunnel DNS it opened is ended, and the router hears of the disconnect only if the client
 * completed the handshake.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Evvanex.Ipc;
using Evvanex.Tunnel;
using Evvanex.Windows;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Evvanex.Service;

/// <summary>
/// Listens on <c>\\.\pipe\EvvaNexVpn.Service.v1</c>: ACL = SYSTEM + Administrators + authenticated
/// users, refuses remote (SMB) clients; accepts any local client in a development build; accepts
/// only the installed, same-signer-signed app in a signed build; every method is dispatched after
/// the <c>hello</c> handshake.
/// </summary>
public sealed class PipeServer : BackgroundService
{
    private readonly ClientHub _hub;
    private readonly RequestRouter _router;
    private readonly TunnelController _tunnels;
    /// <summary>
    /// Set on the first unsigned-build check so the development-mode warning is logged once rather
    /// than per connection.
    /// </summary>
    private bool _devModeLogged;

    public PipeServer(ClientHub hub, RequestRouter router, TunnelController tunnels)
    {
        this._hub = hub;
        this._router = router;
        this._tunnels = tunnels;
    }

    /// <summary>Where the per-user app is installed — the only valid client binary in a signed build.</summary>
    public static string InstalledAppPath =>
        Path.Combine(AppContext.BaseDirectory, "Evvanex.App.exe");

    /// <summary>
    /// A fresh pipe instance is created each iteration because one NamedPipeServerStream serves one
    /// client; MaxAllowedServerInstances lets connected instances coexist with the one waiting.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Log.Information("IPC listening on \\\\.\\pipe\\{Pipe}", "EvvaNexVpn.Service.v1");

        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreatePipe();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not create the IPC pipe; retrying");
                // Creation failures back off two seconds; a shutdown during the delay throws out
                // of ExecuteAsync.
                await Task.Delay(2000, stoppingToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown while waiting: the unconnected instance is disposed and the loop exits.
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "IPC accept failed");
                await pipe.DisposeAsync().ConfigureAwait(false);
                continue;
            }

            // Detached on purpose: the loop does not await sessions, and ServeAsync now owns and
            // disposes the pipe; stoppingToken still reaches the session itself.
            _ = Task.Run(() => this.ServeAsync(pipe, stoppingToken), CancellationToken.None);
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // Administrators + SYSTEM full control; authenticated users read/write; explicit deny
        // of remote (SMB) clients.
        var security = new PipeSecurity();
        // In canonical ACL order the Network deny is evaluated before the allows, so network
        // logons are refused even if they are also authenticated users.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));

        // Overlapped I/O lets the awaited connect and reads run asynchronously, and the handle is
        // not inherited by child processes.
        return NamedPipeServerStreamAcl.Create(
            "EvvaNexVpn.Service.v1",
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 64 * 1024,
            outBufferSize: 64 * 1024,
            pipeSecurity: security,
            inheritability: HandleInheritability.None);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        // A PID that cannot be read becomes 0, which skips the image lookup and leaves image null.
        var pid = PipePeer.ClientProcessId(pipe) ?? 0;
        var image = pid > 0 ? PipePeer.ImagePath(pid) : null;

        if (!IsAllowedClient(image, out var reject))
        {
            Log.Warning("IPC: rejected client PID {Pid} ({Image}): {Reason}", pid, image ?? "?", reject);
            await pipe.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // In a development build the connecting client's binary is added to the programs the
        // fail-closed kill switch always keeps open.
        if (Authenticode.ServiceSignerSubject == null
            && image != null
            && !KillSwitchHandover.AlwaysPermittedProcessPaths
                .Any(p => PipePeer.SamePath(p, image)))
        {
            // A new array replaces the old one instead of growing it, and the SamePath check keeps
            // a single entry per client binary.
            KillSwitchHandover.AlwaysPermittedProcessPaths = KillSwitchHandover.AlwaysPermittedProcessPaths
                .Concat(new[] { image }).ToArray();
        }

        var session = new IpcServerSession(pipe, _router.HandleAsync, MapError)
        {
            ClientProcessId = pid,
        };
        // Registered before RunAsync; the finally block below undoes it.
        _hub.Add(session);
        Log.Information("IPC: app connected (PID {Pid})", pid);

        try
        {
            try
            {
                // Errors are logged rather than rethrown because nothing observes this detached
                // task.
                await session.RunAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "IPC session ended with an error");
            }
        }
        finally
        {
            // The router is told only for greeted sessions, matching OnClientAttached, which is
            // called only from the hello handler.
            _hub.Remove(session);
            _tunnels.EndPreTunnelDnsOf(session);
            await session.DisposeAsync().ConfigureAwait(false);
            Log.Information("IPC: app disconnected (PID {Pid})", pid);
            if (session.Greeted) _router.OnClientDisconnected();
        }
    }

    /// <summary>
    /// An unsigned service build accepts every client. A signed build requires the image to be
    /// InstalledAppPath beside the service and to be signed by the service's own signer, checked in
    /// that order, so a wrong path is reported before the signature is read.
    /// </summary>
    private bool IsAllowedClient(string? image, out string reason)
    {
        if (Authenticode.ServiceSignerSubject == null)
        {
            if (!this._devModeLogged)
            {
                this._devModeLogged = true;
                Log.Warning("IPC: this service build is unsigned (development) — accepting any local client");
            }

            reason = "";
            return true;
        }

        if (!PipePeer.SamePath(image, InstalledAppPath))
        {
            reason = "not the installed Evvanex.App.exe";
            return false;
        }

        if (!Authenticode.IsSignedBySameSigner(image))
        {
            reason = "signature missing or from a different signer";
            return false;
        }

        reason = "";
        return true;
    }

    /// <summary>Maps known tunnel exceptions to typed IPC errors the app can branch on.</summary>
    private static IpcError? MapError(Exception ex) => ex switch
    {
        SingBoxStartTimeoutException => new IpcError("engine_start_timeout", ex.Message),
        _ => null,
    };
}
