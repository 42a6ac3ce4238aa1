/*
 * Declares three contracts the file transfer code depends on. The first is a byte-message channel
 * whose listen call returns a disposable handle and which also has a send call. The second is a
 * reader that fills a span from a stream and returns a count. The third covers upload retention,
 * with two events, a settable admission function and recovery of a root path.
 */
namespace SelvaVia.Shared.FileTransfer;

public interface IFileInvocationChannel
{
    ValueTask<IAsyncDisposable> ListenAsync(Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> onMessage, CancellationToken cancellationToken);
    ValueTask SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken);
}

internal interface IFileWorkerPayloadReader
{
    int Read(Stream pinnedStream, Span<byte> buffer);
}

public interface IUploadRetentionOperations
{
    event Action<UploadRetentionState>? RetentionChanged;
    event Action<string>? UploadSettled;
    Func<string, UploadRootIdentity>? UploadAdmission { get; set; }
    Task<FileOperationResult> RecoverUploadsAsync(string rootPath, UploadRootIdentity identity, CancellationToken stop);
}
