using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace LanleVex.Desktop.Tests;

/// <summary>Runs the server stand-in of stubs/ on a free loopback port for the client tests, and ends it afterwards.</summary>
public sealed class StubServer : IAsyncLifetime
{
    private Process? _process;
    public string ReleasesFolder { get; } = Directory.CreateTempSubdirectory("lanlevex-releases-").FullName;
    public Uri ApiAddress { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        File.WriteAllBytes(Path.Combine(ReleasesFolder, "LanleVex-Setup-9.1.0-x64.exe"), [.. Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7))]);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        ApiAddress = new Uri($"http://127.0.0.1:{port}/api/");
        var serverDll = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StubServer").Value!;
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { serverDll, "--urls", $"http://127.0.0.1:{port}", "--Releases:Folder", ReleasesFolder },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient { BaseAddress = ApiAddress };
        for (var started = Stopwatch.StartNew(); started.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(200))
        {
            try { if ((await http.GetAsync("health")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
            if (_process.HasExited) break;
        }
        throw new InvalidOperationException("The server stand-in did not start.");
    }

    public Task DisposeAsync()
    {
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        _process?.WaitForExit(5000);
        Directory.Delete(ReleasesFolder, true);
        return Task.CompletedTask;
    }
}
