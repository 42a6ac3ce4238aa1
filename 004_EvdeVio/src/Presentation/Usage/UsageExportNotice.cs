namespace EvdeVio.Presentation.Usage;

/// <summary>
/// Folder is optional; a notice can be built from just a file name and error.
/// </summary>
internal sealed record UsageExportNotice(string FileName, UsageExportError? Error, string Folder = null);
