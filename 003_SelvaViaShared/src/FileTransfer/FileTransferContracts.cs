/*
 * Immutable records for a file operation's result: a JSON payload, a semantic outcome with
 * optional code and message, and optional upload retention state and execution details.
 */
using System.Text.Json;

namespace SelvaVia.Shared.FileTransfer;

public sealed record UploadRootIdentity(string Path, string Device, string Inode);

public sealed record UploadRetentionState(UploadRootIdentity Root, int Count, long Bytes, DateTimeOffset? NextExpiry);

public sealed record FileSemanticOutcome(bool Ok, string? Code = null, string? Message = null);

public sealed record FileExecutionInfo(string ExecutionMode, string Reason, long PolicyRevision);

/// <summary>
/// InvalidRequest defaults to false, separate from Outcome.Ok.
/// </summary>
public sealed record FileOperationResult(
    JsonElement Payload,
    FileSemanticOutcome Outcome,
    UploadRetentionState? Retention = null,
    FileExecutionInfo? Execution = null,
    bool InvalidRequest = false);
