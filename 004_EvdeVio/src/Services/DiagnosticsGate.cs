namespace EvdeVio.Services;

/// <summary>The diagnostics page is shown only when SELVAVIA_DIAGNOSTICS is "1".</summary>
internal static class DiagnosticsGate
{
    public static bool IsVisible => Environment.GetEnvironmentVariable("SELVAVIA_DIAGNOSTICS") == "1";
}
