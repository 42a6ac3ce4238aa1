using Microsoft.Win32.SafeHandles;
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.FileWorker;

/// <summary>
/// One opened file or directory. Device and inode are fixed when it is opened; size, links and
/// times are read from the handle on each use. The parent handle is kept alive for Delete and
/// Commit, which act on the name only after checking it still names this object.
/// </summary>
internal sealed class NativeEntry : IDisposable
{
    private SafeFileHandle? parent;
    private string name;
    private bool deleteOnClose;
    private bool disposed;

    internal NativeEntry(SafeFileHandle handle, string path, SafeFileHandle? parent, string name, bool deleteOnClose = false)
    {
        Native.Stat stat;
        try { stat = Native.StatHandle(handle); }
        catch { handle.Dispose(); throw; }
        Handle = handle;
        Path = path;
        Device = stat.Device;
        Inode = stat.Inode;
        IsDirectory = stat.Kind == Native.S_IFDIR;
        this.name = name;
        this.deleteOnClose = deleteOnClose;
        Retain(parent);
    }

    internal SafeFileHandle Handle { get; }
    internal string Path { get; private set; }
    internal string Device { get; }
    internal string Inode { get; }
    internal bool IsDirectory { get; }
    internal long Size => Native.StatHandle(Handle).Size;
    internal long Links => Native.StatHandle(Handle).Links;
    internal DateTimeOffset Modified => Native.StatHandle(Handle).Modified;
    internal FileBinding Binding => new("existing", Device, Inode);

    internal void Match(FileBinding? expected)
    {
        if (expected is null) return;
        expected.Validate();
        if (expected != Binding)
            throw new FileCommandException("CANONICAL_PATH_CHANGED", "The authorized file identity changed.");
    }

    internal int Read(Span<byte> buffer, long offset) => RandomAccess.Read(Handle, buffer, offset);

    internal void Write(byte[] bytes, long offset) => RandomAccess.Write(Handle, bytes, offset);

    /// <summary>Cuts the file to its final size and flushes it to disk.</summary>
    internal void Finish(long size)
    {
        Native.Truncate(Handle, size);
        Native.Flush(Handle);
    }

    internal void CancelKernelDeleteOnClose() => deleteOnClose = false;

    internal void Delete()
    {
        RequireSameName();
        Native.Unlink(parent!, name, IsDirectory);
        deleteOnClose = false;
    }

    /// <summary>
    /// Moves this entry to parent/name. With noReplace an existing target fails with
    /// EXISTS_NO_OVERWRITE instead of being replaced.
    /// </summary>
    internal void Commit(NativeEntry target, string targetName, bool noReplace, bool flush)
    {
        RetainedFileSystem.ValidateName(targetName);
        RequireSameName();
        if (flush) Native.Flush(Handle);
        if (noReplace)
        {
            Native.Link(parent!, name, target.Handle, targetName);
            Native.Unlink(parent!, name, false);
        }
        else Native.Rename(parent!, name, target.Handle, targetName);
        deleteOnClose = false;
        parent!.DangerousRelease();
        parent = null;
        Retain(target.Handle);
        name = targetName;
        Path = System.IO.Path.Combine(target.Path, targetName);
        if (flush) Native.FlushDirectory(target.Handle);
    }

    private void Retain(SafeFileHandle? handle)
    {
        if (handle is null) return;
        var added = false;
        handle.DangerousAddRef(ref added);
        parent = handle;
    }

    private void RequireSameName()
    {
        if (parent is null) throw new FileCommandException("PERMISSION_DENIED", "The file-system root cannot be changed.");
        var current = Native.StatChild(parent, name);
        if (current is not { } stat || stat.Device != Device || stat.Inode != Inode)
            throw new FileCommandException("CANONICAL_PATH_CHANGED", "The entry was replaced after it was opened.");
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            if (deleteOnClose) { deleteOnClose = false; RequireSameName(); Native.Unlink(parent!, name, IsDirectory); }
        }
        catch (Exception ex) when (ex is IOException or FileCommandException) { }
        finally
        {
            Handle.Dispose();
            parent?.DangerousRelease();
            parent = null;
        }
    }
}
