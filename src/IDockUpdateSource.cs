using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DockLite;

/// <summary>
/// Implementations supply release details and a downloaded installer path; both calls honor
/// cancellation.
/// </summary>
public interface IDockUpdateSource
{
    Task<DockRelease> CheckAsync(CancellationToken cancellation);
    Task<string> DownloadAsync(DockRelease release, IProgress<double> progress,
                               CancellationToken cancellation);
}

public sealed record DockRelease(string Version, long Size, string Notes, string Url, string Sha256);

public sealed class DockUpdates
{
    public static string CurrentVersion => string.Empty;
}
