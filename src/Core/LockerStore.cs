/*
 * Opens or creates a password-protected vault in a Windows data folder and returns a session that
 * holds an exclusive lock file. Start validates the password, rejects reparse points along the
 * path, and checks whether a vault exists as the call requires, then takes the lock and checks
 * again under it. On creation the folder must be owned by the current account and hold only known
 * entries; its access list is then replaced with full control for the user, SYSTEM and
 * Administrators. Filesystem errors are rethrown as LockerException with user-facing messages.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FreeExeLock.Core;

public sealed class LockerStore : ILockerStore
{
    internal const string VaultName = "protected-executables.vault";
    internal const int Iterations = 600_000;
    public string DataDirectory { get; }
    /// <summary>
    /// True as soon as the vault file exists; its contents are not checked.
    /// </summary>
    public bool IsInitialized => File.Exists(Path.Combine(DataDirectory, VaultName));
    public LockerStore(string dataDirectory)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Free EXE Lock requires Windows.");
        // The full path is stored so later link checks and path combinations don't depend on the
        // current directory.
        DataDirectory = Path.GetFullPath(dataDirectory);
    }
    public ILockerSession Create(string password) => Start(password, true);
    public ILockerSession Open(string password) => Start(password, false);
    private ILockerSession Start(string password, bool create)
    {
        ValidatePassword(password);
        FileStream? guard = null;
        try
        {
            // The folder may not exist yet on first creation, so missing parts are tolerated here;
            // the second check after CreateDirectory is strict.
            EnsureNoLinks(DataDirectory, true);
            if (create && IsInitialized) throw new LockerException("A password is already set. Unlock the existing vault.");
            if (!create && !IsInitialized) throw new LockerException("Set a password before adding an executable.");
            Directory.CreateDirectory(DataDirectory); EnsureNoLinks(DataDirectory, false);
            if (create) ValidateDedicatedDirectory();
            // FileShare.None makes a second opener fail with IOException, which is reported as the
            // vault being in use.
            guard = new FileStream(Path.Combine(DataDirectory, "vault.session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Repeats the existence test while holding the lock, since another process may have
            // created the vault after the first check.
            if (create == IsInitialized) throw new LockerException(create ? "A password is already set. Unlock the existing vault." : "Set a password before adding an executable.");
            if (create)
            {
                // Turns off inheritance and drops inherited rules, so only the three allow rules
                // below apply.
                var security = new DirectorySecurity(); security.SetAccessRuleProtection(true, false);
                var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                foreach (var sid in new[] { WindowsIdentity.GetCurrent().User!, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
                    security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
                new DirectoryInfo(DataDirectory).SetAccessControl(security);
            }
            if (!create) EnsureNoLinks(Path.Combine(DataDirectory, VaultName), false);
            // Nulling guard passes the open lock to the session, so the finally block does not
            // close it.
            var session = new LockerSession(this, password, create, guard); guard = null; return session;
        }
        catch (LockerException) { throw; }
        catch (IOException exception) { throw new LockerException("The vault is in use or cannot be accessed. Close another Free EXE Lock window and try again.", exception); }
        catch (UnauthorizedAccessException exception) { throw new LockerException("The vault folder is not writable. Choose a folder owned by this Windows account.", exception); }
        catch (Win32Exception exception) { throw new LockerException("The vault folder is in use or its files cannot be safely verified. Choose a dedicated folder owned by this Windows account.", exception); }
        catch (NotSupportedException exception) { throw new LockerException("Use a dedicated local NTFS folder for the encrypted vault.", exception); }
        finally { guard?.Dispose(); }
    }
    /// <summary>
    /// Refuses to change permissions unless the current account owns the folder and each entry is a
    /// single-link file it owns with an expected name.
    /// </summary>
    private void ValidateDedicatedDirectory()
    {
        SecurityIdentifier owner = WindowsIdentity.GetCurrent().User!;
        if (!owner.Equals(new DirectoryInfo(DataDirectory).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier))))
            throw new LockerException("Choose an empty, dedicated vault folder owned by this Windows account. Existing folder permissions were not changed.");
        foreach (string entry in Directory.EnumerateFileSystemEntries(DataDirectory))
        {
            // A leftover temp file name is the prefix ".protected-executables.vault." (29
            // characters), a 32-digit GUID and ".tmp", so 65 characters in all.
            string name = Path.GetFileName(entry); string prefix = "." + VaultName + "."; bool partial = name.Length == prefix.Length + 32 + 4 && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && Guid.TryParseExact(name[prefix.Length..^4], "N", out _);
            if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || (!name.Equals("ui-settings.json", StringComparison.OrdinalIgnoreCase) && !name.Equals("vault.session.lock", StringComparison.OrdinalIgnoreCase) && !partial))
                throw new LockerException("Choose an empty, dedicated vault folder. This folder contains other files or folders, so its permissions were not changed.");
            using var identity = NativeFileSecurity.Open(entry, false);
            if (NativeFileSecurity.GetIdentity(identity).Links != 1 || !owner.Equals(new FileInfo(entry).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier))))
                throw new LockerException("The existing vault settings are linked or owned by another account. Folder permissions were not changed.");
        }
    }
    /// <summary>
    /// Length bounds are inclusive, 8 to 1024; null is rejected too.
    /// </summary>
    internal static void ValidatePassword(string password) { if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 1024) throw new LockerException("Use a password with 8 to 1024 characters."); }
    /// <summary>
    /// Walks from the path up to the root and rejects any reparse point; with allowMissingLeaf, a
    /// missing file or directory at any level is skipped, not only the leaf.
    /// </summary>
    internal static void EnsureNoLinks(string fullPath, bool allowMissingLeaf = false) { string? current = Path.GetFullPath(fullPath); while (!string.IsNullOrEmpty(current)) { try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new LockerException("Symbolic links, junctions and other reparse points are not supported."); } catch (FileNotFoundException) when (allowMissingLeaf) { } catch (DirectoryNotFoundException) when (allowMissingLeaf) { } var parent = Path.GetDirectoryName(current); if (string.IsNullOrEmpty(parent) || parent == current) break; current = parent; } }
    internal static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = false };
}
