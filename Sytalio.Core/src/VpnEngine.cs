using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Sytalio.Core;

/// <summary>
/// Runs the tunnel router, sing-box, from the app's folder with a config built from a profile,
/// and talks to it through its controller on 127.0.0.1 behind a secret that is new for each start.
/// </summary>
public sealed class VpnEngine : IDisposable
{
    private readonly string directory;
    private readonly HttpClient controller = new() { Timeout = TimeSpan.FromSeconds(10) };
    private Process? router;
    private int port;
    private string secret = "";

    public VpnEngine(string directory) => this.directory = directory;

    public bool Running => router is { HasExited: false };

    /// <summary>
    /// Waits up to 15 seconds for the controller to answer. A router that exits or stays silent
    /// is stopped; so is one whose start is cancelled.
    /// </summary>
    public async Task StartAsync(Profile profile, CancellationToken cancel)
    {
        await StopAsync();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // A bad profile throws ArgumentException here, before anything is started.
        var config = ConfigBuilder.Build(profile, port, secret);
        Directory.CreateDirectory(directory);
        // The app deletes a leftover session.json when it starts.
        var path = Path.Combine(directory, "session.json");
        await File.WriteAllTextAsync(path, config, cancel);
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box"))
        {
            ArgumentList = { "run", "-c", path }, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory
        };
        try { router = Process.Start(start); }
        catch (Win32Exception) { throw new InvalidOperationException("Не найден sing-box рядом с приложением. Переустановите Sytalio."); }
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!await Ask("/version", cancel))
            {
                if (!Running || DateTime.UtcNow > deadline)
                    throw new InvalidOperationException("VPN-туннель не запустился. Запустите Sytalio от имени администратора и попробуйте снова.");
                await Task.Delay(200, cancel);
            }
        }
        catch
        {
            await StopAsync();
            throw;
        }
    }

    /// <summary>
    /// Asks the router to measure a request through the vpn outbound. Any failure gives false;
    /// only cancellation throws.
    /// </summary>
    public async Task<bool> ProbeAsync(CancellationToken cancel = default) =>
        Running && await Ask("/proxies/vpn/delay?timeout=5000&url=https%3A%2F%2Fwww.gstatic.com%2Fgenerate_204", cancel);

    private async Task<bool> Ask(string path, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        try
        {
            using var response = await controller.SendAsync(request, cancel);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!cancel.IsCancellationRequested) { return false; }
    }

    public async Task StopAsync()
    {
        if (router is not { } process) return;
        router = null;
        using (process)
        {
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync();
        }
    }

    public void Dispose()
    {
        if (router is { } process)
            using (process)
            {
                if (!process.HasExited) process.Kill(true);
                process.WaitForExit();
            }
        router = null;
        controller.Dispose();
    }
}
