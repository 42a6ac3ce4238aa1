/*
 * Keeps uploaded payloads in per-upload directories under a private upload root, and deletes
 * expired or unfinished ones (Windows only). Execute opens or creates the root, compares it with
 * the remembered root identity, takes the lock, and then calls Scan. Scan checks every entry's
 * ownership record by device and inode, deletes uploads that are not retained or have expired, and
 * returns the size and expiry of each remaining upload. For an Upload, the quota is checked
 * against those remaining uploads. A new directory and payload are then created, and the ownership
 * record is saved at each step, so a later Scan can recognise and reclaim an interrupted upload.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.FileWorker;

[SupportedOSPlatform("windows")]
internal sealed class UploadStore(
    RetainedFileSystem fs,
    FileWorkerAdmission admission,
    CancellationToken stop)
{
    /// <summary>
    /// Legacy per-directory record read by MigrateLegacy; its directory and file device/inode pairs
    /// must match the objects actually opened.
    /// </summary>
    private sealed record Manifest(string DirectoryDevice, string DirectoryInode, string FileName, string FileDevice, string FileInode, DateTimeOffset Expires);
    /// <summary>
    /// The root identity record, consulted only when the root itself carries no ownership record.
    /// </summary>
    private const string RootMarker = ".selvavia-root.json";
    private const string LockName = ".selvavia-lock";
    /// <summary>
    /// Name of the legacy marker file; SanitizeName renames any payload that would collide with it.
    /// </summary>
    private const string ManifestName = ".selvavia-upload.json";
    /// <summary>
    /// Every upload directory is this prefix plus a GUID in "N" format (32 hex digits); Scan blocks
    /// cleanup on any other name.
    /// </summary>
    private const string Prefix = "selvavia-terminal-upload-";

    internal FileOperationResult Execute(FileCommandRequest request)
    {
        var path = RetainedFileSystem.ValidatePath(admission.UploadRoot);
        fs.Demand(path, true);
        using var root = OpenRoot(path, request.Operation == FileOperation.Upload);
        Native.RequirePrivate(root.Handle);
        var currentIdentity = new UploadRootIdentity(root.Path, root.Device, root.Inode);
        // A remembered root whose path, device or inode differs from the opened one is refused
        // rather than adopted.
        if (admission.ExpectedUploadRoot is { } expected && expected != currentIdentity)
            throw new FileCommandException("CANONICAL_PATH_CHANGED", "The remembered upload root has been replaced. Cleanup is blocked.");
        using var lockHandle = AcquireLock(root);
        var now = DateTimeOffset.UtcNow;
        // Scan runs while the lock handle is held and both reaps and measures, so the quota below
        // counts only uploads that survived cleanup.
        var entries = Scan(root, now);
        var bytes = request.Operation == FileOperation.Upload
            ? StrictFileBase64.Decode(request.ContentBase64, true) : null;
        // Operations other than Upload stop here, after reaping.
        if (bytes is null)
            return FileWorkerEngine.Ok(new { reaped = true }, State(currentIdentity, entries));
        // The new bytes are counted before anything is created; e.g. 10 MiB already retained plus
        // a 5 MiB upload is checked as 15 MiB against RetainedBytes.
        if (entries.Count >= FileLimits.RetainedDirectories ||
            entries.Sum(x => x.Size) + bytes.Length > FileLimits.RetainedBytes)
            throw new FileCommandException("UPLOAD_QUOTA", "Upload storage is full (64 directories or 256 MiB). Wait for expiry or restore cleanup access.");
        var filename = SanitizeName(request.Name);
        stop.ThrowIfCancellationRequested();
        var directoryName = Prefix + Guid.NewGuid().ToString("N");
        // A pending record naming the intended payload is passed into the directory's creation and
        // then bound and saved, so the directory carries a record before the payload exists.
        var pending = UploadOwnership.Creating(root, directoryName, "upload", filename);
        using var directory = fs.OpenChild(root, directoryName, false, true, true, true, false, true, false, false, false, false, false, true, pending.Bytes());
        var directoryOwnership = pending.Bind(directory);
        directoryOwnership.Save(directory);
        using var file = fs.OpenChild(directory, filename, false, true, true, false, false, true, false, false, false, true);
        var expiry = now + FileLimits.Retention;
        // File identity and expiry are recorded before any byte is written, while the state is
        // still not "retained", so a Scan after an interruption here matches the file and deletes
        // it.
        directoryOwnership = directoryOwnership with { FileDevice = file.Device, FileInode = file.Inode, Expires = expiry };
        directoryOwnership.Save(directory);
        file.CancelKernelDeleteOnClose();
        stop.ThrowIfCancellationRequested();
        file.Write(bytes, 0);
        file.Finish(bytes.Length);
        (directoryOwnership with { State = "retained" }).Save(directory);
        // The new upload is added so the returned retention state includes it.
        entries.Add((bytes.Length, expiry));
        return FileWorkerEngine.Ok(new { path = file.Path, size = bytes.Length }, State(currentIdentity, entries));
    }

    /// <summary>
    /// An existing root must be a private directory with a valid record or marker; a missing root
    /// is created only when create is true and no root was remembered.
    /// </summary>
    private NativeEntry OpenRoot(string path, bool create)
    {
        var target = fs.ResolveWrite(path, false);
        if (target.Existing is not null)
        {
            var root = fs.OpenChild(target.Anchor, target.Name, false, false, false, false, false, false, false, false, false, false, false, true);
            if (!root.IsDirectory)
            {
                root.Dispose();
                throw new FileCommandException("PERMISSION_DENIED", "The upload root is not a directory.");
            }
            try
            {
                Native.RequirePrivate(root.Handle);
                var owner = UploadOwnership.Read(root);
                // A root without an ownership record must have a private marker whose identity
                // matches the root's path, device and inode.
                if (owner is null)
                {
                    using var marker = fs.OpenChild(root, RootMarker, true);
                    Native.RequirePrivate(marker.Handle);
                    if (ReadJson<UploadRootIdentity>(marker) != new UploadRootIdentity(root.Path, root.Device, root.Inode))
                        throw new FileCommandException("CANONICAL_PATH_CHANGED", "Upload root ownership does not match its retained identity.");
                }
                else
                {
                    owner.Match(target.Anchor, root, "root");
                    // An unbound record means root creation was interrupted; binding is completed
                    // only when no root was remembered and the root holds no entries.
                    if (owner.Device is null)
                    {
                        if (admission.ExpectedUploadRoot is not null || fs.Names(root, 1).Any())
                            throw UploadOwnership.Blocked("An interrupted root contains unowned entries.");
                        (owner.Bind(root) with { State = "retained" }).Save(root);
                    }
                }
                return root;
            }
            catch { root.Dispose(); throw; }
        }
        // Refusing here keeps a vanished remembered root from being silently replaced by a new
        // directory.
        if (!create || admission.ExpectedUploadRoot is not null)
            throw new FileCommandException("NOT_FOUND", "The remembered upload root is unavailable. No replacement was created.");
        var pending = UploadOwnership.Creating(target.Anchor, target.Name, "root", null);
        var directory = fs.OpenChild(target.Anchor, target.Name, false, true, true, true, false, true, false, false, false, false, false, true, pending.Bytes());
        try { (pending.Bind(directory) with { State = "retained" }).Save(directory); return directory; }
        catch { directory.Dispose(); throw; }
    }

    /// <summary>
    /// Tries to create the lock file and, if it already exists, opens the existing one. On failure
    /// the handle is disposed; otherwise the caller's using releases it.
    /// </summary>
    private NativeEntry AcquireLock(NativeEntry root)
    {
        NativeEntry entry;
        try { entry = fs.OpenChild(root, LockName, false, true, true, false, false, true); }
        catch (FileCommandException caught) when (caught.Code == "EXISTS_NO_OVERWRITE")
        { entry = fs.OpenChild(root, LockName, false, true); }
        try { Native.RequirePrivate(entry.Handle); Native.LockUploadRoot(entry.Handle); return entry; }
        catch { entry.Dispose(); throw; }
    }

    private List<(long Size, DateTimeOffset Expires)> Scan(NativeEntry root, DateTimeOffset now)
    {
        var result = new List<(long, DateTimeOffset)>();
        foreach (var name in fs.Names(root, 66))
        {
            stop.ThrowIfCancellationRequested();
            // && binds tighter than ||: the lock file is always skipped, and the root marker only
            // when the root has no ownership record.
            if (name == LockName || name == RootMarker && UploadOwnership.Read(root) is null) continue;
            if (!name.StartsWith(Prefix, StringComparison.Ordinal) ||
                !Guid.TryParseExact(name[Prefix.Length..], "N", out _))
                throw new FileCommandException("UPLOAD_CLEANUP_BLOCKED", "Upload storage contains an unrecognized entry. Manual review is required.");
            using var directory = fs.OpenChild(root, name, false, false, false, false, false, false, false, false, true, false, false, true);
            if (!directory.IsDirectory) throw new FileCommandException("UPLOAD_CLEANUP_BLOCKED", "An upload directory was replaced.");
            Native.RequirePrivate(directory.Handle);
            // A directory with no ownership record is converted from its legacy manifest, or
            // blocks cleanup if that fails.
            var owner = UploadOwnership.Read(directory) ?? MigrateLegacy(root, directory);
            owner.Match(root, directory, "upload");
            if (owner.FileName is null) throw UploadOwnership.Blocked("An upload ownership record has no payload name.");
            RetainedFileSystem.ValidateName(owner.FileName);
            // Blocks if the payload name equals the manifest name, if only one of file device and
            // inode is set, or if a retained record lacks an expiry or file identity.
            if (owner.FileName.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
                (owner.FileDevice is null) != (owner.FileInode is null) ||
                (owner.State == "retained" && (owner.Expires is null || owner.FileDevice is null)))
                throw UploadOwnership.Blocked("An upload ownership record is incomplete.");
            var names = fs.Names(directory, 2).ToArray();
            // A directory may hold only its payload, plus the manifest when the record came from a
            // legacy migration.
            if (names.Any(n => n != owner.FileName && (n != ManifestName || owner.LegacyMarkerDevice is null)))
                throw UploadOwnership.Blocked("Upload storage contains unowned files.");
            // A missing payload is allowed only for non-retained records, and a missing legacy
            // marker only during "deleting", because those are the states an interruption can
            // leave behind.
            using var file = OpenOwned(directory, owner.FileName, owner.FileDevice, owner.FileInode, owner.State != "retained");
            using var legacyMarker = owner.LegacyMarkerDevice is null
                ? null : OpenOwned(directory, ManifestName, owner.LegacyMarkerDevice, owner.LegacyMarkerInode, owner.State == "deleting");
            // An unbound directory record must have an empty directory.
            if (owner.Device is null && names.Length != 0) throw UploadOwnership.Blocked("An interrupted directory contains unbound objects.");
            // Saving "deleting" first lets an interrupted deletion resume on the next Scan. The
            // directory is then reopened by name and matched to the verified binding before its
            // children and the directory itself are deleted.
            if (owner.State != "retained" || owner.Expires <= now)
            {
                (owner.Bind(directory) with { State = "deleting" }).Save(directory);
                using var current = fs.OpenChild(root, name, false, false, false, false, false, false, true);
                current.Match(directory.Binding);
                Native.RequirePrivate(current.Handle);
                DeleteOwned(current, file); DeleteOwned(current, legacyMarker);
                if (fs.Names(current, 1).Any()) throw UploadOwnership.Blocked("An upload acquired unowned entries during cleanup.");
                current.Delete();
                continue;
            }
            // Retained records open their payload with missingAllowed false, so file is non-null
            // here.
            result.Add((file!.Size, owner.Expires!.Value));
        }
        return result;
    }

    /// <summary>
    /// Returns null only for a missing entry when missingAllowed is set. Otherwise the entry must
    /// be private, not a directory, have one link and match the recorded device and inode, or its
    /// handle is disposed and cleanup is blocked.
    /// </summary>
    private NativeEntry? OpenOwned(NativeEntry directory, string name, string? device, string? inode, bool missingAllowed)
    {
        NativeEntry entry;
        try { entry = fs.OpenChild(directory, name, false, false, false, false, false, false, false, false, true); }
        catch (FileCommandException caught) when (caught.Code == "NOT_FOUND" & missingAllowed) { return null; }
        try
        {
            Native.RequirePrivate(entry.Handle);
            if (device is null || inode is null || entry.IsDirectory || entry.Links != 1 || entry.Device != device || entry.Inode != inode)
                throw UploadOwnership.Blocked("A retained upload was replaced or linked.");
            return entry;
        }
        catch { entry.Dispose(); throw; }
    }

    /// <summary>
    /// Reopens the entry by name, requires it to match the handle verified earlier and still have
    /// one link, deletes it, then disposes the earlier handle.
    /// </summary>
    private void DeleteOwned(NativeEntry directory, NativeEntry? entry)
    {
        if (entry is null) return;
        using var current = fs.OpenChild(directory, Path.GetFileName(entry.Path), false, false, false, false, false, false, true);
        current.Match(entry.Binding);
        Native.RequirePrivate(current.Handle);
        if (current.Links != 1) throw UploadOwnership.Blocked("An expired upload gained a hard link.");
        current.Delete();
        entry.Dispose();
    }

    /// <summary>
    /// Accepts a legacy manifest only if it names this directory's identity and the directory holds
    /// exactly two entries. The new retained record stores the marker's identity so later scans
    /// accept the manifest file.
    /// </summary>
    private UploadOwnership MigrateLegacy(NativeEntry root, NativeEntry directory)
    {
        using var marker = fs.OpenChild(directory, ManifestName, true, false, false, false, false, false, false, false, true);
        Native.RequirePrivate(marker.Handle);
        var legacy = ReadJson<Manifest>(marker);
        RetainedFileSystem.ValidateName(legacy.FileName);
        if (legacy.DirectoryDevice != directory.Device || legacy.DirectoryInode != directory.Inode)
            throw UploadOwnership.Blocked("A legacy upload directory was replaced.");
        if (legacy.FileName.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
            fs.Names(directory, 2).Count() != 2)
            throw UploadOwnership.Blocked("A legacy upload contains unowned entries.");
        using var payload = OpenOwned(directory, legacy.FileName, legacy.FileDevice, legacy.FileInode, false);
        var owner = UploadOwnership.Creating(root, Path.GetFileName(directory.Path), "upload", legacy.FileName).Bind(directory) with {
            FileDevice = legacy.FileDevice, FileInode = legacy.FileInode, Expires = legacy.Expires,
            State = "retained", LegacyMarkerDevice = marker.Device, LegacyMarkerInode = marker.Inode
        };
        owner.Save(directory);
        return owner;
    }

    /// <summary>
    /// Earliest expiry is null when no uploads remain.
    /// </summary>
    private static UploadRetentionState State(UploadRootIdentity root, List<(long Size, DateTimeOffset Expires)> files) =>
        new(root, files.Count, files.Sum(f => f.Size), files.Count > 0 ? files.Min(f => f.Expires) : null);

    /// <summary>
    /// Keeps the last path segment, replaces control and reserved characters with "_", and caps the
    /// result at 180 UTF-8 bytes without splitting a character. For example "C:\docs\a:b?.txt"
    /// becomes "a_b_.txt". An empty or dot-only result becomes "upload"; a name ValidateName
    /// rejects is retried once with a "_" prefix.
    /// </summary>
    internal static string SanitizeName(string value)
    {
        var name = value.Replace('\\', '/').Split('/').LastOrDefault() ?? "";
        var sb = new StringBuilder();
        foreach (var rune in name.EnumerateRunes())
        {
            var text = rune.ToString();
            if (rune.Value < 32 || "<>:\"/\\|?*!%".Contains(text, StringComparison.Ordinal)) text = "_";
            if (Encoding.UTF8.GetByteCount(sb.ToString()) + Encoding.UTF8.GetByteCount(text) > 180) break;
            sb.Append(text);
        }
        name = sb.ToString().Trim().TrimEnd('.');
        if (name.Length == 0 || name == "." || name == "..") name = "upload";
        try { RetainedFileSystem.ValidateName(name); }
        catch (FileCommandException) { name = "_" + name; RetainedFileSystem.ValidateName(name); }
        return name.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ? "upload-" + name : name;
    }

    /// <summary>
    /// Bounds the size at 2 MiB and reads until the buffer is full, treating a zero-length read as
    /// truncation. Invalid or null JSON blocks cleanup.
    /// </summary>
    private static T ReadJson<T>(NativeEntry file)
    {
        if (file.Size is < 0 or > 2 * 1024 * 1024)
            throw new FileCommandException("UPLOAD_CLEANUP_BLOCKED", "Upload ownership metadata exceeds its bound.");
        var bytes = new byte[(int)file.Size];
        var offset = 0;
        while (offset < bytes.Length)
        {
            var chunk = file.Read(bytes.AsSpan(offset), offset);
            if (chunk == 0) throw new IOException("Upload ownership metadata was truncated.");
            offset += chunk;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, FileJson.Options)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new FileCommandException("UPLOAD_CLEANUP_BLOCKED", "Upload ownership metadata is invalid.");
        }
    }
}
/// <summary>
/// StdioWorkerMessages implements this with Listen and Message frames; its Receive throws unless
/// the next frame is a Message.
/// </summary>
internal interface IWorkerMessages
{
    void Listen();
    byte[] Receive();
    void Send(ReadOnlySpan<byte> message);
}
