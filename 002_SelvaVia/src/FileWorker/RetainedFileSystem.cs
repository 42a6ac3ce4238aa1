using System.Text;
using Microsoft.Win32.SafeHandles;
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.FileWorker;

/// <summary>
/// Opens paths one component at a time from the root, never following a symbolic link, so the
/// object used is the object checked. Entries it hands out inside write targets are retained and
/// closed when the file system is disposed.
/// </summary>
internal sealed class RetainedFileSystem(FileWorkerAdmission admission) : IDisposable
{
    private readonly List<NativeEntry> retained = [];

    internal sealed record DirectoryEntry(string Name, bool IsDirectory, long Size, DateTimeOffset Modified, bool Unsupported);

    /// <summary>
    /// Anchor is the deepest existing directory on the way to the target; Missing lists the
    /// directories between it and the target that MaterializeParents creates.
    /// </summary>
    internal sealed class WriteTarget(NativeEntry anchor, string name, string path, NativeEntry? existing, string[] missing)
    {
        internal NativeEntry Anchor { get; } = anchor;
        internal string Name { get; } = name;
        internal string Path { get; } = path;
        internal NativeEntry? Existing { get; } = existing;
        internal string[] Missing { get; } = missing;
        internal FileBinding Binding => new("write", AnchorPath: Anchor.Path, AnchorDevice: Anchor.Device,
            AnchorInode: Anchor.Inode, TargetDevice: Existing?.Device, TargetInode: Existing?.Inode);

        internal void Match(FileBinding? expected)
        {
            if (expected is null) return;
            expected.Validate();
            if (expected != Binding)
                throw new FileCommandException("CANONICAL_PATH_CHANGED", "The authorized write target changed.");
        }
    }

