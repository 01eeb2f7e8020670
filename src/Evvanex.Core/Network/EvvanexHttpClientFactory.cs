using System.Net.Http;

namespace Evvanex.Core.Network;

public static class EvvanexHttpClientFactory
{
    private static readonly TimeSpan MaxConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The app's API client. <see cref="EvvanexDomainFailoverHandler"/> sits between the client and
    /// the socket handler; the socket handler's own connect timeout (OperationCanceledException
    /// with an inner TimeoutException, caller token untouched) is what the failover treats as a
    /// pre-send failure. It is kept well under the overall timeout so the .net replay still has time.
    /// </summary>
    public static HttpClient CreateDefault(TimeSpan timeout)
    {
        // Half the overall timeout, capped at 10 s: 30 s gives 10 s, 8 s gives 4 s. The rest is
        // left for the replay on the backup name.
        var sockets = new SocketsHttpHandler
        {
            ConnectTimeout = timeout / 2 < MaxConnectTimeout ? timeout / 2 : MaxConnectTimeout,
        };
        return new HttpClient(new EvvanexDomainFailoverHandler(sockets))
        {
            Timeout = timeout,
        };
    }
}
