/*
 * Runs UpdateCheck.RunAsync against a local HTTP server whose address goes through
 * BRARELOR_UPDATE_URL, which Dispose restores. The served version text decides the status: newer
 * than the installed 1.4 reports an update with its download link, an equal version is up to date,
 * and unparsable text fails. The last test aims at a port nothing listens on and expects the
 * address in the diagnostic log.
 */
using System.Net;
using System.Net.Sockets;
using BrareLor.Viewer;
using UpdateServerStandIn;
using Xunit;

namespace BrareLor.Tests.Viewer;

/// <summary>
/// The About window's update check against the stand-in update server on 127.0.0.1, reached
/// through BRARELOR_UPDATE_URL.
/// </summary>
public sealed class UpdateCheckTests : IDisposable
{
    private static readonly Version Installed = new(1, 4);
    private readonly string? _previous = Environment.GetEnvironmentVariable("BRARELOR_UPDATE_URL");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BRARELOR_UPDATE_URL", _previous);
    }

    [Theory]
    [InlineData("1.5.0", UpdateCheckStatus.UpdateAvailable)]
    [InlineData("1.4.0.0", UpdateCheckStatus.UpToDate)]
    [InlineData("latest", UpdateCheckStatus.Failed)]
    public async Task RunAsync_ComparesTheServedVersion(string served, UpdateCheckStatus expected)
    {
        using UpdateServer server = UpdateServer.Start(served, "https://example.test/get");
        Environment.SetEnvironmentVariable("BRARELOR_UPDATE_URL", server.Address);

        UpdateCheckResult result = await UpdateCheck.RunAsync(Installed);

        Assert.Equal(expected, result.Status);
        Assert.Equal(Installed, result.InstalledVersion);
        if (expected == UpdateCheckStatus.UpdateAvailable)
        {
            Assert.Equal(new Version(1, 5, 0), result.LatestVersion);
            Assert.Equal("https://example.test/get", result.DownloadUrl);
        }
    }

    [Fact]
    public async Task RunAsync_WithNothingListening_ReportsFailure()
    {
        // Binding to port 0 gets a free port from the system, and stopping the listener straight
        // away leaves nothing listening on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("BRARELOR_UPDATE_URL", "http://127.0.0.1:" + port + "/latest");

        UpdateCheckResult result = await UpdateCheck.RunAsync(Installed);

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        // The failure records the host and port it tried in the log that Collect returns.
        Assert.Contains("127.0.0.1:" + port, DiagnosticLog.Collect());
    }
}
