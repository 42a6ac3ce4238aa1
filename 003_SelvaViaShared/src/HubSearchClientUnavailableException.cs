namespace SelvaVia.Shared;

/// <summary>A search read that could not be sent because the client is not connected.</summary>
public sealed class HubSearchClientUnavailableException(string message, Exception innerException)
    : Exception(message, innerException);
