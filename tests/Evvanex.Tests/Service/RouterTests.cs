/*
 * Drives the request router through ServiceHarness, which joins the real service objects to a
 * client over a private pipe. Each test starts a fresh harness and, apart from the first, greets
 * it with hello before anything else. The tests then check the answers to status, kill-switch,
 * session-lease and ike.start requests, and that error answers leave the session usable.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Evvanex.Ipc;

namespace Evvanex.Tests.Service;

[Collection("Service")]
public sealed class RouterTests
{
    [Fact]
    public async Task Hello_is_required_and_must_speak_protocol_1()
    {
        await using var svc = await ServiceHarness.StartAsync();

        // Any method is refused as Unauthorized before hello. A hello with protocol 2 gets
        // ProtocolMismatch and does not greet the session, so status is still refused afterwards.
        Assert.Equal(IpcErrorCodes.Unauthorized, (await svc.ErrorAsync("status")).Code);
        Assert.Equal(IpcErrorCodes.ProtocolMismatch, (await svc.ErrorAsync("hello", new HelloParams(2, "test"))).Code);
        Assert.Equal(IpcErrorCodes.Unauthorized, (await svc.ErrorAsync("status")).Code);

        // Protocol 1 greets the session. The answer carries service version 2.1, and the keeper
        // now sees an attached client.
        var hello = await svc.CallAsync<HelloResult>("hello", new HelloParams(1, "test"));
        Assert.Equal(1, hello.ProtocolVersion);
        Assert.Equal("2.1", hello.ServiceVersion);
        Assert.True(svc.Keeper.ClientAttached);
    }

    [Fact]
    public async Task Status_reports_idle_slots_and_the_session()
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();

        var status = await svc.CallAsync<ServiceStatus>("status");

        // A fresh service has no slot up, WireGuard handle 0, no lease and updates idle.
        Assert.False(status.AnyUp);
        Assert.Equal(0, status.Wg.Handle);
        Assert.False(status.Session.HasLease);
        Assert.Equal(UpdatePhase.Idle, status.Update.Phase);
    }

    [Fact]
    public async Task Kill_switch_methods_change_its_state()
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();

        // set returns the new FailClosed value, and beginHold enters a hold.
        Assert.False((await svc.CallAsync<KillSwitchState>("killSwitch.set", new KillSwitchSetParams(false))).FailClosed);
        Assert.True((await svc.CallAsync<KillSwitchState>("killSwitch.set", new KillSwitchSetParams(true))).FailClosed);
        Assert.True((await svc.CallAsync<KillSwitchState>("killSwitch.beginHold")).Holding);
        // dropAll keeps a hold in place; releaseAll ends it.
        Assert.True((await svc.CallAsync<KillSwitchState>("killSwitch.dropAll")).Holding);
        // releaseAll ends the hold and leaves nothing parked; endHold also ends a hold started
        // just before it.
        var released = await svc.CallAsync<KillSwitchState>("killSwitch.releaseAll");
        Assert.False(released.Holding);
        Assert.False(released.HasParked);
        await svc.CallAsync<KillSwitchState>("killSwitch.beginHold");
        Assert.False((await svc.CallAsync<KillSwitchState>("killSwitch.endHold")).Holding);
    }

    [Fact]
    public async Task Session_lease_is_set_and_cleared()
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();

        var set = await svc.CallAsync<SessionState>("session.setLease", new SessionLeaseParams("lease-1", "wireguard", "Frankfurt"));
        // The lease id 'lease-1' does not appear in the state. Status then reports the very same
        // SessionState value.
        Assert.Equal(new SessionState(true, "wireguard", "Frankfurt", false), set);
        Assert.Equal(set, (await svc.CallAsync<ServiceStatus>("status")).Session);

        Assert.False((await svc.CallAsync<SessionState>("session.clear")).HasLease);
    }

    /// <summary>
    /// An unknown method and a method whose required params are missing each get an error answer
    /// with the matching code.
    /// </summary>
    [Theory]
    [InlineData("vpn.teleport", null, IpcErrorCodes.UnknownMethod)]
    [InlineData("killSwitch.set", null, IpcErrorCodes.InvalidParams)]
    public async Task Bad_requests_get_an_error_answer(string method, object? p, string code)
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();

        Assert.Equal(code, (await svc.ErrorAsync(method, p)).Code);
        // The session survives it.
        await svc.CallAsync<ServiceStatus>("status");
    }

    [Fact]
    public async Task Ike_start_is_refused_with_an_error_answer()
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();

        // A self-signed certificate, valid from a day ago to a day ahead, is sent as PEM in the
        // request.
        using var key = ECDsa.Create();
        using var cert = new CertificateRequest("CN=ike.vpn.example", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        // A request that passes every check, so the refusal comes from RAS itself.
        var error = await svc.ErrorAsync("ike.start", new Ikev2StartDto(7, "ike.vpn.example", ["127.0.0.1"],
            "alice", "alice-pass", cert.ExportCertificatePem(), [], "", false));

        // The refusal arrives as Failed, and the IKE slot stays down.
        Assert.Equal(IpcErrorCodes.Failed, error.Code);
        Assert.False((await svc.CallAsync<ServiceStatus>("status")).Ike.Up);
    }

    [Fact]
    public async Task Events_reach_a_greeted_client_through_the_hub()
    {
        await using var svc = await (await ServiceHarness.StartAsync()).HelloAsync();

        // dropAll is expected to push a status event. NextEvent skips other events and fails after
        // ten seconds.
        await svc.CallAsync<KillSwitchState>("killSwitch.dropAll");

        var status = IpcLineChannel.FromElement<ServiceStatus>(svc.NextEvent(IpcEvents.Status));
        Assert.NotNull(status);
    }
}
