/*
 * Plan kinds for gateway file access; Allowed equals NoChange and Invalid equals InvalidNode.
 */
namespace SelvaVia.Shared.FileTransfer;

public enum GatewayFileAccessPlanKind
{
    NoChange,
    Patch,
    MigrationRequired,
    InvalidNode,
    UnsupportedPolicyVersion,
    Allowed = NoChange,
    Invalid = InvalidNode,
}
