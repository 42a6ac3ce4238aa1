namespace EvdeVio.Presentation.Usage;

/// <summary>
/// Folder is optional; a notice can be built from just a file name and error.
/// </summary>
internal sealed record UsageExportNotice(string FileName, UsageExportError? Error, string Folder = null)
{
    public bool Succeeded => Error is null;

    /// <summary>The saved file's full path, or just its name when the folder is unknown.</summary>
    public string? Path => Folder is null || FileName is null ? FileName : System.IO.Path.Combine(Folder, FileName);
}
