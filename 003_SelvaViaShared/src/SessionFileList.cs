namespace SelvaVia.Shared;

/// <summary>
/// The answer of <c>sessions.files.list</c>: the files a session read, edited or created. A
/// gateway without the method answers Supported = false.
/// </summary>
public sealed record SessionFileList(bool Supported, IReadOnlyList<SessionFileInfo> Files);

/// <summary>Path is what the gateway opens; RelativePath, when given, is the path under the workspace to show.</summary>
public sealed record SessionFileInfo(
    string Path,
    string? RelativePath = null,
    long? Size = null,
    bool Exists = true,
    bool Touched = false,
    bool Read = false,
    bool IsDirectory = false,
    bool Previewable = true);
