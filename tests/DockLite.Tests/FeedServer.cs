/*
 * Runs a small HTTP server on a free loopback port for the update tests. The constructor starts a
 * background loop that hands each request to its own answer task, which serves an override from
 * Answers, a file from the copied feed folder, or a 404. Dispose cancels Stopping before closing
 * the listener, so answers that wait on it end too.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace DockLite.Tests;

/// <summary>
/// Serves the files of stubs/update-feed from 127.0.0.1. An entry in Answers replaces the file of
/// that name with its own answer.
/// </summary>
public sealed class FeedServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stopping = new();
    public static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "update-feed");
    public Dictionary<string, Func<HttpListenerResponse, Task>> Answers { get; } = [];
    public string Address { get; }
    public CancellationToken Stopping => stopping.Token;

    public FeedServer()
    {
        // Port 0 lets Windows pick a free port; the probe only learns its number and then releases
        // it for the HttpListener.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = Serve();
    }

    public static async Task Write(HttpListenerResponse response, byte[] body)
    {
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    public void Dispose()
    {
        stopping.Cancel();
        listener.Close();
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            // Not awaited, so an answer that waits until Stopping does not hold up other requests.
            _ = Answer(context);
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        // A request for /latest.json looks up latest.json, first in Answers and then as a file.
        string name = context.Request.Url!.AbsolutePath.TrimStart('/');
        string path = Path.Combine(Folder, name);
        using HttpListenerResponse response = context.Response;
        try
        {
            if (Answers.TryGetValue(name, out var answer)) await answer(response);
            else if (File.Exists(path)) await Write(response, File.ReadAllBytes(path));
            else response.StatusCode = 404;
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or OperationCanceledException
                                   or ObjectDisposedException) { }
    }
}
