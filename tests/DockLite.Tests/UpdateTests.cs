/*
 * Runs UpdateController against the loopback feed server, with a starter that records installer
 * paths instead of launching them. The tests follow a full check, download and install, then a
 * checksum mismatch, a failing or broken feed, and a cancel in mid-download, each ending with the
 * state and Status the controller promises.
 */
using System.IO;
using System.Text;

namespace DockLite.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// The place where a download of 1.1.0 from the stub feed is expected to land.
    /// </summary>
    private static readonly string Installer = Path.Combine(Path.GetTempPath(), "DockLite", "DockLiteSetup-1.1.0.cmd");
    private readonly FeedServer server = new();
    private readonly List<string> started = [];
    private readonly UpdateController updates;

    public UpdateTests()
    {
        updates = new(new DockUpdates(server.Address + "latest.json"), path =>
        {
            started.Add(path);
            return true;
        });
    }

    public void Dispose()
    {
        updates.Dispose();
        server.Dispose();
    }

    /// <summary>
    /// Serves the stub feed's latest.json after passing its text through change, so a test can
    /// alter one field.
    /// </summary>
    private void ServeFeed(Func<string, string> change) =>
        server.Answers["latest.json"] = response => FeedServer.Write(response,
            Encoding.UTF8.GetBytes(change(File.ReadAllText(Path.Combine(FeedServer.Folder, "latest.json")))));

    [Fact]
    public async Task CheckDownloadAndInstallTheFeedsRelease()
    {
        await updates.CheckAsync();
        Assert.True(updates.UpdateAvailable, updates.Status);
        Assert.Equal("1.1.0", updates.Release!.Version);

        await updates.DownloadAsync();
        Assert.Equal(Installer, updates.InstallerPath);
        Assert.Equal(100, updates.Progress);

        Assert.True(await updates.InstallAsync());
        Assert.Equal([Installer], started);

        // Changing the file after its verification makes InstallAsync hash it again, refuse to
        // start it and clear InstallerPath.
        File.AppendAllText(Installer, "rem changed\r\n");
        Assert.False(await updates.InstallAsync());
        Assert.Single(started);
        Assert.Null(updates.InstallerPath);
    }

    [Fact]
    public async Task APayloadThatDoesNotMatchItsChecksumLeavesNothing()
    {
        // Prefixing 00 to the published hash guarantees a mismatch with the downloaded bytes.
        ServeFeed(json => json.Replace("\"Sha256\": \"", "\"Sha256\": \"00"));

        await updates.CheckAsync();
        await updates.DownloadAsync();

        Assert.Null(updates.InstallerPath);
        Assert.False(File.Exists(Installer));
        Assert.Contains("checksum", updates.Status);
        Assert.False(updates.Busy);
    }

    [Fact]
    public async Task AFeedThatFailsEndsInAStatus()
    {
        server.Answers["latest.json"] = response =>
        {
            response.StatusCode = 404;
            return Task.CompletedTask;
        };
        await updates.CheckAsync();
        Assert.Contains("404", updates.Status);

        // Twenty characters of JSON cannot parse, which ends in the generic failure text.
        ServeFeed(json => json[..20]);
        await updates.CheckAsync();
        Assert.StartsWith("DockLite could not reach or verify", updates.Status);
        Assert.False(updates.UpdateAvailable);
    }

    [Fact]
    public async Task CancelStopsADownload()
    {
        // The slow answer declares 1000000 bytes, matching the edited feed, sends 1000 and then
        // waits until the server stops, so the download stays in progress.
        ServeFeed(json => json.Replace("DockLiteSetup-1.1.0.cmd", "slow.cmd").Replace("283", "1000000"));
        server.Answers["slow.cmd"] = async response =>
        {
            response.ContentLength64 = 1_000_000;
            await response.OutputStream.WriteAsync(new byte[1000]);
            await response.OutputStream.FlushAsync();
            await Task.Delay(Timeout.Infinite, server.Stopping);
        };
        // The first progress report above zero cancels the download from inside Changed.
        updates.Changed += () =>
        {
            if (updates.Busy && updates.Progress > 0) updates.Cancel();
        };

        await updates.CheckAsync();
        await updates.DownloadAsync();

        Assert.Contains("stopped", updates.Status);
        Assert.Null(updates.InstallerPath);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Installer)!, "slow.cmd")));
    }
}
