/*
 * Holds one matched transcript snippet with its session key and numeric score.
 */
namespace SelvaVia.Shared;

public sealed record GatewayTranscriptHit(string SessionKey, string Snippet, double Score);