    /// <summary>Returns the absolute, normalized form of path; relative or malformed paths are refused.</summary>
    internal static string ValidatePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Contains('\0') || !System.IO.Path.IsPathFullyQualified(path))
            throw new FileCommandException("INVALID_PARAMS", "The path must be absolute.");
        var full = System.IO.Path.GetFullPath(path);
        if (full.Length > 1) full = full.TrimEnd('/');
        foreach (var part in Parts(full)) ValidateName(part);
        return full;
    }

    internal static void ValidateName(string name)
    {
        if (string.IsNullOrEmpty(name) || name is "." or ".." || name.Contains('/') || name.Contains('\0') ||
            Encoding.UTF8.GetByteCount(name) > 255)
            throw new FileCommandException("INVALID_PARAMS", "The name is not a valid file name.");
    }

    /// <summary>Host mode has no data-access policy; sandbox mode checks the admitted folders.</summary>
    internal void Demand(string path, bool write) => admission.DataAccess?.Demand(path, write);

    internal NativeEntry Open(string path, bool read, bool write)
    {
        var full = ValidatePath(path);
        Demand(full, write);
        var parts = Parts(full);
        if (parts.Length == 0) return OpenRoot();
        using var parent = Walk(parts[..^1], false, out _);
        return OpenChild(parent, parts[^1], read, write);
    }

    /// <summary>
    /// Opens or creates one child. The flags are the access wanted (read, write), creation
    /// (create, directory, truncate, privateMode), delete, append, denyDelete (no effect here:
    /// names are checked again before a delete), deleteOnClose, sequential, and ownership (the
    /// ownership record is read or written).
    /// </summary>
    internal NativeEntry OpenChild(NativeEntry parent, string name, bool read = false, bool write = false,
        bool create = false, bool directory = false, bool truncate = false, bool privateMode = false,
        bool delete = false, bool append = false, bool denyDelete = false, bool deleteOnClose = false,
        bool sequential = false, bool ownership = false, byte[]? initialOwnership = null)
    {
        ValidateName(name);
        Demand(System.IO.Path.Combine(parent.Path, name), write || create || delete);
        return OpenUnchecked(parent, name, read, write, create, directory, truncate, privateMode, append,
            deleteOnClose, sequential, ownership, initialOwnership);
    }

    /// <summary>Ancestors on the way to a demanded path are opened without their own demand.</summary>
    private static NativeEntry OpenUnchecked(NativeEntry parent, string name, bool read = false, bool write = false,
        bool create = false, bool directory = false, bool truncate = false, bool privateMode = false,
        bool append = false, bool deleteOnClose = false, bool sequential = false, bool ownership = false,
        byte[]? initialOwnership = null)
    {
        var path = System.IO.Path.Combine(parent.Path, name);
        if (create && directory)
        {
            Native.MakeDirectory(parent.Handle, name, privateMode ? 0x1C0u : 0x1FFu);
            var created = new NativeEntry(Native.Open(parent.Handle, name, Native.O_RDONLY | Native.O_DIRECTORY | Native.O_NOFOLLOW),
                path, parent.Handle, name, deleteOnClose);
            try { if (initialOwnership is not null) Native.WriteOwnership(created.Handle, initialOwnership); return created; }
            catch { created.Dispose(); throw; }
        }
        var flags = Native.O_NOFOLLOW | Native.O_NONBLOCK;
        if (create) flags |= Native.O_CREAT | Native.O_EXCL | Native.O_RDWR;
        else
        {
            // The kind is checked before opening, so a device or pipe is never opened.
            var stat = Native.StatChild(parent.Handle, name) ?? throw Native.Error(Native.ENOENT, name);
            RequireSupported(stat.Kind);
            var isDirectory = stat.Kind == Native.S_IFDIR;
            flags |= isDirectory ? Native.O_DIRECTORY | (read || ownership ? Native.O_RDONLY : Native.O_PATH)
                : write ? Native.O_RDWR : read || ownership ? Native.O_RDONLY : Native.O_PATH;
        }
        if (truncate) flags |= Native.O_TRUNC;
        if (append) flags |= Native.O_APPEND;
        var entry = new NativeEntry(Native.Open(parent.Handle, name, flags, privateMode ? 0x180u : 0x1B6u),
            path, parent.Handle, name, deleteOnClose);
        try
        {
            RequireSupported(Native.StatHandle(entry.Handle).Kind);
            if (initialOwnership is not null) Native.WriteOwnership(entry.Handle, initialOwnership);
            if (sequential) Native.AdviseSequential(entry.Handle);
            return entry;
        }
        catch { entry.Dispose(); throw; }
    }

    internal WriteTarget ResolveWrite(string path, bool createParents)
    {
        var full = ValidatePath(path);
        Demand(full, true);
        var parts = Parts(full);
        if (parts.Length == 0) throw new FileCommandException("IS_DIRECTORY", "The file-system root cannot be written.");
        var anchor = Walk(parts[..^1], createParents, out var missing);
        Keep(anchor);
        NativeEntry? existing = null;
        if (missing.Length == 0 && Native.StatChild(anchor.Handle, parts[^1]) is not null)
            existing = Keep(OpenChild(anchor, parts[^1]));
        return new WriteTarget(anchor, parts[^1], full, existing, missing);
    }

    /// <summary>Creates the missing directories under the anchor and returns the target's parent.</summary>
    internal NativeEntry MaterializeParents(WriteTarget target)
    {
        var current = target.Anchor;
        foreach (var name in target.Missing)
        {
            NativeEntry next;
            try { next = OpenChild(current, name, create: true, directory: true); }
            catch (FileCommandException ex) when (ex.Code == "EXISTS_NO_OVERWRITE") { next = OpenChild(current, name); }
            if (!Keep(next).IsDirectory) throw new FileCommandException("NOT_FOUND", "A parent path is not a directory.");
            current = next;
        }
        return current;
    }

    /// <summary>A hidden file beside the target, deleted on close unless it is committed.</summary>
    internal NativeEntry CreateStage(NativeEntry anchor) =>
        OpenChild(anchor, ".selvavia-stage-" + Guid.NewGuid().ToString("N"), false, true, true, deleteOnClose: true);

    internal IEnumerable<string> Names(NativeEntry directory, int limit)
    {
        var count = 0;
        foreach (var name in Native.ReadNames(directory.Handle))
        {
            if (++count > limit) throw new FileCommandException("TREE_TOO_LARGE", "The directory has more entries than this operation allows.");
            yield return name;
        }
    }

    /// <summary>Reads at most limit entries; symbolic links and special files are marked unsupported.</summary>
    internal IEnumerable<DirectoryEntry> Enumerate(NativeEntry directory, int limit)
    {
        var count = 0;
        foreach (var name in Native.ReadNames(directory.Handle))
        {
            if (count == limit) yield break;
            if (Native.StatChild(directory.Handle, name) is not { } stat) continue;
            count++;
            yield return new DirectoryEntry(name, stat.Kind == Native.S_IFDIR, stat.Size, stat.Modified,
                stat.Kind is not (Native.S_IFDIR or Native.S_IFREG));
        }
    }

    private NativeEntry Walk(string[] parts, bool createParents, out string[] missing)
    {
        missing = [];
        var current = OpenRoot();
        for (var i = 0; i < parts.Length; i++)
        {
            try
            {
                if (Native.StatChild(current.Handle, parts[i]) is null && createParents)
                {
                    missing = parts[i..];
                    return current;
                }
                var next = OpenUnchecked(current, parts[i]);
                if (!next.IsDirectory) { next.Dispose(); throw Native.Error(Native.ENOTDIR, parts[i]); }
                current.Dispose();
                current = next;
            }
            catch { current.Dispose(); throw; }
        }
        return current;
    }

    private static NativeEntry OpenRoot() => new(Native.Open(null, "/", Native.O_PATH | Native.O_DIRECTORY), "/", null, "");

    private static void RequireSupported(int kind)
    {
        if (kind == Native.S_IFLNK)
            throw new FileCommandException("UNSUPPORTED_FILE_TYPE", "Symbolic links are not followed. Use the real path.");
        if (kind is not (Native.S_IFDIR or Native.S_IFREG))
            throw new FileCommandException("UNSUPPORTED_FILE_TYPE", "Only regular files and directories are supported.");
    }

    private static string[] Parts(string full) => full.Split('/', StringSplitOptions.RemoveEmptyEntries);

    private NativeEntry Keep(NativeEntry entry)
    {
        retained.Add(entry);
        return entry;
    }

    public void Dispose()
    {
        foreach (var entry in retained) entry.Dispose();
        retained.Clear();
    }
}
