/*
 * Declares the contract for a password-protected store of locked executables. A store is created
 * or opened with a password and hands back a disposable session, which protects files, restores
 * them by id, reports their state, verifies or changes the password and exports recovery data.
 */
namespace FreeExeLock.Core;

public interface ILockerStore
{
    bool IsInitialized { get; }
    string DataDirectory { get; }
    ILockerSession Create(string password);
    ILockerSession Open(string password);
}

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

public sealed record ProtectedExe(Guid Id, string FilePath, string DisplayName, long Bytes, DateTimeOffset LockedAt, string Sha256);
public sealed record ProtectionStatus(ProtectionState State, string Description);
public sealed record RestoreResult(bool ContentUnchanged, string Message);
/// <summary>
/// Carries a user-facing reason for a refused operation, such as a path that resolves through a
/// link or a missing DACL.
/// </summary>
public sealed class LockerException : Exception
{
    public LockerException(string message) : base(message) { }
    public LockerException(string message, Exception inner) : base(message, inner) { }
}
internal enum RestorePhase { PendingLock, Locked, PendingUnlock }
