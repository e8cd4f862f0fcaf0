using System.IO;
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

/// <summary>
/// A published release: what UpdatesWindow shows (Size in bytes) and what a download is checked
/// against. Url may be relative to the feed that names it.
/// </summary>
public sealed record DockRelease(string Version, long Size, string Notes, string Url, string Sha256);

/// <summary>
/// Reads the update feed, one DockRelease as JSON, and downloads its installer into a DockLite
/// folder under the temp folder. A download is kept only when its size and SHA-256 match the
/// release.
/// </summary>
public sealed class DockUpdates : IDockUpdateSource
{
    private const string Mismatch = "The downloaded update does not match its published size and checksum.";
    private static readonly HttpClient Http = new();
    private readonly Uri feed;

    /// <summary>
    /// Without an address, DOCKLITE_UPDATE_FEED names the feed, else the published one.
    /// </summary>
    public DockUpdates(string? feed = null)
    {
        this.feed = new(feed ?? Environment.GetEnvironmentVariable("DOCKLITE_UPDATE_FEED")
                        ?? "https://dockapp.example/updates/latest.json");
    }

    /// <summary>The app's own version, from the project's Version. Example: "1.0.0".</summary>
    public static string CurrentVersion { get; } =
        typeof(DockUpdates).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<DockRelease> CheckAsync(CancellationToken cancellation)
    {
        using HttpResponseMessage response = await Http.GetAsync(feed, cancellation);
        response.EnsureSuccessStatusCode();
        await using Stream body = await response.Content.ReadAsStreamAsync(cancellation);
        DockRelease? release = await JsonSerializer.DeserializeAsync<DockRelease>(body, cancellationToken: cancellation);
        // A release without a readable version, an address or a checksum could never be installed.
        if (release is not { Url: not null, Sha256: not null } || !System.Version.TryParse(release.Version, out _))
            throw new InvalidDataException("The update feed does not describe a complete release.");
        return release with { Notes = release.Notes ?? string.Empty, Url = new Uri(feed, release.Url).AbsoluteUri };
    }

    public async Task<string> DownloadAsync(DockRelease release, IProgress<double> progress,
                                            CancellationToken cancellation)
    {
        string folder = Path.Combine(Path.GetTempPath(), "DockLite");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, Path.GetFileName(new Uri(release.Url).LocalPath));
        bool verified = false;
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(release.Url,
                HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            await using (Stream body = await response.Content.ReadAsStreamAsync(cancellation))
            await using (FileStream file = File.Create(path))
            {
                byte[] buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, cancellation)) > 0)
                {
                    // More bytes than the release names can never match it, so the download stops.
                    received += read;
                    if (received > release.Size) throw new InvalidDataException(Mismatch);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    // Example: 5,242,880 of 15,728,640 bytes reports 0.33.
                    progress.Report((double)received / release.Size);
                }
            }
            if (new FileInfo(path).Length != release.Size
                || !string.Equals(Sha256Of(path), release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Mismatch);
            verified = true;
            return path;
        }
        finally
        {
            // A cancelled, failed or mismatched download leaves no file behind.
            if (!verified) File.Delete(path);
        }
    }

    /// <summary>The file's SHA-256 as upper-case hex digits.</summary>
    public static string Sha256Of(string path)
    {
        using FileStream file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file));
    }
}
