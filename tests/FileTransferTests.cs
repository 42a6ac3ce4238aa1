/*
 * Covers the framed binary protocol and the request validation used between the gateway side and
 * the file worker. Each frame is a header followed by a payload. The header holds four magic
 * bytes, one kind byte and a little-endian `Int32` length, and every packet kind has its own
 * payload bound. The blocking and async readers and writers share one wire format, and JSON
 * requests travel inside `Request` frames. The tests also cover how `FileCommandParser` turns
 * gateway command names and JSON arguments into a `FileCommandRequest`, and how
 * `FileWorkerAdmission` and `FileDataAccess` decide what a worker may run and touch.
 */
using System.Buffers.Binary;
using System.Text.Json;
using SelvaVia.Shared.FileTransfer;
using Xunit;

namespace SelvaVia.Tests;

public sealed class FileTransferTests
{
    /// <summary>
    /// The absolute temp directory with no trailing separator, used as the root and as the base for
    /// access paths.
    /// </summary>
    private static readonly string Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));

    [Theory]
    [InlineData(FilePacketKind.Request, 3)]
    [InlineData(FilePacketKind.Message, 1_048_576)]
    [InlineData(FilePacketKind.Result, 0)]
    [InlineData(FilePacketKind.Listen, 0)]
    public async Task FramesRoundTripWithTheOcf1Header(FilePacketKind kind, int length)
    {
        // A payload of `length` bytes whose values wrap every 256, so both byte order and length
        // are checked.
        var bytes = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
        using var stream = new MemoryStream();
        // The same packet is written twice, once by the blocking writer and once by the async one.
        // Each copy takes the header plus the payload, which explains the doubled length.
        FileWorkerProtocol.Write(stream, kind, bytes);
        await FileWorkerProtocol.WriteAsync(stream, new FilePacket(kind, bytes), CancellationToken.None);
        var wire = stream.ToArray();
        Assert.Equal(2 * (FileWorkerProtocol.HeaderBytes + length), wire.Length);
        // The kind byte sits at offset 4, directly after the four magic bytes, and the payload
        // length starts at offset 5.
        Assert.Equal(new byte[] { 0x4F, 0x43, 0x46, 0x31, (byte)kind }, wire[..5]);
        Assert.Equal(length, BinaryPrimitives.ReadInt32LittleEndian(wire.AsSpan(5)));
        stream.Position = 0;
        // The blocking reader must stop exactly at the end of the first frame, so that the async
        // reader can pick up the second.
        var first = FileWorkerProtocol.Read(stream);
        var second = await FileWorkerProtocol.ReadAsync(stream, CancellationToken.None);
        foreach (var packet in new[] { first, second })
        {
            Assert.Equal(kind, packet.Kind);
            Assert.Equal(bytes, packet.Bytes);
        }
    }

    [Theory]
    [InlineData(0x3146434E, 2, 0, "Unknown file protocol version.")]
    [InlineData(0x3146434F, 9, 0, "Unknown file packet.")]
    [InlineData(0x3146434F, 4, 1, "File packet exceeds its bound.")]
    [InlineData(0x3146434F, 2, 1_048_577, "File packet exceeds its bound.")]
    [InlineData(0x3146434F, 1, -1, "File packet exceeds its bound.")]
    [InlineData(0x3146434F, 3, 24_466_777, "File packet exceeds its bound.")]
    public async Task MalformedHeadersAreRejectedBeforeThePayload(uint magic, byte kind, int length, string message)
    {
        // Only a header is written, with no payload after it. Every failure must therefore come
        // from header validation, because reaching the payload read would instead give an
        // end-of-stream error.
        var header = new byte[FileWorkerProtocol.HeaderBytes];
        // The first row differs from the accepted magic only in its low byte and is reported as a
        // version mismatch. The accepted value, written little-endian, yields the magic bytes
        // asserted in the round-trip test.
        BinaryPrimitives.WriteUInt32LittleEndian(header, magic);
        // Kind 9 is unknown. The other rows break a length bound: a payload on kind 4, one byte
        // past 1 MiB on kind 2, a negative length, and an oversized length on kind 3.
        header[4] = kind;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(5), length);
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => FileWorkerProtocol.Read(new MemoryStream(header))).Message);
        var async = await Assert.ThrowsAsync<InvalidDataException>(() => FileWorkerProtocol.ReadAsync(new MemoryStream(header), CancellationToken.None));
        Assert.Equal(message, async.Message);
    }

    [Fact]
    public void OversizedOutboundFramesAndTruncatedPayloadsFail()
    {
        // Writers enforce the same bounds as readers. `Listen` carries no payload, `Message`
        // allows at most 1 048 576 bytes, and kind 7 is refused.
        Assert.Throws<InvalidDataException>(() => FileWorkerProtocol.Write(new MemoryStream(), FilePacketKind.Listen, new byte[1]));
        Assert.Throws<InvalidDataException>(() => FileWorkerProtocol.Write(new MemoryStream(), FilePacketKind.Message, new byte[1_048_577]));
        Assert.Throws<InvalidDataException>(() => FileWorkerProtocol.Write(new MemoryStream(), (FilePacketKind)7, []));
        using var stream = new MemoryStream();
        FileWorkerProtocol.Write(stream, FilePacketKind.Message, new byte[10]);
        // A frame missing its last payload byte raises `EndOfStreamException` rather than
        // returning a short packet.
        Assert.Throws<EndOfStreamException>(() => FileWorkerProtocol.Read(new MemoryStream(stream.ToArray()[..^1])));
    }

    [Fact]
    public void RequestJsonRoundTripsAndRejectsUnmappedMembers()
    {
        var request = new FileWorkerRequest(FileWorkerProtocol.Version, Host(), new FileCommandRequest(FileOperation.Stat, Root));
        using var stream = new MemoryStream();
        FileWorkerProtocol.WriteJson(stream, FilePacketKind.Request, request);
        stream.Position = 0;
        var packet = FileWorkerProtocol.Read(stream);
        var back = FileWorkerProtocol.Json<FileWorkerRequest>(packet);
        // The request must survive a JSON write, a frame round trip and deserialisation with its
        // admission and command unchanged.
        Assert.Equal(request.Admission, back.Admission);
        Assert.Equal(request.Command, back.Command);
        // Replaces the opening brace with one that adds an `extra` member. An unknown member must
        // make deserialisation fail, not be ignored.
        var tampered = "{\"extra\":1," + System.Text.Encoding.UTF8.GetString(packet.Bytes)[1..];
        Assert.ThrowsAny<JsonException>(() => FileWorkerProtocol.Json<FileWorkerRequest>(
            new FilePacket(FilePacketKind.Request, System.Text.Encoding.UTF8.GetBytes(tampered))));
    }

    /// <summary>
    /// Each row pairs a command, its JSON arguments and the expected error code. The cases cover an
    /// unknown command, a non-object argument, and a missing or null path. They also cover wrongly
    /// typed or unsupported option values, a size above `maxBytes`, and a short hash. Malformed
    /// base64 gets its own code, `INVALID_BASE64`. The last row shows that an `existing` binding
    /// with only a device is rejected.
    /// </summary>
    public static TheoryData<string, string, string> InvalidCommands => new()
    {
        { "file.unknown", """{"path":"/a"}""", "INVALID_PARAMS" },
        { "file.stat", """[]""", "INVALID_PARAMS" },
        { "file.stat", """{}""", "INVALID_PARAMS" },
        { "file.stat", """{"path":null}""", "INVALID_PARAMS" },
        { "file.stat", """{"path":"/a","preflightOnly":"yes"}""", "INVALID_PARAMS" },
        { "file.fetch", """{"path":"/a","transport":"text"}""", "INVALID_PARAMS" },
        { "file.fetch", """{"path":"/a","transport":"binary"}""", "INVALID_PARAMS" },
        { "file.fetch", """{"path":"/a","maxBytes":1.5}""", "INVALID_PARAMS" },
        { "file.fetch", """{"path":"/a","maxBytes":0}""", "INVALID_PARAMS" },
        { "file.create", """{"path":"/a","sizeBytes":11,"maxBytes":10,"expectedSha256":"00"}""", "INVALID_PARAMS" },
        { "file.create", """{"path":"/a","sizeBytes":1,"expectedSha256":"abc"}""", "INVALID_PARAMS" },
        { "file.write", """{"path":"/a","contentBase64":"a"}""", "INVALID_BASE64" },
        { "terminal.upload", """{"name":"","contentBase64":"YQ=="}""", "INVALID_PARAMS" },
        { "terminal.upload", """{"name":"a","contentBase64":"YQ"}""", "INVALID_BASE64" },
        { "file.stat", """{"path":"/a","expectedBinding":{"kind":"existing","device":"1"}}""", "INVALID_PARAMS" },
    };

    [Theory]
    [MemberData(nameof(InvalidCommands))]
    public void ParserRejectsInvalidArguments(string command, string args, string code)
    {
        var error = Assert.Throws<FileCommandException>(() => FileCommandParser.Parse(command, JsonDocument.Parse(args).RootElement));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public void ParserAppliesDefaultsCapsAndCanonicalForms()
    {
        static FileCommandRequest Parse(string command, string args) => FileCommandParser.Parse(command, JsonDocument.Parse(args).RootElement);
        // Without `transport: binary`, `maxBytes` is capped at `FileLimits.UnaryBytes`. With
        // binary transport the same 20 MiB request is kept as given.
        Assert.Equal(FileLimits.UnaryBytes, Parse("file.fetch", """{"path":"/a","maxBytes":20971520}""").MaxBytes);
        Assert.Equal(20971520, Parse("file.fetch", """{"path":"/a","transport":"binary","maxBytes":20971520}""").MaxBytes);
        // `maxEntries` is capped at `FileLimits.TreeEntries`. The page token is read as a decimal
        // offset, and a negative or very large token falls back to 0.
        Assert.Equal(FileLimits.TreeEntries, Parse("dir.list", """{"path":"/a","maxEntries":10000}""").MaxEntries);
        Assert.Equal(12, Parse("dir.list", """{"path":"/a","pageToken":"12"}""").Offset);
        Assert.Equal(0, Parse("dir.list", """{"path":"/a","pageToken":"-12"}""").Offset);
        Assert.Equal(0, Parse("dir.list", """{"path":"/a","pageToken":"9007199254740992"}""").Offset);
        // An uppercase 64-character hash is stored in lowercase form.
        Assert.Equal(new string('a', 64), Parse("file.create", $$"""{"path":"/a","sizeBytes":0,"expectedSha256":"{{new string('A', 64)}}"}""").ExpectedSha256);
        // `fs.listDir` needs no path and gets an empty one.
        Assert.Equal("", Parse("fs.listDir", "{}").Path);
        // For `terminal.upload` a numeric `path` is ignored: the operation becomes `Upload` with
        // an empty path, and the name is kept.
        var upload = Parse("terminal.upload", """{"name":"n.txt","contentBase64":"YQ==","path":7}""");
        Assert.Equal((FileOperation.Upload, "", "n.txt"), (upload.Operation, upload.Path, upload.Name));
        // `file.create` never carries `Overwrite`, even when the arguments ask for it.
        Assert.False(Parse("file.create", $$"""{"path":"/a","sizeBytes":0,"expectedSha256":"{{new string('0', 64)}}","overwrite":true}""").Overwrite);
    }

    [Fact]
    public void AdmissionAcceptsOnlyTheTwoAdmittedShapes()
    {
        Host().Validate();
        Sandbox().Validate();
        // Every variant breaks one rule of the two accepted shapes. Host mode needs exactly the
        // `windows_unsupported` reason and no data access, while sandbox mode needs a data-access
        // set and no reason. The mode string is case-sensitive, the transfer budget must be
        // between 1 and `FileLimits.MaximumTransferBytes`, and the operation must be defined. All
        // failures report `SANDBOX_UNAVAILABLE`.
        FileWorkerAdmission[] invalid =
        [
            Host() with { Reason = "other" },
            Host() with { Reason = null },
            Host() with { DataAccess = Sandbox().DataAccess },
            Sandbox() with { Reason = "windows_unsupported" },
            Sandbox() with { DataAccess = null },
            Sandbox() with { ExecutionMode = "Sandbox" },
            Host() with { TransferBytes = 0 },
            Host() with { TransferBytes = FileLimits.MaximumTransferBytes + 1 },
            Host() with { ExpectedOperation = (FileOperation)99 },
        ];
        foreach (var admission in invalid)
            Assert.Equal("SANDBOX_UNAVAILABLE", Assert.Throws<FileCommandException>(admission.Validate).Code);
        (Host() with { TransferBytes = FileLimits.MaximumTransferBytes, ExpectedOperation = FileOperation.ReapUploads }).Validate();
    }

    [Theory]
    [InlineData("data/protected/x", false, FileDataAccess.ProtectedMessage)]
    [InlineData("elsewhere/x", false, FileDataAccess.OutsideMessage)]
    [InlineData("data/denied/x", false, FileDataAccess.OutsideMessage)]
    [InlineData("docs/x", true, FileDataAccess.ReadOnlyMessage)]
    [InlineData("data/docs/x", true, FileDataAccess.ReadOnlyMessage)]
    [InlineData("data/x", true, null)]
    [InlineData("docs/x", false, null)]
    public void DataAccessDemandsTheRightForEachPath(string relative, bool write, string? message)
    {
        // Built from four root lists. `docs` and `data/docs` are writable-refused, `data` is
        // writable, and `data/denied` and `data/protected` sit inside `data`. The cases show that
        // `data/docs` stays read-only even though it lies under the writable `data`. A denied path
        // reports the same message as a path outside every root, while a protected path has its
        // own message.
        var access = new FileDataAccess([P("docs"), P("data/docs")], [P("data")], [P("data/denied")], [P("data/protected")]);
        var error = Record.Exception(() => access.Demand(P(relative), write));
        Assert.Equal(message, (error as FileCommandException)?.Message);
        // When access is refused, the exception is always a `FileCommandException` with code
        // `PERMISSION_DENIED`.
        if (message is not null) Assert.Equal("PERMISSION_DENIED", ((FileCommandException)error!).Code);
    }

    /// <summary>
    /// Maps a slash-separated test path under `Root/hc-access`, using the platform's separator.
    /// </summary>
    private static string P(string relative) => Path.Combine(Root, "hc-access", relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// A valid host-mode admission: the `windows_unsupported` reason, a transfer budget of 1, and
    /// no data access.
    /// </summary>
    private static FileWorkerAdmission Host() => new("host", "windows_unsupported", 1, "f", null, Root, "");

    /// <summary>
    /// A valid sandbox-mode admission: no reason, and data access whose only entry is `Root` in the
    /// second list.
    /// </summary>
    private static FileWorkerAdmission Sandbox() => new("sandbox", null, 1, "f", new FileDataAccess([], [Root], [], []), Root, "");
}
