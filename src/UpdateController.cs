using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace DockLite;

/// <summary>
/// The update job that the dock and UpdatesWindow share: one check, download or install at a
/// time, with Changed raised after each change of state. Its calls never throw to their callers; a
/// failure, a mismatch or a cancel ends as Status text.
/// </summary>
public sealed class UpdateController : IDisposable, IProgress<double>
{
    private readonly IDockUpdateSource source;
    private readonly Func<string, bool> startInstaller;
    private CancellationTokenSource? running;

    /// <summary>
    /// A null source reads the published feed; a null starter runs the installer elevated.
    /// </summary>
    public UpdateController(IDockUpdateSource? source, Func<string, bool>? startInstaller)
    {
        this.source = source ?? new DockUpdates();
        this.startInstaller = startInstaller ?? StartElevated;
    }

    public event Action? Changed;
    public string Status { get; private set; } = "DockLite has not checked for updates yet.";
    public DockRelease? Release { get; private set; }
    public bool UpdateAvailable => Release is not null && System.Version.TryParse(Release.Version, out var published)
        && published > System.Version.Parse(DockUpdates.CurrentVersion);
    public bool Busy { get; private set; }
    public bool Installing { get; private set; }
    /// <summary>Set only by a verified download of the current release.</summary>
    public string? InstallerPath { get; private set; }
    /// <summary>From 0 to 100, the ProgressBar's default range.</summary>
    public double Progress { get; private set; }

    public Task CheckAsync() => Run("DockLite is checking for updates…", async cancellation =>
    {
        DockRelease release = await source.CheckAsync(cancellation);
        // A different release makes an earlier download useless.
        if (release != Release)
        {
            InstallerPath = null;
            Progress = 0;
        }
        Release = release;
        Status = UpdateAvailable
            ? $"DockLite {release.Version} is available. Download it to update."
            : $"DockLite {DockUpdates.CurrentVersion} is up to date.";
    });

    public Task DownloadAsync()
    {
        if (Release is not { } release || !UpdateAvailable) return Task.CompletedTask;
        return Run($"DockLite is downloading version {release.Version}…", async cancellation =>
        {
            InstallerPath = null;
            Progress = 0;
            string path = await source.DownloadAsync(release, this, cancellation);
            InstallerPath = path;
            Progress = 100;
            Status = $"DockLite {release.Version} is downloaded and verified. Install it when you are ready.";
        });
    }

    /// <summary>True only when the verified installer started.</summary>
    public async Task<bool> InstallAsync()
    {
        if (Busy || InstallerPath is not { } path || Release is not { } release) return false;
        Busy = Installing = true;
        Status = "DockLite is checking the downloaded update…";
        Changed?.Invoke();
        try
        {
            // The file is hashed again because it could have been changed since its download.
            string hash = await Task.Run(() => DockUpdates.Sha256Of(path));
            if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                InstallerPath = null;
                Progress = 0;
                Status = "The downloaded update changed after it was verified, so DockLite did not start it. Download it again.";
                return false;
            }
            if (!startInstaller(path))
            {
                Status = "Windows permission was declined, so DockLite was not updated. Choose Install to try again.";
                return false;
            }
            Status = $"DockLite {release.Version} is installing.";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception
                                   or InvalidOperationException)
        {
            Status = "DockLite could not start the update. " + ex.Message + " Download it again and retry.";
            return false;
        }
        finally
        {
            Busy = Installing = false;
            Changed?.Invoke();
        }
    }

    public void Cancel() => running?.Cancel();

    public void Dispose()
    {
        running?.Cancel();
        Changed = null;
    }

    /// <summary>Takes a download's fraction from 0 to 1; the controller shows it from 0 to 100.</summary>
    void IProgress<double>.Report(double value)
    {
        Progress = Math.Clamp(value, 0, 1) * 100;
        Changed?.Invoke();
    }

    private async Task Run(string status, Func<CancellationToken, Task> work)
    {
        if (Busy) return;
        using CancellationTokenSource cancellation = new();
        running = cancellation;
        Busy = true;
        Status = status;
        Changed?.Invoke();
        try
        {
            await work(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            Progress = 0;
            Status = "DockLite stopped the update check or download. Try again when you are ready.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                   or JsonException or UnauthorizedAccessException or OperationCanceledException
                                   or FormatException or ArgumentException or NotSupportedException)
        {
            Progress = 0;
            Status = "DockLite could not reach or verify its updates. " + ex.Message + " Try again later.";
        }
        finally
        {
            running = null;
            Busy = false;
            Changed?.Invoke();
        }
    }

    private static bool StartElevated(string path)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        // Error 1223 means that the user declined the Windows permission prompt.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false;
        }
    }
}
