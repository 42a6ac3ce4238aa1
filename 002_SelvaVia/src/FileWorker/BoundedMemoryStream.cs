using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.FileWorker;

/// <summary>A memory stream that refuses to grow past max bytes.</summary>
internal sealed class BoundedMemoryStream(long max) : MemoryStream
{
    public override void Write(byte[] buffer, int offset, int count)
    {
        Reserve(count);
        base.Write(buffer, offset, count);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        Reserve(buffer.Length);
        base.Write(buffer);
    }

    public override void WriteByte(byte value)
    {
        Reserve(1);
        base.WriteByte(value);
    }

    private void Reserve(int count)
    {
        if (Position + count > max)
            throw new FileCommandException("FILE_TOO_LARGE", "The archive exceeds maxBytes.");
    }
}
