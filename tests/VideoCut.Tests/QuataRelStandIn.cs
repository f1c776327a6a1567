using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VideoCut.Tests;

/// <summary>
/// The QuataRel stand-in (stubs/quatarel/server.py) on a free port for the tests of one collection,
/// with VIDEOCUT_QUATAREL_URL pointing the app's client at it.
/// </summary>
public sealed class QuataRelStandIn : IDisposable
{
    public const string Collection = "QuataRel stand-in";
    private readonly Process _server;

    public QuataRelStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "VideoCut.sln"))) root = Path.GetDirectoryName(root)!;
        _server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(root, "stubs", "quatarel", "server.py"), port.ToString()])
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();
        for (var i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(50); }
        }
        Environment.SetEnvironmentVariable("VIDEOCUT_QUATAREL_URL", $"http://127.0.0.1:{port}/v1");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VIDEOCUT_QUATAREL_URL", null);
        _server.Kill(true);
        _server.Dispose();
    }
}

[CollectionDefinition(QuataRelStandIn.Collection)]
public sealed class QuataRelStandInCollection : ICollectionFixture<QuataRelStandIn>;
