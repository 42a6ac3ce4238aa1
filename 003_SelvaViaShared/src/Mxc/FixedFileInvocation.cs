/*
 * Holds a requested file operation and its admitted form, in which the upload root is never null.
 */
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.Shared.Mxc;

public sealed record FixedFileInvocation(FileOperation Operation, string? UploadRoot, UploadRootIdentity? ExpectedRoot, long UploadBytes);

internal sealed record AdmittedFileInvocation(FileOperation Operation, string UploadRoot, UploadRootIdentity? ExpectedRoot);
