/*
 * Parses the key-value header of a GGUF stream and reduces it to the few integers needed to size
 * an attention cache. ReadAsync checks the magic number and version, then walks every pair through
 * the private Reader, which counts consumed bytes against a header cap. String values fill the
 * architecture and name; all other values go through ReadValueAsync, which collapses each to one
 * long or null, with arrays becoming their largest element. Layout keys are resolved only after
 * the loop, so key order in the file does not matter, and a truncated stream surfaces as
 * InvalidDataException.
 */
namespace SelvaVia.Shared.Inference;

using System.Buffers.Binary;
using System.Text;

/// <summary>
/// Reads only the leading metadata section of a <c>.gguf</c> file.
/// The tensor payload behind it is never touched, so this completes in milliseconds
/// no matter how many gigabytes the model weighs.
/// </summary>
internal static class GgufMetadataReader
{
    // Strings are short identifiers; anything larger means the stream is not GGUF.
    private const int MaximumStringBytes = 1 * 1024 * 1024;

    // A chat template is a few kilobytes. Refuse to walk an unbounded header.
    private const long MaximumHeaderBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Unreadable covers a wrong magic number or version, unknown value types, oversized strings,
    /// too-deep arrays, an overlong header and truncation; MissingLayout covers absent or
    /// non-positive layout values.
    /// </summary>
    private const string Unreadable = "The file is not a readable GGUF model.";
    private const string MissingLayout =
        "The GGUF file does not describe its attention layout, so its memory use cannot be estimated.";

    /// <summary>Parses the GGUF header from a file stream positioned at its start.</summary>
    /// <param name="stream">Stream positioned at the first byte of the file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The metadata needed to estimate the model's memory footprint.</returns>
    /// <exception cref="InvalidDataException">The stream is not a readable GGUF model.</exception>
    public static async Task<GgufModelMetadata> ReadAsync(Stream stream, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Reader reuses one scratch array, so each numeric read must be decoded before the next
        // read overwrites it.
        Reader reader = new(stream);
        try
        {
            if (await reader.ReadUInt32Async(ct).ConfigureAwait(false) != 0x46554747) // "GGUF"
                throw new InvalidDataException(Unreadable);

            uint version = await reader.ReadUInt32Async(ct).ConfigureAwait(false);
            if (version is not 2 and not 3)
                throw new InvalidDataException(Unreadable);

            // The tensor count is read only to advance past it.
            await reader.ReadUInt64Async(ct).ConfigureAwait(false); // tensor count
            ulong kvCount = await reader.ReadUInt64Async(ct).ConfigureAwait(false);
            // Caps the pair count so a corrupt header cannot drive an unbounded loop.
            if (kvCount > 1_000_000)
                throw new InvalidDataException(Unreadable);

            // Keys are stored whole, with their architecture prefix, and compared ordinally.
            TextMetadata text = new() { Integers = new Dictionary<string, long>(StringComparer.Ordinal) };
            string? name = null;
            for (ulong index = 0; index < kvCount; index++)
            {
                string key = await reader.ReadStringAsync(ct).ConfigureAwait(false);
                // The raw code is cast without range checks; ReadValueAsync rejects unknown codes
                // in its default branch.
                ValueType type = (ValueType)await reader.ReadUInt32Async(ct).ConfigureAwait(false);
                if (type == ValueType.String)
                {
                    string value = await reader.ReadStringAsync(ct).ConfigureAwait(false);
                    // If a key repeats, the last value wins, as it does for the dictionary indexer
                    // below.
                    if (key == "general.architecture") text.Architecture = value;
                    else if (key == "general.name") name = value;
                    continue;
                }

                // Floats, bools and nested strings yield null and are not stored.
                long? number = await ReadValueAsync(reader, type, depth: 0, ct).ConfigureAwait(false);
                if (number is { } value64) text.Integers[key] = value64;
            }

            if (string.IsNullOrWhiteSpace(text.Architecture))
                throw new InvalidDataException(MissingLayout);

            // With architecture "llama", this looks up "llama.block_count".
            long blockCount = Lookup("block_count", text) ?? throw new InvalidDataException(MissingLayout);
            long? attentionHeads = Lookup("attention.head_count", text);
            // Without a declared KV head count, the attention head count is used instead.
            long keyValueHeads = Lookup("attention.head_count_kv", text) ?? attentionHeads
                ?? throw new InvalidDataException(MissingLayout);

            // Full attention length per head is the larger of the two declared lengths.
            long? keyLength = Lookup("attention.key_length", text);
            long? valueLength = Lookup("attention.value_length", text);
            long perHead;
            if (keyLength is null && valueLength is null)
            {
                // Fallback derivation: an embedding length of 4096 with 32 heads gives 128 per
                // head; integer division truncates any remainder.
                long? embedding = Lookup("embedding_length", text);
                if (embedding is not { } width || attentionHeads is not > 0)
                    throw new InvalidDataException(MissingLayout);
                perHead = width / attentionHeads.Value;
            }
            else
            {
                // If only one length is declared, the other counts as 0; key 128 with no value
                // length gives 128.
                perHead = Math.Max(keyLength ?? 0, valueLength ?? 0);
            }

            // Also rejects negative values and a zero per-head length from truncation, such as an
            // embedding of 16 with 32 heads.
            if (blockCount <= 0 || keyValueHeads <= 0 || perHead <= 0)
                throw new InvalidDataException(MissingLayout);

            // The context length may be null when the file does not declare it.
            return new GgufModelMetadata(
                text.Architecture,
                name,
                blockCount,
                Lookup("context_length", text),
                keyValueHeads,
                perHead);
        }
        catch (EndOfStreamException exception)
        {
            // A truncated header is the same defect as unrelated bytes.
            throw new InvalidDataException(Unreadable, exception);
        }
    }

