/*
 * Pairs a gateway file-access plan kind with an optional JSON object patch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelvaVia.Shared.FileTransfer;

public sealed record GatewayFileAccessPlan(GatewayFileAccessPlanKind Kind,
    JsonObject? Patch = null);
