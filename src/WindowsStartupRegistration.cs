/*
 * Turns sign-in startup for this copy on or off by keeping a quoted executable path as a Run value
 * and clearing its startup-approval value, all through an IStartupRegistryStore. Read turns the
 * two values into a StartupState. SetEnabled writes, rereads through Read to confirm, and on
 * failure restores both values it read beforehand. WindowsStartupStore implements the store over
 * WMI's StdRegProv, addressing the current user's hive under HKEY_USERS by SID, and enumerates a
 * key's values before reading to learn whether a value exists and has the expected type.
 */
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DockLite;

/// <summary>
/// Current-user Windows startup through the same startup registry Settings and Task
/// Manager use. Startup is limited to an existing, fully qualified executable path,
/// avoiding a malformed Run command failing every sign-in.
/// </summary>
public sealed partial class WindowsStartupRegistration : IStartupRegistration
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ApprovalKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    /// <summary>
    /// The same value name is used under both keys.
    /// </summary>
    public const string ValueName = "DockLiteUltimate";
    private readonly string executable;
    private readonly string runKey;
    private readonly string approvalKey;
    /// <summary>
    /// Any store can be passed in; without one, the WMI-backed store is used.
    /// </summary>
    private readonly IStartupRegistryStore store;

    public WindowsStartupRegistration(string executable, string runKey = RunKey,
                                      string approvalKey = ApprovalKey,
                                      IStartupRegistryStore? store = null)
    {
        this.executable = executable;
        this.runKey = runKey;
        this.approvalKey = approvalKey;
        this.store = store ?? new WindowsStartupStore();
    }

    /// <summary>
    /// All three tests must pass: a fully qualified path, a file name of DockLiteUltimate.exe in
    /// any letter case, and an existing file; a relative "DockLiteUltimate.exe" fails the first
    /// test.
    /// </summary>
    private bool ValidExecutable => Path.IsPathFullyQualified(executable)
        && string.Equals(Path.GetFileName(executable), "DockLiteUltimate.exe",
                         StringComparison.OrdinalIgnoreCase) && File.Exists(executable);

    /// <summary>
    /// The path is wrapped in double quotes so a path with spaces stays one command.
    /// </summary>
    private string Command => $"\"{executable}\"";

    /// <summary>
    /// Never throws. Enabled needs the Run value to be this copy's quoted command, in any letter
    /// case, and the approval value to be absent or to have an even first byte. CanChange is false
    /// only when the store cannot be read; an invalid or moved copy can still turn startup off.
    /// </summary>
    public StartupState Read()
    {
        try
        {
            string? command = store.ReadString(runKey, ValueName);
            byte[]? approval = store.ReadBinary(approvalKey, ValueName);
            // Only the quoted form matches, so an unquoted value naming the same file counts as
            // another copy.
            bool registered = string.Equals(command, Command, StringComparison.OrdinalIgnoreCase);
            // Task Manager and Settings turn an entry off by writing an odd first byte.
            bool approved = approval is not { Length: > 0 } || approval[0] % 2 == 0;
            // Cases are tried in order: this copy's registration, then any other command, then
            // whether this copy could register at all; no Run value plus an invalid path gives the
            // "cannot start" text.
            string description = (registered, approved, command) switch
            {
                (true, true, _) => "DockLite starts when you sign in to Windows.",
                (true, false, _) => "DockLite's startup was turned off in Task Manager or Settings. Turn it on here to start DockLite at sign-in.",
                (false, _, not null) => "Windows starts another copy of DockLite at sign-in. Turn this on to start this copy instead.",
                _ when !ValidExecutable => "This copy of DockLite cannot start at sign-in. Open the installed copy to turn startup on.",
                _ => "DockLite does not start when you sign in to Windows.",
            };
            // A registered entry switched off elsewhere reports Enabled false while still allowing
            // changes.
            return new(registered && approved, true, description);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Security.SecurityException or InvalidOperationException)
        {
            // The store's message is appended so the user sees the cause; Enabled and CanChange
            // are both false.
            return new(false, false, "DockLite could not read its Windows startup setting. " + ex.Message
                                     + " Open this menu again to retry.");
        }
    }

    public void SetEnabled(bool enabled)
    {
        // Checked only when enabling, so disabling works from any copy; a 259-character path
        // becomes 261 characters quoted and is rejected, while 258 gives exactly 260 and passes.
        if (enabled && (!ValidExecutable || Command.Length > 260))
            throw new InvalidOperationException(
                "Windows startup requires a valid DockLiteUltimate.exe path shorter than 260 characters. " +
                "Open the installed copy and try again.");

        // Both values are read before any write so the catch block can restore them; these reads
        // sit outside the try, so a read failure throws before anything changes.
        string? command = store.ReadString(runKey, ValueName);
        byte[]? approval = store.ReadBinary(approvalKey, ValueName);
        try
        {
            if (enabled) store.WriteString(runKey, ValueName, Command);
            else store.DeleteValue(runKey, ValueName);
            // The approval value is cleared in both directions, which removes an earlier
            // switch-off from Task Manager or Settings.
            store.DeleteValue(approvalKey, ValueName);
            // Rereading checks what the store now holds; Read reports a store failure as CanChange
            // false, which also lands in the catch.
            StartupState after = Read();
            if (!after.CanChange || after.Enabled != enabled)
                throw new IOException("Windows did not retain the requested startup setting. " + after.Description);
        }
        catch (Exception original)
        {
            try
            {
                // Restoring writes back exactly what was read: an absent value is deleted and a
                // present one rewritten.
                if (command is null) store.DeleteValue(runKey, ValueName);
                else store.WriteString(runKey, ValueName, command);
                if (approval is null) store.DeleteValue(approvalKey, ValueName);
                else store.WriteBinary(approvalKey, ValueName, approval);
            }
            catch (Exception recovery)
            {
                // When restoring also fails, both exceptions are kept together so neither is lost.
                throw new IOException(
                    "Windows could not change or restore DockLite's startup setting. Reopen settings to check its status.",
                    new AggregateException(original, recovery));
            }
            // After a successful restore the original exception is rethrown with its stack trace.
            throw;
        }
    }
}

