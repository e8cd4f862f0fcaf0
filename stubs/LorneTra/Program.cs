// Stand-in for the DockWave companion player (Media/LorneTra.exe), which is not part of this
// project. It serves the dock's named pipe for one dock session and answers from its own playlist
// state: the audio files in the user's Music folder. It plays no sound and draws no drawer.
using System.IO.Pipes;
using System.Text.Json;

namespace LorneTra;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args is not ["--dock-session", { Length: > 0 } token])
        {
            Console.Error.WriteLine("LorneTra is started by DockLite with --dock-session TOKEN.");
            return 2;
        }
        await using NamedPipeServerStream pipe = new("LorneTra-" + token, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // The dock connects within 15 seconds of starting the companion or gives up, so waiting
        // longer would only leave a stray process.
        using (CancellationTokenSource wait = new(TimeSpan.FromSeconds(15)))
        {
            try { await pipe.WaitForConnectionAsync(wait.Token); }
            catch (OperationCanceledException) { return 1; }
        }
        Player player = new(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        byte[] header = new byte[4];
        try
        {
            // Each frame, both ways, is a 4-byte length in the machine's byte order, then that many
            // bytes of UTF-8 JSON. A closed pipe before a header means the dock disconnected.
            while (await pipe.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false) == 4)
            {
                int length = BitConverter.ToInt32(header);
                if (length is < 2 or > 65536) return 1;
                byte[] request = new byte[length];
                await pipe.ReadExactlyAsync(request);
                player.Run(JsonSerializer.Deserialize<Request>(request)?.Command);
                byte[] reply = JsonSerializer.SerializeToUtf8Bytes(player.Reply());
                await pipe.WriteAsync(BitConverter.GetBytes(reply.Length));
                await pipe.WriteAsync(reply);
                await pipe.FlushAsync();
            }
        }
        // The dock closing mid-frame ends the session the same way.
        catch (Exception ex) when (ex is IOException or EndOfStreamException or JsonException) { }
        return 0;
    }
}

/// <summary>What the dock sends; the stand-in needs only the command.</summary>
public sealed record Request(string? Command);

/// <summary>Preview is the current cover in base64, or empty to keep the dock's last image.</summary>
public sealed record Reply(string Title, string Preview);

/// <summary>The playlist, the current track, play or pause, and whether the drawer is open.</summary>
public sealed class Player(string music)
{
    private const int PreviewLimit = 128000;
    private static readonly string[] AudioExtensions = [".mp3", ".m4a", ".aac", ".flac", ".wav", ".ogg", ".opus", ".wma"];
    private static readonly string[] CoverNames = ["cover.jpg", "folder.jpg", "cover.png"];
    private readonly string[] playlist = Directory.Exists(music)
        ? Directory.EnumerateFiles(music, "*", new EnumerationOptions { RecurseSubdirectories = true })
            .Where(path => AudioExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToArray()
        : [];
    private int current;
    private bool playing;
    private bool drawerOpen;
    private string? sentCover;

    public void Run(string? command)
    {
        switch (command)
        {
            case "show": drawerOpen = true; break;
            case "toggle": drawerOpen = !drawerOpen; break;
            case "play": playing = !playing; break;
            // Next and previous wrap around the ends of the playlist.
            case "next" when playlist.Length > 0: current = (current + 1) % playlist.Length; break;
            case "previous" when playlist.Length > 0: current = (current + playlist.Length - 1) % playlist.Length; break;
            default: return;
        }
        Console.WriteLine($"{command}: {Title} (drawer {(drawerOpen ? "open" : "tucked")})");
    }

    private string Title => playlist.Length == 0
        ? "Your Music folder holds no audio"
        : (playing ? "Playing " : "Paused ") + Path.GetFileNameWithoutExtension(playlist[current]);

    public Reply Reply()
    {
        if (playlist.Length == 0) return new(Title, string.Empty);
        string track = playlist[current];
        string? cover = CoverNames.Select(name => Path.Combine(Path.GetDirectoryName(track)!, name))
            .FirstOrDefault(path => File.Exists(path) && new FileInfo(path).Length <= PreviewLimit);
        // The cover goes out only when it changes, since an empty preview keeps the dock's image.
        if (cover is null || cover == sentCover) return new(Title, string.Empty);
        sentCover = cover;
        return new(Title, Convert.ToBase64String(File.ReadAllBytes(cover)));
    }
}
