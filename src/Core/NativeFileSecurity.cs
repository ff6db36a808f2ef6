/*
 * Wraps Win32 calls that open an executable by its exact path, read its identity and DACL, replace
 * its DACL and check whether it is running. Open comes first: it returns a handle with
 * read-control rights, plus write-DAC when asked, only after the handle's resolved path matches
 * the requested one. The other methods then work on that handle, and the caller owns and disposes
 * it. DACLs leave and return as SDDL strings so they can be saved and reapplied later.
 */
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;

namespace FreeExeLock.Core;

internal static class NativeFileSecurity
{
    /// <summary>
    /// ReadControl and WriteDac are the access rights to read and change a security descriptor, and
    /// DaclInformation selects its DACL. The last two flags decide whether inherited entries are
    /// blocked or allowed when a DACL is set.
    /// </summary>
    private const uint ReadControl = 0x20000, WriteDac = 0x40000,
        ReadAttributes = 0x80, DaclInformation = 4,
        ProtectedDacl = 0x80000000, UnprotectedDacl = 0x20000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle h,
        out FileInformation information);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder path, uint length, uint flags);

    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityInfo(SafeFileHandle h, uint type, uint flags,
        out nint owner, out nint group, out nint dacl, out nint sacl, out nint descriptor);

    [DllImport("advapi32.dll")]
    private static extern uint SetSecurityInfo(SafeFileHandle h, uint type, uint flags,
        nint owner, nint group, nint dacl, nint sacl);

    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityDescriptorLength(nint descriptor);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags,
        StringBuilder name, ref uint length);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnectionW(string localName, StringBuilder remoteName, ref int length);

    /// <summary>
    /// Volume serial and file index together name one file on a volume whatever its path, and the
    /// link count shows extra hard links.
    /// </summary>
    internal sealed record Identity(uint Volume, ulong Index, uint Links, long Length);

    internal static SafeFileHandle Open(string path, bool write)
    {
        var access = ReadAttributes | ReadControl | (write ? WriteDac : 0);
        // Shares read access only, opens an existing file and, for a link, the link itself rather
        // than its target; a failure throws the Win32 error captured before the handle is disposed.
        var h = CreateFileW(path, access, 1, 0, 3, 0x00200000, 0);
        if (h.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            h.Dispose();
            throw new Win32Exception(error);
        }
        try
        {
            // 32768 characters covers the longest extended-length path. A result of 0 means
            // failure, and one at or above the capacity means the buffer was too small; both are
            // errors.
            var buffer = new StringBuilder(32768);
            var length = GetFinalPathNameByHandleW(h, buffer, (uint)buffer.Capacity, 0);
            if (length == 0 || length >= buffer.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error());
            var final = buffer.ToString();
            // Strips the extended-length prefix, turning "\\?\UNC\" back into "\\", so the result
            // compares against Path.GetFullPath output.
            if (final.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) final = @"\" + final[7..];
            else if (final.StartsWith(@"\\?\", StringComparison.Ordinal)) final = final[4..];
            // Windows reports a file on a mapped network drive under its share, so the drive letter
            // is replaced by the share it is mapped to.
            var full = Path.GetFullPath(path); var share = new StringBuilder(32768); var size = share.Capacity;
            // For example, "Z:\app.exe" on a drive mapped to "\\server\share" becomes
            // "\\server\share\app.exe".
            if (full.Length > 2 && full[1] == ':' && WNetGetConnectionW(full[..2], share, ref size) == 0) full = share + full[2..];
            // Any difference, such as a junction in a parent folder, rejects the file before any
            // permission is touched.
            if (!string.Equals(full, final, StringComparison.OrdinalIgnoreCase))
                throw new LockerException("The executable path changed or resolves through a link. No permissions were changed.");
        }
        catch { h.Dispose(); throw; }
        return h;
    }

    internal static Identity GetIdentity(SafeFileHandle h)
    {
        if (!GetFileInformationByHandle(h, out var information))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Masks the directory and reparse-point attribute bits.
        if ((information.Attributes & 0x410u) != 0) throw new LockerException("Select a regular executable file, not a folder or link.");
        // The index halves combine, so high 1 and low 5 give 0x100000005. The checked cast throws
        // if the size exceeds long.MaxValue.
        return new Identity(information.Volume, ((ulong)information.IndexHigh << 32) | information.IndexLow, information.Links,
            checked((long)(((ulong)information.SizeHigh << 32) | information.SizeLow)));
    }

    internal static string GetDacl(SafeFileHandle h)
    {
        // Type 1 is a file object. Only the DACL is requested, and the system-allocated descriptor
        // is released by LocalFree in finally.
        var error = GetSecurityInfo(h, 1, DaclInformation, out _, out _, out _, out _, out var sd);
        if (error != 0) throw new Win32Exception((int)error);
        try
        {
            var raw = new byte[(int)GetSecurityDescriptorLength(sd)];
            Marshal.Copy(sd, raw, 0, raw.Length);
            var descriptor = new RawSecurityDescriptor(raw, 0);
            // A null DACL grants everyone full access, so there is nothing to save and restore.
            if (descriptor.DiscretionaryAcl is null)
                throw new LockerException("Executables with an unrestricted DACL are not supported in this version.");
            // Only the access section is kept, including its protected flag, and not the owner or
            // group.
            return descriptor.GetSddlForm(AccessControlSections.Access);
        }
        finally { LocalFree(sd); }
    }

    internal static void SetDacl(SafeFileHandle h, string sddl)
    {
        var descriptor = new RawSecurityDescriptor(sddl);
        if (descriptor.DiscretionaryAcl is null) throw new LockerException("The saved permissions are invalid.");
        var raw = new byte[descriptor.DiscretionaryAcl.BinaryLength];
        descriptor.DiscretionaryAcl.GetBinaryForm(raw, 0);
        // Pinning keeps the buffer's address fixed for the native call.
        var pinned = GCHandle.Alloc(raw, GCHandleType.Pinned);
        try
        {
            // A protected saved DACL keeps inheritance blocked. Otherwise the parent folder's
            // inheritable entries apply again.
            var protection = DaclInformation |
                ((descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0
                    ? ProtectedDacl : UnprotectedDacl);
            var error = SetSecurityInfo(h, 1, protection, 0, 0, pinned.AddrOfPinnedObject(), 0);
            if (error != 0) throw new Win32Exception((int)error);
        }
        finally { pinned.Free(); }
    }

    /// <summary>
    /// Only each process image name is normalized, so path must already be a full path. Processes
    /// that cannot be opened with limited query rights are skipped, and a match inside one goes
    /// unseen.
    /// </summary>
    internal static bool IsRunning(string path)
    {
        foreach (var process in Process.GetProcesses())
        using (process)
        using (var handle = OpenProcess(0x1000, false, process.Id))
        {
            if (handle.IsInvalid) continue;
            var name = new StringBuilder(32768);
            uint length = (uint)name.Capacity;
            if (QueryFullProcessImageNameW(handle, 0, name, ref length) &&
                string.Equals(Path.GetFullPath(name.ToString()), path, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Fields follow the BY_HANDLE_FILE_INFORMATION order in sequential layout.
    /// </summary>
    private struct FileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
}
