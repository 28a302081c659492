/*
 * Probes two TCP ports on one host at the same time and reports whether each accepted a
 * connection; also declares a server status record.
 */
namespace Fenviria.Launcher;

/// <summary>Sonda TCP real nas portas do servidor (gateway e canal).</summary>
public static class ServerProbe
{
    public static async Task<(bool Gateway, bool Channel)> CheckAsync(string host, int gatewayPort, int channelPort)
    {
        Task<bool> g = TcpOpenAsync(host, gatewayPort);
        Task<bool> c = TcpOpenAsync(host, channelPort);
        // Both probes run concurrently, so the total wait is about one timeout rather than two;
        // each Result is already complete here.
        await Task.WhenAll(g, c);
        return (g.Result, c.Result);
    }

    private static async Task<bool> TcpOpenAsync(string host, int port)
    {
        try
        {
            using var socket = new System.Net.Sockets.TcpClient();
            // Any connect failure, including this three-second timeout, is caught below and
            // reported as closed.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await socket.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch { return false; }
    }
}

public sealed record ServerStatus(string Name, int Online, int Players,
    bool Login, bool Broker, bool Channel, int Accounts, string Time);
