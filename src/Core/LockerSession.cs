using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace FreeExeLock.Core;

/// <summary>An unlocked in-memory vault. Its key is zeroed when it is disposed.</summary>
sealed class LockerSession : ILockerSession
{
    /// <summary>
    /// These bytes are authenticated with every vault and backup but never stored, so changing any
    /// character makes all existing vaults fail to decrypt, and the error reads as a wrong
    /// password.
    /// </summary>
    private static readonly byte[] AssociatedData = System.Text.Encoding.UTF8.GetBytes("FreeExeLock|NTFS-vault|1|PBKDF2-SHA256-600000|AES256-GCM");
    private readonly LockerStore store;
    /// <summary>
    /// The session owns this handle from construction on. Dispose releases it, including when the
    /// constructor fails.
    /// </summary>
    private readonly FileStream guard;
    private string VaultPath => Path.Combine(store.DataDirectory, LockerStore.VaultName);
    private readonly object sync = new();
    private readonly string sid = WindowsIdentity.GetCurrent().User!.Value;
    private byte[] key = [];
    private byte[] salt = [];
    private VaultData data = new();
    private bool disposed;

    internal LockerSession(LockerStore store, string password, bool create, FileStream guard)
    {
        this.store = store;
        this.guard = guard;
        try
        {
            if (create)
            {
                salt = RandomNumberGenerator.GetBytes(32);
                key = Derive(password, salt);
                data = new VaultData { WindowsSid = sid };
                Save();
            }
            else
            {
                // The 64 MiB limit is checked before ReadAllBytes, so an oversized file is
                // rejected without loading it into memory.
                if (new FileInfo(VaultPath).Length > 64L * 1024 * 1024) throw new LockerException("The vault file is invalid. Restore an encrypted recovery backup.");
                var envelope = System.Text.Json.JsonSerializer.Deserialize<VaultEnvelope>(File.ReadAllBytes(VaultPath), LockerStore.Json) ?? throw new System.Text.Json.JsonException();
                ValidateEnvelope(envelope);
                salt = Convert.FromBase64String(envelope.Salt);
                key = Derive(password, salt);
                // AES-GCM output is the same length as its input, so the plaintext buffer is sized
                // from the ciphertext.
                var plain = new byte[Convert.FromBase64String(envelope.Ciphertext).Length];
                try
                {
                    using var aes = new AesGcm(key, 16);
                    aes.Decrypt(Convert.FromBase64String(envelope.Nonce), Convert.FromBase64String(envelope.Ciphertext), Convert.FromBase64String(envelope.Tag), plain, AssociatedData);
                    data = System.Text.Json.JsonSerializer.Deserialize<VaultData>(plain, LockerStore.Json) ?? throw new System.Text.Json.JsonException();
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
                // A vault opens only for the Windows account whose SID it recorded. A list over
                // 10,000 entries is refused.
                if (data.Version != 1 || data.WindowsSid != sid || data.Entries is null || data.Entries.Count > 10000)
                    throw new LockerException("This vault belongs to a different Windows account or is not supported.");
                ValidateEntries();
                RecoverJournal();
            }
        }
        catch (CryptographicException ex) { Dispose(); throw new LockerException("The password is incorrect, or the vault is damaged. No file permissions were changed.", ex); }
        catch (System.Text.Json.JsonException ex) { Dispose(); throw new LockerException("The vault is damaged. Restore an encrypted recovery backup. No file permissions were changed.", ex); }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException) { Dispose(); throw new LockerException("The vault is damaged. Restore an encrypted recovery backup. No file permissions were changed.", ex); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Produces a 32-byte key for AES-256. ValidateEnvelope rejects any vault whose stored
    /// iteration count differs from LockerStore.Iterations.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, LockerStore.Iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Returns a copied array, so callers never see later changes to the list.
    /// </summary>
    public IReadOnlyList<ProtectedExe> Items { get { lock (sync) { Alive(); return data.Entries.Select(Public).ToArray(); } } }
    private static ProtectedExe Public(VaultEntry e) => new(e.Id, e.Path, e.Name, e.Length, e.LockedAt, e.Hash);

    public ProtectedExe Protect(string path)
    {
        lock (sync)
        {
            Alive();
            try
            {
                var target = ValidateTarget(path);
                // Matches by path first. The volume and file-index check below catches the same
                // file reached through a different path.
                if (data.Entries.Any(e => string.Equals(e.Path, target, StringComparison.OrdinalIgnoreCase))) throw new LockerException("This executable is already in the protected list.");
                if (NativeFileSecurity.IsRunning(target)) throw new LockerException("This executable is running. Close it first, then try again. No permissions were changed.");
                using var handle = NativeFileSecurity.Open(target, write: true);
                var identity = NativeFileSecurity.GetIdentity(handle);
                if (identity.Links != 1) throw new LockerException("This executable has multiple hard links, so it cannot be locked safely. No permissions were changed.");
                if (data.Entries.Any(e => SameIdentity(e, identity))) throw new LockerException("This executable is already in the protected list.");
                var hash = Hash(target, requirePe: true);
                var originalDacl = NativeFileSecurity.GetDacl(handle);
                var locked = new RawSecurityDescriptor(originalDacl);
                // The deny ACE goes at index 0 so it precedes every allow ACE. It denies only
                // ExecuteFile, for Everyone; read and write access are untouched.
                locked.DiscretionaryAcl!.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessDenied, (int)FileSystemRights.ExecuteFile, new SecurityIdentifier(WellKnownSidType.WorldSid, null), false, null));
                var entry = new VaultEntry
                {
                    Id = Guid.NewGuid(), Path = target, Name = Path.GetFileName(target), Length = identity.Length, Volume = identity.Volume, FileIndex = identity.Index, Hash = hash,
                    OriginalDacl = originalDacl, LockedDacl = locked.GetSddlForm(AccessControlSections.Access), LockedAt = DateTimeOffset.UtcNow, Phase = nameof(RestorePhase.PendingLock)
                };
                // Journal order: the PendingLock record is saved before the DACL changes. After a
                // crash in between, RecoverJournal can tell whether the lock took effect.
                data.Entries.Add(entry);
                try
                {
                    Save();
                    NativeFileSecurity.SetDacl(handle, entry.LockedDacl);
                    // Re-reads what Windows actually stored. Later checks compare this string by
                    // exact equality, and Windows may report a different form than the one that
                    // was set.
                    entry.LockedDacl = NativeFileSecurity.GetDacl(handle);
                    entry.Phase = nameof(RestorePhase.Locked);
                    Save();
                    return Public(entry);
                }
                catch
                {
                    // Reverts only if the DACL was changed. The Save failure after it is swallowed
                    // so the original exception reaches the caller.
                    if (NativeFileSecurity.GetDacl(handle) != originalDacl) NativeFileSecurity.SetDacl(handle, originalDacl);
                    data.Entries.Remove(entry);
                    try { Save(); } catch { }
                    throw;
                }
            }
            catch (LockerException) { throw; }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            { throw new LockerException("The executable no longer exists at this location. No permissions were changed.", ex); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or Win32Exception or ArgumentException)
            { throw new LockerException("The executable could not be locked. No permissions were changed. Check its location and Windows permissions.", ex); }
        }
    }

