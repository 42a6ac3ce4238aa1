using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.FileWorker;

/// <summary>
/// POSIX calls through libc: handle-relative opens that never follow symbolic links, statx for
/// device, inode, kind, size and times, flock, and an extended attribute for ownership records.
/// </summary>
internal static partial class Native
{
    private const string Libc = "libc";
    private const string OwnershipAttribute = "user.selvavia.ownership";
    internal const int ENOENT = 2, EACCES = 13, EEXIST = 17, ENOTDIR = 20, EISDIR = 21,
        ENAMETOOLONG = 36, ELOOP = 40, ENODATA = 61, ENOTSUP = 95, EPERM = 1, EINTR = 4;
    internal const int O_RDONLY = 0, O_RDWR = 2, O_CREAT = 0x40, O_EXCL = 0x80, O_NOCTTY = 0x100,
        O_TRUNC = 0x200, O_APPEND = 0x400, O_NONBLOCK = 0x800, O_CLOEXEC = 0x80000, O_PATH = 0x200000;
    // Arm uses other values for these two flags than x86.
    internal static readonly int O_DIRECTORY = IsArm ? 0x4000 : 0x10000;
    internal static readonly int O_NOFOLLOW = IsArm ? 0x8000 : 0x20000;
    internal const int AT_FDCWD = -100, AT_SYMLINK_NOFOLLOW = 0x100, AT_REMOVEDIR = 0x200, AT_EMPTY_PATH = 0x1000;
    private const int LOCK_EX = 2, STATX_BASIC = 0x7ff, FADV_SEQUENTIAL = 2;
    internal const int S_IFMT = 0xF000, S_IFDIR = 0x4000, S_IFREG = 0x8000, S_IFLNK = 0xA000;

    private static bool IsArm => RuntimeInformation.ProcessArchitecture is Architecture.Arm or Architecture.Arm64;

    internal readonly record struct Stat(int Mode, uint Uid, long Links, long Size, string Device, string Inode, DateTimeOffset Modified)
    {
        internal int Kind => Mode & S_IFMT;
    }

