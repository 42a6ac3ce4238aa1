/*
 * Decides whether a path may be read or written under a sandbox policy, and throws a
 * PERMISSION_DENIED FileCommandException when it may not. Demand normalizes the path, tags each
 * configured path with Write, Read or Deny, and lets SandboxPathRules.Effective pick the right
 * that applies.
 */
using System.Linq;
using SelvaVia.Shared.Mxc;

namespace SelvaVia.Shared.FileTransfer;

public sealed record FileDataAccess(string[] ReadonlyPaths, string[] ReadwritePaths, string[] DeniedPaths, string[] ProtectedPaths)
{
    internal const string ProtectedMessage = "This path is protected on this PC and the Node Sandbox always blocks it.";
    internal const string OutsideMessage = "This path is outside the folders the Node Sandbox on this PC allows. The user can grant access to it in Node Sandbox settings.";
    internal const string ReadOnlyMessage = "This folder is read-only in the Node Sandbox on this PC. The user can allow writing to it in Node Sandbox settings.";

    public void Demand(string path, bool write)
    {
        path = SandboxPathRules.Normalize(path);

        var rules = ReadwritePaths.Select(p => (p, Right.Write))
            .Concat(ReadonlyPaths.Select(p => (p, Right.Read)))
            .Concat(DeniedPaths.Select(p => (p, Right.Deny)));
        var effective = SandboxPathRules.Effective(path, rules);

        // Protected paths are checked before the granted right is used, so even a readwrite grant
        // cannot open them; each entry is normalized before the Within test.
        if (ProtectedPaths.Any(p => SandboxPathRules.Within(path, SandboxPathRules.Normalize(p))))
            throw new FileCommandException("PERMISSION_DENIED", ProtectedMessage, false);

        // A null right means no rule matched, and an explicit Deny gets the same message.
        if (effective is null || effective == Right.Deny)
            throw new FileCommandException("PERMISSION_DENIED", OutsideMessage, false);

        // Reads pass with Read or Write; writes need Write.
        if (write && effective != Right.Write)
            throw new FileCommandException("PERMISSION_DENIED", ReadOnlyMessage, false);
    }

    private enum Right
    {
        Read,
        Write,
        Deny,
    }
}
