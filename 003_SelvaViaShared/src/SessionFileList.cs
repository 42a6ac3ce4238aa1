using System.Text.Json;
using SelvaVia.Shared.Cron;

namespace SelvaVia.Shared;

/// <summary>
/// The answer of <c>sessions.files.list</c>: the files a session read, edited or created. A
/// gateway without the method answers Supported = false.
/// </summary>
public sealed record SessionFileList(bool Supported, IReadOnlyList<SessionFileInfo> Files)
{
    /// <summary>Reads a files list answer: <c>{workspace?, files: [{path, relativePath?, size?, exists?, isDirectory?}]}</c>.</summary>
    public static SessionFileList Parse(JsonElement payload)
    {
        var files = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("files", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray()
                .Where(file => CronJsonReader.Str(file, "path") is { Length: > 0 })
                .Select(file => new SessionFileInfo(
                    CronJsonReader.Str(file, "path")!,
                    CronJsonReader.Str(file, "relativePath"),
                    file.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : null,
                    !file.TryGetProperty("exists", out var exists) || exists.ValueKind != JsonValueKind.False,
                    IsDirectory: file.TryGetProperty("isDirectory", out var directory) && directory.ValueKind == JsonValueKind.True))
                .ToArray()
            : [];
        return new SessionFileList(true, files);
    }
}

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
