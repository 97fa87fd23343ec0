/*
 * Supplies test plumbing: a connected pair of loopback TCP streams, a fresh temporary folder with
 * a unique name, and a wait that polls a condition every 20 ms until it holds or about five
 * seconds have passed.
 */
using System.Net;
using System.Net.Sockets;

namespace VALROVO.PhoneDesk.Tests;

/// <summary>Test plumbing: two ends of a loopback TCP link, a temporary folder, and waiting for a condition.</summary>
internal static class Loopback
{
    public static async Task<(Stream Pc, Stream Phone)> StreamPairAsync()
    {
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // before connecting.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        // Stopping the listener only ends accepting; the accepted connection stays open.
        listener.Stop();
        return (client.GetStream(), server.GetStream());
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "phonedesk-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            // The check runs before each delay, so the throw comes when waited reaches 5020, after
            // roughly 251 polls.
            if (waited > 5000) throw new TimeoutException("The condition never came true.");
            await Task.Delay(20);
        }
    }
}
