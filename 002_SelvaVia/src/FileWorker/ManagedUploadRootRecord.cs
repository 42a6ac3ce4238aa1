using System.Text.Json;
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.FileWorker;

/// <summary>The ownership record of an upload root: no payload, expiry or legacy marker fields.</summary>
internal sealed record ManagedUploadRootRecord(
    int Version,
    string Kind,
    string ParentDevice,
    string ParentInode,
    string Name,
    string? Device,
    string? Inode,
    string State)
{
    internal byte[] Bytes() => JsonSerializer.SerializeToUtf8Bytes(this, FileJson.Options);
}
