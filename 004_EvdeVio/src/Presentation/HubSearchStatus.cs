namespace EvdeVio.Presentation;

/// <summary>One source's state for the search: Loading, Partial, Offline, TooLong, SelectAgent, Unavailable, TimedOut or Denied.</summary>
internal sealed record HubSearchStatus(HubSearchGroup Group, string State);
