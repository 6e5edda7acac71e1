using System.Net;
using System.Net.Sockets;
using Sytalio.Core;

namespace Sytalio.Tests;

public class VpnEngineTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("sytalio-").FullName;
    readonly TcpListener server = new(IPAddress.Loopback, 0);

    public VpnEngineTests() => server.Start();

    Profile Profile() => new() { Name = "Тест", Link = $"vless://11111111-1111-4111-8111-111111111111@127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}?type=tcp&security=none" };

    [Fact]
    public async Task ConnectCheckAndDisconnectThroughTheRouter()
    {
        using var engine = new VpnEngine(folder);
        await engine.StartAsync(Profile(), CancellationToken.None);
        Assert.True(engine.Running);
        Assert.True(await engine.ProbeAsync());
        server.Stop();
        Assert.False(await engine.ProbeAsync());
        await engine.StopAsync();
        Assert.False(engine.Running);
        Assert.False(await engine.ProbeAsync());
    }

    [Fact]
    public async Task BadLinkFailsTheStartAndStartsNothing()
    {
        using var engine = new VpnEngine(folder);
        var profile = Profile();
        profile.Link = "vless://broken";
        await Assert.ThrowsAsync<ArgumentException>(() => engine.StartAsync(profile, CancellationToken.None));
        Assert.False(engine.Running);
        // The folder already exists, so staying empty shows that session.json was never written.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task CancelledStartLeavesNothingRunning()
    {
        using var engine = new VpnEngine(folder);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));
        // Any subtype is accepted, since a cancelled Task.Delay or file write throws
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.StartAsync(Profile(), cancel.Token));
        Assert.False(engine.Running);
    }

    public void Dispose()
    {
        server.Stop();
        Directory.Delete(folder, true);
    }
}