    [LibraryImport(Libc, EntryPoint = "openat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int OpenAt(int dirfd, string path, int flags, uint mode);
    [LibraryImport(Libc, EntryPoint = "mkdirat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int MkdirAt(int dirfd, string path, uint mode);
    [LibraryImport(Libc, EntryPoint = "unlinkat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int UnlinkAt(int dirfd, string path, int flags);
    [LibraryImport(Libc, EntryPoint = "linkat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int LinkAt(int olddirfd, string oldpath, int newdirfd, string newpath, int flags);
    [LibraryImport(Libc, EntryPoint = "renameat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int RenameAt(int olddirfd, string oldpath, int newdirfd, string newpath);
    [LibraryImport(Libc, EntryPoint = "statx", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int StatX(int dirfd, string path, int flags, uint mask, byte* buffer);
    [LibraryImport(Libc, EntryPoint = "flock", SetLastError = true)]
    private static partial int Flock(int fd, int operation);
    [LibraryImport(Libc, EntryPoint = "fsync", SetLastError = true)]
    private static partial int Fsync(int fd);
    [LibraryImport(Libc, EntryPoint = "ftruncate", SetLastError = true)]
    private static partial int Ftruncate(int fd, long length);
    [LibraryImport(Libc, EntryPoint = "posix_fadvise")]
    private static partial int Fadvise(int fd, long offset, long length, int advice);
    [LibraryImport(Libc, EntryPoint = "fgetxattr", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial nint GetXattr(int fd, string name, byte* value, nuint size);
    [LibraryImport(Libc, EntryPoint = "fsetxattr", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int SetXattr(int fd, string name, byte* value, nuint size, int flags);
    [LibraryImport(Libc, EntryPoint = "fdopendir", SetLastError = true)]
    private static partial nint FdOpenDir(int fd);
    [LibraryImport(Libc, EntryPoint = "readdir", SetLastError = true)]
    private static partial nint ReadDir(nint dir);
    [LibraryImport(Libc, EntryPoint = "closedir")]
    private static partial int CloseDir(nint dir);
    [LibraryImport(Libc, EntryPoint = "geteuid")]
    private static partial uint GetEuid();

    internal static int Fd(SafeFileHandle handle) => (int)handle.DangerousGetHandle();

    internal static SafeFileHandle Open(SafeFileHandle? directory, string name, int flags, uint mode = 0)
    {
        int fd;
        do fd = OpenAt(directory is null ? AT_FDCWD : Fd(directory), name, flags | O_CLOEXEC | O_NOCTTY, mode);
        while (fd < 0 && Marshal.GetLastPInvokeError() == EINTR);
        if (fd < 0) throw Error(Marshal.GetLastPInvokeError(), name);
        return new SafeFileHandle(fd, true);
    }

    internal static void MakeDirectory(SafeFileHandle directory, string name, uint mode)
    {
        if (MkdirAt(Fd(directory), name, mode) != 0) throw Error(Marshal.GetLastPInvokeError(), name);
    }

    internal static void Unlink(SafeFileHandle directory, string name, bool isDirectory)
    {
        if (UnlinkAt(Fd(directory), name, isDirectory ? AT_REMOVEDIR : 0) != 0) throw Error(Marshal.GetLastPInvokeError(), name);
    }

    internal static void Link(SafeFileHandle fromDirectory, string fromName, SafeFileHandle toDirectory, string toName)
    {
        if (LinkAt(Fd(fromDirectory), fromName, Fd(toDirectory), toName, 0) != 0) throw Error(Marshal.GetLastPInvokeError(), toName);
    }

    internal static void Rename(SafeFileHandle fromDirectory, string fromName, SafeFileHandle toDirectory, string toName)
    {
        if (RenameAt(Fd(fromDirectory), fromName, Fd(toDirectory), toName) != 0) throw Error(Marshal.GetLastPInvokeError(), toName);
    }

    internal static Stat StatHandle(SafeFileHandle handle) => StatAt(handle, "", AT_EMPTY_PATH)!.Value;

    /// <summary>Returns null when the name does not exist; a symbolic link is described, not followed.</summary>
    internal static Stat? StatChild(SafeFileHandle directory, string name) => StatAt(directory, name, AT_SYMLINK_NOFOLLOW);

    private static unsafe Stat? StatAt(SafeFileHandle handle, string name, int flags)
    {
        var buffer = stackalloc byte[256];
        if (StatX(Fd(handle), name, flags, STATX_BASIC, buffer) != 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            if (errno == ENOENT && name.Length > 0) return null;
            throw Error(errno, name);
        }
        var b = new ReadOnlySpan<byte>(buffer, 256);
        var seconds = BinaryPrimitives.ReadInt64LittleEndian(b[112..]);
        var nanoseconds = BinaryPrimitives.ReadUInt32LittleEndian(b[120..]);
        return new Stat(
            BinaryPrimitives.ReadUInt16LittleEndian(b[28..]),
            BinaryPrimitives.ReadUInt32LittleEndian(b[20..]),
            BinaryPrimitives.ReadUInt32LittleEndian(b[16..]),
            (long)BinaryPrimitives.ReadUInt64LittleEndian(b[40..]),
            BinaryPrimitives.ReadUInt32LittleEndian(b[136..]) + ":" + BinaryPrimitives.ReadUInt32LittleEndian(b[140..]),
            BinaryPrimitives.ReadUInt64LittleEndian(b[32..]).ToString(System.Globalization.CultureInfo.InvariantCulture),
            DateTimeOffset.FromUnixTimeSeconds(seconds).AddTicks(nanoseconds / 100));
    }

    internal static void Truncate(SafeFileHandle handle, long size)
    {
        if (Ftruncate(Fd(handle), size) != 0) throw Error(Marshal.GetLastPInvokeError(), "");
    }

    internal static void Flush(SafeFileHandle handle)
    {
        if (Fsync(Fd(handle)) != 0) throw Error(Marshal.GetLastPInvokeError(), "");
    }

    internal static void FlushDirectory(SafeFileHandle directory)
    {
        using var own = Open(directory, ".", O_RDONLY | O_DIRECTORY);
        Flush(own);
    }

    internal static void AdviseSequential(SafeFileHandle handle) => Fadvise(Fd(handle), 0, 0, FADV_SEQUENTIAL);

    /// <summary>Lists the names of an open directory through a fresh descriptor, so each call starts at the beginning.</summary>
    internal static IEnumerable<string> ReadNames(SafeFileHandle directory)
    {
        using var own = Open(directory, ".", O_RDONLY | O_DIRECTORY);
        var dir = FdOpenDir(Fd(own));
        if (dir == 0) throw Error(Marshal.GetLastPInvokeError(), ".");
        // closedir closes the descriptor, so the handle gives it up.
        own.SetHandleAsInvalid();
        try
        {
            while (true)
            {
                Marshal.SetLastPInvokeError(0);
                var entry = ReadDir(dir);
                if (entry == 0)
                {
                    var errno = Marshal.GetLastPInvokeError();
                    if (errno != 0) throw Error(errno, ".");
                    yield break;
                }
                // struct dirent: d_ino (8), d_off (8), d_reclen (2), d_type (1), then d_name.
                var name = Marshal.PtrToStringUTF8(entry + 19)!;
                if (name is "." or "..") continue;
                yield return name;
            }
        }
        finally { CloseDir(dir); }
    }

    /// <summary>The object must belong to this user and grant nothing to group or others.</summary>
    internal static void RequirePrivate(SafeFileHandle handle)
    {
        var stat = StatHandle(handle);
        if (stat.Uid != GetEuid() || (stat.Mode & 0x3F) != 0)
            throw new FileCommandException("UPLOAD_CLEANUP_BLOCKED", "Upload storage is not private to this user.");
    }

    /// <summary>Waits for the exclusive lock; it is released when the handle closes.</summary>
    internal static void LockUploadRoot(SafeFileHandle handle)
    {
        while (Flock(Fd(handle), LOCK_EX) != 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            if (errno != EINTR) throw Error(errno, "");
        }
    }

    internal static unsafe byte[]? ReadOwnership(SafeFileHandle handle)
    {
        var buffer = new byte[64 * 1024];
        nint read;
        fixed (byte* pointer = buffer) read = GetXattr(Fd(handle), OwnershipAttribute, pointer, (nuint)buffer.Length);
        if (read >= 0) return buffer[..(int)read];
        var errno = Marshal.GetLastPInvokeError();
        if (errno == ENODATA) return null;
        throw errno == ENOTSUP
            ? new FileCommandException("UPLOAD_CLEANUP_BLOCKED", "Upload storage needs a file system with extended attributes.")
            : Error(errno, "");
    }

    internal static unsafe void WriteOwnership(SafeFileHandle handle, byte[] bytes)
    {
        int result;
        fixed (byte* pointer = bytes) result = SetXattr(Fd(handle), OwnershipAttribute, pointer, (nuint)bytes.Length, 0);
        if (result == 0) return;
        var errno = Marshal.GetLastPInvokeError();
        throw errno == ENOTSUP
            ? new FileCommandException("UPLOAD_CLEANUP_BLOCKED", "Upload storage needs a file system with extended attributes.")
            : Error(errno, "");
    }

    internal static Exception Error(int errno, string name) => errno switch
    {
        ENOENT => new FileCommandException("NOT_FOUND", "The path does not exist."),
        ENOTDIR => new FileCommandException("NOT_FOUND", "A path component is not a directory."),
        EACCES or EPERM => new FileCommandException("PERMISSION_DENIED", "The file system denied this operation."),
        EEXIST => new FileCommandException("EXISTS_NO_OVERWRITE", "The target already exists."),
        EISDIR => new FileCommandException("IS_DIRECTORY", "The target is a directory."),
        ELOOP => new FileCommandException("UNSUPPORTED_FILE_TYPE", "Symbolic links are not followed. Use the real path."),
        ENAMETOOLONG => new FileCommandException("INVALID_PARAMS", "The path or name is too long."),
        _ => new IOException(Marshal.GetPInvokeErrorMessage(errno) + (name.Length > 0 ? ": " + name : "")),
    };
}
