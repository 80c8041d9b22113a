// Stand-in for Swish: the HTTP CONNECT proxy that tunnels the Swish host names, untouched, to the HTTPS endpoint.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Swish;

public static class Proxy
{
    public static async Task RunAsync(TcpListener listener, int target, string[] hosts, ILogger logger, CancellationToken token)
    {
        var address = ((IPEndPoint)listener.LocalEndpoint).Address;
        logger.LogInformation("CONNECT proxy on {Endpoint} -> {Target}", listener.LocalEndpoint, target);
        token.Register(listener.Stop);
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception) { break; }
            _ = TunnelAsync(client, address, target, hosts, logger);
        }
    }

    private static async Task TunnelAsync(TcpClient client, IPAddress address, int target, string[] hosts, ILogger logger)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = await ReadHeadAsync(stream);
            var parts = head?.Split(' ', 3);
            var host = parts is { Length: 3 } && parts[0] == "CONNECT" ? parts[1].Split(':')[0].ToLowerInvariant() : null;
            if (host == null || !hosts.Contains(host))
            {
                logger.LogWarning("proxy refused: {Line}", head?.Split('\r')[0]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            using var upstream = new TcpClient();
            // A real CONNECT proxy connects to the host and port it was asked for. This one drops
            // the requested port and sends every allowed tunnel to the local HTTPS endpoint.
            await upstream.ConnectAsync(address, target);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            var other = upstream.GetStream();
            await Task.WhenAny(stream.CopyToAsync(other), other.CopyToAsync(stream));
        }
    }

    private static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (head.Length < 8192 && !head.ToString().EndsWith("\r\n\r\n"))
        {
            if (await stream.ReadAsync(one) == 0)
                return null;
            head.Append((char)one[0]);
        }
        return head.ToString();
    }
}
