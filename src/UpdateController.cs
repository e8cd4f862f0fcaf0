namespace DockLite;

public sealed class UpdateController : IDisposable
{
    public UpdateController(IDockUpdateSource? source, Func<string, bool>? startInstaller)
    {
    }

    public event Action? Changed;
    public string Status => string.Empty;
    public DockRelease? Release => null;
    public bool UpdateAvailable => false;
    public bool Busy => false;
    public bool Installing => false;
    public string? InstallerPath => null;
    public double Progress => 0;
    public Task CheckAsync() => Task.CompletedTask;
    public Task DownloadAsync() => Task.CompletedTask;
    public Task<bool> InstallAsync() => Task.FromResult(false);
    public void Cancel() => Changed?.Invoke();
    public void Dispose() { }
}