    public RestoreResult Restore(Guid id, string password, string? movedPath = null)
    {
        lock (sync)
        {
            Alive(); RequirePassword(password);
            var entry = Find(id);
            try
            {
                var target = ValidateTarget(movedPath ?? entry.Path, forRestore: true);
                using var handle = NativeFileSecurity.Open(target, write: true);
                CheckIdentity(entry, NativeFileSecurity.GetIdentity(handle));
                var currentDacl = NativeFileSecurity.GetDacl(handle);
                // Refuses when the DACL is neither the recorded locked one nor equivalent to the
                // original, so third-party edits are never overwritten.
                if (currentDacl != entry.LockedDacl && !MatchesRestoredDacl(currentDacl, entry.OriginalDacl)) throw new LockerException("Permissions were changed by another application or administrator. Free EXE Lock will not overwrite them. Your recovery record is retained.");
                // The original permissions are already in place, for example after a crash partway
                // through an unlock. Only the record is dropped.
                if (MatchesRestoredDacl(currentDacl, entry.OriginalDacl))
                {
                    var unchanged = ContentUnchanged(target, entry.Hash);
                    data.Entries.Remove(entry);
                    // Puts the entry back if the save fails, so memory agrees with the vault on
                    // disk.
                    try { Save(); } catch { data.Entries.Add(entry); throw; }
                    return RestorationResult(unchanged, currentDacl == entry.OriginalDacl);
                }
                entry.Path = target;
                // PendingUnlock is saved before the DACL is touched, mirroring the lock journal.
                entry.Phase = nameof(RestorePhase.PendingUnlock);
                entry.ExpectedRestoredExplicitDacl = ExplicitDaclSignature(entry.OriginalDacl);
                entry.RestoreParentDacl = "";
                // For an unprotected original DACL, the inherited ACEs will come from the current
                // folder. Reading that folder here fails early, before any permission is changed.
                if ((new RawSecurityDescriptor(entry.OriginalDacl).ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0)
                    try { entry.RestoreParentDacl = new DirectoryInfo(Path.GetDirectoryName(target)!).GetAccessControl(AccessControlSections.Access).GetSecurityDescriptorSddlForm(AccessControlSections.Access); }
                    catch (UnauthorizedAccessException ex) { throw new LockerException("Windows folder permissions prevent a safe restore. Restore access to the containing folder, or move this same file to a folder you own and use Locate EXE. The file remains locked and its recovery record is retained.", ex); }
                Save();
                try
                {
                    NativeFileSecurity.SetDacl(handle, entry.OriginalDacl);
                    var restored = NativeFileSecurity.GetDacl(handle);
                    // Compares explicit ACEs and the protection bit only, because inherited ACEs
                    // may legitimately differ after a move.
                    if (!MatchesRestoredDacl(restored, entry.OriginalDacl)) throw new LockerException("Windows did not restore the expected original explicit permissions and inheritance policy.");
                    entry.RestoredDacl = restored;
                    var unchanged = ContentUnchanged(target, entry.Hash);
                    data.Entries.Remove(entry);
                    Save();
                    return RestorationResult(unchanged, restored == entry.OriginalDacl);
                }
                catch
                {
                    if (!data.Entries.Contains(entry)) data.Entries.Add(entry);
                    // Re-locks only if the restore actually took effect, then records the entry as
                    // Locked again.
                    if (MatchesRestoredDacl(NativeFileSecurity.GetDacl(handle), entry.OriginalDacl)) NativeFileSecurity.SetDacl(handle, entry.LockedDacl);
                    entry.Phase = nameof(RestorePhase.Locked);
                    try { Save(); } catch { }
                    throw;
                }
            }
            catch (LockerException) { throw; }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            { throw new LockerException("The executable moved or no longer exists at this location. Use Locate EXE to select the same original file. Its encrypted recovery record has been retained.", ex); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or Win32Exception or ArgumentException)
            { throw new LockerException("The executable could not be restored. The encrypted recovery record has been retained. Check its location and Windows permissions.", ex); }
        }
    }
    public ProtectionStatus Inspect(Guid id)
    {
        lock (sync)
        {
            Alive();
            var entry = Find(id);
            try
            {
                // Inspect opens the file read-only and never changes permissions or the vault.
                using var handle = NativeFileSecurity.Open(ValidateTarget(entry.Path, forRestore: true), write: false);
                var identity = NativeFileSecurity.GetIdentity(handle);
                if (!SameIdentity(entry, identity) || identity.Links != 1) return new(ProtectionState.Changed, "A different file, or one with multiple hard links, is now at this location. Its recovery record is retained.");
                var currentDacl = NativeFileSecurity.GetDacl(handle);
                if (currentDacl == entry.LockedDacl) return new(ProtectionState.Locked, "Locked. Windows denies running this EXE for every account.");
                if (MatchesRestoredDacl(currentDacl, entry.OriginalDacl)) return new(ProtectionState.Unlocked, "Not locked. The original permissions are in place; unlock it to remove its record.");
                return new(ProtectionState.Changed, "Permissions were changed by another application or administrator. Free EXE Lock will not overwrite them.");
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            { return new(ProtectionState.Missing, "The executable moved or no longer exists at this location. Use Locate & unlock to select the same original file."); }
            catch (Exception ex) when (ex is LockerException or UnauthorizedAccessException or IOException or Win32Exception)
            { return new(ProtectionState.Unavailable, "The protection could not be checked. " + ex.Message); }
        }
    }
    /// <summary>
    /// A file that cannot be read counts as changed rather than as an error.
    /// </summary>
    private static bool ContentUnchanged(string path, string originalHash) { try { return Hash(path, requirePe: false) == originalHash; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; } }
    private static RestoreResult RestorationResult(bool unchanged, bool exactSnapshot)
    {
        var message = unchanged ? "Unlocked. The executable's SHA-256 was verified." : "Unlocked. The executable's contents changed or could not be verified. Check the software before running it.";
        // A non-exact match means the inherited ACEs differ from the snapshot while the explicit
        // ones agree.
        message += exactSnapshot ? " Original permissions were restored exactly." : " Original explicit permissions and inheritance policy were restored; inherited permissions now follow the current folder.";
        return new RestoreResult(unchanged, message);
    }
    private static string ExplicitDaclSignature(string sddl)
    {
        var descriptor = new RawSecurityDescriptor(sddl);
        if (descriptor.DiscretionaryAcl is null) throw new LockerException("The saved DACL is invalid.");
        var values = new List<string>();
        var enumerator = descriptor.DiscretionaryAcl.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var ace = enumerator.Current;
            // Inherited ACEs are skipped. The result is the hex binary form of each explicit ACE
            // in order, joined by "|". A DACL with no explicit ACEs yields "".
            if ((ace.AceFlags & AceFlags.Inherited) != 0) continue;
            var bytes = new byte[ace.BinaryLength];
            ace.GetBinaryForm(bytes, 0);
            values.Add(Convert.ToHexString(bytes));
        }
        return string.Join("|", values);
    }
    private static bool MatchesRestoredDacl(string actual, string original)
    {
        if (actual == original) return true;
        // Windows reports protection as a descriptor bit, not in the ACE sequence.
        var expected = new RawSecurityDescriptor(original);
        var actualDescriptor = new RawSecurityDescriptor(actual);
        // A protected DACL has no inherited part, so only an exact string match counts for it.
        if ((expected.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0 ||
            (actualDescriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0) return false;
        return ExplicitDaclSignature(actual) == ExplicitDaclSignature(original);
    }
    private VaultEntry Find(Guid id) => data.Entries.FirstOrDefault(e => e.Id == id) ?? throw new LockerException("The executable is no longer in the protected list.");
    private static bool SameIdentity(VaultEntry entry, NativeFileSecurity.Identity current) => current.Volume == entry.Volume && current.Index == entry.FileIndex;
    private static void CheckIdentity(VaultEntry entry, NativeFileSecurity.Identity current) { if (!SameIdentity(entry, current) || current.Links != 1) throw new LockerException("This is not the same original executable, or it now has multiple hard links. No permissions were changed."); }
    private void RequirePassword(string password) { if (!VerifyPassword(password)) throw new LockerException("The password is incorrect. No file permissions were changed."); }
    /// <summary>True when the supplied password opens this locked vault.</summary>
    public bool VerifyPassword(string password)
    {
        lock (sync)
        {
            Alive();
            // A null or over-long password returns false without running PBKDF2.
            if (password is null || password.Length > 1024) return false;
            var candidate = Derive(password, salt);
            // Runs the full PBKDF2 again. The fixed-time comparison does not reveal how many
            // leading bytes matched.
            try { return CryptographicOperations.FixedTimeEquals(candidate, key); }
            finally { CryptographicOperations.ZeroMemory(candidate); }
        }
    }
    /// <summary>Requires the current password and changes only the vault. Protected files and DACLs are not touched.</summary>
    public void ChangePassword(string currentPassword, string newPassword)
    {
        lock (sync)
        {
            Alive(); RequirePassword(currentPassword); LockerStore.ValidatePassword(newPassword);
            var newSalt = RandomNumberGenerator.GetBytes(32);
            var newKey = Derive(newPassword, newSalt);
            // The new key and salt are installed only after the vault is written with them. On
            // failure the old ones stay in use and the new key is zeroed.
            try { Save(newKey, newSalt); }
            catch { CryptographicOperations.ZeroMemory(newKey); throw; }
            CryptographicOperations.ZeroMemory(key); key = newKey; salt = newSalt;
        }
    }
    public void ExportRecovery(string destinationPath, string password)
    {
        lock (sync)
        {
            Alive(); RequirePassword(password);
            destinationPath = Path.GetFullPath(destinationPath);
            LockerStore.EnsureNoLinks(destinationPath, allowMissingLeaf: true);
            // The trailing separator stops a sibling folder such as "C:\Data2" from matching
            // "C:\Data".
            if (destinationPath.StartsWith(store.DataDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new LockerException("Save the recovery backup outside the vault folder.");
            // With replace false, an existing file at the destination is never overwritten.
            try { SaveTo(destinationPath, key, salt, replace: false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { throw new LockerException("The encrypted recovery backup could not be written. Choose a new writable file name.", ex); }
        }
    }
    private void RecoverJournal()
    {
        var changed = false;
        foreach (var entry in data.Entries.ToArray())
        {
            // Only Pending entries are reconciled. An entry whose DACL matches neither state, or
            // whose check throws, stays Pending so opening the vault still succeeds.
            if (entry.Phase is nameof(RestorePhase.PendingLock) or nameof(RestorePhase.PendingUnlock))
            {
                try
                {
                    ValidateTarget(entry.Path, forRestore: true);
                    using var handle = NativeFileSecurity.Open(entry.Path, write: true);
                    CheckIdentity(entry, NativeFileSecurity.GetIdentity(handle));
                    var currentDacl = NativeFileSecurity.GetDacl(handle);
                    if (MatchesRestoredDacl(currentDacl, entry.OriginalDacl)) { data.Entries.Remove(entry); changed = true; }
                    else if (currentDacl == entry.LockedDacl) { entry.Phase = nameof(RestorePhase.Locked); changed = true; }
                }
                catch (Exception) { }
            }
        }
        if (changed) Save();
    }
    private string ValidateTarget(string path, bool forRestore = false)
    {
        path = Path.GetFullPath(path);
        // Rejects UNC paths, paths without a drive letter, and any further colon, such as an
        // alternate data stream in "C:\a.exe:s".
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length < 4 || path[1] != ':' || path.IndexOf(':', 2) >= 0 || (!forRestore && !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)))
            throw new LockerException("Select a local .exe file on an NTFS drive.");
        LockerStore.EnsureNoLinks(path);
        var root = new DriveInfo(Path.GetPathRoot(path)!);
        if (!root.IsReady || !string.Equals(root.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase) || root.DriveType == DriveType.Network)
            throw new LockerException("This version supports local NTFS drives only.");
        // Restores skip the extension and folder checks, so a file renamed or moved since locking
        // can still be unlocked.
        if (forRestore)
        {
            return path;
        }
        if (IsInFolder(path, Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ||
            IsInFolder(path, Environment.GetFolderPath(Environment.SpecialFolder.System)) ||
            IsInFolder(path, AppContext.BaseDirectory) ||
            IsInFolder(path, store.DataDirectory))
            throw new LockerException("Windows files, Free EXE Lock itself and its recovery data cannot be locked.");
        // Names match as substrings of any path segment, so "avg" also blocks
        // "C:\Tools\savgame\x.exe".
        var protectedNames = new[] { "windows defender", "microsoft defender", "windows security", "microsoft security client", "avast", "avg", "bitdefender", "kaspersky", "malwarebytes", "eset", "norton", "symantec", "mcafee", "sophos", "trend micro", "crowdstrike", "sentinelone", "cylance", "carbonblack", "carbon black", "panda security", "avira", "f-secure", "360safe", "huorong" };
        if (path.Split(Path.DirectorySeparatorChar).Any(part => protectedNames.Any(name => part.Contains(name, StringComparison.OrdinalIgnoreCase))) ||
            new[] { "MsMpEng.exe", "MpCmdRun.exe", "NisSrv.exe", "SecurityHealthService.exe", "SecurityHealthSystray.exe", "SenseIR.exe", "SenseNdr.exe", "MsSense.exe", "smartscreen.exe" }.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
            throw new LockerException("Security software and antivirus executables cannot be locked.");
        return path;
    }
    /// <summary>
    /// Appending "\" stops "C:\Windows2" from counting as inside "C:\Windows".
    /// </summary>
    internal static bool IsInFolder(string target, string? folder) => !string.IsNullOrEmpty(folder) && (string.Equals(target, folder, StringComparison.OrdinalIgnoreCase) || target.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
    private static string Hash(string path, bool requirePe)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (requirePe)
        {
            Span<byte> header = stackalloc byte[64];
            if (stream.Read(header) != header.Length || header[0] != 'M' || header[1] != 'Z') throw new LockerException("The selected file is not a valid Windows executable.");
            // Bytes 60–63 of the 64-byte DOS header hold the PE header offset. It must lie past
            // that header and leave room for the 4-byte "PE\0\0" signature.
            var offset = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(60, 4));
            if (offset < 64 || offset > stream.Length - 4) throw new LockerException("The selected file has an invalid executable header.");
            stream.Position = offset;
            Span<byte> signature = stackalloc byte[4];
            stream.ReadExactly(signature);
            if (signature[0] != 'P' || signature[1] != 'E' || signature[2] != 0 || signature[3] != 0) throw new LockerException("The selected file is not a valid Windows executable.");
            // Rewinds so the hash covers the whole file from byte 0.
            stream.Position = 0;
        }
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    private void ValidateEntries()
    {
        // Any null, duplicate or empty Id, missing field, hash that is not 64 hex characters
        // (SHA-256), or unknown phase is reported as a damaged vault.
        if (data.Entries.Any(e => e is null) || data.Entries.Select(e => e.Id).Distinct().Count() != data.Entries.Count ||
            data.Entries.Any(e => e is null || e.Id == Guid.Empty || string.IsNullOrEmpty(e.Path) || string.IsNullOrEmpty(e.Hash) || e.Hash.Length != 64 ||
                string.IsNullOrEmpty(e.OriginalDacl) || string.IsNullOrEmpty(e.LockedDacl) || e.Phase is not (nameof(RestorePhase.PendingLock) or nameof(RestorePhase.Locked) or nameof(RestorePhase.PendingUnlock))))
            throw new System.Text.Json.JsonException();
        // Recorded restore data must agree with OriginalDacl, or the vault is treated as damaged.
        if (data.Entries.Any(e => !string.IsNullOrEmpty(e.ExpectedRestoredExplicitDacl) && e.ExpectedRestoredExplicitDacl != ExplicitDaclSignature(e.OriginalDacl) ||
            !string.IsNullOrEmpty(e.RestoredDacl) && !MatchesRestoredDacl(e.RestoredDacl, e.OriginalDacl)))
            throw new System.Text.Json.JsonException();
    }
    private void Alive() => ObjectDisposedException.ThrowIf(disposed, this);
    private void Save(byte[]? encryptionKey = null, byte[]? encryptionSalt = null)
        => SaveTo(VaultPath, encryptionKey ?? key, encryptionSalt ?? salt, replace: true);
    private void SaveTo(string path, byte[] encryptionKey, byte[] encryptionSalt, bool replace)
    {
        var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data, LockerStore.Json);
        // A fresh 12-byte nonce is used for every save, including backups written with the same
        // key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length]; var tag = new byte[16];
        try
        {
            using (var aes = new AesGcm(encryptionKey, 16)) aes.Encrypt(nonce, plain, cipher, tag, AssociatedData);
            var envelope = new VaultEnvelope
            {
                Salt = Convert.ToBase64String(encryptionSalt), Nonce = Convert.ToBase64String(nonce),
                Ciphertext = Convert.ToBase64String(cipher), Tag = Convert.ToBase64String(tag)
            };
            var envelopeBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope, LockerStore.Json);
            // The temporary file sits in the target's own folder with a random name, so the
            // replace or move stays on one volume and never collides.
            var temp = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Write-through plus Flush(true) puts the bytes on disk before the swap, so a
                // crash leaves either the old vault or the new one.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { stream.Write(envelopeBytes); stream.Flush(true); }
                // File.Replace swaps an existing vault in one step. A new file is moved in without
                // overwriting anything.
                if (replace && File.Exists(path)) File.Replace(temp, path, null, true);
                else File.Move(temp, path, overwrite: false);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    private static void ValidateEnvelope(VaultEnvelope e)
    {
        // Sizes must be exactly 32-byte salt, 12-byte nonce and 16-byte tag. Bad Base64 throws
        // FormatException, which the constructor reports as damage.
        if (e.Version != 1 || e.Iterations != LockerStore.Iterations || string.IsNullOrEmpty(e.Salt) || string.IsNullOrEmpty(e.Nonce) || string.IsNullOrEmpty(e.Tag) ||
            string.IsNullOrEmpty(e.Ciphertext) || Convert.FromBase64String(e.Salt).Length != 32 || Convert.FromBase64String(e.Nonce).Length != 12 || Convert.FromBase64String(e.Tag).Length != 16)
            throw new LockerException("The vault format is invalid or unsupported. No file permissions were changed.");
    }
    public void Dispose()
    {
        lock (sync)
        {
            // Safe to call more than once. Every later public call throws ObjectDisposedException
            // through Alive.
            if (disposed) return;
            disposed = true;
            CryptographicOperations.ZeroMemory(key);
            key = [];
            guard.Dispose();
            data.Entries.Clear();
        }
    }

    private sealed class VaultEnvelope
    {
        public int Version { get; set; } = 1;
        public int Iterations { get; set; } = LockerStore.Iterations;
        public string Salt { get; set; } = "";
        public string Nonce { get; set; } = "";
        public string Ciphertext { get; set; } = "";
        public string Tag { get; set; } = "";
    }
    private sealed class VaultData { public int Version { get; set; } = 1; public string WindowsSid { get; set; } = ""; public List<VaultEntry> Entries { get; set; } = []; }
    private sealed class VaultEntry
    {
        public Guid Id { get; set; } public string Path { get; set; } = ""; public string Name { get; set; } = ""; public long Length { get; set; }
        public string Hash { get; set; } = ""; public string OriginalDacl { get; set; } = ""; public string LockedDacl { get; set; } = ""; public DateTimeOffset LockedAt { get; set; }
        public uint Volume { get; set; } public ulong FileIndex { get; set; } public string Phase { get; set; } = "";
        public string ExpectedRestoredExplicitDacl { get; set; } = "";
        public string RestoreParentDacl { get; set; } = "";
        public string RestoredDacl { get; set; } = "";
    }
}
