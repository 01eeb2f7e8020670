/*
 * Tests EvvanexDomainFailoverHandler over a fake socket layer. A request to a .com host that fails
 * before anything is sent is replayed on the matching .net host with the same headers and body.
 * The process-wide EvvanexDomain switch then turns on, and later requests end on .net. Failures
 * after sending, and cancellation by the caller, are rethrown with no replay. ToBackupHost gives a
 * twin only for hosts under the .com apex. xUnit builds a new instance per test, so the
 * constructor and Dispose reset the switch around each one.
 */
using System.Net;
using System.Net.Http;
using Evvanex.Core.Network;

namespace Evvanex.Tests.Core;

// EvvanexDomain's backup switch is process-wide; every test here starts and ends on the primary domain.
public sealed class DomainFailoverTests : IDisposable
{
    public DomainFailoverTests() => EvvanexDomain.ResetForTests();

    public void Dispose() => EvvanexDomain.ResetForTests();

    /// <summary>The socket layer: .com fails the way it is told, .net answers with what it received.</summary>
    private sealed class Network(Func<Exception> comFailure) : HttpMessageHandler
    {
        /// <summary>
        /// Hosts in arrival order, showing which domain each attempt used.
        /// </summary>
        public readonly List<string> Hosts = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Hosts.Add(request.RequestUri!.Host);
            // Every .com host fails, so a replay that stayed on .com would throw again.
            if (request.RequestUri.Host.EndsWith(".com"))
            {
                throw comFailure();
            }

            // Echoing the Authorization header and the body proves the replay carried the original
            // request's headers and content.
            var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($"{request.Headers.Authorization} {body}") };
        }
    }

    /// <summary>
    /// Each case is a failure before the request left the machine: name resolution, refused
    /// connection, TLS handshake, connect timeout.
    /// </summary>
    public static TheoryData<Func<Exception>> PreSendFailures => new()
    {
        () => new HttpRequestException(HttpRequestError.NameResolutionError, "no such host"),
        () => new HttpRequestException(HttpRequestError.ConnectionError, "refused"),
        () => new HttpRequestException("tls", new System.Security.Authentication.AuthenticationException("bad cert")),
        () => new TaskCanceledException("connect", new TimeoutException("connect timed out")),
    };

    [Theory]
    [MemberData(nameof(PreSendFailures))]
    public async Task Pre_send_failure_replays_on_the_net_twin_and_switches_the_app(Func<Exception> failure)
    {
        var net = new Network(failure);
        using var http = new HttpClient(new EvvanexDomainFailoverHandler(net));
        var request = new HttpRequestMessage(HttpMethod.Post, "https://api.evvanex.com:8443/api/vpn/login")
        {
            Content = new StringContent("{\"u\":1}"),
            Headers = { Authorization = new("Bearer", "t") },
        };

        var response = await http.SendAsync(request);

        Assert.Equal("Bearer t {\"u\":1}", await response.Content.ReadAsStringAsync());
        // Exactly two attempts: the failed .com one, then its .net twin.
        Assert.Equal(["api.evvanex.com", "api.evvanex.net"], net.Hosts);
        Assert.True(EvvanexDomain.BackupActive);

        // Once BackupActive is set, this new request to the bare apex also ends on evvanex.net.
        await http.GetAsync("https://evvanex.com/x");
        Assert.Equal("evvanex.net", net.Hosts[^1]);
    }

    [Fact]
    public async Task Failures_after_sending_and_caller_cancellation_are_not_replayed()
    {
        // ResponseEnded is not a pre-send failure, so it is rethrown and not replayed.
        var net = new Network(() => new HttpRequestException(HttpRequestError.ResponseEnded, "reset mid-response"));
        using var http = new HttpClient(new EvvanexDomainFailoverHandler(net));
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("https://api.evvanex.com/a"));

        using var cts = new CancellationTokenSource();
        // The fake cancels the caller's own token before throwing, so the exception is tied to
        // that token and is not a timeout.
        var cancelled = new Network(() => { cts.Cancel(); return new OperationCanceledException(cts.Token); });
        using var http2 = new HttpClient(new EvvanexDomainFailoverHandler(cancelled));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => http2.GetAsync("https://api.evvanex.com/a", cts.Token));

        // One host each, so neither failure reached .net, and the switch below stays off.
        Assert.Equal(["api.evvanex.com"], net.Hosts);
        Assert.Equal(["api.evvanex.com"], cancelled.Hosts);
        Assert.False(EvvanexDomain.BackupActive);
    }

    [Theory]
    [InlineData("api.evvanex.com", "api.evvanex.net")]
    [InlineData("EVVANEX.COM.", "evvanex.net")]
    [InlineData("api.evvanex.net", null)]
    [InlineData("evilevvanex.com", null)]
    [InlineData("a..evvanex.com", null)]
    [InlineData("127.0.0.1", null)]
    public void Only_hosts_on_the_com_apex_have_a_twin(string host, string? twin) =>
        Assert.Equal(twin, EvvanexDomain.ToBackupHost(host));
}
