namespace SelvaVia.Connection.LocalAi;

/// <summary>
/// The lifecycle of a gateway the app manages locally for local AI (handed to the window manager);
/// this app connects to gateways it does not manage, so it holds nothing yet.
/// </summary>
public sealed class LocalAiGatewayLifecycle;
