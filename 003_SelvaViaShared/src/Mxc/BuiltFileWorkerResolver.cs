namespace SelvaVia.Shared.Mxc;

/// <summary>
/// Resolves the file worker as the build places it: SelvaVia.FileWorker.exe directly in the given
/// folder, by default this program's own folder. The worker runs in place, so the payload cache
/// root is not used and the lease holds nothing.
/// </summary>
internal sealed class BuiltFileWorkerResolver(string? payloadDirectory = null) : IFixedFileWorkerResolver
{
    internal const string ImageName = "SelvaVia.FileWorker.exe";

    public FixedFileWorkerLease? Resolve(string payloadCacheRoot, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(payloadDirectory ?? AppContext.BaseDirectory));
        var image = Path.Combine(directory, ImageName);
        return File.Exists(image) ? new Lease(image, directory) : null;
    }

    private sealed class Lease(string imagePath, string payloadDirectory) : FixedFileWorkerLease
    {
        public override string ImagePath => imagePath;
        public override string PayloadDirectory => payloadDirectory;
        public override void Dispose() { }
    }
}
