/*
 * Drives real file operations through `FileOperations` on a temporary tree, with each test seeing
 * `data/` holding `a.txt`, `b.txt`, a `sub` directory and a hidden directory. Every successful
 * call is checked to have run in host mode. Streaming operations use the `Peer` channel, which
 * answers each worker message with the next scripted one. The streaming cases are the binary
 * fetch, which sends a start message and then acks, and the chunked create, which ends with an
 * empty chunk. Other tests cover bindings, which pin the file a later request may act on. They
 * also cover upload retention and reaping, and the refusals the engine applies to paths, links,
 * sizes and replaced files.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelvaVia.FileWorker;
using SelvaVia.Shared;
using SelvaVia.Shared.FileTransfer;
using SelvaVia.Shared.Mxc;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>Runs file operations through FileOperations, the host-mode executor and the real worker process.</summary>
public sealed class FileWorkerTests : IDisposable
{
    /// <summary>
    /// A 3 MiB transfer budget passed through the settings to the executor. The 2 MiB binary fetch
    /// and the 1.5 MiB create stay under it, and the over-budget refusal goes one byte past it.
    /// </summary>
    private const long Budget = 3 * 1024 * 1024;
    private readonly string root = Directory.CreateTempSubdirectory("selvavia-fw-").FullName;
    private readonly NodeSandboxExecutor executor;
    private readonly FileOperations files;

    public FileWorkerTests()
    {
        var settings = new SettingsData { SandboxMaxTransferBytes = Budget };
        // The executor reads its policy from this `settings` object and keeps its scratch runs
        // under the temp root. It takes the file worker from the directory of the assembly that
        // contains `FileWorkerEngine`.
        executor = new NodeSandboxExecutor(new NodeSandboxPolicyStore(() => settings), () => Path.Combine(root, "settings"),
            scratchRoot: Path.Combine(root, "SelvaViaMxc", "Runs"),
            fileWorker: new BuiltFileWorkerResolver(Path.GetDirectoryName(typeof(FileWorkerEngine).Assembly.Location)));
        // Upload admission accepts any root path and returns an identity with empty extra fields.
        files = new FileOperations(executor) { UploadAdmission = path => new UploadRootIdentity(path, "", "") };
        Directory.CreateDirectory(Path.Combine(root, "data", "sub"));
        Directory.CreateDirectory(Path.Combine(root, "data", ".hidden"));
        File.WriteAllText(Path.Combine(root, "data", "b.txt"), "hello");
        File.WriteAllText(Path.Combine(root, "data", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(root, "data", "sub", "c.txt"), "nested");
    }

    private string Data(string name) => Path.Combine(root, "data", name);

    /// <summary>
    /// Runs a request and insists that it succeeded, putting the code and message into the failure
    /// text. It also requires the execution record to say `host`, then hands back the JSON payload.
    /// </summary>
    private async Task<JsonElement> Ok(FileCommandRequest request, IFileInvocationChannel? channel = null)
    {
        var result = await files.ExecuteAsync(request, channel);
        Assert.True(result.Outcome.Ok, result.Outcome.Code + ": " + result.Outcome.Message);
        Assert.Equal("host", result.Execution?.ExecutionMode);
        return result.Payload;
    }

    [Fact]
    public async Task StatReportsTheOpenedFile()
    {
        var payload = await Ok(new FileCommandRequest(FileOperation.Stat, Data("b.txt")));
        Assert.Equal(Data("b.txt"), payload.GetProperty("path").GetString());
        Assert.Equal("file", payload.GetProperty("type").GetString());
        Assert.Equal(5, payload.GetProperty("size").GetInt64());
        Assert.Equal("existing", payload.GetProperty("binding").GetProperty("kind").GetString());
    }

    [Fact]
    public async Task FetchReturnsInlineBase64()
    {
        // A missing file gives `null`, not an exception.
        Assert.Equal("hello", Encoding.UTF8.GetString((await files.ReadContentAsync(Data("b.txt"), 100, default))!));
        Assert.Null(await files.ReadContentAsync(Data("missing.txt"), 100, default));
    }

    [Fact]
    public async Task BinaryFetchStreamsChunksAfterStart()
    {
        // Just over 2 MiB of random bytes, so the content cannot fit a single chunk.
        var content = RandomNumberGenerator.GetBytes(2 * 1024 * 1024 + 17);
        File.WriteAllBytes(Data("big.bin"), content);
        // The stat binding ties the fetch to this exact file, so the fetch is refused if the file
        // changes between the two calls.
        var binding = BindingOf(await Ok(new FileCommandRequest(FileOperation.Stat, Data("big.bin"))));
        // The peer sends `start` when the worker begins listening, then one `ack` per chunk it
        // receives. Ten acks are more than the chunks this file needs.
        var peer = new Peer(new[] { "start"u8.ToArray() }.Concat(Enumerable.Repeat("ack"u8.ToArray(), 10)));
        var payload = await Ok(new FileCommandRequest(FileOperation.Fetch, Data("big.bin"), ExpectedBinding: binding,
            MaxBytes: 8 * 1024 * 1024, Binary: true), peer);
        Assert.Equal("binary", payload.GetProperty("transport").GetString());
        // The chunks the peer records, which exclude acks, must rebuild the file exactly. The
        // reported SHA-256 is lowercase hex over the whole content.
        Assert.Equal(content, peer.Received.ToArray());
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(content)), payload.GetProperty("sha256").GetString());
    }

    [Fact]
    public async Task ListSortsAndPages()
    {
        // Entries are sorted by name with files and directories mixed, so `.hidden` comes first
        // and `sub` last. A limit of 3 cuts the list after `b.txt`.
        var payload = await Ok(new FileCommandRequest(FileOperation.List, Path.Combine(root, "data"), MaxEntries: 3));
        var entries = payload.GetProperty("entries").EnumerateArray().ToArray();
        Assert.Equal(new[] { ".hidden", "a.txt", "b.txt" }, entries.Select(e => e.GetProperty("name").GetString()));
        Assert.True(entries[1].GetProperty("isFile").GetBoolean());
        // The next page token is the offset of the first entry not returned. Using it returns only
        // `sub` and reports the list as not truncated.
        Assert.Equal("3", payload.GetProperty("nextPageToken").GetString());
        var next = await Ok(new FileCommandRequest(FileOperation.List, Path.Combine(root, "data"), MaxEntries: 3, Offset: 3));
        Assert.Equal(new[] { "sub" }, next.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        Assert.False(next.GetProperty("truncated").GetBoolean());
    }

    [Fact]
    public async Task ListDirectoriesKeepsDirectoriesHiddenLast()
    {
        // This listing returns only directories and puts hidden ones after the rest. `parent` is
        // the directory above the listed one.
        var payload = await Ok(new FileCommandRequest(FileOperation.ListDirectories, Path.Combine(root, "data")));
        Assert.Equal(new[] { "sub", ".hidden" }, payload.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        Assert.Equal(root, payload.GetProperty("parent").GetString());
    }

    [Fact]
    public async Task ArchiveReadsBackAsTarGz()
    {
        var payload = await Ok(new FileCommandRequest(FileOperation.Archive, Path.Combine(root, "data")));
        // The SHA-256 is computed over the compressed archive bytes, not over the files inside it.
        var bytes = Convert.FromBase64String(payload.GetProperty("tarBase64").GetString()!);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), payload.GetProperty("sha256").GetString());
        using var reader = new TarReader(new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress));
        var members = new Dictionary<string, string?>();
        while (reader.GetNextEntry() is { } entry)
            members[entry.Name] = entry.DataStream is null ? null : new StreamReader(entry.DataStream).ReadToEnd();
        // Members are named relative to `./`, with a trailing slash on directories, and hidden
        // entries are included. The asserted `fileCount` is 5, while the tar holds six entries
        // including `./`.
        Assert.Equal(new[] { "./", "./.hidden/", "./a.txt", "./b.txt", "./sub/", "./sub/c.txt" }, members.Keys.Order(StringComparer.Ordinal));
        Assert.Equal("nested", members["./sub/c.txt"]);
        Assert.Equal(5, payload.GetProperty("fileCount").GetInt32());
    }

    [Fact]
    public async Task WriteCreatesParentsAndOverwritesOnlyWhenAsked()
    {
        var target = Path.Combine(root, "data", "new", "deeper", "w.txt");
        var content = Convert.ToBase64String("first"u8);
        // `CreateParents` builds both missing directories `new` and `deeper`.
        await Ok(new FileCommandRequest(FileOperation.Write, target, ContentBase64: content, CreateParents: true));
        Assert.Equal("first", File.ReadAllText(target));
        // Without `Overwrite`, writing to an existing file is refused with `EXISTS_NO_OVERWRITE`.
        var refused = await files.ExecuteAsync(new FileCommandRequest(FileOperation.Write, target, ContentBase64: content));
        Assert.Equal("EXISTS_NO_OVERWRITE", refused.Outcome.Code);
        var before = BindingOf(await Ok(new FileCommandRequest(FileOperation.Stat, target)));
        var payload = await Ok(new FileCommandRequest(FileOperation.Write, target, ContentBase64: Convert.ToBase64String("2nd"u8), Overwrite: true));
        Assert.True(payload.GetProperty("overwritten").GetBoolean());
        // The overwrite keeps the inode recorded before it, so the file is rewritten in place
        // rather than replaced. The directory is left holding only `w.txt`, with no leftover
        // temporary files.
        Assert.Equal(before.Inode, payload.GetProperty("binding").GetProperty("inode").GetString());
        Assert.Equal("2nd", File.ReadAllText(target));
        Assert.Equal(new[] { "w.txt" }, Directory.GetFiles(Path.GetDirectoryName(target)!).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(true, "created")]
    [InlineData(false, "INTEGRITY_FAILURE")]
    public async Task StreamedCreateChecksSizeAndSha256(bool rightHash, string expected)
    {
        // Exactly 1.5 MiB, which splits into three 512 KiB chunks.
        var content = RandomNumberGenerator.GetBytes(1536 * 1024);
        var target = Data("created.bin");
        var sha = rightHash ? Convert.ToHexStringLower(SHA256.HashData(content)) : new string('0', 64);
        // The preflight run only reserves the target. It returns a `write` binding, and the real
        // create must present that binding.
        var request = new FileCommandRequest(FileOperation.Create, target, PreflightOnly: true, ExpectedSha256: sha,
            SizeBytes: content.Length, MaxBytes: 8 * 1024 * 1024);
        var binding = BindingOf(await Ok(request));
        Assert.Equal("write", binding.Kind);
        // The empty chunk that follows the three data chunks marks the end of the stream.
        var chunks = content.Chunk(512 * 1024).Append([]);
        var result = await files.ExecuteAsync(request with { PreflightOnly = false, ExpectedBinding = binding }, new Peer(chunks));
        Assert.Equal(expected, result.Outcome.Ok ? result.Payload.GetProperty("status").GetString() : result.Outcome.Code);
        // With the wrong hash the create fails with `INTEGRITY_FAILURE`, and the target either
        // does not exist or does not hold the sent bytes. In both outcomes no staging file remains
        // in `data`.
        Assert.Equal(rightHash, File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(content));
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(root, "data")), f => f.Contains("stage"));
    }

    [Fact]
    public async Task UploadIsKeptUntilItExpiresThenReaped()
    {
        // The name `../notes:1.txt` loses its directory part and has the colon replaced, so the
        // file lands as `notes_1.txt`.
        var upload = await files.ExecuteAsync(new FileCommandRequest(FileOperation.Upload, "",
            ContentBase64: Convert.ToBase64String("uploaded!"u8), Name: "../notes:1.txt"));
        Assert.True(upload.Outcome.Ok, upload.Outcome.Message);
        var path = upload.Payload.GetProperty("path").GetString()!;
        Assert.Equal("notes_1.txt", Path.GetFileName(path));
        Assert.Equal("uploaded!", File.ReadAllText(path));
        var identity = upload.Retention!.Root;
        // Retention counts one upload of 9 bytes, the length of `uploaded!`.
        Assert.Equal((1, 9L), (upload.Retention.Count, upload.Retention.Bytes));

        // Recovery keeps an upload that has not expired.
        var kept = await files.RecoverUploadsAsync(identity.Path, identity, default);
        Assert.Equal(1, kept.Retention?.Count);

        var admission = new FileWorkerAdmission("host", "windows_unsupported", 0, "", null, root, identity.Path);
        // Opens the upload's directory through the same retained file system and rewrites its
        // ownership record with an expiry one minute in the past.
        using (var fs = new RetainedFileSystem(admission))
        using (var directory = fs.Open(Path.GetDirectoryName(path)!, true, false))
        {
            var owner = JsonSerializer.Deserialize<UploadOwnership>(Native.ReadOwnership(directory.Handle)!, FileJson.Options)!;
            (owner with { Expires = DateTimeOffset.UtcNow.AddMinutes(-1) }).Save(directory);
        }
        // Once expired, the next recovery removes the upload directory and reports a count of 0.
        var reaped = await files.RecoverUploadsAsync(identity.Path, identity, default);
        Assert.True(reaped.Outcome.Ok, reaped.Outcome.Message);
        Assert.Equal(0, reaped.Retention?.Count);
        Assert.False(Directory.Exists(Path.GetDirectoryName(path)));

        // An identity whose inode no longer matches the upload root is refused with
        // `CANONICAL_PATH_CHANGED`.
        var replaced = await files.RecoverUploadsAsync(identity.Path, identity with { Inode = "1" }, default);
        Assert.Equal("CANONICAL_PATH_CHANGED", replaced.Outcome.Code);
    }

    [Theory]
    [InlineData("outside-root", "PERMISSION_DENIED")]
    [InlineData("symlink", "UNSUPPORTED_FILE_TYPE")]
    [InlineData("over-budget", "FILE_TOO_LARGE")]
    [InlineData("canonical-path", "CANONICAL_PATH_CHANGED")]
    [InlineData("replaced-file", "CANONICAL_PATH_CHANGED")]
    [InlineData("relative-path", "INVALID_PARAMS")]
    public async Task RefusesWhatTheEngineChecks(string refusal, string code)
    {
        // Every case starts the same way: `link.txt` is a symbolic link to `a.txt`, and for the
        // budget case `large.bin` is one byte over the budget.
        File.CreateSymbolicLink(Data("link.txt"), Data("a.txt"));
        if (refusal == "over-budget") File.WriteAllBytes(Data("large.bin"), new byte[Budget + 1]);
        var binding = BindingOf(await Ok(new FileCommandRequest(FileOperation.Stat, Data("b.txt"))));
        File.WriteAllText(Data("b.new"), "hello");
        // `b.txt` is replaced by a new file with the same content after its binding was taken.
        // Only the file's identity changes, which is what the `replaced-file` case detects.
        File.Move(Data("b.new"), Data("b.txt"), true);
        // The cases are as follows. A path outside the given `RootPath` is refused. A link cannot
        // be fetched. A file over the transfer budget is refused even though `MaxBytes` allows
        // eight times as much. A mismatched expected canonical path is refused, as is a stale
        // binding, and a relative path is rejected as invalid arguments.
        var request = refusal switch
        {
            "outside-root" => new FileCommandRequest(FileOperation.Stat, Data("a.txt"), RootPath: Data("sub")),
            "symlink" => new FileCommandRequest(FileOperation.Fetch, Data("link.txt")),
            "over-budget" => new FileCommandRequest(FileOperation.Fetch, Data("large.bin"), MaxBytes: 8 * Budget),
            "canonical-path" => new FileCommandRequest(FileOperation.Fetch, Data("a.txt"), ExpectedCanonicalPath: Data("b.txt")),
            "replaced-file" => new FileCommandRequest(FileOperation.Fetch, Data("b.txt"), ExpectedBinding: binding),
            _ => new FileCommandRequest(FileOperation.Stat, "data/a.txt"),
        };
        var result = await files.ExecuteAsync(request);
        Assert.False(result.Outcome.Ok);
        Assert.Equal(code, result.Outcome.Code);
    }

    private static FileBinding BindingOf(JsonElement payload) =>
        payload.GetProperty("binding").Deserialize<FileBinding>(FileJson.Options)!;

    /// <summary>
    /// The gateway side of a streamed operation: sends its first message when the worker listens
    /// and the next one after each message from the worker, which it records unless it is an ack.
    /// </summary>
    private sealed class Peer(IEnumerable<byte[]> outgoing) : IFileInvocationChannel, IAsyncDisposable
    {
        /// <summary>
        /// The scripted messages, sent one at a time. When they run out, the peer stops replying.
        /// </summary>
        private readonly IEnumerator<byte[]> next = outgoing.GetEnumerator();
        private Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask>? deliver;
        public MemoryStream Received { get; } = new();

        /// <summary>
        /// Keeps the worker's handler and immediately delivers the first scripted message, for
        /// example `start` for a binary fetch.
        /// </summary>
        public async ValueTask<IAsyncDisposable> ListenAsync(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> handler,
            CancellationToken cancellationToken)
        {
            deliver = handler;
            await SendNextAsync(cancellationToken);
            return this;
        }

        /// <summary>
        /// Records every worker message except an `ack`, then replies with the next scripted
        /// message. This lockstep is what paces the chunked transfers above.
        /// </summary>
        public async ValueTask SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
        {
            if (!message.Span.SequenceEqual("ack"u8)) Received.Write(message.Span);
            await SendNextAsync(cancellationToken);
        }

        private ValueTask SendNextAsync(CancellationToken cancellationToken) =>
            next.MoveNext() ? deliver!(next.Current, cancellationToken) : ValueTask.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    public void Dispose()
    {
        // The executor is disposed before the temp tree is deleted, because its scratch root lies
        // inside that tree.
        executor.Dispose();
        Directory.Delete(root, true);
    }
}
