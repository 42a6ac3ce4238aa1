/*
 * Holds the policy a file worker was admitted under and checks it through Validate, which throws
 * FileCommandException with code SANDBOX_UNAVAILABLE at the first rule broken.
 */
namespace SelvaVia.Shared.FileTransfer
{
    public sealed record FileWorkerAdmission(
        string ExecutionMode,
        string? Reason,
        long PolicyRevision,
        string PolicyFingerprint,
        FileDataAccess? DataAccess,
        string Home,
        string UploadRoot,
        UploadRootIdentity? ExpectedUploadRoot = null,
        long TransferBytes = 50L * 1024L * 1024L,
        FileOperation? ExpectedOperation = null)
    {
        // Upper bound of the committed Sandbox transfer budget (1 GiB).
        internal const long MaximumTransferBytes = 1024L * 1024L * 1024L;

        public void Validate()
        {
            // A null ExpectedOperation skips this check, and only values that FileOperation
            // defines pass.
            if (ExpectedOperation is { } operation &&
                !Enum.IsDefined(operation))
                throw new FileCommandException("SANDBOX_UNAVAILABLE",
                    "The admitted file operation is invalid.");
            // The default of 50 MiB (52,428,800 bytes) passes, while zero, negatives, or 1 GiB
            // plus one byte fail.
            if (TransferBytes is < 1 or > MaximumTransferBytes)
                throw new FileCommandException("SANDBOX_UNAVAILABLE",
                    "The committed Sandbox transfer budget is invalid.");

            // Exactly two combinations pass, and the strings are compared case-sensitively:
            // sandbox with data access and no reason, or host with no data access and the reason
            // windows_unsupported.
            var sandbox = ExecutionMode == "sandbox" &&
                DataAccess is not null && Reason is null;
            var host = ExecutionMode == "host" &&
                DataAccess is null && Reason == "windows_unsupported";
            if (sandbox || host)
                return;
            throw new FileCommandException("SANDBOX_UNAVAILABLE",
                "The execution mode has no valid admitted policy.");
        }
    }
}
