namespace SelvaVia.Shared.Mxc;

/// <summary>
/// The scratch folder of one admitted operation. It may be deleted only after the process that
/// used it has settled.
/// </summary>
internal sealed class MxcOwnedOperation : IDisposable
{
    private MxcOwnedOperation(string directory) => Directory = directory;

    public string Directory { get; }
    public bool ProcessSettled { get; set; }

    internal static MxcOwnedOperation Create(string scratchRoot)
    {
        var directory = Path.Combine(scratchRoot, Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(directory);
        return new MxcOwnedOperation(directory);
    }

    public void Delete()
    {
        if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, true);
    }

    public void Dispose()
    {
    }
}
