/*
 * Runs one admitted file command on Windows and returns its outcome as a JSON result, mapping
 * command, access, IO and not-supported exceptions to failure results. Execute validates the
 * admission, caps MaxBytes to the transfer budget and opens a RetainedFileSystem. It then either
 * hands the request to UploadStore or Write, or opens the target entry, checks its canonical path,
 * binding and optional rootPath, and routes it to Stat, Fetch, List, ListDirectories or Archive.
 * Binary fetch and file.create stream bytes through IWorkerMessages frames paced by "start" and
 * "ack" messages. Directory results are charged against FileLimits.MetadataBytes entry by entry,
 * and then as a whole.
 */
using System.Security.Cryptography;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using SelvaVia.Shared.FileTransfer;
using SelvaVia.Shared.Mxc;

namespace SelvaVia.FileWorker;

/// <summary>
/// Has no fields; each Execute call builds and disposes its own RetainedFileSystem, so no state
/// carries from one command to the next.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class FileWorkerEngine
{
    internal FileOperationResult Execute(FileWorkerAdmission admission, FileCommandRequest request,
        IWorkerMessages? messages = null, CancellationToken cancellationToken = default)
    {
        // Only the four exception kinds caught below become Failure results;
        // OperationCanceledException from the cancellation checks, and any other exception, leave
        // Execute to the caller.
        try
        {
            admission.Validate();
            // A null ExpectedOperation places no limit on the operation; otherwise the request
            // must name exactly the admitted one.
            if (admission.ExpectedOperation is { } expected && expected != request.Operation)
                throw new FileCommandException("PERMISSION_DENIED", "The file command differs from its admitted operation.");
            if (request.FollowSymlinks) {
                throw new FileCommandException("UNSUPPORTED_FILE_TYPE", "followSymlinks is not supported. Use an ordinary local Windows path.");
            }
            // The reassigned request carries the clamped MaxBytes, so every handler below reads
            // the budgeted limit rather than the caller's value.
            request = ApplyTransferBudget(admission, request);
            using var fs = new RetainedFileSystem(admission);
            cancellationToken.ThrowIfCancellationRequested();
            // Upload and ReapUploads return here before any path is opened, so the canonical-path,
            // binding and rootPath checks below do not apply to them.
            if (request.Operation is FileOperation.Upload or FileOperation.ReapUploads) return new UploadStore(fs, admission, cancellationToken).Execute(request);
            if (request.Operation is FileOperation.Create or FileOperation.Write) return Write(fs, request, messages, cancellationToken);
            // Only ListDirectories falls back to the admission's home directory when no path is
            // given; other operations pass Path through unchanged.
            var target = request.Operation == FileOperation.ListDirectories && string.IsNullOrEmpty(request.Path)
                ? admission.Home : request.Path;
            // The opened entry serves every handler in the switch and is disposed when the try
            // block ends.
            using var entry = fs.Open(target, request.Operation is FileOperation.Fetch or FileOperation.Archive, false);
            CheckCanonical(request, entry.Path);
            entry.Match(request.ExpectedBinding);
            // The root is opened only for this check and disposed at once; a root that is a file,
            // or a target outside it, gives PERMISSION_DENIED.
            if (request.RootPath is not null)
                using (var root = fs.Open(request.RootPath, false, false))
                    if (!root.IsDirectory || !SandboxPathRules.Within(entry.Path, root.Path))
                        throw new FileCommandException("PERMISSION_DENIED", "The target is outside rootPath.");
            // Upload, ReapUploads, Create and Write never reach this switch; any other operation
            // not listed falls to INVALID_PARAMS.
            return request.Operation switch
            {
                FileOperation.Stat => Ok(new { ok = true, path = entry.Path, type = entry.IsDirectory ? "directory" : "file",
                    size = entry.Size, mtimeMs = entry.Modified.ToUnixTimeMilliseconds(), binding = entry.Binding,
                    preflightOnly = request.PreflightOnly ? (bool?)true : null }),
                FileOperation.Fetch => Fetch(entry, request, messages, cancellationToken),
                FileOperation.List => List(fs, entry, request, cancellationToken),
                FileOperation.ListDirectories => ListDirectories(fs, entry, admission.Home, cancellationToken),
                FileOperation.Archive => Archive(fs, entry, request, admission.TransferBytes, cancellationToken),
                _ => throw new FileCommandException("INVALID_PARAMS", "Unsupported file operation."),
            };
        }
        catch (FileCommandException ex) { return Failure(ex.Code, ex.Message, ex.InvalidRequest); }
        catch (UnauthorizedAccessException) { return Failure("PERMISSION_DENIED", "Windows denied this file operation."); }
        catch (IOException ex) { return Failure("IO_ERROR", ex.Message); }
        catch (NotSupportedException ex) { return Failure("UNSUPPORTED_FILE_TYPE", ex.Message); }
    }

    /// <summary>
    /// The condition parses as (Create with SizeBytes over budget) or (inline base64 whose
    /// StrictFileBase64.Inspect value exceeds budget), since &amp;&amp; binds tighter than ||.
    /// </summary>
    private static FileCommandRequest ApplyTransferBudget(FileWorkerAdmission admission, FileCommandRequest request)
    {
        long budget = admission.TransferBytes;
        if (request.Operation == FileOperation.Create && request.SizeBytes > budget ||
            request.ContentBase64 is not null &&
                StrictFileBase64.Inspect(request.ContentBase64, FileLimits.UnaryBytes,
                    request.Operation == FileOperation.Upload) > budget)
            throw new FileCommandException("FILE_TOO_LARGE", "The transfer exceeds the committed Sandbox byte budget.");
        // Returns a copy with MaxBytes lowered to the budget; for example MaxBytes 10 MiB with a 4
        // MiB budget becomes 4 MiB, while 1 MiB stays 1 MiB.
        return request with { MaxBytes = Math.Min(request.MaxBytes, budget) };
    }

    /// <summary>
    /// Reads the whole file, either into memory for an inline base64 result or chunk by chunk over
    /// framed messages, hashing every byte read.
    /// </summary>
    private static FileOperationResult Fetch(NativeEntry file, FileCommandRequest request, IWorkerMessages? messages,
        CancellationToken stop)
    {
        if (file.IsDirectory) throw new FileCommandException("IS_DIRECTORY", "The fetch target is a directory.");
        // Checked against the size reported at open; the loop repeats the check because the file
        // can grow while it is read.
        if (file.Size > request.MaxBytes) throw new FileCommandException("FILE_TOO_LARGE", "The file exceeds maxBytes.");
        if (request.PreflightOnly) return Ok(new { ok = true, path = file.Path, size = file.Size, mimeType = "",
            base64 = "", sha256 = "", preflightOnly = true, binding = file.Binding });
        // Binary transport needs a message channel and an ExpectedBinding of kind "existing";
        // without both the request is rejected before any byte is read.
        if (request.Binary && (messages is null || request.ExpectedBinding?.Kind != "existing"))
            throw new FileCommandException("INVALID_PARAMS", "Binary fetch requires framed IO and an authorized existing binding.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var output = request.Binary ? null : new MemoryStream();
        // The peer must send "start" before the first chunk, and each chunk waits for an "ack", so
        // the reader never runs ahead of the receiver.
        if (request.Binary) { messages!.Listen(); Expect(messages, "start"); }
        var buffer = new byte[1 << 20]; long total = 0;
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            // Reads at the running offset total into a 1 MiB buffer; a zero count marks end of
            // file.
            int count = file.Read(buffer, total);
            if (count == 0) break;
            total += count;
            if (total > request.MaxBytes) throw new FileCommandException("FILE_TOO_LARGE", "The file grew beyond maxBytes.");
            hash.AppendData(buffer.AsSpan(0, count));
            if (request.Binary) { messages!.Send(buffer.AsSpan(0, count)); Expect(messages, "ack"); }
            else output!.Write(buffer, 0, count);
        }
        // The digest covers exactly the bytes read, which can differ from the size seen at open.
        string digest = Convert.ToHexStringLower(hash.GetHashAndReset());
        var raw = output?.ToArray();
        // Binary results carry no content, MIME type or binding, since the bytes already went out
        // as frames; inline results sniff the MIME type from the bytes held in memory.
        return Ok(new
        {
            ok = true, path = file.Path, size = total,
            mimeType = raw is null ? "" : Mime(file.Path, raw), base64 = raw is null ? "" : Convert.ToBase64String(raw),
            sha256 = digest, transport = request.Binary ? "binary" : (string?)null,
            binding = request.Binary ? null : file.Binding,
        });
    }

    /// <summary>
    /// Returns one sorted page of a directory; preflight returns the directory's identity with no
    /// entries.
    /// </summary>
    private static FileOperationResult List(RetainedFileSystem fs, NativeEntry directory, FileCommandRequest request,
        CancellationToken stop)
    {
        RequireDirectory(directory);
        if (request.PreflightOnly) return Ok(new { ok = true, path = directory.Path, entries = Array.Empty<object>(),
            truncated = false, preflight = true, binding = directory.Binding });
        // Names are sorted ordinally, so paging is stable across calls as long as the directory
        // does not change.
        var entries = VisibleEntries(fs, directory, FileLimits.DirectoryInventoryEntries, stop).OrderBy(e => e.Name, StringComparer.Ordinal).ToArray();
        var selected = new List<object>();
        long metadataBytes = Encoding.UTF8.GetByteCount(directory.Path) * 2L;
        // Offset is clamped to the entry count before the int cast, so an offset past the end
        // yields an empty page instead of failing.
        foreach (var entry in entries.Skip((int)Math.Min(request.Offset, entries.Length)).Take(request.MaxEntries))
        {
            stop.ThrowIfCancellationRequested();
            string name = entry.Name; string path = Path.Combine(directory.Path, name);
            // Unsupported entries report neither isDir nor isFile, and file MIME types come from
            // the extension alone because no bytes are passed.
            var metadata = new { name, path, size = entry.IsDirectory ? 0 : entry.Size, mimeType = entry.Unsupported ? "application/octet-stream" : entry.IsDirectory ? "inode/directory" : Mime(name, null),
                isDir = !entry.Unsupported && entry.IsDirectory, isFile = !entry.Unsupported && !entry.IsDirectory,
                mtime = entry.Modified.ToUnixTimeMilliseconds(), unsupported = entry.Unsupported ? (bool?)true : null };
            // Throws RESULT_TOO_LARGE as soon as the running encoded size passes the budget, so an
            // oversized page fails rather than being cut short.
            ReserveMetadata(metadata, ref metadataBytes);
            selected.Add(metadata);
        }
        // For example, 250 entries with Offset 0 and MaxEntries 100 gives truncated true and token
        // "100"; Offset 200 gives 300 < 250, so the last page has no token.
        bool more = request.Offset + request.MaxEntries < entries.Length;
        return Metadata(new
        {
            ok = true, path = directory.Path, entries = selected, nextPageToken = more ? (request.Offset + request.MaxEntries).ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
            truncated = more, binding = directory.Binding,
        });
    }

    /// <summary>
    /// Lists only subdirectories, without paging: names without a leading dot come first, then dot
    /// names, each group in ordinal order.
    /// </summary>
    private static FileOperationResult ListDirectories(RetainedFileSystem fs, NativeEntry directory, string home, CancellationToken stop)
    {
        RequireDirectory(directory);
        var selected = new List<object>();
        // The running budget also counts the home path, which appears in this result.
        long metadataBytes = Encoding.UTF8.GetByteCount(directory.Path) * 2L + Encoding.UTF8.GetByteCount(home);
        foreach (var entry in VisibleEntries(fs, directory, 5000, stop)
            .OrderBy(e => e.Name.StartsWith('.')).ThenBy(e => e.Name, StringComparer.Ordinal))
        {
            stop.ThrowIfCancellationRequested();
            string name = entry.Name; string path = Path.Combine(directory.Path, name);
            // Files are dropped only after enumeration and sorting, so they still fall under the
            // 5000 limit passed to Enumerate.
            if (!entry.IsDirectory) continue;
            var metadata = new { name, path, hidden = name.StartsWith('.') ? (bool?)true : null, unsupported = entry.Unsupported ? (bool?)true : null };
            ReserveMetadata(metadata, ref metadataBytes);
            selected.Add(metadata);
        }
        // Path.GetDirectoryName returns null for a drive root, so parent is null there.
        string? parent = Path.GetDirectoryName(directory.Path);
        return Metadata(new { path = directory.Path, parent, home, entries = selected });
    }

    /// <summary>
    /// Lazy iterator: an entry whose Demand fails with PERMISSION_DENIED is skipped without trace,
    /// while any other error code stops the enumeration.
    /// </summary>
    private static IEnumerable<RetainedFileSystem.DirectoryEntry> VisibleEntries(RetainedFileSystem fs, NativeEntry directory, int limit, CancellationToken stop)
    {
        foreach (var entry in fs.Enumerate(directory, limit))
        {
            stop.ThrowIfCancellationRequested();
            try { fs.Demand(Path.Combine(directory.Path, entry.Name), false); }
            catch (FileCommandException ex) when (ex.Code == "PERMISSION_DENIED") { continue; }
            yield return entry;
        }
    }

    /// <summary>
    /// Builds a gzip-compressed PAX tar of the directory in memory, bounded by MaxBytes, walking
    /// the tree depth first in ordinal name order.
    /// </summary>
    private static FileOperationResult Archive(RetainedFileSystem fs, NativeEntry directory, FileCommandRequest request,
        long transferBudget, CancellationToken stop)
    {
        RequireDirectory(directory);
        using var output = new BoundedMemoryStream(request.MaxBytes);
        var entries = new List<string>();
        long metadataBytes = 0, expanded = 0;
        // The gzip stream leaves output open, and disposing the writer disposes the gzip stream;
        // leaving this block flushes the complete archive into output before ToArray reads it.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
        using (var writer = new TarWriter(gzip, TarEntryFormat.Pax, leaveOpen: false))
        {
            void Walk(NativeEntry parent, string prefix, int depth)
            {
                // The root walk runs at depth 0 and each subdirectory adds one, so a chain deeper
                // than TreeDepth fails the whole archive.
                if (depth > FileLimits.TreeDepth) throw new FileCommandException("TREE_TOO_LARGE", "The archive exceeds its traversal depth bound.");
                foreach (var name in fs.Names(parent, FileLimits.TreeEntries).Order(StringComparer.Ordinal))
                {
                    stop.ThrowIfCancellationRequested();
                    // entries counts members across the whole walk, files and directories alike,
                    // so the cap applies to the tree, not to one directory.
                    if (entries.Count == FileLimits.TreeEntries) throw new FileCommandException("TREE_TOO_LARGE", "The archive exceeds 5000 descendants.");
                    using var child = fs.OpenChild(parent, name, true);
                    string member = prefix + name;
                    if (Encoding.UTF8.GetByteCount(member) > FileLimits.ArchivePathBytes)
                        throw new FileCommandException("TREE_TOO_LARGE", "An archive member exceeds the bounded PAX path representation.");
                    ReserveMetadata(member, ref metadataBytes); entries.Add(member);
                    if (child.IsDirectory)
                    {
                        // Directory members are written as "./name/" before their children,
                        // keeping parents ahead of children in the tar.
                        writer.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "./" + member + "/"));
                        Walk(child, member + "/", depth + 1);
                    }
                    else
                    {
                        long size = child.Size;
                        // A single file above 16 MiB fails, as does a running total above the
                        // smaller of ExpandedArchiveBytes and the transfer budget; for example,
                        // with a 10 MiB budget, 8 MiB already archived and a 3 MiB file, 11 MiB
                        // exceeds 10 MiB and throws.
                        if (size > 16777216L || expanded + size > Math.Min(FileLimits.ExpandedArchiveBytes, transferBudget))
                            throw new FileCommandException("TREE_TOO_LARGE", "The archive exceeds its entry/expanded byte bounds.");
                        expanded += size;
                        using var stream = new NativeReadStream(child, size, stop);
                        writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "./" + member) { DataStream = stream });
                        // Size is read again after the copy, so a file that changed length during
                        // the read fails the archive.
                        if (child.Size != size) throw new FileCommandException("READ_ERROR", "An archive file changed size during the read.");
                    }
                }
            }
            // The root is written first as "./", and every member name is prefixed with "./".
            writer.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "./"));
            Walk(directory, "", 0);
        }
        byte[] compressed = output.ToArray();
        // Preflight still walks and reads the whole tree, applying every bound, but returns empty
        // content; fileCount includes directories.
        return Ok(new { ok = true, path = directory.Path, tarBase64 = request.PreflightOnly ? "" : Convert.ToBase64String(compressed),
            tarBytes = request.PreflightOnly ? 0 : compressed.Length, sha256 = request.PreflightOnly ? "" : StrictFileBase64.Sha256(compressed),
            fileCount = entries.Count, entries, binding = directory.Binding, preflightOnly = request.PreflightOnly ? (bool?)true : null });
    }

    /// <summary>
    /// Create streams its bytes over framed messages and reports status; Write takes inline base64
    /// and may overwrite an existing file in place.
    /// </summary>
    private static FileOperationResult Write(RetainedFileSystem fs, FileCommandRequest request,
        IWorkerMessages? messages, CancellationToken stop)
    {
        bool create = request.Operation == FileOperation.Create;
        byte[]? bytes = create ? null : StrictFileBase64.Decode(request.ContentBase64, false);
        // Create has no bytes yet, so its digest is the expected value and the check below always
        // passes; ReceiveCreate hashes the stream to check it.
        string digest = bytes is null ? request.ExpectedSha256!
            : StrictFileBase64.Sha256(bytes);
        if (request.ExpectedSha256 is not null && request.ExpectedSha256 != digest)
            throw new FileCommandException("INTEGRITY_FAILURE", "expectedSha256 does not match the submitted bytes.");
        var target = fs.ResolveWrite(request.Path, request.CreateParents);
        CheckCanonical(request, target.Path);
        target.Match(request.ExpectedBinding);
        var existing = target.Existing;
        // An existing target must be a file. Write also needs Overwrite, and a target with more
        // than one hard link is refused when RejectHardlinks is set.
        if (existing is not null)
        {
            if (existing.IsDirectory) throw new FileCommandException("IS_DIRECTORY", "The target is a directory.");
            if (!create && !request.Overwrite) throw new FileCommandException("EXISTS_NO_OVERWRITE", "The file exists. Set overwrite explicitly.");
            if (request.RejectHardlinks && existing.Links > 1) throw new FileCommandException("HARDLINK_TARGET_DENIED", "The target has multiple hard links.");
        }
        long size = create ? request.SizeBytes : bytes!.Length;
        // Preflight returns before any stage is created or any parent directory is made.
        if (request.PreflightOnly)
        {
            return create ? Ok(new { ok = true, path = target.Path, size, sha256 = digest, binding = target.Binding })
                : Ok(new { ok = true, path = target.Path, size, sha256 = digest, overwritten = target.Existing is not null, binding = target.Binding,
                    rejectHardlinks = request.RejectHardlinks ? (bool?)true : null });
        }
        // Create requires a message channel and an ExpectedBinding of kind "write", checked only
        // after preflight.
        if (create && (messages is null || request.ExpectedBinding?.Kind != "write"))
            throw new FileCommandException("CANONICAL_PATH_CHANGED", "file.create requires framed IO and its authorized write binding.");
        // The stage sits beside the target's anchor and is disposed in the finally block on every
        // path, success or failure.
        var stage = fs.CreateStage(target.Anchor);
        try
        {
        if (create) ReceiveCreate(stage, request, messages!, stop);
        else { stop.ThrowIfCancellationRequested(); stage.Write(bytes!, 0); stage.Finish(size); }
        stop.ThrowIfCancellationRequested();
        // Create never replaces an existing file: after receiving the stream it confirms the same
        // file is still there and reports "exists" with its binding.
        if (create && target.Existing is not null)
        {
            NativeEntry observed;
            try { observed = fs.OpenChild(target.Anchor, target.Name, false); }
            catch (FileCommandException ex) when (ex.Code == "NOT_FOUND")
            { throw new FileCommandException("CANONICAL_PATH_CHANGED", "The authorized file no longer exists."); }
            using (observed)
            {
                observed.Match(target.Existing.Binding);
                if (observed.IsDirectory) throw new FileCommandException("CANONICAL_PATH_CHANGED", "The authorized file became a directory.");
                return Ok(new { ok = true, path = target.Path, status = "exists", binding = observed.Binding });
            }
        }
        // Missing parent directories are created only now, after the data has been received.
        var parent = fs.MaterializeParents(target);
        // Only Write reaches this branch with an existing file, since Create returned above; the
        // bytes go into the existing file so its binding is kept.
        if (target.Existing is not null)
        {
            using var child = fs.OpenChild(parent, target.Name, true, true);
            child.Match(target.Existing.Binding);
            if (request.RejectHardlinks && child.Links > 1)
                throw new FileCommandException("HARDLINK_TARGET_DENIED", "The target gained another hard link.");
            // Once the in-place write has begun, a failure becomes WRITE_UNCERTAIN because the
            // file may hold partial contents.
            try { child.Write(bytes!, 0); child.Finish(size); }
            catch (Exception ex) when (ex is IOException or FileCommandException or UnauthorizedAccessException)
            { throw new FileCommandException("WRITE_UNCERTAIN", "The in-place overwrite failed after it began. The original file identity remains, but its contents may be partial. Do not retry automatically."); }
            return Ok(new { ok = true, path = target.Path, size, sha256 = digest, overwritten = true, binding = child.Binding });
        }
        // If a file appears at the name before the commit, Create reports it as "exists", while
        // Write lets EXISTS_NO_OVERWRITE propagate.
        try { stage.Commit(parent, target.Name, true, true); }
        catch (FileCommandException ex) when (ex.Code == "EXISTS_NO_OVERWRITE" && create)
        {
            using var observed = fs.OpenChild(parent, target.Name, false);
            if (observed.IsDirectory) throw new FileCommandException("NOT_FILE", "The target became a directory.");
            return Ok(new { ok = true, path = target.Path, status = "exists", binding = observed.Binding });
        }
        return create ? Ok(new { ok = true, path = target.Path, size, sha256 = digest,
            status = "created", binding = stage.Binding })
            : Ok(new { ok = true, path = target.Path, size, sha256 = digest, overwritten = false, binding = stage.Binding });
        }
        finally { stage.Dispose(); }
    }

    /// <summary>
    /// Reads frames until an empty one, writing each at the running offset, hashing it and
    /// answering "ack"; for example, a 3 MiB file sent in 1 MiB frames takes three data frames and
    /// then an empty frame.
    /// </summary>
    private static void ReceiveCreate(NativeEntry stage, FileCommandRequest request, IWorkerMessages messages,
        CancellationToken stop)
    {
        messages.Listen();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            byte[] frame;
            try { frame = messages.Receive(); }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
            {
                // Errors raised here pass true for invalidRequest, which Failure copies into the
                // result.
                throw new FileCommandException("INVALID_PARAMS", "The incoming file.create stream contains a malformed message.", true);
            }
            if (frame.Length == 0) break;
            // Each frame is checked before it is written, so the stage never holds more than
            // SizeBytes or MaxBytes.
            if (frame.Length > FileLimits.MessageBytes ||
                total + frame.Length > request.SizeBytes || total + frame.Length > request.MaxBytes)
                throw new FileCommandException("FILE_TOO_LARGE", "The incoming stream exceeds its declared size or message bound.", true);
            stage.Write(frame, total); total += frame.Length;
            hash.AppendData(frame); messages.Send("ack"u8);
        }
        // A stream that ends short or hashes differently is rejected before Finish, so the stage
        // is never finished with wrong contents.
        if (total != request.SizeBytes || Convert.ToHexStringLower(hash.GetHashAndReset()) != request.ExpectedSha256)
            throw new FileCommandException("INTEGRITY_FAILURE", "The incoming stream does not match sizeBytes and expectedSha256.", true);
        stage.Finish(total);
    }

    private static void Expect(IWorkerMessages messages, string value)
    {
        // The next frame must equal the UTF-8 bytes of value exactly; anything else fails the
        // transfer.
        if (!messages.Receive().AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(value)))
            throw new FileCommandException("INVALID_PARAMS", "Expected the " + value + " control message.");
    }

    private static void RequireDirectory(NativeEntry entry)
    {
        if (!entry.IsDirectory) throw new FileCommandException("IS_FILE", "The target is not a directory.");
    }

    private static void CheckCanonical(FileCommandRequest request, string path)
    {
        // The expected path passes through RetainedFileSystem.ValidatePath and is then compared to
        // the opened path ignoring case.
        if (request.ExpectedCanonicalPath is not null && !RetainedFileSystem.ValidatePath(request.ExpectedCanonicalPath).Equals(path, StringComparison.OrdinalIgnoreCase))
            throw new FileCommandException("CANONICAL_PATH_CHANGED", "The authorized canonical path changed.");
    }

    internal static FileOperationResult Ok(object payload, UploadRetentionState? retention = null) =>
        new(FileJson.Element(payload), new(true, null, null), retention, null, false);

    internal static FileOperationResult Failure(string code, string message, bool invalidRequest = false) =>
        new(FileJson.Element(new { ok = false, code, message }), new(false, code, message), null, null, invalidRequest);

    private static FileOperationResult Metadata(object payload)
    {
        var result = Ok(payload);
        // Checks the whole encoded payload, including the fields that ReserveMetadata did not
        // count.
        if (Encoding.UTF8.GetByteCount(result.Payload.GetRawText()) > FileLimits.MetadataBytes)
            throw new FileCommandException("RESULT_TOO_LARGE", "The directory metadata exceeds the encoded result budget.");
        return result;
    }

    private static void ReserveMetadata(object entry, ref long total)
    {
        // Adds the encoded size of one entry, serialized with FileJson.Options, to the running
        // total.
        total += JsonSerializer.SerializeToUtf8Bytes(entry, FileJson.Options).Length;
        if (total > FileLimits.MetadataBytes)
            throw new FileCommandException("RESULT_TOO_LARGE", "The directory metadata exceeds the encoded result budget.");
    }

    private static string Mime(string path, byte[]? bytes)
    {
        // Known extensions decide the MIME type at once; without bytes, as in listings, any other
        // extension is "application/octet-stream".
        string extension = Path.GetExtension(path).ToLowerInvariant();
        string? known = extension switch
        {
            ".txt" or ".csv" or ".log" or ".md" => "text/plain",
            ".json" => "application/json",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".pdf" => "application/pdf",
            ".html" => "text/html",
            ".gz" => "application/gzip",
            ".zip" => "application/zip",
            _ => null,
        };
        if (known is not null) return known;
        if (bytes is null) return "application/octet-stream";
        // Only the first 8 KiB are inspected. A NUL byte or invalid strict UTF-8 marks the data as
        // binary.
        var head = bytes.AsSpan(0, Math.Min(bytes.Length, 8192));
        if (head.Contains((byte)0)) return "application/octet-stream";
        try { new UTF8Encoding(false, true).GetString(head); }
        catch (DecoderFallbackException) { return "application/octet-stream"; }
        int suspicious = 0;
        foreach (byte value in head)
            if (value < 32 && value is not 9 and not 10 and not 13) suspicious++;
        // Control bytes other than tab, LF and CR must stay under 1%: in an 8192-byte head, 82
        // gives 8200 ≥ 8192, so binary, while 81 gives text; an empty file yields 0 ≥ 1 false, so
        // text/plain.
        return suspicious * 100 >= Math.Max(1, head.Length) ? "application/octet-stream" : "text/plain";
    }
}