/// <summary>
/// Reads return null for a missing value, which Read treats as not set.
/// </summary>
public interface IStartupRegistryStore
{
    string? ReadString(string key, string name);
    byte[]? ReadBinary(string key, string name);
    void WriteString(string key, string name, string value);
    void WriteBinary(string key, string name, byte[] value);
    void DeleteValue(string key, string name);
}

/// <summary>WMI StdRegProv access bounded to the current account's Windows SID.</summary>
public sealed class WindowsStartupStore : IStartupRegistryStore
{
    /// <summary>
    /// Fixed at construction; every key path is prefixed with it.
    /// </summary>
    private readonly string sid;

    /// <summary>
    /// Each call connects to the local WMI registry provider with five-second timeouts, fills the
    /// method's inputs, and returns select's result only when ReturnValue is zero.
    /// </summary>
    private T Invoke<T>(string method, string key, string? name, object? value,
                        Func<ManagementBaseObject, T> select, bool allowMissingKey = false)
    {
        try
        {
            ManagementScope scope = new(@"\\.\root\default", new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Timeout = TimeSpan.FromSeconds(5)
            });
            using ManagementClass registry = new(scope, new ManagementPath("StdRegProv"), null);
            using ManagementBaseObject input = registry.GetMethodParameters(method);
            input["hDefKey"] = 0x80000003u; // HKEY_USERS
            // With the prefix, a key such as Software\Microsoft\Windows\CurrentVersion\Run
            // resolves under this account's SID in HKEY_USERS.
            input["sSubKeyName"] = $@"{sid}\{key}";
            if (name is not null) input["sValueName"] = name;
            // Strings go to sValue and byte arrays to uValue; any other value sets neither.
            if (value is string text) input["sValue"] = text;
            if (value is byte[] bytes) input["uValue"] = bytes;
            using ManagementBaseObject? output = registry.InvokeMethod(method, input, new InvokeMethodOptions
            {
                Timeout = TimeSpan.FromSeconds(5)
            });
            if (output is null) throw new IOException("Windows returned no startup settings result.");
            uint code = Convert.ToUInt32(output["ReturnValue"]);
            // Code 2 is the Win32 not-found code; where allowed it yields default, which ValueType
            // turns into null, meaning no value.
            if (allowMissingKey && code == 2) return default!;
            // Other nonzero codes are Win32 errors and become their system messages.
            if (code != 0)
                throw new IOException("Windows startup settings: " +
                                      new Win32Exception((int)code).Message);
            return select(output);
        }
        catch (Exception exception) when (exception is ManagementException or COMException)
        {
            // WMI failures become IOException, one of the exceptions Read turns into an unreadable
            // state.
            throw new IOException("Windows could not access its startup registry service.", exception);
        }
    }

    private uint? ValueType(string key, string name) => Invoke(
        "EnumValues", key, null, null, output =>
        {
            // A key without values may return no names array, which is treated as empty.
            string[] names = output["sNames"] as string[] ?? [];
            Array types = (Array)output["Types"];
            int index = Array.FindIndex(names, item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
            // Types lines up with names by index; registry value names match in any letter case.
            return index < 0 ? null : (uint?)Convert.ToUInt32(types.GetValue(index));
        }, allowMissingKey: true);

    public string? ReadString(string key, string name)
    {
        // An absent value gives null, while a value that is not a string (type 1) throws rather
        // than being misread.
        uint? type = ValueType(key, name);
        if (type is null) return null;
        if (type != 1) throw new IOException("The DockLite startup command has an unexpected registry type.");
        return Invoke("GetStringValue", key, name, null,
                      output => (string)output["sValue"]);
    }

    public byte[]? ReadBinary(string key, string name)
    {
        uint? type = ValueType(key, name);
        if (type is null) return null;
        // Type 3 is binary, the only type accepted for the approval value.
        if (type != 3) throw new IOException("The DockLite startup approval has an unexpected registry type.");
        return Invoke("GetBinaryValue", key, name, null,
                      output => (byte[])output["uValue"]);
    }

    public void WriteString(string key, string name, string value)
    {
        // The key is created first so the value can be set when the key does not exist yet.
        Invoke("CreateKey", key, null, null, _ => true);
        Invoke("SetStringValue", key, name, value, _ => true);
    }

    public void WriteBinary(string key, string name, byte[] value)
    {
        Invoke("CreateKey", key, null, null, _ => true);
        Invoke("SetBinaryValue", key, name, value, _ => true);
    }

    public void DeleteValue(string key, string name)
    {
        // An absent value, or one under a missing key, returns without a call, so SetEnabled can
        // clear values that were never written.
        if (ValueType(key, name) is null) return;
        Invoke("DeleteValue", key, name, null, _ => true);
    }

    public WindowsStartupStore()
    {
        // Without a SID no key path could be built, so construction fails.
        sid = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new IOException("The current Windows account could not be identified.");
    }
}
