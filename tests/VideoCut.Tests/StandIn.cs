using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using VideoCut.Core.Speech;

namespace VideoCut.Tests;

/// <summary>
/// A stand-in server from stubs/ (python3, standard library) on a free port for as long as the
/// fixture lives, so the tests reach the real clients over HTTP.
/// </summary>
public class StandIn : IDisposable
{
    public static readonly string Stubs = FindStubs();
    private readonly Process _process;

    public int Port { get; } = FreePort();
    public string Url => $"http://127.0.0.1:{Port}";

    protected StandIn(string script)
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(Stubs, script));
        psi.ArgumentList.Add(Port.ToString());
        _process = Process.Start(psi)!;
        // Its request log is read and dropped, so a full pipe never blocks it.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (i < 200) { Thread.Sleep(50); }
        }
    }

    /// <summary>A port nothing listens on (taken free, then let go).</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Local Whisper as a user who built it by hand has it: the stand-in whisper-cli in the install
    /// folder and a file named like the base model (a real model can't be had here).
    /// </summary>
    public static void PlaceWhisper()
    {
        Directory.CreateDirectory(WhisperLocal.ModelsDir);
        File.Copy(Path.Combine(Stubs, "whisper", "whisper-cli"), Path.Combine(WhisperLocal.Root, "whisper-cli"), true);
        File.WriteAllText(WhisperLocal.ModelPath(WhisperLocal.Models[1]), "model put in place by the test");
    }

    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }

    public virtual void Dispose()
    {
        try { _process.Kill(true); _process.WaitForExit(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

public sealed class AiBackendStandIn() : StandIn("ai-backend/server.py");

public sealed class DownloadHostStandIn() : StandIn("downloads/host.py");

/// <summary>The QuataRel stand-in, with VIDEOCUT_QUATAREL_URL pointing the app's client at it while it runs.</summary>
public sealed class QuataRelStandIn : StandIn
{
    public const string Collection = "QuataRel stand-in";

    public QuataRelStandIn() : base("quatarel/server.py") =>
        Environment.SetEnvironmentVariable("VIDEOCUT_QUATAREL_URL", Url + "/v1");

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("VIDEOCUT_QUATAREL_URL", null);
        base.Dispose();
    }
}

[CollectionDefinition(QuataRelStandIn.Collection)]
public sealed class QuataRelStandInCollection : ICollectionFixture<QuataRelStandIn>;