    /// <summary>
    /// Consumes exactly one encoded value so the stream stays aligned on the next key, widening
    /// integers to long.
    /// </summary>
    private static async Task<long?> ReadValueAsync(Reader reader, ValueType type, int depth, CancellationToken ct)
    {
        switch (type)
        {
            case ValueType.UInt8:
                // Index 0 is read from the shared scratch buffer right away, before any later read
                // reuses it.
                return (await reader.ReadBytesAsync(1, ct).ConfigureAwait(false))[0];
            case ValueType.Int8:
                return unchecked((sbyte)(await reader.ReadBytesAsync(1, ct).ConfigureAwait(false))[0]);
            case ValueType.UInt16:
                return BinaryPrimitives.ReadUInt16LittleEndian(await reader.ReadBytesAsync(2, ct).ConfigureAwait(false));
            case ValueType.Int16:
                return BinaryPrimitives.ReadInt16LittleEndian(await reader.ReadBytesAsync(2, ct).ConfigureAwait(false));
            case ValueType.UInt32:
                return await reader.ReadUInt32Async(ct).ConfigureAwait(false);
            case ValueType.Int32:
                return BinaryPrimitives.ReadInt32LittleEndian(await reader.ReadBytesAsync(4, ct).ConfigureAwait(false));
            case ValueType.UInt64:
            {
                ulong value = await reader.ReadUInt64Async(ct).ConfigureAwait(false);
                // UInt64 values above long.MaxValue are clamped rather than wrapped negative.
                return value > long.MaxValue ? long.MaxValue : (long)value;
            }
            case ValueType.Int64:
                return BinaryPrimitives.ReadInt64LittleEndian(await reader.ReadBytesAsync(8, ct).ConfigureAwait(false));
            case ValueType.Float32:
                // Non-integer values are still read so the following bytes line up.
                await reader.ReadBytesAsync(4, ct).ConfigureAwait(false);
                return null;
            case ValueType.Float64:
                await reader.ReadBytesAsync(8, ct).ConfigureAwait(false);
                return null;
            case ValueType.Bool:
                await reader.ReadBytesAsync(1, ct).ConfigureAwait(false);
                return null;
            case ValueType.String:
                await reader.ReadStringAsync(ct).ConfigureAwait(false);
                return null;
            case ValueType.Array:
            {
                // Vendor metadata (tokenizer tables) can nest arrays; bound the recursion.
                if (depth >= 2)
                    throw new InvalidDataException(Unreadable);

                // An array of arrays is accepted at depth 1; a third level throws at the check
                // above.
                ValueType elementType = (ValueType)await reader.ReadUInt32Async(ct).ConfigureAwait(false);
                // The element count is not capped here, but every element consumes bytes, so the
                // header byte cap in FillAsync bounds the loop.
                ulong count = await reader.ReadUInt64Async(ct).ConfigureAwait(false);
                long? maximum = null;
                for (ulong index = 0; index < count; index++)
                {
                    long? element = await ReadValueAsync(reader, elementType, depth + 1, ct).ConfigureAwait(false);
                    // Keeps the largest numeric element; an empty or all-non-numeric array returns
                    // null.
                    if (element is { } value && (maximum is null || value > maximum))
                        maximum = value;
                }
                return maximum;
            }
            default:
                throw new InvalidDataException(Unreadable);
        }
    }

