/*
 * Frames file-worker traffic as a nine-byte header followed by a payload. The header is a fixed
 * magic value, one kind byte and a little-endian Int32 length, and there are synchronous and
 * asynchronous forms of reading and writing. Each read and write checks the length against a
 * per-kind bound before the payload is touched, so unknown kinds and negative or oversized lengths
 * throw InvalidDataException. JSON payloads use FileJson.Options in both directions.
 * FileWorkerPayloadHash computes SHA-256 over a stream, sending each read through an
 * IFileWorkerPayloadReader.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SelvaVia.Shared.FileTransfer;

internal sealed class FileWorkerPayloadReader : IFileWorkerPayloadReader
{
    /// <summary>
    /// Reads straight from the stream, so it may return fewer bytes than the span can hold.
    /// </summary>
    public int Read(Stream pinnedStream, Span<byte> buffer) => pinnedStream.Read(buffer);
}

internal static class FileWorkerPayloadHash
{
    /// <summary>
    /// Cancellation is checked only before and after hashing, not while the stream is being read.
    /// </summary>
    internal static byte[] Compute(Stream pinnedStream, IFileWorkerPayloadReader reader,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Disposing the view leaves the wrapped stream open, since ReadView does not override
        // Dispose; HashData reads the view until a read returns 0.
        using var view = new ReadView(pinnedStream, reader);
        var hash = SHA256.HashData(view);
        ct.ThrowIfCancellationRequested();
        return hash;
    }

    /// <summary>
    /// Forward-only, read-only wrapper whose reads all go through the supplied reader. Flush does
    /// nothing and the seek, length, position and write members throw NotSupportedException.
    /// </summary>
    private sealed class ReadView : Stream
    {
        private readonly Stream stream;
        private readonly IFileWorkerPayloadReader reader;

        public ReadView(Stream pinnedStream, IFileWorkerPayloadReader reader)
        {
            stream = pinnedStream;
            this.reader = reader;
        }

        public override bool CanRead => stream.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override int Read(byte[] buffer, int offset, int count) =>
            reader.Read(stream, buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer) => reader.Read(stream, buffer);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>Length-prefixed stdin/stdout frame exchanged by a file worker pair.</summary>
public sealed record FilePacket(FilePacketKind Kind, byte[] Bytes);

/// <summary>Versioned, length-prefixed file-worker protocol.</summary>
public static class FileWorkerProtocol
{
    /// <summary>
    /// Sent inside the JSON request; the frame header carries Magic instead.
    /// </summary>
    public const int Version = 2;
    private const uint Magic = 0x3146_434F;
    /// <summary>
    /// 4 bytes of magic, 1 kind byte and 4 length bytes. For example, a 10-byte Message frame is 19
    /// bytes, with a length field of 0A 00 00 00.
    /// </summary>
    public const int HeaderBytes = 9;

    /// <summary>
    /// Validation comes before any byte is written, so an out-of-bound packet leaves the stream
    /// untouched; the header, payload and flush follow in that order.
    /// </summary>
    public static void Write(Stream stream, FilePacketKind kind, ReadOnlySpan<byte> bytes)
    {
        Validate(kind, bytes.Length);
        Span<byte> header = stackalloc byte[HeaderBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        header[4] = (byte)kind;
        BinaryPrimitives.WriteInt32LittleEndian(header[5..], bytes.Length);
        stream.Write(header);
        stream.Write(bytes);
        stream.Flush();
    }

    public static FilePacket Read(Stream stream)
    {
        Span<byte> header = stackalloc byte[HeaderBytes];
        // ReadExactly throws EndOfStreamException if the stream ends in the middle of a frame.
        stream.ReadExactly(header);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
        {
            throw new InvalidDataException("Unknown file protocol version.");
        }

        var rawKind = header[4];
        var length = BinaryPrimitives.ReadInt32LittleEndian(header[5..]);
        // Kind and length are checked before allocating, so the buffer is never larger than that
        // kind's bound; ReadExactly fills the whole uninitialized buffer.
        Validate((FilePacketKind)rawKind, length);
        var bytes = GC.AllocateUninitializedArray<byte>(length);
        stream.ReadExactly(bytes);
        return new FilePacket((FilePacketKind)rawKind, bytes);
    }

    /// <summary>
    /// Same checks and order as Read, with cancellable reads.
    /// </summary>
    public static async Task<FilePacket> ReadAsync(Stream stream, CancellationToken stop)
    {
        var header = new byte[HeaderBytes];
        await stream.ReadExactlyAsync(header, stop).ConfigureAwait(false);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
        {
            throw new InvalidDataException("Unknown file protocol version.");
        }

        var kind = (FilePacketKind)header[4];
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(5));
        Validate(kind, length);
        var bytes = GC.AllocateUninitializedArray<byte>(length);
        await stream.ReadExactlyAsync(bytes, stop).ConfigureAwait(false);
        return new FilePacket(kind, bytes);
    }

    /// <summary>
    /// Same checks and order as Write, with cancellable writes.
    /// </summary>
    public static async Task WriteAsync(Stream stream, FilePacket packet, CancellationToken stop)
    {
        Validate(packet.Kind, packet.Bytes.Length);
        var header = new byte[HeaderBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        header[4] = (byte)packet.Kind;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(5), packet.Bytes.Length);
        await stream.WriteAsync(header, stop).ConfigureAwait(false);
        await stream.WriteAsync(packet.Bytes, stop).ConfigureAwait(false);
        await stream.FlushAsync(stop).ConfigureAwait(false);
    }

    public static void WriteJson<T>(Stream stream, FilePacketKind kind, T value) =>
        Write(stream, kind, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, FileJson.Options));

    /// <summary>
    /// A payload that is the JSON literal null throws rather than returning null.
    /// </summary>
    public static T Json<T>(FilePacket packet) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(packet.Bytes, FileJson.Options) ??
            throw new InvalidDataException("Missing file protocol payload.");

    /// <summary>
    /// A length equal to the bound passes. Listen frames must be empty, since their bound is 0.
    /// </summary>
    private static void Validate(FilePacketKind kind, int length)
    {
        var maximum = kind switch
        {
            FilePacketKind.Request => FileLimits.RequestBytes,
            FilePacketKind.Result => FileLimits.ResultBytes,
            FilePacketKind.Message => FileLimits.MessageBytes,
            FilePacketKind.Listen => 0,
            _ => throw new InvalidDataException("Unknown file packet.")
        };
        if (length < 0 || length > maximum)
        {
            throw new InvalidDataException("File packet exceeds its bound.");
        }
    }
}
