namespace DockLite;

/// <summary>Current-user startup state, free of Win32 types.</summary>
public sealed record StartupState(bool Enabled, bool CanChange, string Description);

/// <summary>
/// Enabled reports whether the app starts at sign-in; CanChange reports whether that can be
/// changed.
/// </summary>
public interface IStartupRegistration
{
    StartupState Read();
    void SetEnabled(bool enabled);
}