    /// <summary>
    /// Architecture is non-empty by the time this runs, because ReadAsync checks it before the
    /// first call.
    /// </summary>
    private static long? Lookup(string suffix, TextMetadata text)
        => text.Integers.TryGetValue(text.Architecture + "." + suffix, out long value) ? value : null;

    private sealed class Reader(Stream stream)
    {
        /// <summary>
        /// Requests of up to 8 bytes return this shared array, which can be longer than requested;
        /// callers read only the leading bytes.
        /// </summary>
        private readonly byte[] _scratch = new byte[8];
        /// <summary>
        /// Running total of bytes requested across the whole header, strings included.
        /// </summary>
        private long _consumed;

        public async Task<byte[]> ReadBytesAsync(int count, CancellationToken ct)
        {
            // Requests larger than the scratch array get a fresh allocation.
            byte[] buffer = count <= _scratch.Length ? _scratch : new byte[count];
            await FillAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
            return buffer;
        }

        public async Task<uint> ReadUInt32Async(CancellationToken ct)
            => BinaryPrimitives.ReadUInt32LittleEndian(await ReadBytesAsync(4, ct).ConfigureAwait(false));

        public async Task<ulong> ReadUInt64Async(CancellationToken ct)
            => BinaryPrimitives.ReadUInt64LittleEndian(await ReadBytesAsync(8, ct).ConfigureAwait(false));

        public async Task<string> ReadStringAsync(CancellationToken ct)
        {
            // The length is checked before the int cast, so the cast cannot overflow.
            ulong length = await ReadUInt64Async(ct).ConfigureAwait(false);
            if (length > MaximumStringBytes)
                throw new InvalidDataException(Unreadable);
            if (length == 0)
                return string.Empty;
            byte[] buffer = new byte[(int)length];
            await FillAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            // Encoding.UTF8 substitutes replacement characters for invalid byte sequences instead
            // of throwing.
            return Encoding.UTF8.GetString(buffer);
        }

        private async Task FillAsync(Memory<byte> destination, CancellationToken ct)
        {
            // The total is updated before reading, so an over-cap request is rejected without
            // touching the stream.
            _consumed += destination.Length;
            if (_consumed > MaximumHeaderBytes)
                throw new InvalidDataException(Unreadable);
            // A short stream throws EndOfStreamException here, which ReadAsync converts to
            // InvalidDataException.
            await stream.ReadExactlyAsync(destination, ct).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// A mutable struct held in a single local in ReadAsync and updated in place there.
    /// </summary>
    private struct TextMetadata
    {
        public Dictionary<string, long> Integers;
        public string? Architecture;
    }
    /// <summary>
    /// Codes are read straight from the file, so undefined values can reach the switch.
    /// </summary>
    private enum ValueType : uint
    {
        UInt8 = 0,
        Int8 = 1,
        UInt16 = 2,
        Int16 = 3,
        UInt32 = 4,
        Int32 = 5,
        Float32 = 6,
        Bool = 7,
        String = 8,
        Array = 9,
        UInt64 = 10,
        Int64 = 11,
        Float64 = 12,
    }
}
