namespace SelvaVia.Shared;

/// <summary>What a node-role connection announces in its handshake.</summary>
public sealed record GatewayNodeHello(string DisplayName, string Platform, IReadOnlyList<string> Caps, IReadOnlyList<string> Commands);
