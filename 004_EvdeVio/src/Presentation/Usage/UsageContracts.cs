/*
 * Defines the read source for usage provider data, along with the value sets for usage
 * availability, load phase, export, metric and date preset.
 */
using System;
using SelvaVia.Shared;

namespace EvdeVio.Presentation.Usage;

internal interface IUsageProviderReadSource
{
    UsageProviderReadState State { get; }
    /// <summary>
    /// Changed passes no arguments, so a handler has to read State to learn the new values after
    /// Refresh or any other update.
    /// </summary>
    event Action Changed;
    void Refresh(IOperatorGatewayClient client);
}

internal enum UsageAvailability
{
    Connected = 0,
    Disconnected = 1,
    Unsupported = 2,
    Forbidden = 3,
}

internal enum UsageContributorKind
{
    Agent = 0,
    Model = 1,
    Provider = 2,
}

internal enum UsageExportError
{
    Offline = 0,
    Failed = 1,
    OpenFolder = 2,
    Incomplete = 3,
    TooMany = 4,
}

internal enum UsageExportFormat
{
    SessionsCsv = 0,
    DailyCsv = 1,
}

internal enum UsageLoadPhase
{
    Idle = 0,
    Loading = 1,
    Loaded = 2,
    Failed = 3,
}

internal enum UsageMetric
{
    Tokens = 0,
    Cost = 1,
}

internal enum UsagePreset
{
    Today = 0,
    Last7Days = 1,
    Last30Days = 2,
    Custom = 3,
}
