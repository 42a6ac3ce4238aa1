/*
 * Looks up a worker lease for a payload cache root, or null.
 */
namespace SelvaVia.Shared.Mxc;

public interface IFixedFileWorkerResolver
{
    FixedFileWorkerLease? Resolve(string payloadCacheRoot, CancellationToken cancellationToken);
}
