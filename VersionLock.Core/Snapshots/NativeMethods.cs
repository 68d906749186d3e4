/*
 * The two file-system calls .NET has no portable API for: making a hard link and reading a file's
 * identity (the volume and file number that stay the same across renames). On Windows they go to
 * kernel32; elsewhere to the C library through Mono.Unix, so snapshots also run off Windows.
 * Every failure is an IOException.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Mono.Unix.Native;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace VersionLock.Core.Snapshots;

internal static class NativeMethods
{
    /// <summary>Makes <paramref name="link"/> a second name for the file <paramref name="existing"/>.</summary>
    public static void CreateHardLink(string link, string existing)
    {
        if (OperatingSystem.IsWindows())
        {
            if (!CreateHardLinkW(link, existing, IntPtr.Zero))
                throw new IOException($"Couldn't link {existing}: {Marshal.GetLastPInvokeErrorMessage()}", Marshal.GetLastPInvokeError());
        }
        else if (Syscall.link(existing, link) != 0)
        {
            throw new IOException($"Couldn't link {existing}: {Stdlib.strerror(Stdlib.GetLastError())}");
        }
    }

    /// <summary>The volume and the file's number on it: volume serial and file index on Windows,
    /// device and inode elsewhere.</summary>
    public static (ulong Volume, ulong FileId) ReadFileId(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // Attributes-only access opens a file even while a running game holds it locked.
            using var handle = CreateFileW(path, FileReadAttributes, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info))
                throw new IOException($"Couldn't read {path}: {Marshal.GetLastPInvokeErrorMessage()}", Marshal.GetLastPInvokeError());
            return (info.VolumeSerialNumber, ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow);
        }
        if (Syscall.stat(path, out var st) != 0)
        {
            var errno = Stdlib.GetLastError();
            if (errno == Errno.ENOENT) throw new FileNotFoundException($"File not found: {path}", path);
            throw new IOException($"Couldn't read {path}: {Stdlib.strerror(errno)}");
        }
        return (st.st_dev, st.st_ino);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    private const uint FileReadAttributes = 0x80;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes,
        FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out ByHandleFileInformation info);

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public FILETIME CreationTime;
        public FILETIME LastAccessTime;
        public FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }
}
