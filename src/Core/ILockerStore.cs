namespace FreeExeLock.Core;

public interface ILockerStore
{
    bool IsInitialized { get; }
    string DataDirectory { get; }
    ILockerSession Create(string password);
    ILockerSession Open(string password);
}

/// <summary>
/// A session must be disposed when finished; Restore and ExportRecovery take the password again
/// even inside an open session.
/// </summary>
public interface ILockerSession : IDisposable
{
    IReadOnlyList<ProtectedExe> Items { get; }
    ProtectedExe Protect(string path);
    RestoreResult Restore(Guid id, string password, string? movedPath = null);
    ProtectionStatus Inspect(Guid id);
    bool VerifyPassword(string password);
    void ChangePassword(string currentPassword, string newPassword);
    void ExportRecovery(string destinationPath, string password);
}

public enum ProtectionState { Locked, Unlocked, Missing, Changed, Unavailable }
