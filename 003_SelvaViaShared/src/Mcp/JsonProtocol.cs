namespace SelvaVia.Shared.Mcp;

internal static class JsonProtocol
{
    /// <summary>2^53 - 1, the largest integer a JSON peer that reads numbers as doubles keeps exact.</summary>
    public const long MaxSafeInteger = 9_007_199_254_740_991;
}
