/*
 * Drives WindowsStartupRegistration against an in-memory registry store, with a real empty
 * executable in a fresh temporary folder so its path checks pass. The tests cover enabling,
 * disabling, refusing a wrong path, restoring both values after a failed write or read-back, and
 * how Read reports state and store failures.
 */
using System.IO;

namespace DockLite.Tests;

public sealed class StartupRegistrationTests : IDisposable
{
    private const string RunKey = WindowsStartupRegistration.RunKey;
    private const string ApprovalKey = WindowsStartupRegistration.ApprovalKey;
    private const string Name = WindowsStartupRegistration.ValueName;
    /// <summary>
    /// Each instance gets its own folder, which Dispose deletes with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("docklite-startup").FullName;
    private readonly string executable;
    private readonly MemoryStore store = new();

    public StartupRegistrationTests()
    {
        executable = Path.Combine(folder, "DockLiteUltimate.exe");
        File.WriteAllBytes(executable, []);
    }

    public void Dispose() => Directory.Delete(folder, true);

    private WindowsStartupRegistration Registration(string? path = null) =>
        new(path ?? executable, RunKey, ApprovalKey, store);

    [Fact]
    public void EnablingWritesTheQuotedCommandAndClearsTheApproval()
    {
        // As the last test shows, this approval value alone makes Read report the entry as not
        // enabled, so enabling has to remove it.
        store.Values[(ApprovalKey, Name)] = new byte[] { 3, 0, 0, 0 };

        Registration().SetEnabled(true);

        Assert.Equal($"\"{executable}\"", store.Values[(RunKey, Name)]);
        Assert.False(store.Values.ContainsKey((ApprovalKey, Name)));
        Assert.True(Registration().Read().Enabled);
    }

    [Fact]
    public void DisablingRemovesBothValuesEvenFromAMovedCopy()
    {
        store.Values[(RunKey, Name)] = "\"C:\\Old\\DockLiteUltimate.exe\"";
        store.Values[(ApprovalKey, Name)] = new byte[] { 2 };
        // The moved copy points into a folder that does not exist, yet it may still remove the
        // entry written from another path.
        var moved = Registration(Path.Combine(folder, "gone", "DockLiteUltimate.exe"));

        Assert.True(moved.Read().CanChange);
        moved.SetEnabled(false);

        Assert.Empty(store.Values);
    }

    [Fact]
    public void EnablingFromAnInvalidPathThrowsBeforeWriting()
    {
        string renamed = Path.Combine(folder, "Dock.exe");
        File.WriteAllBytes(renamed, []);

        var refused = Assert.Throws<InvalidOperationException>(() => Registration(renamed).SetEnabled(true));
        Assert.Contains("DockLiteUltimate.exe", refused.Message);
        // A bare file name is refused as well, and Writes stays empty, so no store method other
        // than a read ran.
        Assert.Throws<InvalidOperationException>(() => Registration("DockLiteUltimate.exe").SetEnabled(true));
        Assert.Empty(store.Writes);
    }

    [Fact]
    public void AFailedWriteOrReadBackPutsBothValuesBackExactly()
    {
        byte[] approval = [1, 0, 0, 0];
        store.Values[(ApprovalKey, Name)] = approval;
        // DeleteValue fails once; afterwards the Run value is absent and the approval is the very
        // same array object, not a copy.
        store.FailOn = "DeleteValue";

        Assert.Throws<IOException>(() => Registration().SetEnabled(true));
        Assert.False(store.Values.ContainsKey((RunKey, Name)));
        Assert.Same(approval, store.Values[(ApprovalKey, Name)]);

        store.Values[(RunKey, Name)] = "\"C:\\Other\\DockLiteUltimate.exe\"";
        // Every string write is now ignored, so the read-back finds the old command and enabling
        // fails; the old command and an equal approval must be in place again.
        store.DropStrings = true;
        Assert.Throws<IOException>(() => Registration().SetEnabled(true));
        Assert.Equal("\"C:\\Other\\DockLiteUltimate.exe\"", store.Values[(RunKey, Name)]);
        Assert.Equal(approval, (byte[])store.Values[(ApprovalKey, Name)]);
    }

    [Fact]
    public void ReadReportsAnApprovalTurnedOffAndAStoreThatFails()
    {
        // An upper-cased path still counts as this executable, so the comparison ignores case.
        store.Values[(RunKey, Name)] = $"\"{executable.ToUpperInvariant()}\"";
        Assert.True(Registration().Read().Enabled);

        store.Values[(ApprovalKey, Name)] = new byte[] { 3, 0, 0, 0 };
        StartupState off = Registration().Read();
        Assert.False(off.Enabled);
        Assert.True(off.CanChange);

        // A store that throws on reading leaves the entry unchangeable and puts the store's
        // message in the description.
        store.FailOn = "ReadString";
        StartupState failed = Registration().Read();
        Assert.False(failed.CanChange);
        Assert.Contains(MemoryStore.Failure, failed.Description);
    }

    /// <summary>Keeps values in memory; FailOn makes the next call of one method throw, DropStrings ignores string writes.</summary>
    private sealed class MemoryStore : IStartupRegistryStore
    {
        public const string Failure = "The registry service stopped.";
        public Dictionary<(string Key, string Name), object> Values { get; } = [];
        public List<string> Writes { get; } = [];
        public string? FailOn { get; set; }
        public bool DropStrings { get; set; }

        /// <summary>
        /// Each store method passes through here: a matching FailOn throws once and is then
        /// cleared, and each method whose name does not start with Read is logged in Writes.
        /// </summary>
        private void Call(string method)
        {
            if (method == FailOn)
            {
                FailOn = null;
                throw new IOException(Failure);
            }
            if (!method.StartsWith("Read")) Writes.Add(method);
        }

        public string? ReadString(string key, string name)
        {
            Call(nameof(ReadString));
            // A missing value, or one of another type, reads as null.
            return Values.GetValueOrDefault((key, name)) as string;
        }

        public byte[]? ReadBinary(string key, string name)
        {
            Call(nameof(ReadBinary));
            return Values.GetValueOrDefault((key, name)) as byte[];
        }

        public void WriteString(string key, string name, string value)
        {
            Call(nameof(WriteString));
            if (!DropStrings) Values[(key, name)] = value;
        }

        public void WriteBinary(string key, string name, byte[] value)
        {
            Call(nameof(WriteBinary));
            Values[(key, name)] = value;
        }

        public void DeleteValue(string key, string name)
        {
            Call(nameof(DeleteValue));
            Values.Remove((key, name));
        }
    }
}
