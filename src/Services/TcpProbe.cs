using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DeviceFinder2.Services;

/// <summary>
/// Sonda di raggiungibilita' TCP su una porta qualunque, con un timeout.
/// </summary>
public static class TcpProbe
{
    public static async Task<bool> IsPortOpenAsync(string host, int port, TimeSpan timeout)
    {
        // A blank host is never attempted and is reported closed.
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }
        try
        {
            using var client = new TcpClient();
            // The timeout covers name resolution as well as the TCP handshake.
            using var cts = new System.Threading.CancellationTokenSource(timeout);
            // Not resumed on the caller's context: SshHostResolver waits on this synchronously, also from the UI thread.
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }
}
